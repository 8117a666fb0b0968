using System.Net.Http.Json;
using AgentPlatform.Connector;
using AgentPlatform.Connector.Identity;
using AgentPlatform.Contracts;

namespace AgentPlatform.Tests.Connector;

[Collection("connector")]
public class ConnectorJobTests
{
    [Fact]
    public async Task NewerVersionInTheWelcome_GatesCommandsUntilTheWelcomeOnlyOffersOne()
    {
        await using var h = await ConnectorHarness.StartAsync();
        (await h.Cloud.PostAsJsonAsync("/test/welcome", new { latestConnectorVersion = "99.0.0", updateUrl = "/downloads/connector/linux-x64", updateSha256 = "ab12" })).EnsureSuccessStatusCode();
        await h.StartConnectorAsync();
        await h.PairAsync();
        var status = h.Service<ConnectorStatus>();
        await ConnectorHarness.UntilAsync(() => status.Snapshot.UpdateRequired);
        // The relative update URL in the welcome is resolved against the cloud's base address.
        Assert.Equal(("99.0.0", h.Cloud.BaseAddress + "downloads/connector/linux-x64", "ab12"), (status.Snapshot.UpdateVersion, status.Snapshot.UpdateUrl, status.Snapshot.UpdateSha256));

        var dropped = await h.DispatchAsync("command.addProject", new AddProjectCommandPayload(Path.Combine(h.Dir, "a"), Create: true));
        // A dropped command gets no result at all, so /test/wait times out after 1500 ms and
        // answers with a non-success status.
        Assert.False((await h.Cloud.GetAsync($"/test/wait?type=command.result&commandId={dropped}&timeoutMs=1500")).IsSuccessStatusCode);

        (await h.Cloud.PostAsJsonAsync("/test/welcome", new { latestConnectorVersion = "platform-ebe3cf9d07" })).EnsureSuccessStatusCode();
        (await h.Cloud.PostAsync("/test/kick", null)).EnsureSuccessStatusCode();
        // The kick forces a reconnect, so the connector receives the second welcome and lifts the
        // gate.
        await ConnectorHarness.UntilAsync(() => !status.Snapshot.UpdateRequired);
        var accepted = await h.DispatchAsync("command.addProject", new AddProjectCommandPayload(Path.Combine(h.Dir, "b"), Create: true));
        Assert.True((await h.WaitAsync("command.result", accepted)).Payload.GetProperty("success").GetBoolean());
    }

    [Fact]
    public async Task RefreshAccount_StoresThePlanTheCloudNowReports()
    {
        await using var h = await ConnectorHarness.StartAsync();
        await h.StartConnectorAsync();
        await h.PairAsync();
        // A freshly paired connector reports the plan "Free".
        Assert.Equal("Free", h.Service<ConnectorStatus>().Snapshot.AccountPlan);
        (await h.Cloud.PostAsJsonAsync("/test/plan", new { plan = "Pro" })).EnsureSuccessStatusCode();

        await h.DispatchAsync("connector.ping", new { });
        await h.DispatchAsync("connector.refreshAccount", new { });

        var status = h.Service<ConnectorStatus>();
        await ConnectorHarness.UntilAsync(() => status.Snapshot.AccountPlan == "Pro");
        // The new plan is stored in the persisted machine identity, not only in the status
        // snapshot.
        Assert.Equal("Pro", h.Service<MachineIdentityStore>().Load()!.AccountPlan);
        Assert.Equal(ConnectorState.Connected, status.Snapshot.State);
    }

    [Fact]
    public async Task UnlinkAllDevices_ClearsTheCredentialAlsoWhenTheCloudNoLongerKnowsIt()
    {
        await using var h = await ConnectorHarness.StartAsync();
        await h.StartConnectorAsync();
        await h.PairAsync();
        var runner = h.Service<ConnectorRunner>();

        // The first unlink succeeds, drops the stored identity and leaves the connector waiting on
        // a new pairing code.
        Assert.True(await runner.UnlinkAllDevicesAsync());
        var code = await h.PendingCodeAsync(known: 1);
        Assert.Null(h.Service<MachineIdentityStore>().Load());
        var status = h.Service<ConnectorStatus>();
        await ConnectorHarness.UntilAsync(() => status.Snapshot.PairingCode == code);

        // The second call returns false, yet the connector stays in PairingRequired with the same
        // code.
        Assert.False(await runner.UnlinkAllDevicesAsync());
        Assert.Equal((ConnectorState.PairingRequired, code), (status.Snapshot.State, status.Snapshot.PairingCode));
    }

    [Fact]
    public async Task Welcome_GivesTheHeartbeatInterval()
    {
        await using var h = await ConnectorHarness.StartAsync();
        (await h.Cloud.PostAsJsonAsync("/test/welcome", new { heartbeatSeconds = 5 })).EnsureSuccessStatusCode();
        await h.StartConnectorAsync();
        await h.PairAsync();

        // The 9 s timeout exceeds the 5 s interval from the welcome, so one heartbeat should
        // arrive within it.
        await h.WaitAsync("connector.heartbeat", timeoutMs: 9000);
    }

    [Fact]
    public async Task Pairing_RefreshesTheCloudSummaryOnceTheAgentsRegistered()
    {
        await using var h = await ConnectorHarness.StartAsync();
        await h.StartConnectorAsync();
        await h.PairAsync();
        await h.WaitForAsync("agent.detected", p => p.GetProperty("kind").GetString() == "fake-acp");

        var status = h.Service<ConnectorStatus>();
        // The summary must count agents, which it can only do once fake-acp has been detected.
        await ConnectorHarness.UntilAsync(() => status.Snapshot.CloudSummary?.Agents > 0, 5000);

        (await h.Cloud.PostAsync("/test/revoke", null)).EnsureSuccessStatusCode();
        // After the revoke the connector asks for pairing again, and approving the new code
        // re-links the same machine.
        var code = await h.PendingCodeAsync(known: 1);
        (await h.Cloud.PostAsync($"/test/pairing/{code}/approve", null)).EnsureSuccessStatusCode();
        await ConnectorHarness.UntilAsync(() => h.Service<MachineIdentityStore>().Load() is { } identity
            && status.Snapshot.CloudSummary?.WorkspaceComputerList?.Any(c => c.Id == identity.MachineId.ToString() && c.AgentCount > 0) == true, 5000);
    }
}
