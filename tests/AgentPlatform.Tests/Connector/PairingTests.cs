/*
 * Drives pairing end to end through ConnectorHarness. The connector starts, pairs with the cloud
 * side, announces its agent, reaches Connected and keeps its credential in credential.bin. Tests
 * restart it to show the stored credential is reused, revoke it through a test endpoint to force a
 * new pairing code, and cancel or expire a pending code to see it replaced.
 */
using AgentPlatform.Connector;

namespace AgentPlatform.Tests.Connector;

/// <summary>
/// Tests in the connector collection do not run in parallel with one another.
/// </summary>
[Collection("connector")]
public class PairingTests
{
    [Fact]
    public async Task Pairs_ConnectsAndRegisters_ThenReusesTheStoredCredential()
    {
        await using var h = await ConnectorHarness.StartAsync();
        await h.StartConnectorAsync();

        await h.PairAsync();
        var detected = await h.WaitAsync("agent.detected");
        Assert.Equal("fake-acp", detected.Payload.GetProperty("kind").GetString());
        // after: detected.Seq accepts only an auth status sent after the detection.
        await h.WaitAsync("agent.authstatus", after: detected.Seq);
        var snapshot = h.Service<ConnectorStatus>().Snapshot;
        Assert.Equal(ConnectorState.Connected, snapshot.State);
        Assert.Equal("prueba@example.test", snapshot.AccountEmail);
        Assert.True(File.Exists(Path.Combine(h.Dir, "credential.bin")));

        // After a restart the connector says hello again with the saved credential, and the cloud
        // still counts one pairing, so no second pairing happened.
        await h.StopConnectorAsync();
        var before = await h.LastSeqAsync();
        await h.StartConnectorAsync();
        await h.WaitAsync("connector.hello", after: before);
        Assert.Equal(1, await h.PairingCountAsync());
    }

    [Fact]
    public async Task Revocation_ClearsTheCredentialAndPairsAgain()
    {
        await using var h = await ConnectorHarness.StartAsync();
        await h.StartConnectorAsync();
        await h.PairAsync();

        (await h.Cloud.PostAsync("/test/revoke", null)).EnsureSuccessStatusCode();

        // After revocation the connector goes back to PairingRequired and offers a new code.
        // Approving that code brings a fresh hello after the recorded seq.
        var code = await h.PendingCodeAsync(known: 1);
        Assert.Equal(ConnectorState.PairingRequired, h.Service<ConnectorStatus>().Snapshot.State);
        var before = await h.LastSeqAsync();
        (await h.Cloud.PostAsync($"/test/pairing/{code}/approve", null)).EnsureSuccessStatusCode();
        await h.WaitAsync("connector.hello", after: before);
    }

    [Theory]
    [InlineData("cancel")]
    [InlineData("expire")]
    public async Task CancelledOrExpiredCode_IsReplacedByANewOne(string action)
    {
        await using var h = await ConnectorHarness.StartAsync();
        await h.StartConnectorAsync();
        var first = await h.PendingCodeAsync();

        (await h.Cloud.PostAsync($"/test/pairing/{first}/{action}", null)).EnsureSuccessStatusCode();

        var second = await h.PendingCodeAsync(known: 1);
        // The replacement code differs from the first and is the one ConnectorStatus now shows.
        Assert.NotEqual(first, second);
        Assert.Equal(second, h.Service<ConnectorStatus>().Snapshot.PairingCode);
    }
}
