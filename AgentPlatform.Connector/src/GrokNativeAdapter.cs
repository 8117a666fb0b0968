/*
 * Runs the Grok command-line tool as one child process per prompt and turns each line of its JSON
 * output into AgentEvents on a single channel shared by all sessions. Sessions live only in the
 * in-memory _sessions map. Each turn builds its arguments from the options and the session's
 * stored state, then reads the process on a background task. That task saves the CLI's own session
 * id from the End signal so the next turn can resume with -r. Running processes are tracked per
 * session so InterruptAsync and DisposeAsync can kill them, and callers read results only through
 * StreamEventsAsync.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Runtime.CompilerServices;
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
/// Grok CLI subprocess adapter. One <c>grok -p … --output-format streaming-json</c>
/// process per turn; session continuity via <c>-r</c> global flag with the CLI's session id.
/// </summary>
public sealed class GrokNativeAdapter : IAgentAdapter, IAsyncDisposable
{
    /// <summary>
    /// Web defaults give camelCase property names to every payload serialized into an event.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    private readonly GrokNativeOptions _options;
    private readonly ILogger _logger;
    private readonly SandboxGuard? _sandbox;
    private readonly IReadOnlyDictionary<string, string>? _secrets;
    /// <summary>
    /// Unbounded, so TryWrite never drops an event for lack of room. Events from every session
    /// share this channel and are told apart by their session id field.
    /// </summary>
    private readonly Channel<AgentEvent> _events = Channel.CreateUnbounded<AgentEvent>();
    /// <summary>
    /// Keyed by the adapter's own session id, not the CLI's. Contents exist only in memory for the
    /// lifetime of this adapter.
    /// </summary>
    private readonly ConcurrentDictionary<string, GrokSession> _sessions = new();
    /// <summary>
    /// Holds at most one process per session id. A second prompt on the same session overwrites the
    /// entry, so InterruptAsync then reaches only the newer process.
    /// </summary>
    private readonly ConcurrentDictionary<string, Process> _running = new();

    public GrokNativeAdapter(GrokNativeOptions options, ILogger logger, SandboxGuard? sandbox = null, IReadOnlyDictionary<string, string>? secrets = null)
    {
        _options = options;
        _logger = logger;
        _sandbox = sandbox;
        _secrets = secrets;
    }

    /// <summary>
    /// A blank or whitespace Id falls back to "grok".
    /// </summary>
    public string Kind => string.IsNullOrWhiteSpace(_options.Id) ? "grok" : _options.Id!;
    public AgentCapabilities Capabilities { get; } = new(
        Sessions: true,
        Attachments: true,
        Permissions: true,
        Forms: true,
        Compaction: false);

    public async Task<AgentHandshake> ProbeAsync(CancellationToken cancellationToken)
    {
        // The command may be either a name found on PATH or an existing file path. If it is
        // neither, the probe throws instead of returning a handshake.
        if (!AcpCatalog.IsOnPath(_options.Command) && !File.Exists(_options.Command))
        {
            throw new InvalidOperationException($"Command not found: {_options.Command}");
        }

        // If the version can't be read, the handshake reports "grok" as its version text.
        var version = await TryVersionAsync(cancellationToken);
        return new AgentHandshake(Kind, version ?? "grok", null, Capabilities);
    }

    public Task<AgentAuthStatus> GetAuthStatusAsync(CancellationToken cancellationToken)
    {
        // Only checks that the executable can be found, not whether the user is signed in. The
        // messages are user-facing Spanish text.
        var exists = AcpCatalog.IsOnPath(_options.Command) || File.Exists(_options.Command);
        return Task.FromResult(exists
            ? AgentAuthStatus.Ready(reason: "Grok CLI disponible.")
            : AgentAuthStatus.LoginRequired($"No se encontró {_options.Command}. Instálalo o inicia sesión.", $"{_options.Command} login"));
    }

    public Task<AgentLoginResult> BeginLoginAsync(CancellationToken cancellationToken)
    {
        var cmd = LoginCommand;
        // The command string is returned whether or not the launch worked, so the caller can show
        // it for manual use.
        var launched = AgentLoginLauncher.TryLaunch(cmd);
        return Task.FromResult(new AgentLoginResult(launched, launched
            ? "Se abrio una terminal con Grok. Inicia sesion y vuelve."
            : $"Ejecuta manualmente: {cmd}", cmd));
    }

    public string LoginCommand => $"{_options.Command} login";

    /// <summary>
    /// Runs the command with --version and returns the first stdout line, trimmed. Any exception,
    /// including cancellation, yields null.
    /// </summary>
    private async Task<string?> TryVersionAsync(CancellationToken cancellationToken)
    {
        try
        {
            var psi = new ProcessStartInfo
            {
                FileName = AcpCatalog.ResolveExecutable(_options.Command),
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true,
            };
            CliProcess.WithUtf8(psi);
            psi.ArgumentList.Add("--version");
            using var process = Process.Start(psi);
            if (process is null)
            {
                return null;
            }

            // Stdout is read to the end before waiting for exit, so the child can't stall on a
            // full output pipe while it is being awaited.
            CliProcess.DrainStderr(process);
            var output = await process.StandardOutput.ReadToEndAsync(cancellationToken);
            await process.WaitForExitAsync(cancellationToken);
            // Example: output "abc\r\ndef\n" trims to "abc\r\ndef", splits into "abc\r" and "def",
            // and the first part trims to "abc".
            return output.Trim().Split('\n').FirstOrDefault()?.Trim();
        }
        catch
        {
            return null;
        }
    }

    public Task<IReadOnlyList<ProjectRef>> ListProjectsAsync(CancellationToken cancellationToken)
    {
        // Each configured directory becomes a project whose id and path are the directory itself.
        // Trailing separators are trimmed first so "C:\work\app\" is named "app" rather than an
        // empty string.
        return Task.FromResult<IReadOnlyList<ProjectRef>>(_options.Directories
            .Select(d => new ProjectRef(d, Path.GetFileName(d.TrimEnd('\\', '/')), d, null))
            .ToList());
    }

    public Task<IReadOnlyList<SessionRef>> ListSessionsAsync(SessionQuery query, CancellationToken cancellationToken)
    {
        // Matches Cwd to the project id by exact string comparison, sorts newest UpdatedAt first,
        // then caps the result at Limit. A Limit of zero or less gives an empty list.
        var list = _sessions.Values
            .Where(s => query.ProjectExternalId is null || s.Cwd == query.ProjectExternalId)
            .OrderByDescending(s => s.UpdatedAt)
            .Take(query.Limit)
            .Select(ToRef)
            .ToList();
        return Task.FromResult<IReadOnlyList<SessionRef>>(list);
    }

    public Task<SessionRef> CreateSessionAsync(CreateSessionRequest request, CancellationToken cancellationToken)
    {
        // Example id: "grok_3f2a9c1b7d4e", which is the prefix plus the first 12 hex characters of
        // a GUID. This id is local only; the CLI's own id is kept separately in CliSessionId.
        var id = "grok_" + Guid.NewGuid().ToString("N")[..12];
        var state = new GrokSession
        {
            Id = id,
            Cwd = request.ProjectDirectory,
            Title = string.IsNullOrWhiteSpace(request.Title) ? "Sesión" : request.Title!,
        };
        _sessions[id] = state;
        return Task.FromResult(ToRef(state));
    }

    public Task SendPromptAsync(string sessionId, PromptInput prompt, CancellationToken cancellationToken)
    {
        // An id not made by CreateSessionAsync gets a new session with an empty Cwd. That turn
        // then runs with no --cwd and no working directory unless the sandbox supplies one.
        var state = _sessions.GetOrAdd(sessionId, id => new GrokSession { Id = id });
        state.Status = "running";
        state.UpdatedAt = DateTimeOffset.UtcNow;
        // Queued synchronously before the process starts, so this status event comes before every
        // other event of the turn.
        _events.Writer.TryWrite(new AgentEvent(
            EventId(),
            sessionId,
            0,
            DateTimeOffset.UtcNow,
            AgentEventKind.StatusChanged,
            false,
            JsonSerializer.SerializeToElement(new StatusChanged("running"), Json),
            null));

        // The sandbox may map the session directory to another one. A blank result falls back to
        // the session's own Cwd.
        var boundCwd = _sandbox?.ResolveWorkdir(state.Cwd);
        var workDir = !string.IsNullOrWhiteSpace(boundCwd) ? boundCwd : state.Cwd;
        var psi = new ProcessStartInfo
        {
            FileName = AcpCatalog.ResolveExecutable(_options.Command),
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true,
        };

        // Configured arguments come first, ahead of every per-turn flag.
        foreach (var arg in _options.Args)
        {
            psi.ArgumentList.Add(arg);
        }

        // Only present after an earlier turn's End signal stored a CLI session id. The first turn
        // therefore starts a fresh CLI session.
        if (!string.IsNullOrWhiteSpace(state.CliSessionId))
        {
            psi.ArgumentList.Add("-r");
            psi.ArgumentList.Add(state.CliSessionId!);
        }

        psi.ArgumentList.Add("-p");
        // ArgumentList passes the prompt as one argument, so spaces and quotes in it need no
        // escaping.
        psi.ArgumentList.Add(prompt.Text);
        psi.ArgumentList.Add("--output-format");
        psi.ArgumentList.Add("streaming-json");
        if (!string.IsNullOrWhiteSpace(workDir))
        {
            psi.ArgumentList.Add("--cwd");
            psi.ArgumentList.Add(workDir);
        }

        // A model chosen through SetModelAsync for this session wins over the configured default.
        var model = !string.IsNullOrWhiteSpace(state.Model) ? state.Model : _options.Model;
        if (!string.IsNullOrWhiteSpace(model))
        {
            psi.ArgumentList.Add("-m");
            psi.ArgumentList.Add(model!);
        }

        if (!string.IsNullOrWhiteSpace(_options.PermissionMode))
        {
            psi.ArgumentList.Add("--permission-mode");
            psi.ArgumentList.Add(_options.PermissionMode!);
        }

        // Apply configured env secrets (the connector keeps secrets local, never in the messagebus).
        ProcessEnvironment.Apply(psi, _sandbox, _secrets);
        CliProcess.WithUtf8(psi);
        // --cwd is passed even when the directory is missing, but the process working directory is
        // set only for a directory that exists.
        if (!string.IsNullOrWhiteSpace(workDir) && Directory.Exists(workDir))
        {
            psi.WorkingDirectory = workDir!;
        }

        // Fire-and-forget: the method returns before the process runs, and it passes
        // CancellationToken.None. The caller's token therefore doesn't stop the turn; only
        // InterruptAsync or DisposeAsync do. Every exception is caught inside, so the discarded
        // task doesn't end faulted.
        _ = Task.Run(async () =>
        {
            // One message id is shared by every text and reasoning delta of the turn and by its
            // final MessageCompleted.
            var messageId = "grok-" + Guid.NewGuid().ToString("N");
            // Collects only Text signals; reasoning never enters the final message.
            var fullText = new StringBuilder();
            var hadError = false;
            Process? process = null;
            try
            {
                process = new Process { StartInfo = psi, EnableRaisingEvents = true };
                if (!process.Start())
                {
                    throw new InvalidOperationException($"No se pudo iniciar {_options.Command}");
                }

                // Registered only after a successful start, and it replaces any earlier process
                // stored for this session.
                _running[sessionId] = process;
                CliProcess.DrainStderr(process, _logger);

                string? line;
                // Reads until stdout closes. A process killed by InterruptAsync also ends this
                // loop, and the normal completion steps below then run.
                while ((line = await process.StandardOutput.ReadLineAsync()) is not null)
                {
                    // Lines for which the parser returns null are skipped without any event.
                    var sig = GrokNdjsonParser.ParseLine(line);
                    if (sig is null)
                    {
                        continue;
                    }

                    switch (sig.Kind)
                    {
                        case GrokSignalKind.Text:
                            fullText.Append(sig.Text);
                            _events.Writer.TryWrite(new AgentEvent(
                                EventId(),
                                sessionId,
                                0,
                                DateTimeOffset.UtcNow,
                                AgentEventKind.MessageDelta,
                                false,
                                JsonSerializer.SerializeToElement(new MessageDelta(messageId, sig.Text ?? string.Empty), Json),
                                null));
                            break;
                        case GrokSignalKind.Reasoning:
                            _events.Writer.TryWrite(new AgentEvent(
                                EventId(),
                                sessionId,
                                0,
                                DateTimeOffset.UtcNow,
                                AgentEventKind.ReasoningDelta,
                                false,
                                JsonSerializer.SerializeToElement(new ReasoningDelta(messageId, sig.Text ?? string.Empty), Json),
                                null));
                            break;
                        // A signal without a tool call id gets a fresh random id. Its start,
                        // progress and completion events then can't be matched to each other.
                        case GrokSignalKind.ToolStarted:
                            _events.Writer.TryWrite(new AgentEvent(
                                EventId(),
                                sessionId,
                                0,
                                DateTimeOffset.UtcNow,
                                AgentEventKind.ToolStarted,
                                true,
                                JsonSerializer.SerializeToElement(new ToolStarted(sig.ToolCallId ?? EventId(), sig.ToolName ?? "tool", sig.InputJson), Json),
                                null));
                            break;
                        case GrokSignalKind.ToolProgress:
                            _events.Writer.TryWrite(new AgentEvent(
                                EventId(),
                                sessionId,
                                0,
                                DateTimeOffset.UtcNow,
                                AgentEventKind.ToolProgress,
                                true,
                                JsonSerializer.SerializeToElement(new ToolProgress(sig.ToolCallId ?? EventId(), sig.Text), Json),
                                null));
                            break;
                        case GrokSignalKind.ToolCompleted:
                            _events.Writer.TryWrite(new AgentEvent(
                                EventId(),
                                sessionId,
                                0,
                                DateTimeOffset.UtcNow,
                                AgentEventKind.ToolCompleted,
                                true,
                                JsonSerializer.SerializeToElement(new ToolCompleted(sig.ToolCallId ?? EventId(), sig.Text, null, Array.Empty<string>()), Json),
                                null));
                            break;
                        // Cost is always reported as zero here.
                        case GrokSignalKind.Usage:
                            _events.Writer.TryWrite(new AgentEvent(
                                EventId(),
                                sessionId,
                                0,
                                DateTimeOffset.UtcNow,
                                AgentEventKind.UsageSnapshot,
                                true,
                                JsonSerializer.SerializeToElement(new UsageSnapshot(sig.InputTokens, sig.OutputTokens, sig.ReasoningTokens, 0m), Json),
                                null));
                            break;
                        // End doesn't stop reading; it only stores the CLI session id for the next
                        // turn's -r. A blank id leaves the previous one in place.
                        case GrokSignalKind.End:
                            if (!string.IsNullOrWhiteSpace(sig.SessionId))
                            {
                                state.CliSessionId = sig.SessionId;
                            }

                            break;
                        // An Error signal doesn't stop the loop, but it marks the turn failed even
                        // if the exit code is zero.
                        case GrokSignalKind.Error:
                            hadError = true;
                            // The text is prefixed with the classifier's category in brackets,
                            // e.g. "[x] Grok error" when the signal has no text.
                            var msg = sig.Text ?? "Grok error";
                            _events.Writer.TryWrite(new AgentEvent(
                                EventId(),
                                sessionId,
                                0,
                                DateTimeOffset.UtcNow,
                                AgentEventKind.Error,
                                true,
                                JsonSerializer.SerializeToElement(new ErrorPayload($"[{AgentErrorClassifier.Classify(msg)}] {msg}"), Json),
                                null));
                            break;
                    }
                }

                // Waiting after stdout closes makes ExitCode valid for the outcome check below.
                await process.WaitForExitAsync();
                // Removes the entry only if it still holds this process, so a newer turn's process
                // stored under the same session stays tracked. After InterruptAsync the entry is
                // already gone and this does nothing.
                _running.TryRemove(KeyValuePair.Create(sessionId, process));
                state.Status = "idle";
                state.UpdatedAt = DateTimeOffset.UtcNow;
                // Sent even when the turn failed or produced no text. Trailing whitespace is
                // trimmed from the collected text.
                _events.Writer.TryWrite(new AgentEvent(
                    EventId(),
                    sessionId,
                    0,
                    DateTimeOffset.UtcNow,
                    AgentEventKind.MessageCompleted,
                    true,
                    JsonSerializer.SerializeToElement(new MessageCompleted(messageId, fullText.ToString().TrimEnd()), Json),
                    null));

                // Example: exit code 0 with no Error signal gives "succeeded" and a null reason.
                // Exit code 1, or any Error signal, gives "failed" with "CLI exit".
                var fail = hadError || process.ExitCode != 0;
                _events.Writer.TryWrite(new AgentEvent(
                    EventId(),
                    sessionId,
                    0,
                    DateTimeOffset.UtcNow,
                    AgentEventKind.SessionCompleted,
                    true,
                    JsonSerializer.SerializeToElement(new SessionCompleted(fail ? "failed" : "succeeded", fail ? "CLI exit" : null), Json),
                    null));
                process.Dispose();
            }
            catch (Exception ex)
            {
                // Ordering here differs from the normal path: UpdatedAt is left unchanged and no
                // MessageCompleted is sent, only an Error followed by a SessionCompleted with
                // status "failed". Listeners waiting for a final event still get SessionCompleted
                // on both paths.
                // Only this turn's entry is removed, and its process is stopped and released.
                if (process is not null) _running.TryRemove(KeyValuePair.Create(sessionId, process));
                // The process may exit between the check and the kill, so any exception from
                // killing is swallowed.
                try { if (process is not null && !process.HasExited) process.Kill(entireProcessTree: true); } catch { }
                process?.Dispose();
                // Resetting to idle drops the session from ListActiveSessionIdsAsync on this path
                // as well.
                state.Status = "idle";
                _logger.LogWarning(ex, "Grok native turn failed for {SessionId}", sessionId);
                _events.Writer.TryWrite(new AgentEvent(
                    EventId(),
                    sessionId,
                    0,
                    DateTimeOffset.UtcNow,
                    AgentEventKind.Error,
                    true,
                    JsonSerializer.SerializeToElement(new ErrorPayload($"[{AgentErrorClassifier.Classify(ex.Message)}] {ex.Message}"), Json),
                    null));
                _events.Writer.TryWrite(new AgentEvent(
                    EventId(),
                    sessionId,
                    0,
                    DateTimeOffset.UtcNow,
                    AgentEventKind.SessionCompleted,
                    true,
                    JsonSerializer.SerializeToElement(new SessionCompleted("failed", ex.Message), Json),
                    null));
            }
        }, CancellationToken.None);

        return Task.CompletedTask;
    }

    /// <summary>
    /// The options are ignored and events from every session are yielded unfiltered until
    /// cancellation. Channel items go to one reader each, so concurrent streams split the events
    /// between them.
    /// </summary>
    public async IAsyncEnumerable<AgentEvent> StreamEventsAsync(EventStreamOptions options, [EnumeratorCancellation] CancellationToken cancellationToken)
    {
        await foreach (var ev in _events.Reader.ReadAllAsync(cancellationToken))
        {
            yield return ev;
        }
    }

    public Task InterruptAsync(string sessionId, CancellationToken cancellationToken)
    {
        // Removing the entry first makes the turn's own removal a no-op. An unknown or idle
        // session does nothing. Status stays "running" until the background task sees stdout
        // close.
        if (_running.TryRemove(sessionId, out var p))
        {
            try
            {
                if (!p.HasExited)
                {
                    p.Kill(entireProcessTree: true);
                }
            }
            catch
            {
                // ignore
            }
        }

        return Task.CompletedTask;
    }

    public Task<IReadOnlyList<string>> ListActiveSessionIdsAsync(CancellationToken cancellationToken)
    {
        // Status is "running" from the start of SendPromptAsync until its background task ends the
        // turn.
        return Task.FromResult<IReadOnlyList<string>>(_sessions.Values.Where(s => s.Status == "running").Select(s => s.Id).ToList());
    }

    public Task<SessionSnapshot?> GetSnapshotAsync(string sessionId, CancellationToken cancellationToken)
    {
        // An unknown id gets a throwaway session that is not stored. The snapshot is never null
        // and its message and tool history are empty.
        var state = _sessions.TryGetValue(sessionId, out var s) ? s : new GrokSession { Id = sessionId };
        return Task.FromResult<SessionSnapshot?>(new SessionSnapshot(
            ToRef(state),
            Array.Empty<SessionMessageSnapshot>(),
            Array.Empty<ToolInvocationSnapshot>(),
            null,
            false,
            0));
    }

    public Task<SessionSnapshot?> LoadSessionAsync(string sessionId, string projectDirectory, CancellationToken cancellationToken)
    {
        // Returns null, so no stored history is ever loaded through this adapter.
        return Task.FromResult<SessionSnapshot?>(null);
    }

    public Task<IReadOnlyList<AgentPermissionRequest>> ListPendingPermissionsAsync(string sessionId, string? directory, CancellationToken cancellationToken)
        => Task.FromResult<IReadOnlyList<AgentPermissionRequest>>(Array.Empty<AgentPermissionRequest>());

    public Task ReplyPermissionAsync(string sessionId, string permissionId, AgentPermissionDecision decision, string? directory, CancellationToken cancellationToken)
        => Task.CompletedTask;

    public Task<IReadOnlyList<AgentFormRequest>> ListPendingFormsAsync(CancellationToken cancellationToken)
        => Task.FromResult<IReadOnlyList<AgentFormRequest>>(Array.Empty<AgentFormRequest>());

    public Task ReplyFormAsync(string sessionId, string formId, string answerJson, string? directory, CancellationToken cancellationToken)
        => Task.CompletedTask;

    /// <summary>
    /// providerId and variant are ignored. An unknown session id is created here so the choice is
    /// kept until its first turn.
    /// </summary>
    public Task SetModelAsync(string sessionId, string? providerId, string modelId, string? variant, CancellationToken cancellationToken)
    {
        // Next turn uses this model via -m (per-session override).
        var state = _sessions.GetOrAdd(sessionId, id => new GrokSession { Id = id });
        state.Model = modelId;
        state.UpdatedAt = DateTimeOffset.UtcNow;
        return Task.CompletedTask;
    }

    public Task<IReadOnlyList<AgentMode>> ListModesAsync(CancellationToken cancellationToken)
        => Task.FromResult<IReadOnlyList<AgentMode>>(Array.Empty<AgentMode>());

    public Task SetModeAsync(string sessionId, string modeId, CancellationToken cancellationToken)
        => Task.CompletedTask;

    public Task<IReadOnlyList<ModelInfo>> ListModelsAsync(CancellationToken cancellationToken)
    {
        return Task.FromResult(ReadCachedModels());
    }

    /// <summary>
    /// The cache file is read again on every call. It needs a "models" object; each of its
    /// properties is one model, whose fields may be wrapped in an "info" object. The id comes from
    /// a string "id" field, otherwise the property name, and the name falls back to the id.
    /// Example: {"models":{"m1":{"info":{"name":"One"}}}} gives id "m1" and name "One". Any read or
    /// parse failure returns an empty list.
    /// </summary>
    private static IReadOnlyList<ModelInfo> ReadCachedModels()
    {
        try
        {
            var cache = System.IO.Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                ".grok", "models_cache.json");
            if (!System.IO.File.Exists(cache))
            {
                return Array.Empty<ModelInfo>();
            }

            using var doc = System.Text.Json.JsonDocument.Parse(System.IO.File.ReadAllText(cache));
            if (!doc.RootElement.TryGetProperty("models", out var models)
                || models.ValueKind != System.Text.Json.JsonValueKind.Object)
            {
                return Array.Empty<ModelInfo>();
            }

            var list = new List<ModelInfo>();
            foreach (var prop in models.EnumerateObject())
            {
                var info = prop.Value.TryGetProperty("info", out var infoEl) && infoEl.ValueKind == System.Text.Json.JsonValueKind.Object
                    ? infoEl
                    : prop.Value;
                var modelId = info.TryGetProperty("id", out var idEl) && idEl.ValueKind == System.Text.Json.JsonValueKind.String
                    ? idEl.GetString()
                    : prop.Name;
                var name = info.TryGetProperty("name", out var nameEl) && nameEl.ValueKind == System.Text.Json.JsonValueKind.String
                    ? nameEl.GetString()
                    : null;
                // A property named "" with no id field would give a blank id, so it is skipped.
                if (string.IsNullOrWhiteSpace(modelId))
                {
                    continue;
                }

                // Every model is labelled with the same provider, "xai" / "xAI".
                list.Add(new ModelInfo("xai", "xAI", modelId!, name ?? modelId!, Array.Empty<string>(), 0));
            }

            return list;
        }
        catch
        {
            return Array.Empty<ModelInfo>();
        }
    }

    public Task<IReadOnlyList<AgentPermissionPolicy>> GetPermissionPolicyAsync(string? directory, CancellationToken cancellationToken)
        => Task.FromResult<IReadOnlyList<AgentPermissionPolicy>>(Array.Empty<AgentPermissionPolicy>());

    /// <summary>
    /// 32 lowercase hex characters with no dashes.
    /// </summary>
    private static string EventId() => Guid.NewGuid().ToString("N");

    /// <summary>
    /// Token usage is reported as all zeros, and the agent kind is "grok" even when Kind is
    /// configured differently.
    /// </summary>
    private static SessionRef ToRef(GrokSession s) => new(
        s.Id,
        s.Title,
        s.Cwd,
        "grok",
        null,
        s.Status,
        null,
        new TokenUsage(0, 0, 0, 0, 0, 0m),
        s.CreatedAt,
        s.UpdatedAt);

    /// <summary>
    /// Kills every tracked process tree and clears the map, without waiting for exit. Background
    /// tasks still see stdout close and write their final events to the channel.
    /// </summary>
    public ValueTask DisposeAsync()
    {
        foreach (var p in _running.Values)
        {
            try
            {
                if (!p.HasExited)
                {
                    p.Kill(entireProcessTree: true);
                }
            }
            catch
            {
                // ignore
            }
        }

        _running.Clear();
        return ValueTask.CompletedTask;
    }

    /// <summary>
    /// Mutable per-session state, written both by callers and by each turn's background task.
    /// </summary>
    private sealed class GrokSession
    {
        public string Id { get; set; } = string.Empty;
        public string Cwd { get; set; } = string.Empty;
        public string Title { get; set; } = "Sesión";
        public string Status { get; set; } = "idle";
        /// <summary>
        /// Set once at construction and never changed.
        /// </summary>
        public DateTimeOffset CreatedAt { get; } = DateTimeOffset.UtcNow;
        public DateTimeOffset UpdatedAt { get; set; } = DateTimeOffset.UtcNow;
        public string? Model { get; set; }
        /// <summary>
        /// The CLI's own session id, learned from an End signal and separate from Id. It stays null
        /// until a turn reports one.
        /// </summary>
        public string? CliSessionId { get; set; }
    }
}
