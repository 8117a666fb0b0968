/*
 * Runs a command-line agent as a one-shot child process for each prompt and turns its
 * newline-delimited JSON output into the platform's AgentEvent stream. Sessions exist only in an
 * in-memory dictionary. SendPromptAsync builds the argument list and starts the process on a
 * background task. That task writes one user message to stdin and reads stdout lines until a
 * result line arrives or the stream ends. Each line first goes through TryHandleControl, which
 * records permission requests in _permissions; ReplyPermissionAsync later answers them on the same
 * process's stdin, which it finds through _running. The external session id read from the output
 * is passed back with --resume on the next prompt, and all events from all sessions go into one
 * channel that StreamEventsAsync drains.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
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
/// Adapter for the native Claude Code CLI (<c>claude -p --output-format stream-json</c>).
/// Each prompt spawns a one-shot process; the process emits NDJSON we translate into the unified
/// contract. No ACP, no external server. Session continuity via <c>--resume &lt;session_id&gt;</c>.
/// </summary>
public sealed class ClaudeNativeAdapter(ClaudeNativeOptions options, ILogger logger, SandboxGuard? sandbox = null, IReadOnlyDictionary<string, string>? secrets = null) : IAgentAdapter
{
    /// <summary>
    /// Web defaults give camelCase property names to the payload records serialized into every
    /// event.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// Unbounded, so the TryWrite calls in the reading loop never wait for a consumer; events pile
    /// up here until StreamEventsAsync reads them.
    /// </summary>
    private readonly Channel<AgentEvent> _events = Channel.CreateUnbounded<AgentEvent>();
    /// <summary>
    /// Keyed by the adapter's own session id (the claude_ prefixed one), not by the id the CLI
    /// reports.
    /// </summary>
    private readonly ConcurrentDictionary<string, ClaudeSession> _sessions = new();
    /// <summary>
    /// Holds the live process of a session's current turn; a new prompt for the same session
    /// replaces the entry.
    /// </summary>
    private readonly ConcurrentDictionary<string, Process> _running = new();
    /// <summary>
    /// Keyed by the request id from a control_request line; the value keeps the owning session and
    /// the raw tool input so an allow reply can echo that input back.
    /// </summary>
    private readonly ConcurrentDictionary<string, PendingPermission> _permissions = new();
    /// <summary>
    /// One single-slot semaphore per session, created on first use, so concurrent permission
    /// replies never interleave their lines on the same stdin.
    /// </summary>
    private readonly ConcurrentDictionary<string, SemaphoreSlim> _writes = new();
    private readonly ClaudeNativeOptions _options = options;
    private readonly ILogger _logger = logger;
    private readonly SandboxGuard? _sandbox = sandbox;
    private readonly IReadOnlyDictionary<string, string>? _secrets = secrets;

    public AgentCapabilities Capabilities { get; } = new(true, true, true, true, true, false, true, true, true, true, false, true, true, true, false, true, true);

    /// <summary>
    /// Falls back to "claude" when the configured Id is null, empty or whitespace.
    /// </summary>
    public string Kind => string.IsNullOrWhiteSpace(_options.Id) ? "claude" : _options.Id!;

    public async Task<AgentHandshake> ProbeAsync(CancellationToken cancellationToken)
    {
        // A command counts as present when it is found on PATH or names an existing file;
        // otherwise the probe throws instead of returning a handshake.
        if (!AcpCatalog.IsOnPath(_options.Command) && !File.Exists(_options.Command))
        {
            throw new InvalidOperationException($"Command not found: {_options.Command}");
        }

        // A failed or empty version lookup yields null, and the handshake then reports "claude" as
        // its version text.
        var version = await TryVersionAsync(cancellationToken);
        return new AgentHandshake(Kind, version ?? "claude", null, Capabilities);
    }

    public Task<AgentAuthStatus> GetAuthStatusAsync(CancellationToken cancellationToken)
    {
        // Only checks that the command exists; login state is not inspected, so a present command
        // is always reported Ready.
        var onPath = AcpCatalog.IsOnPath(_options.Command) || File.Exists(_options.Command);
        return Task.FromResult(onPath
            ? AgentAuthStatus.Ready(reason: "Claude CLI disponible.")
            : AgentAuthStatus.LoginRequired($"No se encontró {_options.Command}. Instálalo o inicia sesión.", _options.Command));
    }

    public Task<AgentLoginResult> BeginLoginAsync(CancellationToken cancellationToken)
    {
        // Whether the launch worked only changes the message text; the command is returned either
        // way so the user can run it by hand.
        var launched = AgentLoginLauncher.TryLaunch(_options.Command);
        return Task.FromResult(new AgentLoginResult(
            launched,
            launched ? "Se abrió una terminal con Claude Code. Inicia sesión y vuelve." : $"Ejecuta manualmente: {_options.Command}",
            _options.Command));
    }

    /// <summary>
    /// Runs the command with --version and returns the first output line, trimmed. Every exception,
    /// cancellation included, is swallowed into null so a probe never fails because of the version
    /// lookup.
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
            // Process.Start can return null when no new process was started; that case also ends
            // in null.
            if (process is not null)
            {
                CliProcess.DrainStderr(process, _logger);
            }
            if (process is null)
            {
                return null;
            }
            var output = await process.StandardOutput.ReadToEndAsync(cancellationToken);
            await process.WaitForExitAsync(cancellationToken);
            // For output "1.0.5 (build)\nnote\n" the outer Trim and split give ["1.0.5 (build)",
            // "note"], and the first entry is returned.
            return output.Trim().Split('\n').FirstOrDefault()?.Trim();
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Each configured directory becomes one project whose id and path are the directory itself;
    /// trailing slashes are trimmed before taking the name, so "C:\work\app\" yields "app".
    /// </summary>
    public Task<IReadOnlyList<ProjectRef>> ListProjectsAsync(CancellationToken cancellationToken) =>
        Task.FromResult<IReadOnlyList<ProjectRef>>(_options.Directories
            .Select(d => new ProjectRef(d, Path.GetFileName(d.TrimEnd('\\', '/')), d, null)).ToList());

    public Task<IReadOnlyList<SessionRef>> ListSessionsAsync(SessionQuery query, CancellationToken cancellationToken)
    {
        // Only sessions created or prompted in this adapter instance appear. The project filter is
        // an exact string match on Cwd, and results are newest first, capped at query.Limit.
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
        // The id is "claude_" followed by the first 12 hex characters of a new GUID.
        var id = $"claude_{Guid.NewGuid().ToString("N")[..12]}";
        var state = new ClaudeSession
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
        // An unknown id gets a new session on the fly with an empty Cwd, so the turn runs without
        // a working directory and without a resume id.
        var state = _sessions.GetOrAdd(sessionId, id => new ClaudeSession { Id = id });
        state.Status = "running";
        state.UpdatedAt = DateTimeOffset.UtcNow;

        // Attachments are split by MIME prefix: images go inline as base64 in the stdin message,
        // and all other files go through AgentAttachments.Prepare.
        var images = prompt.Files?.Where(f => f.Mime.StartsWith("image/", StringComparison.OrdinalIgnoreCase)).ToList() ?? [];
        var others = prompt.Files?.Where(f => !f.Mime.StartsWith("image/", StringComparison.OrdinalIgnoreCase)).ToList() ?? [];
        // The returned text is what gets sent; a non-null directory is passed to the CLI with
        // --add-dir below.
        var (promptText, attachedDir) = AgentAttachments.Prepare(prompt.Text, others, state.Id, "@");

        // Emitted before the process exists, so clients see "running" even when the start later
        // fails and the catch block reports the failure.
        _events.Writer.TryWrite(new AgentEvent(EventId(), sessionId, 0, DateTimeOffset.UtcNow, AgentEventKind.StatusChanged, false,
            JsonSerializer.SerializeToElement(new StatusChanged("running"), Json)));

        var psi = new ProcessStartInfo
        {
            FileName = AcpCatalog.ResolveExecutable(_options.Command),
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            RedirectStandardInput = true,
            UseShellExecute = false,
            CreateNoWindow = true,
        };
        // Configured arguments come first; the per-session and streaming flags follow them.
        foreach (var arg in _options.Args)
        {
            psi.ArgumentList.Add(arg);
        }
        // A blank model or "default", in any letter case, adds no --model flag, so the CLI picks
        // its own model.
        if (!string.IsNullOrWhiteSpace(state.Model) && !string.Equals(state.Model, "default", StringComparison.OrdinalIgnoreCase))
        {
            psi.ArgumentList.Add("--model");
            psi.ArgumentList.Add(state.Model);
        }
        if (!string.IsNullOrWhiteSpace(_options.PermissionMode))
        {
            psi.ArgumentList.Add("--permission-mode");
            psi.ArgumentList.Add(_options.PermissionMode);
        }
        if (attachedDir is not null)
        {
            psi.ArgumentList.Add("--add-dir");
            psi.ArgumentList.Add(attachedDir);
        }

        // Interactive text mode: -p with JSON streaming both ways so permissions can be negotiated
        // over the same process (permission_prompt_tool=stdio).
        psi.ArgumentList.Add("--print");
        // stream-json on both sides lets the loop below read events line by line and lets control
        // responses be written back to the same stdin.
        psi.ArgumentList.Add("--output-format"); psi.ArgumentList.Add("stream-json");
        psi.ArgumentList.Add("--input-format"); psi.ArgumentList.Add("stream-json");
        psi.ArgumentList.Add("--verbose");
        psi.ArgumentList.Add("--permission-prompt-tool");
        psi.ArgumentList.Add("stdio");
        // ExternalId is filled in from a Session signal during an earlier turn; a session's first
        // turn has none and starts a fresh conversation.
        if (!string.IsNullOrWhiteSpace(state.ExternalId))
        {
            psi.ArgumentList.Add("--resume");
            psi.ArgumentList.Add(state.ExternalId!);
        }

        ProcessEnvironment.Apply(psi, _sandbox, _secrets);
        CliProcess.WithUtf8(psi);
        // The sandbox may map the session's directory to another path; the working directory is
        // only set when the result exists, otherwise the child inherits the current one.
        var workdir = _sandbox?.ResolveWorkdir(state.Cwd) ?? state.Cwd;
        if (!string.IsNullOrWhiteSpace(workdir) && Directory.Exists(workdir))
        {
            psi.WorkingDirectory = workdir;
        }

        // Fire-and-forget: SendPromptAsync returns as soon as the task is queued, and the outcome
        // is reported only through events. The caller's token is not passed, so only
        // InterruptAsync or DisposeAsync stop a turn.
        _ = Task.Run(async () =>
        {
            var acp = "claude-";
            // One message id per turn, shared by every text and reasoning delta and by the final
            // MessageCompleted.
            var messageId = string.Concat(acp, Guid.NewGuid().ToString("N"));
            var fullText = new StringBuilder();
            // Replaced by each Usage signal rather than summed, so it holds the latest figures the
            // CLI reported.
            var usage = new NormalizedUsage(0, 0, 0, 0, 0);
            var hadError = false;

            Process? process = null;
            try
            {
                process = new Process { StartInfo = psi, EnableRaisingEvents = true };
                // A false return is turned into an exception so it goes through the same failure
                // path as a launch error.
                if (!process.Start())
                {
                    throw new InvalidOperationException($"No se pudo iniciar {_options.Command}");
                }
                // Registered before stdin is written, so InterruptAsync and ReplyPermissionAsync
                // can reach the process while the turn runs.
                _running[sessionId] = process;
                CliProcess.DrainStderr(process, _logger);

                // The text block always comes first, followed by one base64 image block per image
                // attachment carrying its MIME type.
                var content = new List<object> { new { type = "text", text = promptText } };
                foreach (var image in images)
                {
                    content.Add(new { type = "image", source = new { type = "base64", media_type = image.Mime, data = Convert.ToBase64String(image.Content) } });
                }
                // Written as a single JSON line ending in a newline, as the stream-json input
                // format expects.
                var userMessage = JsonSerializer.Serialize(new { type = "user", message = new { role = "user", content } });
                await process.StandardInput.WriteAsync(userMessage + "\n");
                await process.StandardInput.FlushAsync();

                string? line;
                while ((line = await process.StandardOutput.ReadLineAsync()) is not null)
                {
                    // Control requests are consumed here and never reach the signal parser.
                    if (TryHandleControl(line, sessionId)) continue;
                    // A single output line can produce several signals, handled in order.
                    foreach (var signal in ClaudeStreamParser.ParseLine(line))
                    {
                    switch (signal.Kind)
                    {
                        case ClaudeSignalKind.Session:
                            // A blank session id is ignored, so a resume id learned earlier is
                            // kept.
                            if (!string.IsNullOrWhiteSpace(signal.SessionId)) state.ExternalId = signal.SessionId;
                            break;
                        case ClaudeSignalKind.Text:
                            fullText.Append(signal.Text);
                            _events.Writer.TryWrite(new AgentEvent(EventId(), sessionId, 0, DateTimeOffset.UtcNow, AgentEventKind.MessageDelta, false,
                                JsonSerializer.SerializeToElement(new MessageDelta(messageId, signal.Text ?? string.Empty), Json)));
                            break;
                        case ClaudeSignalKind.Reasoning:
                            _events.Writer.TryWrite(new AgentEvent(EventId(), sessionId, 0, DateTimeOffset.UtcNow, AgentEventKind.ReasoningDelta, false,
                                JsonSerializer.SerializeToElement(new ReasoningDelta(messageId, signal.Text ?? string.Empty), Json)));
                            break;
                        case ClaudeSignalKind.ToolUse:
                            // Without a call id from the CLI a fresh random id is used, so start
                            // and completion events only share an id when the CLI supplies one.
                            var callId = signal.ToolCallId ?? EventId();
                            _events.Writer.TryWrite(new AgentEvent(EventId(), sessionId, 0, DateTimeOffset.UtcNow, AgentEventKind.ToolStarted, true,
                                JsonSerializer.SerializeToElement(new ToolStarted(callId, signal.ToolName ?? "tool", signal.InputJson), Json)));
                            // Editing file tools (Edit/Write/MultiEdit/NotebookEdit) also surface a
                            // FileChanged event so the client can show the changed file.
                            if (FileChangeFor(signal.ToolName, signal.InputJson) is { } change)
                            {
                                _events.Writer.TryWrite(new AgentEvent(EventId(), sessionId, 0, DateTimeOffset.UtcNow, AgentEventKind.FileChanged, true,
                                    JsonSerializer.SerializeToElement(new FileChanged(change.Path, change.Op), Json)));
                            }
                            break;
                        case ClaudeSignalKind.ToolResult:
                            _events.Writer.TryWrite(new AgentEvent(EventId(), sessionId, 0, DateTimeOffset.UtcNow, AgentEventKind.ToolCompleted, true,
                                JsonSerializer.SerializeToElement(new ToolCompleted(signal.ToolCallId ?? EventId(), signal.Text, null, Array.Empty<string>()), Json)));
                            break;
                        case ClaudeSignalKind.Usage:
                            // A missing cost becomes 0. For signal values of 1200 input, 300
                            // output and 0.02 cost, the snapshot carries 1200, 300, a zero third
                            // field and 0.02.
                            usage = new NormalizedUsage(signal.InputTokens, signal.OutputTokens, signal.CacheReadTokens, signal.CacheWriteTokens, signal.CostUsd ?? 0);
                            _events.Writer.TryWrite(new AgentEvent(EventId(), sessionId, 0, DateTimeOffset.UtcNow, AgentEventKind.UsageUpdated, true,
                                JsonSerializer.SerializeToElement(new UsageSnapshot(usage.Input, usage.Output, 0, usage.Cost), Json)));
                            break;
                        case ClaudeSignalKind.Error:
                            // Set so the turn is reported as failed even if the process later
                            // exits with code 0.
                            hadError = true;
                            // Text falls back to the subtype and then to a fixed message; the
                            // classified kind is put in front, as in "[kind] text".
                            var errText = signal.Text ?? signal.Subtype ?? "Claude error";
                            var errKind = AgentErrorClassifier.Classify(errText);
                            _events.Writer.TryWrite(new AgentEvent(EventId(), sessionId, 0, DateTimeOffset.UtcNow, AgentEventKind.Error, true,
                                JsonSerializer.SerializeToElement(new ErrorPayload($"[{errKind}] {errText}"), Json)));
                            break;
                    }
                    }
                    // Stop reading once a terminal "result" event arrives.
                    if (line.Contains("\"type\":\"result\"", StringComparison.Ordinal))
                    {
                        break;
                    }
                }

                // End of this turn: close stdin so the interactive session exits cleanly.
                try { process.StandardInput.Close(); } catch { }
                // Waits with no timeout; stdin was closed just before so the process can finish.
                await process.WaitForExitAsync();
                // Removes the entry only if it still holds this turn's process, so a newer turn
                // registered for the same session keeps its entry.
                _running.TryRemove(KeyValuePair.Create(sessionId, process));
                // No process is left to answer this session's open permission requests.
                foreach (var open in _permissions.Where(p => p.Value.SessionId == sessionId)) _permissions.TryRemove(open.Key, out _);
                state.Status = "idle";
                state.UpdatedAt = DateTimeOffset.UtcNow;

                // Sent even when no text arrived, in which case the final text is empty.
                _events.Writer.TryWrite(new AgentEvent(EventId(), sessionId, 0, DateTimeOffset.UtcNow, AgentEventKind.MessageCompleted, true,
                    JsonSerializer.SerializeToElement(new MessageCompleted(messageId, fullText.ToString().TrimEnd()), Json)));
                // Fails on any error signal or a non-zero exit code; both cases carry the same
                // "CLI exit" reason.
                var failed = hadError || process.ExitCode != 0;
                _events.Writer.TryWrite(new AgentEvent(EventId(), sessionId, 0, DateTimeOffset.UtcNow, AgentEventKind.SessionCompleted, true,
                    JsonSerializer.SerializeToElement(new SessionCompleted(failed ? "failed" : "succeeded", failed ? "CLI exit" : null), Json)));
                process.Dispose();
            }
            catch (Exception ex)
            {
                // Status goes back to idle here but UpdatedAt is left untouched, unlike the
                // success path.
                // Only this turn's entry is removed, and its process is stopped and released.
                if (process is not null) _running.TryRemove(KeyValuePair.Create(sessionId, process));
                try { if (process is not null && !process.HasExited) process.Kill(entireProcessTree: true); } catch { }
                process?.Dispose();
                state.Status = "idle";
                _logger.LogWarning(ex, "Claude native turn failed for {SessionId}", sessionId);
                // The exception is reported twice: an Error event with the classified kind, then a
                // failed SessionCompleted carrying the raw message.
                _events.Writer.TryWrite(new AgentEvent(EventId(), sessionId, 0, DateTimeOffset.UtcNow, AgentEventKind.Error, true,
                    JsonSerializer.SerializeToElement(new ErrorPayload($"[{AgentErrorClassifier.Classify(ex.Message)}] {ex.Message}"), Json)));
                _events.Writer.TryWrite(new AgentEvent(EventId(), sessionId, 0, DateTimeOffset.UtcNow, AgentEventKind.SessionCompleted, true,
                    JsonSerializer.SerializeToElement(new SessionCompleted("failed", ex.Message), Json)));
            }
        }, CancellationToken.None);

        return Task.CompletedTask;
    }

    /// <summary>
    /// The options argument is not used. All sessions share one channel and each event is handed to
    /// only one reader, so two concurrent streams would split the events between them.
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
        // Removing the entry first means the background loop's own removal later finds nothing.
        // Killing the process ends its output, so the loop falls through to its normal completion
        // path, which reports failure when the exit code is non-zero.
        if (_running.TryRemove(sessionId, out var process))
        {
            try { if (!process.HasExited) process.Kill(entireProcessTree: true); } catch { }
        }
        return Task.CompletedTask;
    }

    public Task<IReadOnlyList<string>> ListActiveSessionIdsAsync(CancellationToken cancellationToken) =>
        Task.FromResult<IReadOnlyList<string>>(_sessions.Values.Where(s => s.Status == "running").Select(s => s.Id).ToList());

    public Task<SessionSnapshot> GetSnapshotAsync(string sessionId, CancellationToken cancellationToken)
    {
        // An unknown id gets a placeholder session that is not stored. Messages and tool lists are
        // always empty because no transcript is kept.
        var state = _sessions.TryGetValue(sessionId, out var current) ? current : new ClaudeSession { Id = sessionId };
        return Task.FromResult(new SessionSnapshot(
            ToRef(state),
            Array.Empty<SessionMessageSnapshot>(),
            Array.Empty<ToolInvocationSnapshot>(),
            // Permission requests are returned separately by ListPendingPermissionsAsync.
            null,
            false,
            0));
    }

    /// <summary>
    /// Always null: nothing outlives this adapter instance, so there is no stored session to load.
    /// </summary>
    public Task<SessionSnapshot?> LoadSessionAsync(string sessionId, string? projectDirectory, CancellationToken cancellationToken) =>
        Task.FromResult<SessionSnapshot?>(null);

    /// <summary>
    /// Detects a stream-json <c>control_request</c> from the CLI when
    /// <c>--permission-prompt-tool stdio</c> is active. Surfaces it as a
    /// <see cref="AgentEventKind.PermissionRequested"/> event and remembers the request id so
    /// <see cref="ReplyPermissionAsync"/> can answer it. Returns true when the line was a control
    /// request (handled), false otherwise.
    /// </summary>
    private bool TryHandleControl(string line, string sessionId)
    {
        // A cheap substring test keeps most output lines from being parsed twice.
        if (!line.Contains("control_request", StringComparison.Ordinal))
        {
            return false;
        }

        try
        {
            using var doc = JsonDocument.Parse(line);
            var root = doc.RootElement;
            if (root.ValueKind != JsonValueKind.Object || !root.TryGetProperty("request", out var request) || request.ValueKind != JsonValueKind.Object)
            {
                return false;
            }

            // The subtype is "permission" or "can_use_tool"; the request_id is read from the top
            // level first and from inside "request" as a fallback.
            var subtype = request.TryGetProperty("subtype", out var st) && st.ValueKind == JsonValueKind.String ? st.GetString() : null;
            if (subtype is not ("permission" or "can_use_tool"))
            {
                return false;
            }

            // Only string values count; a request id of any other JSON type is treated as missing.
            var requestId = root.TryGetProperty("request_id", out var rtop) && rtop.ValueKind == JsonValueKind.String ? rtop.GetString() : null;
            if (string.IsNullOrWhiteSpace(requestId) && request.TryGetProperty("request_id", out var rinnerId) && rinnerId.ValueKind == JsonValueKind.String)
            {
                requestId = rinnerId.GetString();
            }
            // Without a request id there would be nothing to answer with, so the line goes on to
            // the normal parser.
            if (string.IsNullOrWhiteSpace(requestId))
            {
                return false;
            }

            var toolName = request.TryGetProperty("tool_name", out var tn) && tn.ValueKind == JsonValueKind.String ? tn.GetString() ?? "tool" : "tool";
            // The input is taken from "input", then "tool_input", else "{}"; its raw text is kept
            // so an allow reply can send it back unchanged.
            var inputJson = request.TryGetProperty("input", out var input) ? input.GetRawText() : request.TryGetProperty("tool_input", out var tinput) ? tinput.GetRawText() : "{}";

            // A repeated request id replaces the earlier entry.
            _permissions[requestId] = new PendingPermission(sessionId, toolName, inputJson, DateTimeOffset.UtcNow);
            _events.Writer.TryWrite(new AgentEvent(EventId(), sessionId, 0, DateTimeOffset.UtcNow, AgentEventKind.PermissionRequested, true,
                JsonSerializer.SerializeToElement(new PermissionRequested(requestId, toolName, Array.Empty<string>(), null, $"Permiso para usar {toolName}"), Json)));
            _logger.LogInformation("Claude permission requested: {Tool} ({RequestId})", toolName, requestId);
            return true;
        }
        catch (JsonException)
        {
            // A line that mentions control_request but isn't valid JSON is handed on to the normal
            // signal parser.
            return false;
        }
    }

    /// <summary>
    /// The directory argument is not used. Entries stay listed until they are answered or their
    /// session's turn ends.
    /// </summary>
    public Task<IReadOnlyList<AgentPermissionRequest>> ListPendingPermissionsAsync(string sessionId, string? directory, CancellationToken cancellationToken)
    {
        var list = _permissions
            .Where(kv => kv.Value.SessionId == sessionId)
            .Select(kv => new AgentPermissionRequest(kv.Key, sessionId, kv.Value.ToolName, Array.Empty<string>(), null, $"Permiso para usar {kv.Value.ToolName}", kv.Value.CreatedAt))
            .ToList();
        return Task.FromResult<IReadOnlyList<AgentPermissionRequest>>(list);
    }

    public async Task ReplyPermissionAsync(string sessionId, string permissionId, AgentPermissionDecision decision, string? directory, CancellationToken cancellationToken)
    {
        // Removed before the process check, so an answer for a finished turn still clears the
        // request from the pending list.
        _permissions.TryRemove(permissionId, out var pending);
        // With no live process for the session the decision is dropped without any event.
        if (!_running.TryGetValue(sessionId, out var process) || process.HasExited) return;

        // Only Approve and Always count as allow; any other decision value is sent as a deny.
        var allow = decision is AgentPermissionDecision.Approve or AgentPermissionDecision.Always;
        // An allow sends the original tool input back as updatedInput; if the request id was
        // unknown, an empty object is sent instead.
        object inner = allow
            ? new { behavior = "allow", updatedInput = SafeInput(pending?.ToolInputJson) }
            : new { behavior = "deny", message = "El usuario denegó el permiso." };
        // The reply uses the request's own id so the CLI can match it to the waiting tool call.
        var message = JsonSerializer.Serialize(new
        {
            type = "control_response",
            response = new
            {
                subtype = "success",
                request_id = permissionId,
                response = inner,
            },
        });

        // Only one reply per session writes at a time, so each JSON message stays whole on its own
        // line.
        var gate = _writes.GetOrAdd(sessionId, _ => new SemaphoreSlim(1, 1));
        await gate.WaitAsync(cancellationToken);
        try
        {
            await process.StandardInput.WriteAsync(message + "\n");
            await process.StandardInput.FlushAsync();
        }
        catch (Exception ex)
        {
            // A failed write is only logged at debug level; the request has already been removed,
            // so the decision is lost.
            _logger.LogDebug("Could not send permission decision: {Message}", ex.Message);
        }
        finally
        {
            gate.Release();
        }
    }

    /// <summary>
    /// Returns a cloned root, so the element doesn't depend on the parsed document. Null, blank or
    /// invalid JSON all give an empty object.
    /// </summary>
    private static JsonElement SafeInput(string? json)
    {
        if (string.IsNullOrWhiteSpace(json))
        {
            return JsonDocument.Parse("{}").RootElement.Clone();
        }
        try
        {
            return JsonDocument.Parse(json).RootElement.Clone();
        }
        catch (JsonException)
        {
            return JsonDocument.Parse("{}").RootElement.Clone();
        }
    }

    public Task<IReadOnlyList<AgentFormRequest>> ListPendingFormsAsync(CancellationToken cancellationToken) =>
        Task.FromResult<IReadOnlyList<AgentFormRequest>>([]);

    public Task ReplyFormAsync(string sessionId, string formId, string answerJson, string? directory, CancellationToken cancellationToken) =>
        Task.CompletedTask;

    /// <summary>
    /// The model is only read when the next prompt builds its arguments, so a turn already running
    /// is unaffected; providerId and variant are not used.
    /// </summary>
    public Task SetModelAsync(string sessionId, string? providerId, string modelId, string? variant, CancellationToken cancellationToken)
    {
        var state = _sessions.GetOrAdd(sessionId, id => new ClaudeSession { Id = id });
        state.Model = modelId;
        state.UpdatedAt = DateTimeOffset.UtcNow;
        return Task.CompletedTask;
    }

    public Task<IReadOnlyList<AgentMode>> ListModesAsync(CancellationToken cancellationToken) =>
        Task.FromResult<IReadOnlyList<AgentMode>>([]);

    public Task SetModeAsync(string sessionId, string modeId, CancellationToken cancellationToken) => Task.CompletedTask;

    public Task<IReadOnlyList<ModelInfo>> ListModelsAsync(CancellationToken cancellationToken) =>
        Task.FromResult<IReadOnlyList<ModelInfo>>([]);

    public Task<IReadOnlyList<AgentPermissionPolicy>> GetPermissionPolicyAsync(string? directory, CancellationToken cancellationToken) =>
        Task.FromResult<IReadOnlyList<AgentPermissionPolicy>>([]);

    /// <summary>
    /// Kills each live process tree and clears the map; the background loops then see their output
    /// end and finish on their own.
    /// </summary>
    public ValueTask DisposeAsync()
    {
        foreach (var process in _running.Values)
        {
            try { if (!process.HasExited) process.Kill(entireProcessTree: true); } catch { }
        }
        _running.Clear();
        return ValueTask.CompletedTask;
    }

    /// <summary>
    /// 32 lowercase hex characters with no dashes.
    /// </summary>
    private static string EventId() => Guid.NewGuid().ToString("N");

    /// <summary>
    /// Maps a Claude tool call to a file-change path + op. Returns null for non-edit tools.
    /// </summary>
    public static (string Path, string Op)? FileChangeFor(string? toolName, string inputJson)
    {
        // Blank input is rejected before parsing, so no tool gets a change from empty input.
        if (string.IsNullOrWhiteSpace(toolName) || string.IsNullOrWhiteSpace(inputJson))
        {
            return null;
        }

        // Edit-style tools map to "modified", and whole-file writes map to "written"; any other
        // tool name yields null.
        string? op = toolName switch
        {
            "Edit" or "MultiEdit" or "NotebookEdit" or "str_replace_editor" => "modified",
            "Write" or "create_file" => "written",
            _ => null,
        };
        if (op is null)
        {
            return null;
        }

        try
        {
            using var doc = JsonDocument.Parse(inputJson);
            var root = doc.RootElement;
            // "file_path" wins over "path". Tool Write with input {"file_path":"a.txt"} yields
            // ("a.txt", "written"), while Edit with input {"old":"x"} yields null because no path
            // is found.
            string? path = root.TryGetProperty("file_path", out var fp) && fp.ValueKind == JsonValueKind.String ? fp.GetString()
                : root.TryGetProperty("path", out var p) && p.ValueKind == JsonValueKind.String ? p.GetString()
                : null;
            return string.IsNullOrWhiteSpace(path) ? null : (path, op);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// Token usage is always zero and the creation time is the moment of the call, not when the
    /// session was made.
    /// </summary>
    private static SessionRef ToRef(ClaudeSession s) => new(
        s.Id, s.Title, s.Cwd, "claude", s.Model, s.Status, null,
        new TokenUsage(0, 0, 0, 0, 0, 0),
        DateTimeOffset.UtcNow,
        s.UpdatedAt);

    /// <summary>
    /// A pending request as kept between the control_request line and the user's reply.
    /// </summary>
    private sealed record PendingPermission(string SessionId, string ToolName, string ToolInputJson, DateTimeOffset CreatedAt);

    /// <summary>
    /// Session state is changed from the background turn task and from callers' threads without a
    /// lock; Status only ever holds "idle" or "running".
    /// </summary>
    private sealed class ClaudeSession
    {
        public string Id { get; init; } = string.Empty;
        public string Cwd { get; init; } = string.Empty;
        public string? ExternalId { get; set; }
        public string? Model { get; set; }
        public string Title { get; init; } = "Sesión";
        public string Status { get; set; } = "idle";
        public DateTimeOffset UpdatedAt { get; set; } = DateTimeOffset.UtcNow;
    }
}
