/*
 * Connects a command-line coding agent to the adapter contract by running one process per prompt
 * and turning what it prints into events. Sessions exist only in memory in _sessions.
 * SendPromptAsync marks a session running and starts the process on a background task. That task
 * writes status, message delta, completion, error and session-completed events to one unbounded
 * channel, which StreamEventsAsync reads. _running maps a session id to the process of its current
 * turn, so InterruptAsync and DisposeAsync can kill it, while probe, auth and login only deal with
 * finding or launching the command.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Text;
using System.Text.Json;
using System.Threading.Channels;
using AgentPlatform.Agents.Abstractions;
using AgentPlatform.Agents.Acp;
using AgentPlatform.Contracts;
using static AgentPlatform.Contracts.Payloads;
using Microsoft.Extensions.Logging;

namespace AgentPlatform.Connector;

/// <summary>
/// Adapter for a CLI coding agent. For each prompt it spawns the configured
/// command inside the project directory, streams each line it prints as a
/// message delta, and finishes with a <c>message.completed</c> event and the
/// result. It works with any CLI that prints a response to stdout, without
/// requiring ACP or an HTTP server.
/// </summary>
public sealed class CliAgentAdapter(
    CliAgentOptions options,
    ILogger logger,
    SandboxGuard? sandbox = null,
    IReadOnlyDictionary<string, string>? secrets = null) : IAgentAdapter, IAsyncDisposable
{
    private readonly CliAgentOptions _options = options;
    private readonly ILogger _logger = logger;
    private readonly SandboxGuard? _sandbox = sandbox;
    private readonly IReadOnlyDictionary<string, string>? _secrets = secrets;
    /// <summary>
    /// Shared by every session and every turn; nothing in this class completes the writer, so
    /// TryWrite on this unbounded channel does not drop events.
    /// </summary>
    private readonly Channel<AgentEvent> _events = Channel.CreateUnbounded<AgentEvent>();
    /// <summary>
    /// Filled by CreateSessionAsync, and also by SendPromptAsync when it gets an unknown session
    /// id.
    /// </summary>
    private readonly ConcurrentDictionary<string, CliSession> _sessions = new();
    /// <summary>
    /// Holds only the latest turn's process per session; a second prompt on the same session
    /// overwrites the first turn's entry.
    /// </summary>
    private readonly ConcurrentDictionary<string, Process> _running = new();

    /// <summary>
    /// Web defaults give camelCase property names in the serialized payloads.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// Serializes with the runtime type, so the properties of the concrete payload record are
    /// written, not just those declared on Payload.
    /// </summary>
    private static JsonElement Payload(Payload payload) =>
        JsonSerializer.SerializeToElement(payload, payload.GetType(), Json);

    /// <summary>The declared options this adapter materialises.</summary>
    public CliAgentOptions Options => _options;

    public AgentCapabilities Capabilities { get; } = new(
        true, true, true, false, false, false, false, false, false, true, false, false, false, false, false, false, false);

    /// <inheritdoc />
    public string Kind => string.IsNullOrWhiteSpace(_options.Id) ? "cli" : _options.Id!;

    /// <inheritdoc />
    public Task<AgentHandshake> ProbeAsync(CancellationToken cancellationToken)
    {
        // The command just needs to be locatable on PATH (or exist).
        if (!AcpCatalog.IsOnPath(_options.Command) && !File.Exists(_options.Command))
        {
            // Same lookup as GetAuthStatusAsync, but a missing command makes the probe fail with
            // an exception instead of returning a status.
            throw new InvalidOperationException($"Command not found: {_options.Command}");
        }

        return Task.FromResult(new AgentHandshake(Kind, "cli", null, Capabilities));
    }

    /// <inheritdoc />
    public Task<AgentAuthStatus> GetAuthStatusAsync(CancellationToken cancellationToken)
    {
        // Being found on PATH or as a file is treated as ready; no actual login state of the CLI
        // is checked.
        var ok = AcpCatalog.IsOnPath(_options.Command) || File.Exists(_options.Command);
        return Task.FromResult(ok
            ? AgentAuthStatus.Ready(reason: "CLI disponible.")
            : AgentAuthStatus.LoginRequired($"No se encontró el comando {_options.Command}.", _options.Command));
    }

    /// <inheritdoc />
    public Task<AgentLoginResult> BeginLoginAsync(CancellationToken cancellationToken)
    {
        // CLI login is interactive: open a terminal with the CLI when possible,
        // otherwise point the user at the command.
        var launched = AgentLoginLauncher.TryLaunch(_options.Command);
        // Whether a terminal opened only changes the message; the command is returned either way
        // so the caller can show it.
        return Task.FromResult(new AgentLoginResult(
            launched,
            launched ? "Se abrió una terminal con el CLI." : $"Ejecuta manualmente: {_options.Command}",
            _options.Command));
    }

    /// <inheritdoc />
    public Task<IReadOnlyList<ProjectRef>> ListProjectsAsync(CancellationToken cancellationToken) =>
        Task.FromResult<IReadOnlyList<ProjectRef>>(
            _options.Directories.Select(d => new ProjectRef(d, Path.GetFileName(d.TrimEnd('\\', '/')), d, null)).ToList());

    /// <inheritdoc />
    public Task<IReadOnlyList<SessionRef>> ListSessionsAsync(SessionQuery query, CancellationToken cancellationToken)
    {
        // The project filter is an exact string match on the session's directory, and Limit
        // applies after newest-first ordering, so a Limit of 2 over five matching sessions returns
        // the two most recently updated.
        var all = _sessions.Values
            .Where(s => query.ProjectExternalId is null || s.Cwd == query.ProjectExternalId)
            .OrderByDescending(s => s.UpdatedAt)
            .Take(query.Limit)
            .Select(ToRef)
            .ToList();
        return Task.FromResult<IReadOnlyList<SessionRef>>(all);
    }

    /// <inheritdoc />
    public Task<SessionRef> CreateSessionAsync(CreateSessionRequest request, CancellationToken cancellationToken)
    {
        // Yields "cli_" plus the first 12 hex digits of a hyphen-free GUID, e.g. a 16-character
        // id.
        var id = $"cli_{Guid.NewGuid().ToString("N")[..12]}";
        var state = new CliSession
        {
            Id = id,
            Cwd = request.ProjectDirectory,
            Title = string.IsNullOrWhiteSpace(request.Title) ? "Sesión" : request.Title!,
        };
        _sessions[id] = state;
        return Task.FromResult(ToRef(state));
    }

    /// <inheritdoc />
    public Task SendPromptAsync(string sessionId, PromptInput prompt, CancellationToken cancellationToken)
    {
        // An unknown id gets a new session with an empty Cwd, so the process below starts without
        // a working directory being set.
        var state = _sessions.GetOrAdd(sessionId, id => new CliSession { Id = id });
        state.Status = "running";
        state.UpdatedAt = DateTimeOffset.UtcNow;

        _events.Writer.TryWrite(new AgentEvent(
            Guid.NewGuid().ToString("N"), sessionId, 0, DateTimeOffset.UtcNow,
            AgentEventKind.StatusChanged, false, Payload(new StatusChanged("running"))));

        // Decide how to feed the prompt: as an argument placeholder or stdin.
        var argv = _options.Args.ToList();
        // If any argument contains {prompt}, the text is put into every such argument and stdin is
        // left unwritten; e.g. Args ["-p", "{prompt}"] with "fix bug" becomes ["-p", "fix bug"].
        // Otherwise the text goes to stdin.
        var usePromptArg = argv.Any(a => a.Contains("{prompt}", StringComparison.Ordinal));
        if (usePromptArg)
        {
            argv = argv.Select(a => a.Replace("{prompt}", prompt.Text)).ToList();
        }

        // Stdin is redirected in both modes; in argument mode this class never writes or closes
        // it.
        var psi = new ProcessStartInfo
        {
            FileName = AcpCatalog.ResolveExecutable(_options.Command),
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            RedirectStandardInput = true,
            UseShellExecute = false,
            CreateNoWindow = true,
        };
        ProcessEnvironment.Apply(psi, _sandbox, _secrets);
        AgentPlatform.Agents.Abstractions.CliProcess.WithUtf8(psi);
        // The sandbox may map the session directory to another path; a blank or nonexistent result
        // leaves WorkingDirectory empty, so the child starts in this process's current directory.
        var workdir = _sandbox?.ResolveWorkdir(state.Cwd) ?? state.Cwd;
        if (!string.IsNullOrWhiteSpace(workdir) && Directory.Exists(workdir))
        {
            psi.WorkingDirectory = workdir;
        }

        foreach (var a in argv)
        {
            // ArgumentList passes each element as one argument, so spaces or quotes in the prompt
            // need no escaping.
            psi.ArgumentList.Add(a);
        }

        // The turn runs without a cancellation token and SendPromptAsync returns at once; its
        // outcome is reported only through the channel, and it ends when the process exits or is
        // killed.
        _ = Task.Run(async () =>
        {
            // Collects all stdout lines for the final message text and for the exit-code check.
            var output = new StringBuilder();
            Process? process = null;
            try
            {
                process = new Process { StartInfo = psi, EnableRaisingEvents = true };
                if (!process.Start())
                {
                    throw new InvalidOperationException($"No se pudo iniciar {_options.Command}");
                }

                // Registered only after a successful start, so InterruptAsync cannot find a turn
                // that is still starting.
                _running[sessionId] = process;
                // Stderr is redirected, and a redirected stream that nobody reads can fill and
                // block the child; reading it is left to DrainStderr with the logger.
                AgentPlatform.Agents.Abstractions.CliProcess.DrainStderr(process, _logger);

                if (!usePromptArg)
                {
                    // Closing stdin after the write signals end of input; a CLI that reads until
                    // end of input would otherwise wait forever.
                    await process.StandardInput.WriteAsync(prompt.Text);
                    await process.StandardInput.FlushAsync();
                    process.StandardInput.Close();
                }

                // One id is shared by every delta and the completed event, so consumers can join
                // them into one message.
                var messageId = "cli-" + Guid.NewGuid().ToString("N");
                string? line;
                // ReadLineAsync strips line endings and returns null at end of output, so each
                // delta re-adds "\n" to keep the concatenated deltas equal to the text.
                while ((line = await process.StandardOutput.ReadLineAsync()) is not null)
                {
                    output.AppendLine(line);
                    _events.Writer.TryWrite(new AgentEvent(
                        Guid.NewGuid().ToString("N"), sessionId, 0, DateTimeOffset.UtcNow,
                        AgentEventKind.MessageDelta, false,
                        Payload(new MessageDelta(messageId, line + "\n"))));
                }

                // Stdout can end before the process exits; waiting makes ExitCode available below.
                await process.WaitForExitAsync();
                // Removes the entry only if it still points at this process, so a newer turn's
                // entry is left in place.
                _running.TryRemove(KeyValuePair.Create(sessionId, process));

                // A newer turn on the same session that is still running keeps it running.
                state.Status = _running.ContainsKey(sessionId) ? "running" : "idle";
                state.UpdatedAt = DateTimeOffset.UtcNow;
                // The completed text is the whole output minus trailing whitespace, even when the
                // exit code is nonzero.
                _events.Writer.TryWrite(new AgentEvent(
                    Guid.NewGuid().ToString("N"), sessionId, 0, DateTimeOffset.UtcNow,
                    AgentEventKind.MessageCompleted, true,
                    Payload(new MessageCompleted(messageId, output.ToString().TrimEnd()))));

                // An Error event is added only when the CLI failed and printed nothing; e.g. exit
                // code 1 with output yields completion text and a "failed" session result but no
                // Error.
                if (process.ExitCode != 0 && string.IsNullOrWhiteSpace(output.ToString()))
                {
                    _events.Writer.TryWrite(new AgentEvent(
                        Guid.NewGuid().ToString("N"), sessionId, 0, DateTimeOffset.UtcNow,
                        AgentEventKind.Error, true,
                        Payload(new ErrorPayload($"El CLI salió con código {process.ExitCode}."))));
                }

                // "succeeded" only for exit code 0; any other code, including one from a killed
                // process, reports "failed".
                _events.Writer.TryWrite(new AgentEvent(
                    Guid.NewGuid().ToString("N"), sessionId, 0, DateTimeOffset.UtcNow,
                    AgentEventKind.SessionCompleted, true,
                    Payload(new SessionCompleted(process.ExitCode == 0 ? "succeeded" : "failed", null))));

                // Disposal on the success path; the catch block disposes on every failing path.
                process.Dispose();
            }
            catch (Exception ex)
            {
                // Only this turn's entry is removed, and its process is stopped and released.
                if (process is not null) _running.TryRemove(KeyValuePair.Create(sessionId, process));
                // Kill errors are ignored, since the process may have exited already or never
                // started, where HasExited itself throws.
                try { if (process is not null && !process.HasExited) process.Kill(entireProcessTree: true); } catch { }
                process?.Dispose();
                state.Status = "idle";
                _logger.LogWarning(ex, "CLI agent {Kind} failed", Kind);

                // An Error event with the exception message comes first, then a "failed" session
                // result carrying the same message.
                _events.Writer.TryWrite(new AgentEvent(
                    Guid.NewGuid().ToString("N"), sessionId, 0, DateTimeOffset.UtcNow,
                    AgentEventKind.Error, true, Payload(new ErrorPayload(ex.Message))));
                _events.Writer.TryWrite(new AgentEvent(
                    Guid.NewGuid().ToString("N"), sessionId, 0, DateTimeOffset.UtcNow,
                    AgentEventKind.SessionCompleted, true,
                    Payload(new SessionCompleted("failed", ex.Message))));
            }
        }, CancellationToken.None);

        return Task.CompletedTask;
    }

    /// <inheritdoc />
    public async IAsyncEnumerable<AgentEvent> StreamEventsAsync(
        EventStreamOptions? options,
        [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken cancellationToken)
    {
        // The options argument is unused; events of all sessions come from one channel, and if
        // several streams read at once each event reaches only one of them.
        await foreach (var ev in _events.Reader.ReadAllAsync(cancellationToken))
        {
            yield return ev;
        }
    }

    /// <inheritdoc />
    public Task InterruptAsync(string sessionId, CancellationToken cancellationToken)
    {
        // Removing the entry first makes the background task's own removal a no-op; the killed
        // process then ends its output, and that task still emits completion and session events
        // with a status based on the exit code.
        if (_running.TryRemove(sessionId, out var process))
        {
            try
            {
                if (!process.HasExited)
                {
                    process.Kill(entireProcessTree: true);
                }
            }
            catch
            {
                // best effort
            }
        }

        return Task.CompletedTask;
    }

    /// <inheritdoc />
    public Task<IReadOnlyList<string>> ListActiveSessionIdsAsync(CancellationToken cancellationToken) =>
        Task.FromResult<IReadOnlyList<string>>(
            _sessions.Values.Where(s => s.Status == "running").Select(s => s.Id).ToList());

    /// <inheritdoc />
    public Task<SessionSnapshot> GetSnapshotAsync(string sessionId, CancellationToken cancellationToken)
    {
        // An unknown id gets a snapshot of a fresh session that is not stored; no message history
        // is kept, so the lists are always empty.
        var state = _sessions.TryGetValue(sessionId, out var existing)
            ? existing
            : new CliSession { Id = sessionId };

        return Task.FromResult(new SessionSnapshot(
            ToRef(state),
            Array.Empty<SessionMessageSnapshot>(),
            Array.Empty<ToolInvocationSnapshot>(),
            null,
            false,
            0));
    }

    /// <inheritdoc />
    public Task<SessionSnapshot?> LoadSessionAsync(
        string sessionId,
        string? projectDirectory,
        CancellationToken cancellationToken) =>
        Task.FromResult<SessionSnapshot?>(null);

    /// <inheritdoc />
    public Task<IReadOnlyList<AgentPermissionRequest>> ListPendingPermissionsAsync(
        string sessionId, string? directory, CancellationToken cancellationToken) =>
        Task.FromResult<IReadOnlyList<AgentPermissionRequest>>(Array.Empty<AgentPermissionRequest>());

    /// <inheritdoc />
    public Task ReplyPermissionAsync(
        string sessionId, string permissionId, AgentPermissionDecision decision, string? directory, CancellationToken cancellationToken) =>
        Task.CompletedTask;

    /// <inheritdoc />
    public Task<IReadOnlyList<AgentFormRequest>> ListPendingFormsAsync(CancellationToken cancellationToken) =>
        Task.FromResult<IReadOnlyList<AgentFormRequest>>(Array.Empty<AgentFormRequest>());

    /// <inheritdoc />
    public Task ReplyFormAsync(string sessionId, string formId, string? answerJson, string? directory, CancellationToken cancellationToken) =>
        Task.CompletedTask;

    /// <inheritdoc />
    public Task SetModelAsync(string sessionId, string providerId, string modelId, string? variant, CancellationToken cancellationToken) =>
        Task.CompletedTask;

    /// <inheritdoc />
    public Task<IReadOnlyList<AgentMode>> ListModesAsync(CancellationToken cancellationToken) =>
        Task.FromResult<IReadOnlyList<AgentMode>>(Array.Empty<AgentMode>());

    /// <inheritdoc />
    public Task SetModeAsync(string sessionId, string modeId, CancellationToken cancellationToken) =>
        Task.CompletedTask;

    /// <inheritdoc />
    public Task<IReadOnlyList<ModelInfo>> ListModelsAsync(CancellationToken cancellationToken) =>
        Task.FromResult<IReadOnlyList<ModelInfo>>(Array.Empty<ModelInfo>());

    /// <inheritdoc />
    public Task<IReadOnlyList<AgentPermissionPolicy>> GetPermissionPolicyAsync(string? directory, CancellationToken cancellationToken) =>
        Task.FromResult<IReadOnlyList<AgentPermissionPolicy>>(Array.Empty<AgentPermissionPolicy>());

    /// <summary>
    /// Token usage is always zero, and the first timestamp is taken at call time instead of being
    /// stored on the session.
    /// </summary>
    private SessionRef ToRef(CliSession s) =>
        new(s.Id, s.Title, s.Cwd, Kind, null, s.Status, null, new TokenUsage(0, 0, 0, 0, 0, 0), DateTimeOffset.UtcNow, s.UpdatedAt);

    /// <inheritdoc />
    public ValueTask DisposeAsync()
    {
        // Kills every tracked process but does not dispose them; each background task still sees
        // end of output and disposes its own process.
        foreach (var process in _running.Values)
        {
            try
            {
                if (!process.HasExited)
                {
                    process.Kill(entireProcessTree: true);
                }
            }
            catch
            {
            }
        }

        // Clearing lets InterruptAsync calls after disposal find nothing to kill.
        _running.Clear();
        return ValueTask.CompletedTask;
    }

    /// <summary>
    /// Mutable per-session state; Status is only ever set to "running" or "idle" by this adapter,
    /// and ListActiveSessionIdsAsync relies on the "running" value.
    /// </summary>
    private sealed class CliSession
    {
        public string Id { get; set; } = string.Empty;
        public string Cwd { get; set; } = string.Empty;
        public string Title { get; set; } = "Sesión";
        public string Status { get; set; } = "idle";
        public DateTimeOffset UpdatedAt { get; set; } = DateTimeOffset.UtcNow;
    }
}
