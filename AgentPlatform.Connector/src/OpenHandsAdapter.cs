/*
 * Connects the agent-adapter contract to an OpenHands server. Sessions are kept only in memory,
 * and each prompt becomes a background loop that polls the remote conversation's events.
 * SendPromptAsync creates or reuses the remote conversation, fetches its event list over and over,
 * maps it through OpenHandsEventMapper, and writes the resulting AgentEvents into one channel that
 * StreamEventsAsync drains. _sessions holds the local state of each session, and _polling holds
 * the cancellation source of each running turn, which InterruptAsync and DisposeAsync cancel.
 * Permissions, forms, models and modes are accepted as no-ops or answered with empty results.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using System.Text;
using AgentPlatform.Agents.Abstractions;
using AgentPlatform.Contracts;
using static AgentPlatform.Contracts.Payloads;
using Microsoft.Extensions.Logging;

namespace AgentPlatform.Connector;

public sealed class OpenHandsAdapter : IAgentAdapter, IAsyncDisposable
{
    /// <summary>
    /// Web defaults give camelCase property names to every payload serialized into an event.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    private readonly OpenHandsOptions _options;
    private readonly OpenHandsRestClient _client;
    private readonly ILogger _logger;
    /// <summary>
    /// One unbounded channel serves all sessions, so producers never wait and events from different
    /// sessions interleave. The shown code never completes the writer, so TryWrite keeps
    /// succeeding. Each event is read by only one reader.
    /// </summary>
    private readonly System.Threading.Channels.Channel<AgentEvent> _events =
        System.Threading.Channels.Channel.CreateUnbounded<AgentEvent>();
    private readonly ConcurrentDictionary<string, OpenHandsSession> _sessions = new();
    /// <summary>
    /// Keyed by local session id. A turn removes its entry by key and value, so a newer turn's
    /// source for the same session is left in place.
    /// </summary>
    private readonly ConcurrentDictionary<string, CancellationTokenSource> _polling = new();

    public OpenHandsAdapter(OpenHandsOptions options, OpenHandsRestClient client, ILogger logger)
    {
        _options = options;
        _client = client;
        _logger = logger;
    }

    /// <summary>
    /// Falls back to "openhands" when no Id is configured.
    /// </summary>
    public string Kind => string.IsNullOrWhiteSpace(_options.Id) ? "openhands" : _options.Id;

    /// <summary>
    /// These flags are positional, so their order must match the AgentCapabilities constructor's
    /// parameters.
    /// </summary>
    public AgentCapabilities Capabilities { get; } = new(
        true,
        true,
        true,
        false,
        true,
        false,
        true,
        false,
        true,
        true,
        true,
        true,
        true,
        false,
        false,
        false,
        false);

    /// <summary>
    /// BaseUrl must parse as an absolute URI before any network call is made. A bad URL and a
    /// failed health check both throw instead of returning a handshake.
    /// </summary>
    public async Task<AgentHandshake> ProbeAsync(CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(_options.BaseUrl) || !Uri.TryCreate(_options.BaseUrl, UriKind.Absolute, out _))
        {
            throw new InvalidOperationException("OpenHands BaseUrl is not configured.");
        }

        var ok = await _client.HealthAsync(cancellationToken);
        if (!ok)
        {
            throw new InvalidOperationException($"OpenHands server not reachable at {_options.BaseUrl}");
        }

        return new AgentHandshake(Kind, "openhands", _options.BaseUrl, Capabilities);
    }

    /// <summary>
    /// Only checks that BaseUrl is non-blank and makes no network call, so it can report Ready when
    /// ProbeAsync would fail.
    /// </summary>
    public Task<AgentAuthStatus> GetAuthStatusAsync(CancellationToken cancellationToken) =>
        Task.FromResult(string.IsNullOrWhiteSpace(_options.BaseUrl)
            ? AgentAuthStatus.Unavailable("OpenHands BaseUrl no configurada.")
            : AgentAuthStatus.Ready(null, "Servidor OpenHands configurado."));

    public Task<AgentLoginResult> BeginLoginAsync(CancellationToken cancellationToken) =>
        Task.FromResult(new AgentLoginResult(false, "OpenHands se autentica contra su propio servidor; configura BaseUrl/ApiKey en el Connector.", null));

    /// <summary>
    /// Each configured directory becomes a project named after its last segment once trailing
    /// separators are trimmed, e.g. "/work/app/" gives "app".
    /// </summary>
    public Task<IReadOnlyList<ProjectRef>> ListProjectsAsync(CancellationToken cancellationToken) =>
        Task.FromResult<IReadOnlyList<ProjectRef>>(_options.Directories
            .Select(d => new ProjectRef(d, Path.GetFileName(d.TrimEnd('\\', '/')), d, null))
            .ToList());

    public Task<IReadOnlyList<SessionRef>> ListSessionsAsync(SessionQuery query, CancellationToken cancellationToken)
    {
        // Lists only sessions held in memory, filtered by an exact Cwd match and sorted newest
        // first. A Limit of 0 yields an empty list.
        var list = _sessions.Values
            .Where(s => query.ProjectExternalId is null || s.Cwd == query.ProjectExternalId)
            .OrderByDescending(s => s.UpdatedAt)
            .Take(query.Limit)
            .Select(ToRef)
            .ToList();
        return Task.FromResult<IReadOnlyList<SessionRef>>(list);
    }

    /// <summary>
    /// Makes no remote call, because the remote conversation is created lazily by the first prompt.
    /// The id is "openhands_" plus the first 12 hex characters of a GUID.
    /// </summary>
    public async Task<SessionRef> CreateSessionAsync(CreateSessionRequest request, CancellationToken cancellationToken)
    {
        var id = "openhands_" + Guid.NewGuid().ToString("N").Substring(0, 12);
        var session = new OpenHandsSession
        {
            Id = id,
            Cwd = request.ProjectDirectory,
            Title = string.IsNullOrWhiteSpace(request.Title) ? "Sesión" : request.Title,
        };
        _sessions[id] = session;
        return ToRef(session);
    }

    /// <summary>
    /// Returns at once, and the turn's outcome arrives only through the event channel. An unknown
    /// session id gets a bare session with an empty Cwd.
    /// </summary>
    public Task SendPromptAsync(string sessionId, PromptInput prompt, CancellationToken cancellationToken)
    {
        var state = _sessions.GetOrAdd(sessionId, id => new OpenHandsSession { Id = id });
        state.Status = "running";
        state.UpdatedAt = DateTimeOffset.UtcNow;
        // Emitted before the background work starts, so consumers see "running" right away.
        // Sequence numbers are always 0.
        _events.Writer.TryWrite(new AgentEvent(EventId(), sessionId, 0, DateTimeOffset.UtcNow, AgentEventKind.StatusChanged, false,
            JsonSerializer.SerializeToElement(new StatusChanged("running"), Json)));

        // Not linked to cancellationToken, so the caller's token cannot stop the turn. Only
        // InterruptAsync or DisposeAsync can.
        var cts = new CancellationTokenSource();
        _polling[sessionId] = cts;

        _ = Task.Run(async () =>
        {
            // One message id per turn ties every MessageDelta to the final MessageCompleted.
            var messageId = "openhands-" + Guid.NewGuid().ToString("N");
            var fullText = new StringBuilder();
            try
            {
                string remoteId;
                // The first prompt opens the conversation with its text, and later prompts post to
                // the same conversation. A null id throws into the general catch below, which
                // reports a failed SessionCompleted.
                if (string.IsNullOrWhiteSpace(state.ExternalId))
                {
                    var newId = await _client.CreateConversationAsync(prompt.Text, cts.Token)
                        ?? throw new InvalidOperationException("OpenHands no devolvió conversation_id.");
                    remoteId = newId;
                    state.ExternalId = remoteId;
                }
                else
                {
                    remoteId = state.ExternalId;
                    await _client.SendMessageAsync(remoteId, prompt.Text, cts.Token);
                }

                // Every poll returns the conversation's whole history, so the ids already emitted
                // are kept per session: a later turn must not replay an earlier one.
                var seen = state.Seen;
                var idlePolls = 0;
                var finished = false;
                var hadError = false;

                // The loop ends on cancellation, on a terminal status, or after MaxIdlePolls polls
                // in a row with nothing new. Max(1, …) still allows one poll when that setting is
                // 0 or negative. With 3 idle polls at 1000 ms, about three seconds of silence ends
                // the turn and it is reported as a success.
                while (!cts.IsCancellationRequested && idlePolls < Math.Max(1, _options.MaxIdlePolls))
                {
                    var raw = await _client.GetEventsAsync(remoteId, cts.Token);
                    var signals = OpenHandsEventMapper.ParseEvents(raw);
                    var progressed = false;
                    foreach (var sig in signals)
                    {
                        // Signals without an EventId skip deduplication, so they are emitted again
                        // on every poll that returns them and keep resetting the idle count.
                        if (sig.EventId is not null && !seen.Add(sig.EventId))
                        {
                            continue;
                        }

                        // Any new signal, status included, counts as progress.
                        progressed = true;
                        switch (sig.Kind)
                        {
                            case OpenHandsSignalKind.Text:
                                // Collects every delta so MessageCompleted can carry the whole
                                // reply.
                                fullText.Append(sig.Text);
                                _events.Writer.TryWrite(new AgentEvent(EventId(), sessionId, 0, DateTimeOffset.UtcNow,
                                    AgentEventKind.MessageDelta, false,
                                    JsonSerializer.SerializeToElement(new MessageDelta(messageId, sig.Text ?? string.Empty), Json)));
                                break;
                            case OpenHandsSignalKind.ToolStarted:
                                _events.Writer.TryWrite(new AgentEvent(EventId(), sessionId, 0, DateTimeOffset.UtcNow,
                                    AgentEventKind.ToolStarted, true,
                                    JsonSerializer.SerializeToElement(new ToolStarted(sig.ToolCallId ?? EventId(), sig.ToolName ?? "tool", sig.InputJson), Json)));
                                break;
                            case OpenHandsSignalKind.ToolCompleted:
                                _events.Writer.TryWrite(new AgentEvent(EventId(), sessionId, 0, DateTimeOffset.UtcNow,
                                    AgentEventKind.ToolCompleted, true,
                                    JsonSerializer.SerializeToElement(new ToolCompleted(sig.ToolCallId ?? EventId(), sig.Text, sig.ExitCode, Array.Empty<string>()), Json)));
                                break;
                            case OpenHandsSignalKind.Usage:
                                _events.Writer.TryWrite(new AgentEvent(EventId(), sessionId, 0, DateTimeOffset.UtcNow,
                                    AgentEventKind.UsageUpdated, true,
                                    JsonSerializer.SerializeToElement(new UsageSnapshot(sig.InputTokens, sig.OutputTokens, 0, sig.Cost), Json)));
                                break;
                            case OpenHandsSignalKind.Error:
                                // An error does not stop polling. It only makes the final
                                // SessionCompleted report "failed".
                                hadError = true;
                                var errText = sig.Text ?? "OpenHands error";
                                _events.Writer.TryWrite(new AgentEvent(EventId(), sessionId, 0, DateTimeOffset.UtcNow,
                                    AgentEventKind.Error, true,
                                    JsonSerializer.SerializeToElement(new ErrorPayload($"[{AgentErrorClassifier.Classify(errText)}] {errText}"), Json)));
                                break;
                            case OpenHandsSignalKind.Status:
                                // Terminal statuses end polling and are not forwarded, and
                                // "awaiting_user_input" counts as one of them. Blank statuses are
                                // dropped.
                                if (IsTerminal(sig.Status))
                                {
                                    finished = true;
                                }
                                else if (!string.IsNullOrWhiteSpace(sig.Status))
                                {
                                    _events.Writer.TryWrite(new AgentEvent(EventId(), sessionId, 0, DateTimeOffset.UtcNow,
                                        AgentEventKind.StatusChanged, false,
                                        JsonSerializer.SerializeToElement(new StatusChanged(sig.Status), Json)));
                                }

                                break;
                        }
                    }

                    idlePolls = progressed ? 0 : idlePolls + 1;
                    // The break comes after the whole batch, so signals that follow the terminal
                    // status in the same poll are still emitted.
                    if (finished)
                    {
                        break;
                    }

                    // Waits at least 50 ms between polls. Cancellation during the wait throws into
                    // the OperationCanceledException catch, so an interrupted turn emits neither
                    // MessageCompleted nor SessionCompleted.
                    await Task.Delay(Math.Max(50, _options.PollIntervalMs), cts.Token);
                }

                // Both a terminal status and an idle timeout finish here. The session returns to
                // idle, then MessageCompleted carries the text with trailing whitespace trimmed,
                // followed by SessionCompleted.
                state.Status = "idle";
                state.UpdatedAt = DateTimeOffset.UtcNow;
                // Removes the entry only if it still maps to this turn's source.
                _polling.TryRemove(KeyValuePair.Create(sessionId, cts));
                _events.Writer.TryWrite(new AgentEvent(EventId(), sessionId, 0, DateTimeOffset.UtcNow,
                    AgentEventKind.MessageCompleted, true,
                    JsonSerializer.SerializeToElement(new MessageCompleted(messageId, fullText.ToString().TrimEnd()), Json)));
                _events.Writer.TryWrite(new AgentEvent(EventId(), sessionId, 0, DateTimeOffset.UtcNow,
                    AgentEventKind.SessionCompleted, true,
                    JsonSerializer.SerializeToElement(new SessionCompleted(hadError ? "failed" : "succeeded", hadError ? "server error" : null), Json)));
            }
            catch (OperationCanceledException)
            {
                // Cancellation ends the turn quietly. After InterruptAsync this removal finds
                // nothing, because that method already took the entry.
                _polling.TryRemove(KeyValuePair.Create(sessionId, cts));
                state.Status = "idle";
                state.UpdatedAt = DateTimeOffset.UtcNow;
            }
            catch (Exception ex)
            {
                // Any other failure is logged and reported as an Error event plus a failed
                // SessionCompleted carrying the exception message.
                _polling.TryRemove(KeyValuePair.Create(sessionId, cts));
                state.Status = "idle";
                _logger.LogWarning(ex, "OpenHands turn failed for {SessionId}", sessionId);
                _events.Writer.TryWrite(new AgentEvent(EventId(), sessionId, 0, DateTimeOffset.UtcNow,
                    AgentEventKind.Error, true,
                    JsonSerializer.SerializeToElement(new ErrorPayload($"[{AgentErrorClassifier.Classify(ex.Message)}] {ex.Message}"), Json)));
                _events.Writer.TryWrite(new AgentEvent(EventId(), sessionId, 0, DateTimeOffset.UtcNow,
                    AgentEventKind.SessionCompleted, true,
                    JsonSerializer.SerializeToElement(new SessionCompleted("failed", ex.Message), Json)));
            }
            finally
            {
                // The loop owns its source and disposes it on every exit path.
                cts.Dispose();
            }
        }, CancellationToken.None);

        return Task.CompletedTask;
    }

    public async Task InterruptAsync(string sessionId, CancellationToken cancellationToken)
    {
        // Acts only while a local turn is running. Otherwise no interrupt reaches the server.
        if (_polling.TryRemove(sessionId, out var cts))
        {
            // Wrapped because the loop may already have disposed the source.
            try { cts.Cancel(); } catch { /* ignore */ }
            // Falls back to the local id when no remote conversation exists yet.
            var remoteId = _sessions.TryGetValue(sessionId, out var s) ? (s.ExternalId ?? sessionId) : sessionId;
            try
            {
                await _client.InterruptAsync(remoteId, cancellationToken);
            }
            catch
            {
                // best-effort
            }
        }
    }

    /// <summary>
    /// The options are ignored. Because the channel is never completed, enumeration ends only
    /// through cancellation.
    /// </summary>
    public async IAsyncEnumerable<AgentEvent> StreamEventsAsync(EventStreamOptions options, [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken cancellationToken)
    {
        await foreach (var evt in _events.Reader.ReadAllAsync(cancellationToken))
        {
            yield return evt;
        }
    }

    /// <summary>
    /// "running" is set by SendPromptAsync and reset to "idle" when the turn's loop exits.
    /// </summary>
    public Task<IReadOnlyList<string>> ListActiveSessionIdsAsync(CancellationToken cancellationToken) =>
        Task.FromResult<IReadOnlyList<string>>(_sessions.Values
            .Where(s => s.Status == "running")
            .Select(s => s.Id)
            .ToList());

    public Task<SessionSnapshot?> GetSnapshotAsync(string sessionId, CancellationToken cancellationToken)
    {
        // An unknown id yields a snapshot of a placeholder session instead of null, and the
        // placeholder is not stored.
        var s = _sessions.TryGetValue(sessionId, out var found) ? found : new OpenHandsSession { Id = sessionId };
        return Task.FromResult<SessionSnapshot?>(new SessionSnapshot(
            ToRef(s), [], [], null, false, 0));
    }

    /// <summary>
    /// Always null, so no session can be restored from disk.
    /// </summary>
    public Task<SessionSnapshot?> LoadSessionAsync(string sessionId, string projectDirectory, CancellationToken cancellationToken) =>
        Task.FromResult<SessionSnapshot?>(null);

    /// <summary>
    /// There is no permission or form flow, so the lists are empty and replies are ignored.
    /// </summary>
    public Task<IReadOnlyList<AgentPermissionRequest>> ListPendingPermissionsAsync(string sessionId, string? directory, CancellationToken cancellationToken) =>
        Task.FromResult<IReadOnlyList<AgentPermissionRequest>>([]);

    public Task ReplyPermissionAsync(string sessionId, string permissionId, AgentPermissionDecision decision, string? directory, CancellationToken cancellationToken) =>
        Task.CompletedTask;

    public Task<IReadOnlyList<AgentFormRequest>> ListPendingFormsAsync(CancellationToken cancellationToken) =>
        Task.FromResult<IReadOnlyList<AgentFormRequest>>([]);

    public Task ReplyFormAsync(string sessionId, string formId, string answerJson, string? directory, CancellationToken cancellationToken) =>
        Task.CompletedTask;

    /// <summary>
    /// Model and mode changes are accepted and ignored, and the lists are empty.
    /// </summary>
    public Task SetModelAsync(string sessionId, string? providerId, string? modelId, string? variant, CancellationToken cancellationToken) => Task.CompletedTask;
    public Task<IReadOnlyList<AgentMode>> ListModesAsync(CancellationToken cancellationToken) => Task.FromResult<IReadOnlyList<AgentMode>>([]);
    public Task SetModeAsync(string sessionId, string? modeId, CancellationToken cancellationToken) => Task.CompletedTask;
    public Task<IReadOnlyList<ModelInfo>> ListModelsAsync(CancellationToken cancellationToken) => Task.FromResult<IReadOnlyList<ModelInfo>>([]);
    public Task<IReadOnlyList<AgentPermissionPolicy>> GetPermissionPolicyAsync(string? directory, CancellationToken cancellationToken) =>
        Task.FromResult<IReadOnlyList<AgentPermissionPolicy>>([]);

    /// <summary>
    /// Case-insensitive check for the statuses that end a polling loop, errors and waiting for
    /// input included.
    /// </summary>
    private static bool IsTerminal(string? status) => !string.IsNullOrWhiteSpace(status)
                                                      && (status.Equals("finished", StringComparison.OrdinalIgnoreCase)
                                                          || status.Equals("awaiting_user_input", StringComparison.OrdinalIgnoreCase)
                                                          || status.Equals("stopped", StringComparison.OrdinalIgnoreCase)
                                                          || status.Equals("completed", StringComparison.OrdinalIgnoreCase)
                                                          || status.Equals("done", StringComparison.OrdinalIgnoreCase)
                                                          || status.Equals("error", StringComparison.OrdinalIgnoreCase)
                                                          || status.Equals("cancelled", StringComparison.OrdinalIgnoreCase)
                                                          || status.Equals("canceled", StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// 32 hex characters with no dashes.
    /// </summary>
    private static string EventId() => Guid.NewGuid().ToString("N");

    /// <summary>
    /// Usage is always zero, and the created time is the moment of the call, not when the session
    /// was made.
    /// </summary>
    private static SessionRef ToRef(OpenHandsSession s) => new(
        s.Id, s.Title, s.Cwd, "openhands", null, s.Status, null, new TokenUsage(0, 0, 0, 0, 0, 0), DateTimeOffset.UtcNow, s.UpdatedAt);

    /// <summary>
    /// Cancels the running loops but does not wait for them. Each loop then removes and disposes
    /// its own source.
    /// </summary>
    public ValueTask DisposeAsync()
    {
        foreach (var cts in _polling.Values)
        {
            try { cts.Cancel(); } catch { /* ignore */ }
        }

        _polling.Clear();
        return ValueTask.CompletedTask;
    }

    /// <summary>
    /// Mutable state shared between request calls and the background loop, with no locking.
    /// ExternalId stays null until the first prompt.
    /// </summary>
    private sealed class OpenHandsSession
    {
        public string Id { get; init; } = string.Empty;
        public string Cwd { get; init; } = string.Empty;
        public string Title { get; init; } = "Sesión";
        public string Status { get; set; } = "idle";
        public DateTimeOffset UpdatedAt { get; set; } = DateTimeOffset.UtcNow;
        public string? ExternalId { get; set; }
        /// <summary>
        /// Lives across turns, so events from earlier turns are not emitted again when later polls
        /// return the full history.
        /// </summary>
        public HashSet<string> Seen { get; } = new(StringComparer.Ordinal);
    }
}
