/*
 * Turns each ACP session update into zero or more platform events and stamps each event with the
 * next sequence number for its session. Agent text chunks go out as live deltas and also collect
 * in a per-session buffer. That buffer is emitted as one durable completed message when the
 * message id changes, when a tool call starts, or when the turn ends. PromptStarted and
 * CompleteTurn bracket a turn and clear the provider-error flag, so each turn reports that error
 * at most once. The public sequences are lazy iterators: sequence numbers and buffer changes only
 * happen as the caller enumerates them.
 */
using System.Collections.Concurrent;
using System.Text;
using System.Text.Json;
using AgentPlatform.Contracts;
using static AgentPlatform.Contracts.Payloads;

namespace AgentPlatform.Agents.Acp;

/// <summary>
/// Converts ACP <c>session/update</c> notifications into internal <see cref="AgentEvent"/>
/// values. Per-session sequence numbers are contiguous which the timeline buffer relies on.
/// Consecutive agent chunks are buffered into a single completed message so the timeline gets
/// one entry per paragraph instead of one per token.
/// </summary>
public sealed class AcpEventNormalizer
{
    /// <summary>
    /// Holds the last sequence number issued per session; the first event for a session gets 1.
    /// </summary>
    private readonly ConcurrentDictionary<string, long> _seq = new();
    private readonly ConcurrentDictionary<string, TextBuffer> _text = new();
    private readonly ConcurrentDictionary<string, TextBuffer> _thinking = new();
    /// <summary>
    /// A key here means the provider-error event has already gone out for the current turn.
    /// </summary>
    private readonly ConcurrentDictionary<string, bool> _providerErrorEmitted = new();

    /// <summary>
    /// Web defaults write camelCase property names into each event payload.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// Holds the id of the message being collected and its text so far.
    /// </summary>
    private sealed class TextBuffer
    {
        public string? MessageId;
        public StringBuilder Text { get; } = new();
    }

    /// <summary>
    /// An update with a missing or unrecognised sessionUpdate kind yields nothing.
    /// </summary>
    public IEnumerable<AgentEvent> NormalizeUpdate(string sessionId, JsonElement update)
    {
        var kind = update.TryGetProperty("sessionUpdate", out var su) ? su.GetString() : null;
        switch (kind)
        {
            case "agent_message_chunk":
            {
                var text = ContentText(update);
                if (string.IsNullOrEmpty(text))
                {
                    // An empty chunk produces an event only when the metadata reports a failed
                    // run, and TryAdd fails after the first such report in a turn, so repeats are
                    // dropped.
                    if (!IsProviderFailure(update) || !_providerErrorEmitted.TryAdd(sessionId, true))
                        yield break;

                    yield return New(sessionId, AgentEventKind.Error, durable: true,
                        new ErrorPayload("El proveedor rechazó la solicitud. Revisa el saldo o los créditos, la API key y el modelo configurado."));
                    yield break;
                }

                var messageId = update.TryGetProperty("messageId", out var mid) ? mid.GetString() : null;
                var buffer = _text.GetOrAdd(sessionId, _ => new TextBuffer());

                // A new message means the previous one is complete.
                if (buffer.MessageId != messageId && buffer.Text.Length > 0)
                {
                    // Two null ids compare equal, so chunks without ids keep appending to the same
                    // buffer, which is then completed under "agent".
                    yield return New(sessionId, AgentEventKind.MessageCompleted, durable: true,
                        new MessageCompleted(buffer.MessageId ?? "agent", buffer.Text.ToString()));
                    buffer.Text.Clear();
                }
                // Example: the buffer holds "Hi" under m1 and a chunk " there" arrives for m2;
                // this emits MessageCompleted(m1, "Hi") and then sets the buffer to m2 with "
                // there".
                buffer.MessageId = messageId;
                buffer.Text.Append(text);
                // The delta is not durable and only drives live display; the durable record is the
                // later MessageCompleted with the full text.
                yield return New(sessionId, AgentEventKind.MessageDelta, durable: false,
                    new MessageDelta(messageId ?? "agent", text));
                yield break;
            }

            case "agent_thought_chunk":
            {
                var text = ContentText(update);
                if (string.IsNullOrEmpty(text))
                    yield break;
                var messageId = update.TryGetProperty("messageId", out var mid) ? mid.GetString() : null;
                // Thought text is not buffered, so reasoning only ever appears as non-durable
                // deltas.
                yield return New(sessionId, AgentEventKind.ReasoningDelta, durable: false, new ReasoningDelta(messageId, text));
                yield break;
            }

            case "tool_call":
            {
                // Flushing first gives the pending message a lower sequence number than the
                // ToolStarted event that follows it.
                foreach (var flush in FlushText(sessionId)) yield return flush;
                var id = Str(update, "toolCallId") ?? Guid.NewGuid().ToString("N");
                // The display name falls back from title to kind, and then to "tool".
                var name = Str(update, "title") ?? Str(update, "kind") ?? "tool";
                var input = Raw(update, "rawInput");
                yield return New(sessionId, AgentEventKind.ToolStarted, durable: true, new ToolStarted(id, name, input));
                yield break;
            }

            case "tool_call_update":
            {
                var id = Str(update, "toolCallId");
                if (id is null)
                    yield break;
                var status = Str(update, "status");
                // Status matching ignores case; any other status, including a missing one, becomes
                // a ToolProgress event carrying that value or null.
                if (string.Equals(status, "failed", StringComparison.OrdinalIgnoreCase))
                {
                    yield return New(sessionId, AgentEventKind.ToolFailed, durable: true,
                        new ToolFailed(id, Raw(update, "rawOutput")));
                }
                else if (string.Equals(status, "completed", StringComparison.OrdinalIgnoreCase))
                {
                    yield return New(sessionId, AgentEventKind.ToolCompleted, durable: true,
                        new ToolCompleted(id, ContentText(update), null, Array.Empty<string>()));
                }
                else
                {
                    yield return New(sessionId, AgentEventKind.ToolProgress, durable: false, new ToolProgress(id, status));
                }
                yield break;
            }

            case "usage_update":
            {
                // A missing used count becomes 0, while size and cost stay null when absent or
                // non-numeric; cost is read only from an object's amount.
                var used = Long(update, "used") ?? 0;
                var size = Long(update, "size");
                decimal? cost = null;
                if (update.TryGetProperty("cost", out var c) && c.ValueKind == JsonValueKind.Object)
                    cost = Decimal(c, "amount");
                yield return New(sessionId, AgentEventKind.UsageContext, durable: false,
                    new UsageContext(used, size, cost));
                yield break;
            }

            case "session_info_update":
            {
                var title = Str(update, "title");
                // A blank or missing title emits nothing.
                if (!string.IsNullOrWhiteSpace(title))
                    yield return New(sessionId, AgentEventKind.SessionRenamed, durable: true, new SessionRenamed(title));
                yield break;
            }
        }
    }

    /// <summary>Completes the turn after the <c>session/prompt</c> response arrives.</summary>
    public IEnumerable<AgentEvent> CompleteTurn(string sessionId, string? stopReason)
    {
        // Flushing here makes the final message come before SessionCompleted in sequence order.
        foreach (var flush in FlushText(sessionId)) yield return flush;
        _providerErrorEmitted.TryRemove(sessionId, out _);
        // Example: "max_tokens" maps to succeeded; null or any unlisted reason also counts as
        // succeeded.
        var (status, error) = stopReason switch
        {
            "end_turn" or "max_tokens" => ("succeeded", (string?)null),
            "cancelled" => ("interrupted", (string?)null),
            "refusal" => ("failed", "El agente se negó a continuar."),
            _ => ("succeeded", (string?)null),
        };
        yield return New(sessionId, AgentEventKind.SessionCompleted, durable: true,
            new SessionCompleted(status, error));
    }

    public AgentEvent PromptStarted(string sessionId)
    {
        // Clearing the flag lets the new turn report a provider failure again.
        _providerErrorEmitted.TryRemove(sessionId, out _);
        return New(sessionId, AgentEventKind.SessionStarted, durable: false, new StatusChanged("running"));
    }

    public AgentEvent PermissionRequested(string sessionId, JsonElement p)
    {
        var toolCallId = p.TryGetProperty("toolCall", out var tc) && tc.ValueKind == JsonValueKind.Object
            ? Str(tc, "toolCallId") : null;
        var toolLabel = p.TryGetProperty("toolCall", out var tcl) && tcl.ValueKind == JsonValueKind.Object
            ? Str(tcl, "title") ?? Str(tcl, "kind") ?? "permiso"
            : "permiso";
        // Without a toolCallId, the request gets a fresh random id that no tool event shares.
        var requestId = toolCallId ?? Guid.NewGuid().ToString("N");
        var message = BuildPermissionMessage(p);

        return New(sessionId, AgentEventKind.PermissionRequested, durable: true,
            new PermissionRequested(requestId, toolLabel, Array.Empty<string>(), toolCallId, message));
    }

    /// <summary>
    /// Pulls a human-readable message out of the ACP <c>request_permission</c> params by joining
    /// the names of the offered <c>options</c>. Returns null when there is nothing to show.
    /// </summary>
    private static string? BuildPermissionMessage(JsonElement p)
    {
        // Option names (e.g. "Allow once" / "Reject").
        if (p.TryGetProperty("options", out var options) && options.ValueKind == JsonValueKind.Array)
        {
            // Entries without a non-blank string name are dropped; names "Allow once" and "Reject"
            // give "Allow once / Reject".
            var parts = options.EnumerateArray()
                .Select(o => Str(o, "name"))
                .Where(s => !string.IsNullOrWhiteSpace(s))
                .ToList();
            if (parts.Count > 0)
                return string.Join(" / ", parts);
        }

        return null;
    }

    private IEnumerable<AgentEvent> FlushText(string sessionId)
    {
        if (_text.TryGetValue(sessionId, out var buffer) && buffer.Text.Length > 0)
        {
            yield return New(sessionId, AgentEventKind.MessageCompleted, durable: true,
                new MessageCompleted(buffer.MessageId ?? "agent", buffer.Text.ToString()));
            buffer.Text.Clear();
        }
    }

    private AgentEvent New(string sessionId, AgentEventKind kind, bool durable, Payload payload)
    {
        // AddOrUpdate increments atomically per session key, so each call gets a distinct number:
        // 1, 2, 3 and so on.
        var seq = _seq.AddOrUpdate(sessionId, 1, (_, current) => current + 1);
        // Serializing with the runtime type keeps the derived payload's own properties, which
        // would be lost under the declared Payload type.
        return new AgentEvent(
            EventId: Guid.NewGuid().ToString("N"),
            SessionId: sessionId,
            Seq: seq,
            Timestamp: DateTimeOffset.UtcNow,
            Kind: kind,
            Durable: durable,
            Payload: JsonSerializer.SerializeToElement(payload, payload.GetType(), Json));
    }

    /// <summary>
    /// A failure requires _meta.executionLifecycle to be an object whose phase is "ended" and whose
    /// outcome is "error", both compared without case.
    /// </summary>
    private static bool IsProviderFailure(JsonElement update)
    {
        if (!update.TryGetProperty("_meta", out var meta)
            || !meta.TryGetProperty("executionLifecycle", out var lifecycle)
            || lifecycle.ValueKind != JsonValueKind.Object)
        {
            return false;
        }

        return string.Equals(Str(lifecycle, "phase"), "ended", StringComparison.OrdinalIgnoreCase)
            && string.Equals(Str(lifecycle, "outcome"), "error", StringComparison.OrdinalIgnoreCase);
    }

    private static string? ContentText(JsonElement update)
    {
        if (!update.TryGetProperty("content", out var content))
            return null;
        if (content.ValueKind == JsonValueKind.Object)
            return Str(content, "text");
        // string.Concat treats null as empty, so array elements with no text at either nesting
        // level add nothing.
        if (content.ValueKind == JsonValueKind.Array)
            // Tool results nest their text one level down: [{type:"content",content:{type:"text",text}}].
            return string.Concat(content.EnumerateArray().Select(p => Str(p, "text")
                ?? (p.TryGetProperty("content", out var inner) && inner.ValueKind == JsonValueKind.Object ? Str(inner, "text") : null)));
        return null;
    }

    /// <summary>
    /// Returns the value's JSON text as written, so a string keeps its quotes and an object keeps
    /// its braces.
    /// </summary>
    private static string? Raw(JsonElement el, string name) =>
        el.TryGetProperty(name, out var value) && value.ValueKind is not JsonValueKind.Undefined and not JsonValueKind.Null
            ? value.GetRawText()
            : null;

    private static string? Str(JsonElement el, string name) =>
        el.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;

    /// <summary>
    /// Fractional numbers and numbers outside the long range give null, just like missing fields.
    /// </summary>
    private static long? Long(JsonElement el, string name) =>
        el.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.Number && value.TryGetInt64(out var l) ? l : null;

    private static decimal? Decimal(JsonElement el, string name) =>
        el.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.Number && value.TryGetDecimal(out var d) ? d : null;

}
