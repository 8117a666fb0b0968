using AgentPlatform.Agents.Abstractions;
using AgentPlatform.Agents.Acp;
using AgentPlatform.Contracts;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace AgentPlatform.Tests.Acp;

/// <summary>The ACP adapter as AddAcpAgents registers it, driving the stand-in ACP agent in stubs/.</summary>
public sealed class AcpAgentTests : IAsyncDisposable
{
    /// <summary>
    /// The temp directory is the project directory, the session directory and the parent of
    /// FAKE_STATE_DIR. Sharing it is what lets a second adapter reload a session the first adapter
    /// created.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("acp-test").FullName;
    /// <summary>
    /// Every provider NewAdapter builds is kept here so DisposeAsync can dispose it, including the
    /// ones a test never disposes itself.
    /// </summary>
    private readonly List<ServiceProvider> _providers = [];

    /// <summary>
    /// Only args[0] and args[1] reach configuration, so a caller that passes arguments must pass at
    /// least two; passing exactly one would throw.
    /// </summary>
    private AcpAgentAdapter NewAdapter(string command = "dotnet", params string[] args)
    {
        if (args.Length == 0) args = [EventLog.StubDll, "acp"];
        // AutoDetect is off so this is the only registered agent, which the Assert.Single below
        // depends on.
        var configuration = new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string?>
        {
            ["Acp:AutoDetect"] = "false",
            ["Acp:Agents:0:Id"] = "fake-acp",
            ["Acp:Agents:0:Command"] = command,
            ["Acp:Agents:0:Args:0"] = args[0],
            ["Acp:Agents:0:Args:1"] = args[1],
            ["Acp:Agents:0:Directories:0"] = _dir,
            ["Acp:Agents:0:Env:FAKE_STATE_DIR"] = Path.Combine(_dir, "state"),
            ["Acp:Agents:0:Env:FAKE_API_KEY"] = "test",
        }).Build();
        var services = new ServiceCollection().AddLogging().AddAcpAgents(configuration);
        var provider = services.BuildServiceProvider();
        _providers.Add(provider);
        // The cast gives access to LoadSessionAsync and DisposeAsync; Assert.Single fails if any
        // other adapter was registered.
        return (AcpAgentAdapter)Assert.Single(provider.GetServices<IAgentAdapter>());
    }

    private async Task<(AcpAgentAdapter Adapter, EventLog Log, string Session)> StartAsync()
    {
        var adapter = NewAdapter();
        var log = new EventLog(adapter);
        var session = await adapter.CreateSessionAsync(new CreateSessionRequest(_dir, _dir, "prueba"), default);
        return (adapter, log, session.ExternalId);
    }

    [Fact]
    public async Task ToolResult_CarriesTheNestedContentText()
    {
        var (adapter, log, id) = await StartAsync();
        await using var _ = log;
        var file = Path.Combine(_dir, "leeme.txt");
        await File.WriteAllLinesAsync(file, ["primera", "segunda"]);

        await adapter.SendPromptAsync(id, new PromptInput("read: " + file, null), default);

        var completed = await log.WaitAsync(id, AgentEventKind.ToolCompleted);
        Assert.Equal("2 lines; first: primera", completed.Str("result"));
    }

    [Fact]
    public async Task LoadSession_ReattachesInANewProcessWithoutReplayingEvents()
    {
        // The first adapter and its log only run one turn and are then disposed, so the session
        // must survive in the shared state folder.
        var (first, log, id) = await StartAsync();
        await using (log)
        {
            await first.SendPromptAsync(id, new PromptInput("primer turno", null), default);
            await log.WaitAsync(id, AgentEventKind.SessionCompleted);
        }
        await first.DisposeAsync();

        var second = NewAdapter();
        await using var log2 = new EventLog(second);
        Assert.Null(await second.LoadSessionAsync("sess_desconocida", _dir, default));
        var snapshot = await second.LoadSessionAsync(id, _dir, default);
        Assert.NotNull(snapshot);
        Assert.Equal(_dir, snapshot!.Session.Directory);
        await second.SendPromptAsync(id, new PromptInput("segundo", null), default);

        await log2.WaitAsync(id, AgentEventKind.SessionCompleted);
        // log2 only saw the second adapter's turn, so its deltas are exactly "echo: segundo".
        Assert.Equal("echo: segundo", log2.Text(id, AgentEventKind.MessageDelta, "delta"));

        // The agent process ends and the same adapter starts another: loading loads it there too.
        await second.SendPromptAsync(id, new PromptInput("exit:", null), default);
        await log2.WaitAsync(id, AgentEventKind.Error);
        Assert.NotNull(await second.LoadSessionAsync(id, _dir, default));
        await second.SendPromptAsync(id, new PromptInput("tercero", null), default);
        // The count of 2 waits for the second SessionCompleted seen by log2, so the one from
        // "segundo" does not satisfy it.
        await log2.WaitAsync(id, AgentEventKind.SessionCompleted, 2);
        // EndsWith is used because log2's joined deltas still begin with "echo: segundo".
        Assert.EndsWith("echo: tercero", log2.Text(id, AgentEventKind.MessageDelta, "delta"));
    }

    [Fact]
    public async Task Connect_StopsTheAgentProcessWhenTheHandshakeIsCancelled()
    {
        var pidFile = Path.Combine(_dir, "pid");
        // sh writes its own pid and then execs sleep, so the pid file names the very process the
        // adapter started. Sleep never answers the handshake, so only cancellation ends the
        // connect.
        var adapter = NewAdapter("sh", "-c", $"echo $$ > '{pidFile}'; exec sleep 30");
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(1));

        await Assert.ThrowsAnyAsync<OperationCanceledException>(
            () => adapter.CreateSessionAsync(new CreateSessionRequest(_dir, _dir, "prueba"), cts.Token));

        var pid = File.ReadAllText(pidFile).Trim();
        // The process counts as gone once its /proc entry disappears, polled for up to 2000 ms.
        Assert.True(SpinWait.SpinUntil(() => !Directory.Exists("/proc/" + pid), 2000));
    }

    public async ValueTask DisposeAsync()
    {
        foreach (var provider in _providers) await provider.DisposeAsync();
        // A directory that cannot be removed is ignored so teardown does not fail the test.
        try { Directory.Delete(_dir, true); } catch (IOException) { }
    }
}
