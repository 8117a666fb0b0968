/*
 * Translates raw OpenCode stream events, one at a time, into the platform's AgentEvent records,
 * yielding none, one or several per input. Normalize switches on the raw type and reads fields
 * through OpenCodeRawEvent accessors, often trying several alternative layouts in turn. Every
 * output goes through New, which stamps it with a per-session increasing sequence number.
 * Dictionaries shared across calls carry state between events: tool names are captured at input
 * start for the later call, user messages are deduplicated by id, and shells are tracked per
 * session so that an execution's completion is held back until its last running shell exits. This
 * gating assumes a session's events arrive in stream order.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using AgentPlatform.Contracts;
using static AgentPlatform.Contracts.Payloads;

namespace AgentPlatform.Agents.OpenCode;

/// <summary>
/// Normalization from a live OpenCode event to zero or more
/// <see cref="AgentEvent"/>. Stateful for per-session sequence numbers,
/// correlating tool ids and tracking running shells. Durable kinds are
/// produced here explicitly via <c>durable: true</c>; every other known
/// stream kind is transient (<c>false</c>).
/// </summary>
public sealed class OpenCodeEventNormalizer
{
    /// <summary>
    /// Last sequence number handed out per session id; New increments it, so a session's first
    /// emitted event gets 1.
    /// </summary>
    private readonly ConcurrentDictionary<string, long> _seq = new();
    /// <summary>
    /// Tool name per tool call id, written by session.tool.input.started and read by
    /// session.tool.called; a call with no earlier entry is labelled "tool".
    /// </summary>
    private readonly ConcurrentDictionary<string, string> _toolNames = new();
    /// <summary>
    /// Path taken from a tool call's input, keyed by call id, so that session.tool.success can
    /// report it in ToolCompleted.
    /// </summary>
    private readonly ConcurrentDictionary<string, string> _toolPaths = new();
    /// <summary>
    /// Ids of user messages already emitted, shared by the inbox case and the message-updated case,
    /// so an id that has passed through either path is not emitted again.
    /// </summary>
    private readonly ConcurrentDictionary<string, byte> _seenUserMessages =
        new(StringComparer.Ordinal);
    /// <summary>
    /// Running shell ids per session, used as a set (the byte values carry nothing); RemoveShell
    /// drops a session's inner set once it empties.
    /// </summary>
    private readonly ConcurrentDictionary<string, ConcurrentDictionary<string, byte>> _activeShells =
        new(StringComparer.Ordinal);
    // Owning session per shell id; entries are removed when the shell
    // exits or is deleted.
    private readonly ConcurrentDictionary<string, string> _shellSession =
        new(StringComparer.Ordinal);
    // Shells created without a sessionID are buffered until a tool progress
    // event names their owning session; entries are removed once the session
    // is learned or the shell ends.
    private readonly ConcurrentDictionary<string, (string Command, string? Cwd)> _unassignedShells =
        new(StringComparer.Ordinal);
    // Last execution outcome per session, and the outcome held back while
    // shells are still running; the latter is emitted once the last owned
    // shell settles so the viewer sees a clean running → finished.
    private readonly ConcurrentDictionary<string, PendingCompletion> _lastOutcome =
        new(StringComparer.Ordinal);
    private readonly ConcurrentDictionary<string, PendingCompletion> _pendingCompletion =
        new(StringComparer.Ordinal);
    /// <summary>
    /// Sessions between session.execution.started and a terminal execution event; while a session
    /// is listed here, shell starts do not re-raise running and shell exits do not release a held
    /// completion.
    /// </summary>
    private readonly ConcurrentDictionary<string, byte> _executionActive =
        new(StringComparer.Ordinal);

    /// <summary>
    /// Tool names whose calls also raise FileChanged when their input carries a path; matching is
    /// ordinal, so case must be exact.
    /// </summary>
    private static readonly HashSet<string> FileTools = new(StringComparer.Ordinal)
    {
        "write", "edit", "patch", "create", "multiedit",
    };

    /// <summary>
    /// Outcome text and optional error, stored as the last outcome and moved to pending when shells
    /// are still running.
    /// </summary>
    private sealed record PendingCompletion(string Outcome, string? Error);

    /// <summary>
    /// Web defaults give the serialized payloads camelCase property names.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// True only when the session has at least one shell that was added and not yet removed.
    /// </summary>
    public bool HasActiveShells(string sessionId) =>
        _activeShells.TryGetValue(sessionId, out var shells) && !shells.IsEmpty;

    /// <summary>
    /// Creates the session's inner set on first use; assigning through the indexer makes adding the
    /// same shell id twice harmless.
    /// </summary>
    private void AddShell(string sessionId, string shellId) =>
        _activeShells.GetOrAdd(sessionId, _ => new ConcurrentDictionary<string, byte>(StringComparer.Ordinal))
            [shellId] = 0;

    /// <summary>
    /// Removes one shell and returns how many remain for the session. It also returns 0 when the
    /// session had no set, which the exit case reads as no shells left.
    /// </summary>
    private int RemoveShell(string sessionId, string shellId)
    {
        if (!_activeShells.TryGetValue(sessionId, out var shells))
        {
            return 0;
        }

        shells.TryRemove(shellId, out _);
        var remaining = shells.Count;
        if (remaining == 0)
        {
            // Dropping the emptied set keeps the outer map limited to sessions that still have
            // live shells.
            _activeShells.TryRemove(sessionId, out _);
        }
        return remaining;
    }

    /// <summary>
    /// Looks for the owning session in four places, most nested first; the first non-null value
    /// wins.
    /// </summary>
    private static string? ShellSessionId(OpenCodeRawEvent raw) =>
        raw.GetString("info", "metadata", "sessionID")
        ?? raw.GetString("metadata", "sessionID")
        ?? raw.GetString("sessionID")
        ?? raw.GetString("info", "sessionID");

    /// <summary>
    /// As an iterator, this method runs nothing, including its state updates, until the result is
    /// enumerated. Each yielded event is built, and its sequence number taken, only when the caller
    /// reaches it.
    /// </summary>
    public IEnumerable<AgentEvent> Normalize(OpenCodeRawEvent raw)
    {
        switch (raw.Type)
        {
            case "session.created":
                // Requires a sessionID; the title and projectID pass through even when null.
                if (raw.GetString("sessionID") is { } sid)
                {
                    yield return New(sid, AgentEventKind.SessionStarted, durable: true,
                        new SessionStarted(raw.GetString("title"), raw.GetString("projectID"), null, null));
                }
                break;

            case "session.renamed":
                // A rename without a non-blank title produces nothing.
                if (raw.GetString("sessionID") is { } renamedSid &&
                    !string.IsNullOrWhiteSpace(raw.GetString("title")))
                {
                    yield return New(renamedSid, AgentEventKind.SessionRenamed, durable: true,
                        new SessionRenamed(raw.GetString("title")!));
                }
                break;

            case "session.inbox.enqueued":
                // All fields must be present, the item type must be "user" in any case, and the
                // text must be non-blank. TryAdd runs last, so an id is marked as seen only when a
                // UserMessage is actually emitted for it.
                if (raw.GetString("sessionID") is { } enqueuedSid &&
                    raw.GetString("inboxID") is { } inboxId &&
                    raw.GetString("item", "type") is { } itemType &&
                    raw.GetString("item", "payload", "text") is { } promptText &&
                    !string.IsNullOrWhiteSpace(promptText) &&
                    string.Equals(itemType, "user", StringComparison.OrdinalIgnoreCase) &&
                    _seenUserMessages.TryAdd(inboxId, 0))
                {
                    yield return New(enqueuedSid, AgentEventKind.UserMessage, durable: true,
                        new UserMessage(inboxId, promptText, null, null));
                }
                break;

            case "message.updated" or "session.message.updated":
            {
                // Each field is read from the nested info object first and then from the top
                // level. Example: {"info":{"id":"m1","type":"user","text":"hi","sessionID":"s"}}
                // yields one UserMessage; a later update for m1 yields nothing.
                var messageSid = raw.GetString("info", "sessionID") ?? raw.GetString("sessionID");
                var messageId = raw.GetString("info", "id") ?? raw.GetString("messageID");
                var messageType = raw.GetString("info", "type") ?? raw.GetString("type");
                var messageText = raw.GetString("info", "text")
                    ?? raw.GetString("info", "metadata", "displayText")
                    ?? raw.GetString("text");

                if (messageSid is not null &&
                    messageId is not null &&
                    !string.IsNullOrWhiteSpace(messageText) &&
                    string.Equals(messageType, "user", StringComparison.OrdinalIgnoreCase) &&
                    _seenUserMessages.TryAdd(messageId, 0))
                {
                    yield return New(messageSid, AgentEventKind.UserMessage, durable: true,
                        new UserMessage(messageId, messageText, null, null));
                }
                break;
            }

            case "form.created":
            {
                // A form without both a session and an id is dropped.
                var formSid = raw.GetString("form", "sessionID");
                var formId = raw.GetString("form", "id");
                if (formSid is null || formId is null)
                {
                    break;
                }
                // A fixed default title is used when the form has none. raw.Id is passed as the
                // event id, so this event keeps the upstream id instead of a fresh GUID.
                var formTitle = raw.GetString("form", "title") ?? "Pregunta";
                yield return New(formSid, AgentEventKind.FormRequested, durable: true,
                    new FormRequestedFull(formId, formTitle, ExtractFormFields(raw)), raw.Id);
                break;
            }

            case "session.execution.started":
                if (raw.GetString("sessionID") is { } executionStartedSid)
                {
                    // Marks the run active and clears any held or remembered outcome from an
                    // earlier run, so a shell that exits during this run cannot release a stale
                    // completion.
                    _executionActive[executionStartedSid] = 0;
                    _pendingCompletion.TryRemove(executionStartedSid, out _);
                    _lastOutcome.TryRemove(executionStartedSid, out _);
                    yield return New(executionStartedSid, AgentEventKind.StatusChanged, durable: false,
                        new StatusChanged("running"));
                }
                break;

            case "session.text.delta":
                // Empty deltas are dropped, and the message id falls back to "assistant".
                if (raw.GetString("sessionID") is { } deltaSid &&
                    raw.GetString("delta") is { } delta && !string.IsNullOrEmpty(delta))
                {
                    yield return New(deltaSid, AgentEventKind.MessageDelta, durable: false,
                        new MessageDelta(raw.GetString("assistantMessageID") ?? "assistant", delta));
                }
                break;

            case "session.text.ended":
                // Only a null text is rejected; an empty final text still produces a durable
                // MessageCompleted.
                if (raw.GetString("sessionID") is { } endedSid && raw.GetString("text") is { } text)
                {
                    yield return New(endedSid, AgentEventKind.MessageCompleted, durable: true,
                        new MessageCompleted(raw.GetString("assistantMessageID") ?? "assistant", text));
                }
                break;

            case "session.reasoning.delta":
                if (raw.GetString("sessionID") is { } reasonSid &&
                    raw.GetString("delta") is { } rdelta && !string.IsNullOrEmpty(rdelta))
                {
                    // Unlike text deltas, the message id here can stay null.
                    yield return New(reasonSid, AgentEventKind.ReasoningDelta, durable: false,
                        new ReasoningDelta(raw.GetString("assistantMessageID"), rdelta));
                }
                break;

            case "session.tool.input.started":
                // Only records the tool's name for the later call event; nothing is emitted.
                if (raw.GetString("id") is { } earlyToolId && raw.GetString("name") is { } earlyName)
                {
                    _toolNames[earlyToolId] = earlyName;
                }
                break;

            case "session.tool.called":
                if (raw.GetString("sessionID") is { } callSid && raw.GetString("id") is { } callId)
                {
                    // If input.started was never seen for this id, the name falls back to "tool".
                    var toolName = _toolNames.TryGetValue(callId, out var n) ? n : "tool";
                    var input = raw.GetString("input");
                    var path = ExtractPath(input);
                    if (path is not null)
                    {
                        _toolPaths[callId] = path;
                    }

                    yield return New(callSid, AgentEventKind.ToolStarted, durable: true,
                        new ToolStarted(callId, toolName, input));
                    // FileChanged follows ToolStarted, and only for file tools whose input carried
                    // a path.
                    if (path is not null && FileTools.Contains(toolName))
                    {
                        yield return New(callSid, AgentEventKind.FileChanged, durable: true,
                            new FileChanged(path, toolName));
                    }
                }
                break;

            case "session.tool.progress":
                if (raw.GetString("sessionID") is { } progressSid &&
                    raw.GetString("id") is { } progressId)
                {
                    // The progress metadata may spell the shell id as either shellID or shellId.
                    var progressShellId = raw.GetString("metadata", "shellID")
                        ?? raw.GetString("metadata", "shellId");
                    if (!string.IsNullOrWhiteSpace(progressShellId))
                    {
                        // Records the owner even for shells that were already assigned, so a later
                        // exit without a sessionID can still find its session.
                        _shellSession[progressShellId] = progressSid;
                        // A shell that was buffered without a session is adopted here: it joins
                        // the session's running set, and its CommandStarted is emitted only now.
                        if (_unassignedShells.TryRemove(progressShellId, out var progressCommand))
                        {
                            AddShell(progressSid, progressShellId);
                            // If the run has already ended with a recorded outcome, that outcome
                            // is moved back to pending and status returns to running. The
                            // SessionCompleted is then sent again once this shell exits.
                            if (!_executionActive.ContainsKey(progressSid) &&
                                _lastOutcome.TryGetValue(progressSid, out var progressOutcome))
                            {
                                _pendingCompletion[progressSid] = progressOutcome;
                                yield return New(progressSid, AgentEventKind.StatusChanged, durable: false,
                                    new StatusChanged("running"));
                            }
                            yield return New(progressSid, AgentEventKind.CommandStarted, durable: true,
                                new CommandStarted(progressShellId, progressCommand.Command, progressCommand.Cwd));
                        }
                    }
                    // ToolProgress is emitted for every progress event, after any command events,
                    // and carries the raw metadata string.
                    yield return New(progressSid, AgentEventKind.ToolProgress, durable: false,
                        new ToolProgress(progressId, raw.GetString("metadata")));
                }
                break;

            case "session.tool.success":
                if (raw.GetString("sessionID") is { } okSid && raw.GetString("id") is { } okId)
                {
                    var output = ExtractContentText(raw.GetString("content"));
                    // An exit code is present only when metadata.exit is a number; otherwise it
                    // stays null.
                    var exit = raw.GetLong("metadata", "exit");
                    int? exitCode = exit is { } e ? (int)e : null;
                    // Reports the path captured at call time, or an empty array when the call had
                    // none.
                    var completedPaths = _toolPaths.TryGetValue(okId, out var okPath) && okPath is not null
                        ? new[] { okPath }
                        : Array.Empty<string>();
                    yield return New(okSid, AgentEventKind.ToolCompleted, durable: true,
                        new ToolCompleted(okId, output, exitCode, completedPaths));
                }
                break;

            case "session.tool.failed":
                if (raw.GetString("sessionID") is { } failSid && raw.GetString("id") is { } failId)
                {
                    // The error text falls back to the content string when no error field is
                    // present.
                    yield return New(failSid, AgentEventKind.ToolFailed, durable: true,
                        new ToolFailed(failId, raw.GetString("error") ?? raw.GetString("content")));
                }
                break;

            // ---------------------------------------------------------
            // Command execution (shell runs). Surface shells as command
            // events so the UI can render them as commands (with relevant
            // fields: command, cwd) instead of opaque tool JSON.
            // ---------------------------------------------------------
            case "session.shell.created":
            case "session.shell.started":
            case "shell.created":
            {
                // The shell id is taken from several fields in turn and finally from the raw
                // event's own id.
                var shellId = raw.GetString("info", "id")
                    ?? raw.GetString("id")
                    ?? raw.GetString("shellID")
                    ?? raw.Id;
                // The command falls back to an empty string, while cwd stays null when absent.
                var command = raw.GetString("info", "command") ?? raw.GetString("command") ?? string.Empty;
                var cwd = raw.GetString("info", "cwd") ?? raw.GetString("cwd");
                var shellSessionId = ShellSessionId(raw);
                if (string.IsNullOrWhiteSpace(shellId))
                {
                    break;
                }

                // Without a session, only the command and cwd are buffered; no events are emitted
                // until a progress event names the owner.
                if (shellSessionId is null)
                {
                    // No sessionID on the shell; remember it until a tool
                    // progress event names the owning session.
                    _unassignedShells[shellId] = (command, cwd);
                    break;
                }

                _shellSession[shellId] = shellSessionId;
                AddShell(shellSessionId, shellId);
                // When the run is over but its outcome is remembered, a new shell reopens the
                // session. Trace: execution.succeeded with no shells yields SessionCompleted; then
                // shell.created yields running and CommandStarted; then shell.exited yields
                // CommandCompleted and SessionCompleted("succeeded") again.
                if (!_executionActive.ContainsKey(shellSessionId) &&
                    _lastOutcome.TryGetValue(shellSessionId, out var shellOutcome))
                {
                    _pendingCompletion[shellSessionId] = shellOutcome;
                    yield return New(shellSessionId, AgentEventKind.StatusChanged, durable: false,
                        new StatusChanged("running"));
                }
                yield return New(shellSessionId, AgentEventKind.CommandStarted, durable: true,
                    new CommandStarted(shellId, command, cwd));
                break;
            }

            case "session.shell.ended":
            case "session.shell.exited":
            case "shell.exited":
            {
                var shellId = raw.GetString("info", "id")
                    ?? raw.GetString("id")
                    ?? raw.GetString("shellID")
                    ?? raw.Id;
                // When the exit event names no session, the owner learned at creation or from a
                // progress event is used.
                var shellSessionId = ShellSessionId(raw);
                if (shellSessionId is null && !string.IsNullOrWhiteSpace(shellId))
                {
                    _shellSession.TryGetValue(shellId, out var learnedSession);
                    shellSessionId = learnedSession;
                }
                if (string.IsNullOrWhiteSpace(shellId))
                {
                    break;
                }

                // This branch is reached by buffered shells and by unknown ids alike; both end
                // without output.
                if (shellSessionId is null)
                {
                    // A shell that never had an owner simply ends; no CommandCompleted is sent
                    // because no CommandStarted was.
                    _unassignedShells.TryRemove(shellId, out _);
                    break;
                }

                _shellSession.TryRemove(shellId, out _);
                // The remaining count decides below whether a held completion can be released.
                var remainingShells = RemoveShell(shellSessionId, shellId);
                // Output stays in the tool_progress stream; the ended event
                // only carries the exit code.
                var exit = raw.GetLong("info", "exitCode")
                    ?? raw.GetLong("info", "exit")
                    ?? raw.GetLong("exitCode")
                    ?? raw.GetLong("exit");
                int? exitCode = exit is { } code ? (int)code : null;
                yield return New(shellSessionId, AgentEventKind.CommandCompleted, durable: true,
                    new CommandCompleted(shellId, exitCode));
                // The completion is released only when this was the session's last shell, no new
                // run has started, and an outcome is pending. TryRemove makes sure it fires once.
                if (remainingShells == 0 && !_executionActive.ContainsKey(shellSessionId) &&
                    _pendingCompletion.TryRemove(shellSessionId, out var pending))
                {
                    yield return New(shellSessionId, AgentEventKind.SessionCompleted, durable: true,
                        new SessionCompleted(pending.Outcome, pending.Error));
                }
                break;
            }

            case "shell.deleted":
            {
                // Only top-level id fields are read here, unlike the created and exited cases.
                var shellId = raw.GetString("id") ?? raw.GetString("shellID") ?? raw.Id;
                if (string.IsNullOrWhiteSpace(shellId))
                {
                    break;
                }
                // Deletion only drops tracking: no CommandCompleted is emitted and no held
                // completion is released.
                _unassignedShells.TryRemove(shellId, out _);
                if (_shellSession.TryRemove(shellId, out var owner))
                {
                    RemoveShell(owner, shellId);
                }
                break;
            }

            // Deliberately yields nothing.
            case "session.step.ended":
                // Per-step finish produces no event; usage is reported via
                // session.usage.updated.
                break;

            case "session.usage.updated":
                if (raw.GetString("sessionID") is { } usageSid)
                {
                    // Missing token counts and cost are reported as zero instead of being omitted.
                    yield return New(usageSid, AgentEventKind.UsageUpdated, durable: true,
                        new UsageSnapshot(
                            raw.GetLong("tokens", "input") ?? 0,
                            raw.GetLong("tokens", "output") ?? 0,
                            raw.GetLong("tokens", "reasoning") ?? 0,
                            raw.GetDecimal("cost") ?? 0m));
                }
                break;

            case "session.step.failed":
            case "session.next.step.failed":
                if (raw.GetString("sessionID") is { } errSid)
                {
                    // The message comes from error.message, then a plain error string, and as a
                    // last resort the whole raw event text.
                    var message = raw.GetString("error", "message")
                        ?? raw.GetString("error")
                        ?? raw.Raw;
                    yield return New(errSid, AgentEventKind.Error, durable: true,
                        new ErrorPayload(message));
                }
                break;

            case "session.retry.scheduled":
                // Provider returned an error that OpenCode will retry. This is
                // informational — the session stays active. Surface as a
                // transient retry event instead of a terminal Error.
                if (raw.GetString("sessionID") is { } retrySid)
                {
                    // The first attempt field that is present is used; the attempt stays null if
                    // none is.
                    var attempt = (int?)raw.GetLong("attempt")
                        ?? (int?)raw.GetLong("retry", "attempt")
                        ?? (int?)raw.GetLong("retryAttempt");
                    var reason = raw.GetString("error", "message")
                        ?? raw.GetString("message")
                        ?? raw.GetString("reason")
                        ?? "Provider returned error";
                    // Non-durable, so retries are not kept as part of the session's durable
                    // record.
                    yield return New(retrySid, AgentEventKind.Retry, durable: false,
                        new Retry(attempt, reason));
                }
                break;

            case "session.execution.succeeded":
                if (raw.GetString("sessionID") is { } okRunSid)
                {
                    // Each terminal execution case goes through CompleteExecution, which returns
                    // exactly one event.
                    yield return CompleteExecution(okRunSid, "succeeded", null);
                }
                break;

            case "session.execution.failed":
                if (raw.GetString("sessionID") is { } failRunSid)
                {
                    yield return CompleteExecution(failRunSid, "failed", raw.GetString("error"));
                }
                break;

            case "session.execution.interrupted":
                if (raw.GetString("sessionID") is { } intrSid)
                {
                    yield return CompleteExecution(intrSid, "interrupted", null);
                }
                break;

            case "permission.asked":
                if (raw.GetString("sessionID") is { } askSid && raw.GetString("id") is { } requestId)
                {
                    // The action defaults to "unknown", and the upstream event id is reused as the
                    // event id.
                    yield return New(askSid, AgentEventKind.PermissionRequested, durable: true,
                        new PermissionRequested(
                            requestId,
                            raw.GetString("action") ?? "unknown",
                            raw.GetStringArray("resources"),
                            raw.GetString("source", "id"),
                            raw.GetString("message")),
                        raw.Id);
                }
                break;

            case "permission.replied":
                if (raw.GetString("sessionID") is { } repliedSid && raw.GetString("requestID") is { } repliedRequestId)
                {
                    // A reply with no value is reported as "reject".
                    yield return New(repliedSid, AgentEventKind.PermissionResolved, durable: true,
                        new PermissionResolved(
                            repliedRequestId,
                            raw.GetString("reply") ?? "reject"),
                        raw.Id);
                }
                break;
        }
    }

    /// <summary>
    /// Ends the run, records its outcome as the last one, and chooses what to emit. If shells are
    /// still running, the outcome is held as pending and StatusChanged("running") is returned; the
    /// shell exit case later emits the SessionCompleted. Otherwise SessionCompleted is returned at
    /// once.
    /// </summary>
    private AgentEvent CompleteExecution(string sessionId, string outcome, string? error)
    {
        _executionActive.TryRemove(sessionId, out _);
        var pending = new PendingCompletion(outcome, error);
        _lastOutcome[sessionId] = pending;
        if (HasActiveShells(sessionId))
        {
            _pendingCompletion[sessionId] = pending;
            return New(sessionId, AgentEventKind.StatusChanged, durable: false,
                new StatusChanged("running"));
        }
        return New(sessionId, AgentEventKind.SessionCompleted, durable: true,
            new SessionCompleted(outcome, error));
    }

    /// <summary>
    /// AddOrUpdate seeds a session at 1 and increments by one on each call, so sequence numbers
    /// count every emitted event, transient ones included. Without an event id, a 32-digit hex GUID
    /// is used. The payload is serialized by its runtime type, so properties of the derived payload
    /// record are written, not only those of Payload.
    /// </summary>
    private AgentEvent New(
        string sessionId,
        AgentEventKind kind,
        bool durable,
        Payload payload,
        string? eventId = null)
    {
        var next = _seq.AddOrUpdate(sessionId, 1L, (_, current) => current + 1L);
        return new AgentEvent(
            EventId: eventId ?? Guid.NewGuid().ToString("N"),
            SessionId: sessionId,
            Seq: next,
            Timestamp: DateTimeOffset.UtcNow,
            Kind: kind,
            Durable: durable,
            Payload: JsonSerializer.SerializeToElement(payload, payload.GetType(), Json));
    }

    /// <summary>
    /// Returns the top-level "path" of a JSON object input. A blank input, a non-object root, a
    /// missing property or malformed JSON all yield null.
    /// </summary>
    public static string? ExtractPath(string? inputJson)
    {
        if (string.IsNullOrWhiteSpace(inputJson))
        {
            return null;
        }

        try
        {
            using var doc = JsonDocument.Parse(inputJson);
            if (doc.RootElement.ValueKind == JsonValueKind.Object &&
                doc.RootElement.TryGetProperty("path", out var path))
            {
                return path.GetString();
            }
        }
        catch (JsonException)
        {
            // input is opaque; no path available
        }
        return null;
    }

    /// <summary>
    /// Builds the form's field list from form.fields, and returns an empty list when that structure
    /// is missing or is not an array.
    /// </summary>
    private static IReadOnlyList<FormFieldPayload> ExtractFormFields(OpenCodeRawEvent raw)
    {
        var fields = new List<FormFieldPayload>();
        if (raw.Data.ValueKind != JsonValueKind.Object ||
            !raw.Data.TryGetProperty("form", out var form) ||
            form.ValueKind != JsonValueKind.Object ||
            !form.TryGetProperty("fields", out var arr) ||
            arr.ValueKind != JsonValueKind.Array)
        {
            return fields;
        }

        foreach (var element in arr.EnumerateArray())
        {
            // Non-object entries, entries with a blank key, and fields whose hidden flag is
            // literally true are skipped.
            if (element.ValueKind != JsonValueKind.Object)
            {
                continue;
            }

            var key = element.TryGetProperty("key", out var keyEl) ? keyEl.GetString() : null;
            if (string.IsNullOrWhiteSpace(key))
            {
                continue;
            }

            if (element.TryGetProperty("hidden", out var hidden) &&
                hidden.ValueKind == JsonValueKind.True)
            {
                continue;
            }

            var type = element.TryGetProperty("type", out var typeEl) ? typeEl.GetString() : null;
            var title = element.TryGetProperty("title", out var titleEl) ? titleEl.GetString() : null;
            var description = element.TryGetProperty("description", out var descEl) ? descEl.GetString() : null;
            // required and custom are true only for a JSON true; strings such as "true" count as
            // false.
            var required = element.TryGetProperty("required", out var reqEl) &&
                           reqEl.ValueKind == JsonValueKind.True;
            var custom = element.TryGetProperty("custom", out var customEl) &&
                         customEl.ValueKind == JsonValueKind.True;

            var options = new List<FormOptionPayload>();
            if (element.TryGetProperty("options", out var optionsEl) &&
                optionsEl.ValueKind == JsonValueKind.Array)
            {
                foreach (var optionEl in optionsEl.EnumerateArray())
                {
                    if (optionEl.ValueKind != JsonValueKind.Object)
                    {
                        continue;
                    }
                    var value = optionEl.TryGetProperty("value", out var valueEl) ? valueEl.GetString() : null;
                    // Options without a value are skipped, and a missing label falls back to the
                    // value.
                    if (value is null)
                    {
                        continue;
                    }
                    var label = optionEl.TryGetProperty("label", out var labelEl) ? labelEl.GetString() : null;
                    var optionDescription = optionEl.TryGetProperty("description", out var optionDescEl)
                        ? optionDescEl.GetString()
                        : null;
                    options.Add(new FormOptionPayload(value, label ?? value, optionDescription));
                }
            }

            // The type defaults to "string"; the options list may be empty.
            fields.Add(new FormFieldPayload(
                key,
                type ?? "string",
                title,
                description,
                required,
                custom,
                options));
        }

        return fields;
    }

    // tool_result content is a JSON-encoded array of parts; keep just the text.
    private static string? ExtractContentText(string? contentJson)
    {
        // Blank content, a non-array root or malformed JSON all yield null.
        if (string.IsNullOrWhiteSpace(contentJson))
        {
            return null;
        }
        try
        {
            using var doc = JsonDocument.Parse(contentJson);
            if (doc.RootElement.ValueKind == JsonValueKind.Array)
            {
                // Joins non-empty text parts with newlines and ignores other part types. Example:
                // [{"type":"text","text":"a"},{"type":"image"},{"type":"text","text":"b"}] gives
                // "a\nb"; an array with no text parts gives null.
                var text = string.Join("\n",
                    doc.RootElement.EnumerateArray()
                        .Where(part => part.TryGetProperty("type", out var t) && t.GetString() == "text")
                        .Select(part => part.TryGetProperty("text", out var txt) ? txt.GetString() : null)
                        .Where(text => !string.IsNullOrEmpty(text)));
                return string.IsNullOrEmpty(text) ? null : text;
            }
        }
        catch (JsonException)
        {
        }
        return null;
    }
}
