/*
 * Exercises the connector's command handling end to end. A shared fixture starts an OpenCode
 * server app and a harness, registers the user's device, and starts and pairs the connector. It
 * waits until both the fake-acp and opencode agents are detected. Helpers dispatch commands, wait
 * for the command.result carrying the same command id, and read session events back from the
 * cloud's message log. Each payload is opened with the session key published when the session was
 * created. The tests check prompts and attachments, model and mode changes, interrupts,
 * permissions, forms, resync, session sync and encrypted history.
 */
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using AgentPlatform.Connector;
using AgentPlatform.Contracts;
using AgentPlatform.Crypto;
using AgentPlatform.Stubs;
using Microsoft.AspNetCore.Builder;

namespace AgentPlatform.Tests.Connector;

/// <summary>One paired connector with the stand-in ACP agent and OpenCode server, and a user's device.</summary>
public sealed class SessionJobFixture : IAsyncLifetime
{
    /// <summary>
    /// Set once in InitializeAsync. All tests of the class share this harness through
    /// IClassFixture, so earlier sessions and messages remain in its logs.
    /// </summary>
    public ConnectorHarness H { get; private set; } = null!;
    private WebApplication _openCode = null!;

    public async Task InitializeAsync()
    {
        // The OpenCode server must be running before the connector starts, because its URL is
        // passed on the connector's command line.
        _openCode = FakeOpenCodeServer.Build(["--port", "0"]);
        await _openCode.StartAsync();
        H = await ConnectorHarness.StartAsync();
        await H.UseDeviceAsync();
        await H.StartConnectorAsync("--OpenCode:BaseUrl=" + _openCode.Urls.First());
        await H.PairAsync();
        // Both detections are awaited before any test runs, since tests create sessions for both
        // kinds.
        await H.WaitForAsync("agent.detected", p => p.GetProperty("kind").GetString() == "fake-acp");
        await H.WaitForAsync("agent.detected", p => p.GetProperty("kind").GetString() == "opencode");
    }

    public async Task DisposeAsync()
    {
        // The harness goes first, so the connector stops before the OpenCode server is disposed.
        await H.DisposeAsync();
        await _openCode.DisposeAsync();
    }
}

/// <summary>Creating sessions, prompting them and reading their (decrypted) events as the user's device would.</summary>
public abstract class SessionTestsBase(SessionJobFixture fixture)
{
    protected ConnectorHarness H => fixture.H;

    /// <summary>
    /// Key is the 32-byte session key that opens encrypted payloads, and Directory is the session's
    /// own working folder.
    /// </summary>
    protected sealed record Session(Guid Id, string ExternalId, byte[] Key, string Directory);

    protected async Task<Session> CreateAsync(string agentKind = "fake-acp")
    {
        var id = Guid.NewGuid();
        // Each session gets a folder named p plus the first six hex digits of its id, so file
        // checks in different tests do not collide.
        var directory = Directory.CreateDirectory(Path.Combine(H.Dir, "p" + id.ToString("N")[..6])).FullName;
        // The command result only reports success; the external id comes from the session.upserted
        // message matched on the cloud session id.
        var commandId = await H.DispatchAsync("command.createSession", new CreateSessionCommandPayload(id, agentKind, null, directory, "prueba"));
        Assert.True((await H.WaitAsync("command.result", commandId)).Payload.GetProperty("success").GetBoolean());
        var (_, upserted) = await H.WaitForAsync("session.upserted", p => p.GetProperty("cloudSessionId").GetString() == id.ToString());
        var externalId = upserted.GetProperty("externalId").GetString()!;
        return new Session(id, externalId, await H.SessionKeyAsync(externalId), directory);
    }

    /// <summary>The session's events, decrypted, in the order they arrived.</summary>
    protected async Task<List<(AgentEventKind Kind, JsonElement Payload)>> EventsAsync(Session s)
    {
        // Events of every session are read and filtered by external id, kind is taken as the
        // enum's integer value, and each payload is opened with the session key.
        var all = await H.Cloud.GetFromJsonAsync<JsonElement>("/test/messages?type=session.event");
        return all.EnumerateArray().Select(m => m.GetProperty("payload"))
            .Where(e => e.GetProperty("sessionId").GetString() == s.ExternalId)
            .Select(e => ((AgentEventKind)e.GetProperty("kind").GetInt32(), ConnectorHarness.Open(e, s.Key)))
            .ToList();
    }

    /// <summary>
    /// Joins the MessageDelta texts of every turn so far, in arrival order.
    /// </summary>
    protected async Task<string> RepliedAsync(Session s) =>
        string.Concat((await EventsAsync(s)).Where(e => e.Kind == AgentEventKind.MessageDelta).Select(e => e.Payload.GetProperty("delta").GetString()));

    protected async Task<JsonElement> PromptAsync(Session s, string text, string kind = "fake-acp", PromptFilePayload[]? files = null, Guid? messageId = null)
    {
        // The command result is returned as is, so callers read success and the echoed messageId
        // from it.
        var commandId = await H.DispatchAsync("command.sendPrompt", new SendPromptCommandPayload(s.Id, s.ExternalId, text, files, kind, s.Directory, MessageId: messageId));
        return (await H.WaitAsync("command.result", commandId)).Payload;
    }

    /// <summary>The payload of the session's first event of that kind, once it arrived.</summary>
    protected async Task<JsonElement> EventAsync(Session s, AgentEventKind kind)
    {
        // found is assigned inside the predicate, so the value seen on the last successful poll is
        // kept.
        JsonElement? found = null;
        await ConnectorHarness.UntilAsync(async () =>
            (found = (await EventsAsync(s)).Where(e => e.Kind == kind).Select(e => (JsonElement?)e.Payload).FirstOrDefault()) is not null);
        return found!.Value;
    }

    protected async Task<JsonElement> CompletedAsync(Session s, int turn = 1)
    {
        // Polls up to 400 times with 50 ms pauses, about 20 seconds plus query time, and returns
        // the turn-th completion counted from 1.
        for (var i = 0; i < 400; i++)
        {
            var done = (await EventsAsync(s)).Where(e => e.Kind == AgentEventKind.SessionCompleted).ToList();
            if (done.Count >= turn) return done[turn - 1].Payload;
            await Task.Delay(50);
        }
        throw new TimeoutException("the turn did not end");
    }

}

[Collection("connector")]
public sealed class SessionJobTests(SessionJobFixture fixture) : SessionTestsBase(fixture), IClassFixture<SessionJobFixture>
{
    [Fact]
    public async Task CreateSession_WithoutAKindGoesToTheDefaultAgentAndPublishesItsKeyAndModels()
    {
        // An empty kind goes to the default agent, and the session key is 32 bytes.
        var s = await CreateAsync(agentKind: "");

        Assert.Equal(32, s.Key.Length);
        var defaultKind = (await H.WaitAsync("agent.detected")).Payload.GetProperty("kind").GetString();
        var (_, upserted) = await H.WaitForAsync("session.upserted", p => p.GetProperty("externalId").GetString() == s.ExternalId);
        Assert.Equal(defaultKind, upserted.GetProperty("agent").GetString());
        // The default agent also publishes its models, two of them here.
        await H.WaitForAsync("models.detected", p => p.GetProperty("agentKind").GetString() == defaultKind && p.GetProperty("models").GetArrayLength() == 2);
    }

    [Fact]
    public async Task SendPrompt_StreamsTheReplyEndsTheTurnAndRecordsHistory()
    {
        var s = await CreateAsync();
        var messageId = Guid.NewGuid();

        var result = await PromptAsync(s, "hola mundo", files: [new PromptFilePayload("nota.txt", "text/plain", Convert.ToBase64String("hola!"u8.ToArray()))], messageId: messageId);

        Assert.True(result.GetProperty("success").GetBoolean());
        Assert.Equal(messageId.ToString(), result.GetProperty("messageId").GetString());
        Assert.Equal("succeeded", (await CompletedAsync(s)).GetProperty("outcome").GetString());
        await H.WaitForAsync("session.completed", p => p.GetProperty("sessionId").GetString() == s.ExternalId);
        Assert.Equal("echo: hola mundo attachment attachment://nota.txt 5 bytes", await RepliedAsync(s));
        var (messages, _) = H.Service<LocalHistoryStore>().GetSession(s.ExternalId);
        Assert.Equal(["hola mundo\n\n📎 nota.txt", "echo: hola mundo attachment attachment://nota.txt 5 bytes"], messages.Select(m => m.Content));

        // A file body that is not base64 fails the command, and history still holds just the two
        // messages of the first turn, so nothing of the failed prompt was stored.
        var broken = await PromptAsync(s, "adjunto roto", files: [new PromptFilePayload("roto.bin", "application/octet-stream", "no es base64")]);
        Assert.False(broken.GetProperty("success").GetBoolean());
        Assert.Equal(2, H.Service<LocalHistoryStore>().GetSession(s.ExternalId).Item1.Count);
    }

    [Fact]
    public async Task SetModelAndMode_ApplyToTheNextTurn()
    {
        var s = await CreateAsync();

        // fake/upper turns the reply into upper case, and effort high and mode plan show up in the
        // reasoning stream, both applied to the following prompt.
        var model = await H.DispatchAsync("command.setModel", new SetModelCommandPayload(s.Id, s.ExternalId, "fake", "fake/upper", "high", "fake-acp"));
        Assert.True((await H.WaitAsync("command.result", model)).Payload.GetProperty("success").GetBoolean());
        var mode = await H.DispatchAsync("command.setMode", new SetModeCommandPayload(s.Id, s.ExternalId, "plan", "fake-acp"));
        Assert.True((await H.WaitAsync("command.result", mode)).Payload.GetProperty("success").GetBoolean());
        await PromptAsync(s, "hola");

        await CompletedAsync(s);
        Assert.Equal("ECHO: HOLA", await RepliedAsync(s));
        Assert.Contains("(high, plan)", string.Concat((await EventsAsync(s)).Where(e => e.Kind == AgentEventKind.ReasoningDelta).Select(e => e.Payload.GetProperty("delta").GetString())));
    }

    [Fact]
    public async Task Interrupt_EndsTheTurnAndResyncs()
    {
        var s = await CreateAsync();
        await PromptAsync(s, "slow: 300 uno dos tres cuatro cinco seis siete");
        await EventAsync(s, AgentEventKind.MessageDelta);
        // The seq is taken after the first delta, so only a resync following the interrupt
        // matches.
        var before = await H.LastSeqAsync();

        var commandId = await H.DispatchAsync("command.interrupt", new InterruptCommandPayload(s.Id, s.ExternalId, "fake-acp"));

        Assert.True((await H.WaitAsync("command.result", commandId)).Payload.GetProperty("success").GetBoolean());
        var (_, resynced) = await H.WaitForAsync("session.resynced", p => p.GetProperty("externalId").GetString() == s.ExternalId, before);
        Assert.Equal("idle", resynced.GetProperty("status").GetString());
        // Through the ACP agent the turn's outcome is interrupted.
        Assert.Equal("interrupted", (await CompletedAsync(s)).GetProperty("outcome").GetString());
    }

    [Theory]
    [InlineData("approve", true)]
    [InlineData("reject", false)]
    public async Task ResolvePermission_AnswersTheAgentAndResyncs(string decision, bool written)
    {
        var s = await CreateAsync();
        var file = Path.Combine(s.Directory, "permiso.txt");
        await PromptAsync(s, $"write: {file} hola");
        var (_, asked) = await H.WaitForAsync("permission.requested", p => p.GetProperty("sessionId").GetString() == s.ExternalId);
        // The permission.requested payload is encrypted; the agent's permission id is read only
        // after opening it with the session key.
        var externalPermissionId = ConnectorHarness.Open(asked, s.Key).GetProperty("externalPermissionId").GetString()!;
        var permissionId = Guid.NewGuid();

        await H.DispatchAsync("command.resolvePermission",
            new ResolvePermissionCommandPayload(permissionId, s.ExternalId, externalPermissionId, decision, s.Directory, "fake-acp"));

        // The resolution result is matched on the cloud permission id made here, and its seq
        // bounds the resync wait so an earlier resync does not count.
        var (seq, answer) = await H.WaitForAsync("permission.resolution.result", p => p.GetProperty("permissionId").GetString() == permissionId.ToString());
        Assert.True(answer.GetProperty("success").GetBoolean());
        await H.WaitForAsync("session.resynced", p => p.GetProperty("externalId").GetString() == s.ExternalId, seq);
        await CompletedAsync(s);
        Assert.Equal(written, File.Exists(file));
    }

    [Fact]
    public async Task ReplyForm_ReachesTheAgentWithTheAnswerAndResolvesTheForm()
    {
        var s = await CreateAsync("opencode");
        // The ask: prompt makes the OpenCode agent raise a form, and the answer keys the choice
        // azul by q1.
        await PromptAsync(s, "ask: ¿Color? | rojo, azul", kind: "opencode");
        var formId = (await EventAsync(s, AgentEventKind.FormRequested)).GetProperty("formId").GetString()!;

        await H.DispatchAsync("command.replyForm", new ReplyFormCommandPayload(s.Id, s.ExternalId, formId, """{"q1":"azul"}""", s.Directory, "opencode"));

        await CompletedAsync(s);
        Assert.Equal(formId, (await EventAsync(s, AgentEventKind.FormResolved)).GetProperty("formId").GetString());
        // The answer also appears as a user message that lists each question with its chosen
        // answer.
        Assert.Contains(await EventsAsync(s), e => e.Kind == AgentEventKind.UserMessage && e.Payload.GetProperty("text").GetString() == "Contestaste:\n¿Color?: azul");
        Assert.Contains("\"q1\":\"azul\"", await RepliedAsync(s));
    }

    [Fact]
    public async Task ResyncAndSyncSessions_ReportTheSessionsAsTheOpenCodeServerHoldsThem()
    {
        var s = await CreateAsync("opencode");
        await PromptAsync(s, "shell: sleep 3", kind: "opencode");
        // The turn starts, then ends while its shell still runs: a StatusChanged each.
        Func<JsonElement, bool> status = p => p.GetProperty("sessionId").GetString() == s.ExternalId && p.GetProperty("kind").GetInt32() == (int)AgentEventKind.StatusChanged;
        // The inner wait finds the first StatusChanged, and its seq makes the outer wait find the
        // next one, the turn's end while the shell still runs.
        await H.WaitForAsync("session.event", status, (await H.WaitForAsync("session.event", status)).Seq);
        var before = await H.LastSeqAsync();

        await H.DispatchAsync("command.resync", new ResyncCommandPayload([new ResyncTargetPayload(s.Id, s.ExternalId, s.Directory, "opencode")]));
        var (_, resynced) = await H.WaitForAsync("session.resynced", p => p.GetProperty("externalId").GetString() == s.ExternalId, before);
        // Resync reports the session busy because the shell command is still running on the
        // server.
        Assert.Equal(("opencode", "busy"), (resynced.GetProperty("agent").GetString(), resynced.GetProperty("status").GetString()));

        // A second slow prompt keeps the session busy while syncSessions lists all sessions. The
        // upsert must carry the cloud session id and the server's token counts, 3 in and 4 out.
        await PromptAsync(s, "slow: 1000 otra vez", kind: "opencode");
        await H.DispatchAsync("command.syncSessions", new { });
        var (_, upserted) = await H.WaitForAsync("session.upserted", p => p.GetProperty("externalId").GetString() == s.ExternalId
            && p.GetProperty("cloudSessionId").GetString() == s.Id.ToString(), before);
        Assert.Equal(("busy", 3, 4), (upserted.GetProperty("status").GetString(), upserted.GetProperty("inputTokens").GetInt64(), upserted.GetProperty("outputTokens").GetInt64()));
    }

    [Fact]
    public async Task GetHistory_SendsTheLocalHistoryEncryptedForTheSession()
    {
        var s = await CreateAsync();
        await PromptAsync(s, "para la historia");
        await CompletedAsync(s);

        await H.DispatchAsync("command.getHistory", new GetHistoryCommandPayload(s.Id, s.ExternalId, "fake-acp"));

        var (_, history) = await H.WaitForAsync("history.result", p => p.GetProperty("sessionExternalId").GetString() == s.ExternalId);
        var texts = history.GetProperty("messages").EnumerateArray().Select(m =>
        {
            // History messages carry no plaintext content; each text travels only in e2eeEnvelope,
            // which decrypts with the session key.
            Assert.Equal(JsonValueKind.Null, m.GetProperty("content").ValueKind);
            var envelope = E2eeJson.Deserialize<EncryptedEnvelope>(m.GetProperty("e2eeEnvelope").GetString()!);
            return m.GetProperty("role").GetString() + ": " + E2eeMessages.DecryptString(envelope, s.Key);
        });
        // The user's prompt and the echoed reply come back in order, each prefixed with its role.
        Assert.Equal(["user: para la historia", "assistant: echo: para la historia"], texts);
    }
}
