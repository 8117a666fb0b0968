using AgentPlatform.Agents.Abstractions;
using AgentPlatform.Agents.OpenCode;
using AgentPlatform.Contracts;
using AgentPlatform.Stubs;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace AgentPlatform.Tests.OpenCode;

/// <summary>The OpenCode adapter as AddOpenCodeAgent registers it, against the stand-in OpenCode server.</summary>
public sealed class OpenCodeAgentTests : IAsyncLifetime
{
    /// <summary>
    /// Scratch folder for the service file and for files written by the permission test; it is
    /// deleted in DisposeAsync.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("opencode-test").FullName;
    private readonly string _project = "/srv/proyectos/demo";
    private WebApplication _server = null!;
    private ServiceProvider _provider = null!;
    private OpenCodeAgentAdapter _adapter = null!;
    private EventLog _log = null!;

    public async Task InitializeAsync()
    {
        var serviceFile = Path.Combine(_dir, "service.json");
        // Port 0 lets the system pick a free port. The server is given the same service file path
        // that the configuration hands to the adapter.
        _server = FakeOpenCodeServer.Build(["--port", "0", "--password", "secreto", "--service-file", serviceFile]);
        await _server.StartAsync();
        var configuration = new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string?>
        {
            ["OpenCode:ServiceFile"] = serviceFile,
        }).Build();
        _provider = new ServiceCollection().AddLogging().AddOpenCodeAgent(configuration).BuildServiceProvider();
        // The registration is expected to add exactly one IAgentAdapter, and that adapter must be
        // the OpenCode one.
        _adapter = (OpenCodeAgentAdapter)Assert.Single(_provider.GetServices<IAgentAdapter>());
        // The log is created before any session, so it sees every event from the first prompt on.
        _log = new EventLog(_adapter, _project);
        await _adapter.ProbeAsync(default);
    }

    /// <summary>
    /// A null title and extra settings, with the default project unless a directory is given.
    /// </summary>
    private async Task<string> NewSessionAsync(string? directory = null) =>
        (await _adapter.CreateSessionAsync(new CreateSessionRequest(null, directory ?? _project, null), default)).ExternalId;

    [Fact]
    public async Task Prompt_StreamsTheEchoToTheEndOfTheTurn()
    {
        var id = await NewSessionAsync();
        await Task.Delay(200);

        await _adapter.SendPromptAsync(id, new PromptInput("hola mundo", [new PromptFile("nota.txt", "text/plain", [1, 2])]), default);

        // The assistant text is read only after the completion event, when all deltas have
        // arrived.
        Assert.Equal("succeeded", (await _log.WaitAsync(id, AgentEventKind.SessionCompleted)).Str("outcome"));
        Assert.Equal("echo: hola mundo attachment nota.txt", _log.Text(id, AgentEventKind.MessageDelta, "delta"));
        Assert.Equal("hola mundo", (await _log.WaitAsync(id, AgentEventKind.UserMessage)).Str("text"));
        Assert.Equal(5, (await _log.WaitAsync(id, AgentEventKind.UsageUpdated)).Payload.GetProperty("outputTokens").GetInt64());
        var snapshot = await _adapter.GetSnapshotAsync(id, default);
        Assert.Equal(["user", "assistant"], snapshot.Messages.Select(m => m.Role));
        // The title is taken from the first user prompt.
        Assert.Equal("hola mundo", await _adapter.GenerateSessionTitleAsync(id, _project, default));
    }

    [Fact]
    public async Task EventStream_LeftMidStream_NoLongerCountsAsConnected()
    {
        // A second directory keeps this stream apart from the one the EventLog follows.
        var stream = _provider.GetRequiredService<OpenCodeEventStream>();
        const string other = "/srv/proyectos/otro";
        var events = stream.SubscribeAsync(other, default).GetAsyncEnumerator();
        // MoveNextAsync is started before waiting for the connection, so the event raised by
        // creating a session is not missed.
        var next = events.MoveNextAsync();
        await stream.ConnectedAsync(other);
        await NewSessionAsync(other);
        // Creating a session in that directory yields an event on the stream.
        Assert.True(await next);

        await events.DisposeAsync();
        // Once the enumerator is disposed, waiting for the connection does not complete at once,
        // which shows the directory no longer counts as connected.
        Assert.False(stream.ConnectedAsync(other).IsCompleted);
    }

    [Theory]
    [InlineData(AgentPermissionDecision.Approve, true)]
    [InlineData(AgentPermissionDecision.Reject, false)]
    public async Task Permission_ReplyDecidesTheWrite(AgentPermissionDecision decision, bool written)
    {
        var id = await NewSessionAsync();
        var file = Path.Combine(_dir, "salida.txt");
        await _adapter.SendPromptAsync(id, new PromptInput($"write: {file} hola", null), default);

        var asked = await _log.WaitAsync(id, AgentEventKind.PermissionRequested);
        // The pending list must report the same permission id as the event and name the target
        // file as its only resource.
        var pending = Assert.Single(await _adapter.ListPendingPermissionsAsync(id, _project, default));
        Assert.Equal(asked.Str("externalPermissionId"), pending.ExternalId);
        Assert.Equal([file], pending.Resources);
        await _adapter.ReplyPermissionAsync(id, pending.ExternalId, decision, _project, default);

        await _log.WaitAsync(id, AgentEventKind.SessionCompleted);
        Assert.Equal(written, File.Exists(file));
        // Approving sends a one-time reply and the tool reports 4 bytes written. Rejecting leaves
        // no file and ends in exactly one failed tool call.
        Assert.Equal(written ? "once" : "reject", (await _log.WaitAsync(id, AgentEventKind.PermissionResolved)).Str("reply"));
        if (written)
            Assert.Equal("wrote 4 bytes", (await _log.WaitAsync(id, AgentEventKind.ToolCompleted)).Str("result"));
        else
            Assert.Single(_log.Of(id, AgentEventKind.ToolFailed));
    }

    [Fact]
    public async Task Interrupt_EndsTheTurnAsInterrupted()
    {
        var id = await NewSessionAsync();
        // A slow prompt streams its words over time, leaving the turn open long enough to
        // interrupt.
        await _adapter.SendPromptAsync(id, new PromptInput("slow: 300 uno dos tres cuatro cinco seis", null), default);
        // The first delta proves the turn is running before the active list is checked.
        await _log.WaitAsync(id, AgentEventKind.MessageDelta);
        Assert.Contains(id, await _adapter.ListActiveSessionIdsAsync(default));

        await _adapter.InterruptAsync(id, default);

        Assert.Equal("interrupted", (await _log.WaitAsync(id, AgentEventKind.SessionCompleted)).Str("outcome"));
        // After the interrupt no session is listed as active.
        Assert.Empty(await _adapter.ListActiveSessionIdsAsync(default));
    }

    [Fact]
    public async Task Projects_HideGlobalAndTemporaryFolders()
    {
        await NewSessionAsync();
        // A session under the system temp folder must not produce a project.
        await NewSessionAsync(Path.Combine(Path.GetTempPath(), "scratch"));

        var projects = await _adapter.ListProjectsAsync(default);

        // Only the demo project remains, named after its last path segment, and its single session
        // points back to it.
        var project = Assert.Single(projects);
        Assert.Equal(_project, project.CanonicalPath);
        Assert.Equal("demo", project.Name);
        Assert.Equal(project.ExternalId, Assert.Single(await _adapter.ListSessionsAsync(new SessionQuery(project.ExternalId), default)).ProjectExternalId);
    }

    [Fact]
    public async Task ModelsAndModes_ComeFromConnectedProvidersAndPrimaryAgents()
    {
        Assert.Equal(["echo", "upper"], (await _adapter.ListModelsAsync(default)).Select(m => m.ModelId));
        Assert.Equal(["build", "plan"], (await _adapter.ListModesAsync(default)).Select(m => m.Id));
        Assert.True((await _adapter.GetAuthStatusAsync(default)).Authenticated);
        var id = await NewSessionAsync();

        // Switching to the "upper" model changes the reply to upper case.
        await _adapter.SetModelAsync(id, "fake", "upper", null, default);
        await _adapter.SendPromptAsync(id, new PromptInput("hola", null), default);

        await _log.WaitAsync(id, AgentEventKind.SessionCompleted);
        Assert.Equal("ECHO: HOLA", _log.Text(id, AgentEventKind.MessageDelta, "delta"));
    }

    [Fact]
    public async Task Prompt_ThrowsHttpRequestExceptionWhenTheServerIsDown()
    {
        var id = await NewSessionAsync();
        // The server stops after the session exists, so only the prompt call sees the failure.
        await _server.StopAsync();

        // The prompt throws HttpRequestException to the caller.
        await Assert.ThrowsAsync<HttpRequestException>(() => _adapter.SendPromptAsync(id, new PromptInput("hola", null), default));
    }

    /// <summary>
    /// The log is disposed first, since it reads events from the adapter. The provider that owns
    /// the adapter goes next, then the server, then the scratch folder.
    /// </summary>
    public async Task DisposeAsync()
    {
        await _log.DisposeAsync();
        await _provider.DisposeAsync();
        await _server.DisposeAsync();
        Directory.Delete(_dir, true);
    }
}
