using System.Net.Http.Json;
using AgentPlatform.Connector;
using AgentPlatform.Connector.Identity;
using AgentPlatform.Contracts;

namespace AgentPlatform.Tests.Connector;

[Collection("connector")]
public class ConnectorJobTests
{
    [Fact]
    public async Task NewerVersionInTheWelcome_GatesCommandsUntilTheWelcomeNoLongerAsks()
    {
        await using var h = await ConnectorHarness.StartAsync();
        (await h.Cloud.PostAsJsonAsync("/test/welcome", new { latestConnectorVersion = "99.0.0", updateUrl = "/downloads/connector/linux-x64" })).EnsureSuccessStatusCode();
        await h.StartConnectorAsync();
        await h.PairAsync();
        var status = h.Service<ConnectorStatus>();
        while (!status.Snapshot.UpdateRequired) await Task.Delay(25);
        Assert.Equal(("99.0.0", h.Cloud.BaseAddress + "downloads/connector/linux-x64"), (status.Snapshot.UpdateVersion, status.Snapshot.UpdateUrl));

        var dropped = await h.DispatchAsync("command.addProject", new AddProjectCommandPayload(Path.Combine(h.Dir, "a"), Create: true));
        Assert.False((await h.Cloud.GetAsync($"/test/wait?type=command.result&commandId={dropped}&timeoutMs=1500")).IsSuccessStatusCode);

        (await h.Cloud.PostAsJsonAsync("/test/welcome", new { latestConnectorVersion = "0.0.1" })).EnsureSuccessStatusCode();
        (await h.Cloud.PostAsync("/test/kick", null)).EnsureSuccessStatusCode();
        while (status.Snapshot.UpdateRequired) await Task.Delay(25);
        var accepted = await h.DispatchAsync("command.addProject", new AddProjectCommandPayload(Path.Combine(h.Dir, "b"), Create: true));
        Assert.True((await h.WaitAsync("command.result", accepted)).Payload.GetProperty("success").GetBoolean());
    }

    [Fact]
    public async Task RefreshAccount_StoresThePlanTheCloudNowReports()
    {
        await using var h = await ConnectorHarness.StartAsync();
        await h.StartConnectorAsync();
        await h.PairAsync();
        Assert.Equal("Free", h.Service<ConnectorStatus>().Snapshot.AccountPlan);
        (await h.Cloud.PostAsJsonAsync("/test/plan", new { plan = "Pro" })).EnsureSuccessStatusCode();

        await h.DispatchAsync("connector.ping", new { });
        await h.DispatchAsync("connector.refreshAccount", new { });

        var status = h.Service<ConnectorStatus>();
        for (var i = 0; i < 200 && status.Snapshot.AccountPlan != "Pro"; i++) await Task.Delay(25);
        Assert.Equal("Pro", status.Snapshot.AccountPlan);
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

        Assert.True(await runner.UnlinkAllDevicesAsync());
        await h.PendingCodeAsync(known: 1);
        Assert.Null(h.Service<MachineIdentityStore>().Load());
        Assert.True(await runner.UnlinkAllDevicesAsync());
    }
}
