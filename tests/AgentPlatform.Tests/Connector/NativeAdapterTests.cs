/*
 * Each test picks one adapter registered by AddConnectorCore by its Kind, probes it, and opens a
 * session in a temporary directory. It then follows the events the adapter raises through an
 * EventLog. Turn ends are detected by counting SessionCompleted events, so the second turn waits
 * for the second completion. All configuration is held in memory, and the OpenHands adapter talks
 * to a FakeOpenHandsServer app started in-process on a free port. Tests cover streamed replies,
 * session resumption, permission answers over stdin, tool events, interrupts and per-turn
 * OpenHands output.
 */
using AgentPlatform.Agents.Abstractions;
using AgentPlatform.Connector;
using AgentPlatform.Contracts;
using AgentPlatform.Stubs;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace AgentPlatform.Tests.Connector;

/// <summary>The claude, codex, grok, CLI and OpenHands adapters as AddConnectorCore builds them, against their stand-ins.</summary>
[Collection("connector")]
public sealed class NativeAdapterTests : IAsyncLifetime
{
    /// <summary>
    /// The directory is at once the connector's allowed directory, every session's working
    /// directory and the place for files the tests check; DisposeAsync deletes it.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("native-test").FullName;
    private WebApplication _openHands = null!;
    private ServiceProvider _provider = null!;

    public async Task InitializeAsync()
    {
        // Port 0 lets the server pick a free port, so the server must start before configuration
        // is built, because its first URL is read into OpenHands:BaseUrl.
        _openHands = FakeOpenHandsServer.Build(["--port", "0", "--api-key", "clave"]);
        await _openHands.StartAsync();
        var state = Path.Combine(_dir, "state");
        // Auto-detection is off. The CLI agent eco runs echo with the prompt as its single
        // argument, and sh runs the prompt as a script through -c. The three native agents share
        // one FAKE_STATE_DIR through their secret bundles.
        var configuration = new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string?>
        {
            ["Acp:AutoDetect"] = "false",
            ["Connector:Directories:0"] = _dir,
            ["Connector:CliAgents:0:Id"] = "eco",
            ["Connector:CliAgents:0:Command"] = "echo",
            ["Connector:CliAgents:0:Args:0"] = "{prompt}",
            ["Connector:CliAgents:1:Id"] = "sh",
            ["Connector:CliAgents:1:Command"] = "sh",
            ["Connector:CliAgents:1:Args:0"] = "-c",
            ["Connector:CliAgents:1:Args:1"] = "{prompt}",
            ["Connector:SecretBundles:claude:FAKE_STATE_DIR"] = state,
            ["Connector:SecretBundles:codex:FAKE_STATE_DIR"] = state,
            ["Connector:SecretBundles:grok:FAKE_STATE_DIR"] = state,
            ["OpenHands:BaseUrl"] = _openHands.Urls.First(),
            ["OpenHands:ApiKey"] = "clave",
            ["OpenHands:ApiVersion"] = "v1",
            ["OpenHands:PollIntervalMs"] = "100",
        }).Build();
        // The provider owns all adapters; DisposeAsync disposes it before the OpenHands server.
        _provider = new ServiceCollection().AddLogging().AddConnectorCore(configuration).BuildServiceProvider();
    }

    /// <summary>
    /// Single throws unless exactly one registered adapter has this Kind.
    /// </summary>
    private IAgentAdapter Adapter(string kind) =>
        _provider.GetServices<IAgentAdapter>().Single(a => a.Kind == kind);

    /// <summary>
    /// The adapter is probed before a session is created. The returned EventLog must be disposed by
    /// the caller, which every test does with await using.
    /// </summary>
    private async Task<(IAgentAdapter Adapter, EventLog Log, string Session)> StartAsync(string kind)
    {
        var adapter = Adapter(kind);
        await adapter.ProbeAsync(default);
        var session = await adapter.CreateSessionAsync(new CreateSessionRequest(_dir, _dir, "prueba"), default);
        return (adapter, new EventLog(adapter), session.ExternalId);
    }

    /// <summary>
    /// Deltas accumulate per session across turns, so the text seen before the prompt is captured
    /// and only the suffix added during this turn is returned. turn is the number of completions to
    /// wait for; for example, 2 on the second turn, since the first completion is still in the log.
    /// </summary>
    private static async Task<string> TurnAsync(IAgentAdapter adapter, EventLog log, string session, string text, int turn = 1)
    {
        var before = log.Text(session, AgentEventKind.MessageDelta, "delta");
        await adapter.SendPromptAsync(session, new PromptInput(text), default);
        await log.WaitAsync(session, AgentEventKind.SessionCompleted, turn, seconds: 30);
        return log.Text(session, AgentEventKind.MessageDelta, "delta")[before.Length..];
    }

    [Theory]
    [InlineData("claude")]
    [InlineData("codex")]
    [InlineData("grok")]
    public async Task NativeCli_StreamsTheReplyAndResumesItsSessionOnTheNextTurn(string kind)
    {
        var (adapter, log, id) = await StartAsync(kind);
        await using var _ = log;

        // The second reply names the previous prompt and the turn number, which shows the adapter
        // resumed the same native session instead of starting anew.
        Assert.Contains("echo: hola mundo", await TurnAsync(adapter, log, id, "hola mundo"));
        Assert.Equal("succeeded", log.Of(id, AgentEventKind.SessionCompleted)[0].Str("outcome"));
        Assert.Contains("turn 2; previous: hola mundo; echo: otra vez", await TurnAsync(adapter, log, id, "otra vez", 2));
    }

    [Theory]
    [InlineData(AgentPermissionDecision.Approve, true)]
    [InlineData(AgentPermissionDecision.Reject, false)]
    public async Task Claude_PermissionAnsweredThroughStdin(AgentPermissionDecision decision, bool written)
    {
        var (adapter, log, id) = await StartAsync("claude");
        await using var _ = log;
        var file = Path.Combine(_dir, "permiso.txt");

        // The write: prompt makes the agent ask for permission, and the id from the
        // PermissionRequested event is passed back to ReplyPermissionAsync.
        await adapter.SendPromptAsync(id, new PromptInput($"write: {file} hola"), default);
        var asked = await log.WaitAsync(id, AgentEventKind.PermissionRequested, seconds: 30);
        await adapter.ReplyPermissionAsync(id, asked.Str("externalPermissionId"), decision, _dir, default);

        await log.WaitAsync(id, AgentEventKind.SessionCompleted, seconds: 30);
        Assert.Equal(written, File.Exists(file));
        // On approval the tool reports the 4 bytes of hola; on rejection its result is the denial
        // text and no file exists.
        Assert.Equal(written ? "wrote 4 bytes" : "El usuario denegó el permiso.", (await log.WaitAsync(id, AgentEventKind.ToolCompleted)).Str("result"));
    }

    [Fact]
    public async Task Codex_RunsACommandAsATool()
    {
        var (adapter, log, id) = await StartAsync("codex");
        await using var _ = log;

        // The run: prefix makes codex execute the command, which surfaces as a ToolStarted
        // carrying the command line and a ToolCompleted carrying the output with its newline and
        // exit code 0.
        await TurnAsync(adapter, log, id, "run: echo desde-el-shell");

        Assert.Equal("echo desde-el-shell", (await log.WaitAsync(id, AgentEventKind.ToolStarted)).Str("input"));
        var done = await log.WaitAsync(id, AgentEventKind.ToolCompleted);
        Assert.Equal("desde-el-shell\n", done.Str("result"));
        Assert.Equal(0, done.Payload.GetProperty("exitCode").GetInt32());
    }

    [Fact]
    public async Task Interrupt_EndsARunningTurn()
    {
        var (adapter, log, id) = await StartAsync("claude");
        await using var _ = log;

        // The slow: prompt streams its words over time. Interrupting after the first delta must
        // end the turn as failed before the last word arrives.
        await adapter.SendPromptAsync(id, new PromptInput("slow: 400 uno dos tres cuatro cinco seis siete ocho"), default);
        await log.WaitAsync(id, AgentEventKind.MessageDelta, seconds: 30);
        await adapter.InterruptAsync(id, default);

        Assert.Equal("failed", (await log.WaitAsync(id, AgentEventKind.SessionCompleted, seconds: 30)).Str("outcome"));
        Assert.DoesNotContain("ocho", log.Text(id, AgentEventKind.MessageDelta, "delta"));
    }

    [Theory]
    [InlineData("claude", "slow: 300 uno dos tres", "slow: 400 uno dos tres cuatro cinco seis siete ocho")]
    [InlineData("codex", "run: echo uno; sleep 0.6", "slow: 3000 uno dos tres cuatro cinco seis siete ocho")]
    [InlineData("grok", "slow: 300 uno dos tres", "slow: 400 uno dos tres cuatro cinco seis siete ocho")]
    [InlineData("sh", "echo uno; sleep 0.5", "sleep 3; echo ocho")]
    public async Task Interrupt_StopsTheNewerTurnAfterAnOlderOneEnded(string kind, string older, string newer)
    {
        var (adapter, log, id) = await StartAsync(kind);
        await using var _ = log;

        await adapter.SendPromptAsync(id, new PromptInput(older), default);
        await ConnectorHarness.UntilAsync(() => Task.FromResult(log.Of(id, AgentEventKind.MessageDelta).Count + log.Of(id, AgentEventKind.ToolStarted).Count > 0));
        await adapter.SendPromptAsync(id, new PromptInput(newer), default);
        // Waiting for the first completion means the older turn is over before the interrupt. The
        // interrupt must therefore reach the newer turn, whose completion is the second one and
        // must be failed without its last word.
        await log.WaitAsync(id, AgentEventKind.SessionCompleted, seconds: 30);
        await adapter.InterruptAsync(id, default);

        Assert.Equal("failed", (await log.WaitAsync(id, AgentEventKind.SessionCompleted, 2, seconds: 30)).Str("outcome"));
        Assert.DoesNotContain("ocho", log.Text(id, AgentEventKind.MessageDelta, "delta"));
    }

    [Fact]
    public async Task CliAgent_RunsTheConfiguredProgramWithThePrompt()
    {
        var (adapter, log, id) = await StartAsync("eco");
        await using var _ = log;

        // echo's output, trailing newline included, is the whole reply, and the snapshot reports
        // the configured id as the session's agent.
        Assert.Equal("hola desde echo\n", await TurnAsync(adapter, log, id, "hola desde echo"));
        Assert.Equal("eco", (await adapter.GetSnapshotAsync(id, default)).Session.Agent);
    }

    [Fact]
    public async Task OpenHands_SecondTurnStreamsOnlyItsOwnReply()
    {
        var (adapter, log, id) = await StartAsync("openhands");
        await using var _ = log;

        // Each OpenHands turn must stream only its own reply and not re-emit the earlier turn's
        // text. The second prompt is echoed whole and also runs its command as a tool.
        Assert.Equal("echo: primero", await TurnAsync(adapter, log, id, "primero"));
        Assert.Equal("echo: run: echo segundo", await TurnAsync(adapter, log, id, "run: echo segundo", 2));
        Assert.Equal("segundo\n", (await log.WaitAsync(id, AgentEventKind.ToolCompleted)).Str("result"));
        Assert.All(log.Of(id, AgentEventKind.SessionCompleted), e => Assert.Equal("succeeded", e.Str("outcome")));
        // No permission is left pending after both turns succeeded.
        Assert.Empty(await adapter.ListPendingPermissionsAsync(id, null, default));
    }

    /// <summary>
    /// The provider is disposed before the server, and an IOException while deleting the directory
    /// is ignored so cleanup still ends.
    /// </summary>
    public async Task DisposeAsync()
    {
        await _provider.DisposeAsync();
        await _openHands.DisposeAsync();
        try { Directory.Delete(_dir, true); } catch (IOException) { }
    }
}
