/*
 * Turns OpenHands event JSON into lists of OpenHandsSignal values and pulls a conversation id out
 * of a creation response. ParseEvents accepts a bare array, an object that wraps an array, or a
 * single event object, and passes each element to ParseEvent. ParseEvent first tries the V1 shape
 * named by a "kind" field. When that kind is not one of the handled names, it falls back to legacy
 * fields (error, usage, observation, action, state, message), checked in a fixed order so that the
 * first match decides the signals. Unparseable text gives null or an empty list instead of an
 * exception, and the small Str/Long/Decimal/Int readers give null or zero for missing or mistyped
 * fields.
 */
using System.Text.Json;

namespace AgentPlatform.Connector;

/// <summary>Translates OpenHands V1/legacy event JSON into protocol-neutral Agent Platform signals.</summary>
public static class OpenHandsEventMapper
{
    /// <summary>
    /// Returns the first non-blank string id found, first among top-level keys and then inside the
    /// nested "session", "conversation" or "data" objects. It returns null for blank input, invalid
    /// JSON, a non-object root or no match.
    /// </summary>
    public static string? ExtractSessionId(string json)
    {
        if (string.IsNullOrWhiteSpace(json))
        {
            return null;
        }

        JsonElement root;
        try
        {
            using var document = JsonDocument.Parse(json);
            // Clone detaches the element from the document that is disposed when the try block
            // ends, so root stays readable afterwards.
            root = document.RootElement.Clone();
        }
        catch (JsonException)
        {
            return null;
        }

        // A root that is an array or a scalar has no named keys to search.
        if (root.ValueKind != JsonValueKind.Object)
        {
            return null;
        }

        // A blank id does not stop the search; the next key is tried.
        var direct = new[] { Str(root, "session_id"), Str(root, "conversation_id"), Str(root, "conversationId"), Str(root, "id") }
            .FirstOrDefault(id => !string.IsNullOrWhiteSpace(id));
        // Only string values count, so a numeric top-level id such as 42 is skipped here even
        // though EventId accepts numbers.
        if (!string.IsNullOrWhiteSpace(direct))
        {
            return direct;
        }

        // Example: {"data":{"id":"abc"}} has no direct keys, so the loop reaches "data" and
        // returns "abc".
        foreach (var propertyName in new[] { "session", "conversation", "data" })
        {
            if (root.TryGetProperty(propertyName, out var nested) && nested.ValueKind == JsonValueKind.Object)
            {
                // Unlike the direct search, this chain stops at the first string present, so a
                // blank session_id hides conversation_id and id in the same object, and the loop
                // moves on to the next container.
                var id = Str(nested, "session_id") ?? Str(nested, "conversation_id") ?? Str(nested, "id");
                if (!string.IsNullOrWhiteSpace(id))
                {
                    return id;
                }
            }
        }

        return null;
    }

    /// <summary>
    /// Flattens every event in the payload into one list in document order. Blank or invalid JSON,
    /// and roots that are neither arrays nor objects, give an empty list.
    /// </summary>
    public static IReadOnlyList<OpenHandsSignal> ParseEvents(string json)
    {
        var signals = new List<OpenHandsSignal>();
        if (string.IsNullOrWhiteSpace(json))
        {
            return signals;
        }

        JsonElement root;
        try
        {
            using var document = JsonDocument.Parse(json);
            root = document.RootElement.Clone();
        }
        catch (JsonException)
        {
            return signals;
        }

        if (root.ValueKind == JsonValueKind.Array)
        {
            foreach (var item in root.EnumerateArray())
            {
                signals.AddRange(ParseEvent(item));
            }

            return signals;
        }

        if (root.ValueKind == JsonValueKind.Object)
        {
            // Only the first wrapper key holding an array is used. With both "events" and "data"
            // arrays present, only "events" is read.
            foreach (var propertyName in new[] { "events", "items", "data" })
            {
                if (root.TryGetProperty(propertyName, out var value) && value.ValueKind == JsonValueKind.Array)
                {
                    foreach (var item in value.EnumerateArray())
                    {
                        signals.AddRange(ParseEvent(item));
                    }

                    return signals;
                }
            }

            // No wrapper array was found, so the object itself is treated as one event.
            signals.AddRange(ParseEvent(root));
        }

        return signals;
    }

    /// <summary>
    /// Maps one event object to zero, one or two signals. The V1 attempt comes first; otherwise the
    /// legacy branches below run in order and each returns early, so an event carrying both an
    /// error and usage yields only the Error signal.
    /// </summary>
    public static IReadOnlyList<OpenHandsSignal> ParseEvent(JsonElement root)
    {
        var signals = new List<OpenHandsSignal>();
        if (root.ValueKind != JsonValueKind.Object)
        {
            return signals;
        }

        // The id is read once and attached to every signal from this event, whether it takes the
        // V1 or the legacy path.
        var id = EventId(root);
        var kind = Str(root, "kind");
        // TryParseV1 returns false for kinds it does not handle, and then the event falls through
        // to the legacy rules.
        if (!string.IsNullOrWhiteSpace(kind) && TryParseV1(root, kind, id, signals))
        {
            return signals;
        }

        // "kind" is the last fallback, so an unhandled V1 kind name still becomes the type used
        // for error matching and the Unknown signal.
        var type = Str(root, "type") ?? Str(root, "event") ?? Str(root, "kind");
        var source = Str(root, "source");
        var action = Str(root, "action");
        var observation = Str(root, "observation");
        var message = Str(root, "message") ?? Str(root, "content") ?? Str(root, "text");

        // Events sourced from the user produce no signals on the legacy path.
        if (string.Equals(source, "user", StringComparison.OrdinalIgnoreCase))
        {
            return signals;
        }

        // The match is a case-insensitive substring test, so a type such as
        // "AgentErrorObservation" counts as an error.
        if (HasError(root) || Contains(type, "error") || Contains(action, "error"))
        {
            // Str reads "error" only when it is a string; an error object falls back to the
            // message, the type or the fixed text.
            var detail = Str(root, "error") ?? message ?? type ?? "OpenHands error";
            signals.Add(new OpenHandsSignal(OpenHandsSignalKind.Error, id, detail));
            return signals;
        }

        if (root.TryGetProperty("usage", out var usage) && usage.ValueKind == JsonValueKind.Object)
        {
            // A top-level cost takes precedence over usage.cost, and a missing or non-numeric cost
            // becomes 0. Token counts try the prompt/completion names before the input/output
            // names and default to 0.
            var tokenCost = Decimal(root, "cost") ?? Decimal(usage, "cost") ?? 0m;
            signals.Add(new OpenHandsSignal(
                OpenHandsSignalKind.Usage,
                id,
                InputTokens: Long(usage, "prompt_tokens", "input_tokens"),
                OutputTokens: Long(usage, "completion_tokens", "output_tokens"),
                Cost: tokenCost));
            return signals;
        }

        if (!string.IsNullOrWhiteSpace(observation))
        {
            // A state-change observation emits a Status only when extras.agent_state is a string;
            // otherwise it emits nothing at all.
            if (string.Equals(observation, "agent_state_changed", StringComparison.OrdinalIgnoreCase))
            {
                var state = StateFromExtras(root);
                if (!string.IsNullOrWhiteSpace(state))
                {
                    signals.Add(new OpenHandsSignal(OpenHandsSignalKind.Status, id, Status: state));
                }

                return signals;
            }

            // Here "content" is preferred over "message", which reverses the order used for the
            // message variable above, and the observation name is the last resort.
            var detail = Str(root, "content") ?? Str(root, "message") ?? observation;
            // The action name, which may be null, becomes ToolName, and the call id falls back to
            // the event id so the completion can still be paired with its start.
            signals.Add(new OpenHandsSignal(
                OpenHandsSignalKind.ToolCompleted,
                id,
                Text: detail,
                ToolName: action,
                ToolCallId: Str(root, "tool_call_id") ?? Str(root, "call_id") ?? id,
                ExitCode: Int(root, "exit_code")));
            return signals;
        }

        if (!string.IsNullOrWhiteSpace(action))
        {
            // "think" actions are dropped before the text-action check, so they never produce
            // text.
            if (string.Equals(action, "think", StringComparison.OrdinalIgnoreCase))
            {
                return signals;
            }

            // Text actions with a blank message produce nothing, and the event still stops here.
            if (IsTextAction(action))
            {
                if (!string.IsNullOrWhiteSpace(message))
                {
                    signals.Add(new OpenHandsSignal(OpenHandsSignalKind.Text, id, message));
                }

                return signals;
            }

            // Produces up to two signals: the final message first, if any, then a fixed "finished"
            // status.
            if (string.Equals(action, "finish", StringComparison.OrdinalIgnoreCase))
            {
                if (!string.IsNullOrWhiteSpace(message))
                {
                    signals.Add(new OpenHandsSignal(OpenHandsSignalKind.Text, id, message));
                }

                signals.Add(new OpenHandsSignal(OpenHandsSignalKind.Status, id, Status: "finished"));
                return signals;
            }

            // Any other action counts as a tool start, and its "args" value is passed on as raw
            // JSON text.
            signals.Add(new OpenHandsSignal(
                OpenHandsSignalKind.ToolStarted,
                id,
                ToolName: action,
                ToolCallId: Str(root, "tool_call_id") ?? Str(root, "call_id") ?? id,
                InputJson: Raw(root, "args")));
            return signals;
        }

        // State changes can arrive either top-level or inside extras.agent_state.
        var topLevelState = Str(root, "state") ?? Str(root, "status") ?? StateFromExtras(root);
        if (!string.IsNullOrWhiteSpace(topLevelState))
        {
            signals.Add(new OpenHandsSignal(OpenHandsSignalKind.Status, id, Status: topLevelState));
            return signals;
        }

        if (!string.IsNullOrWhiteSpace(message))
        {
            signals.Add(new OpenHandsSignal(OpenHandsSignalKind.Text, id, message));
            return signals;
        }

        // When nothing else matched, the event type (possibly null) is kept as the text so the
        // caller can see what went unhandled.
        signals.Add(new OpenHandsSignal(OpenHandsSignalKind.Unknown, id, type));
        return signals;
    }

    /// <summary>
    /// Handles V1 events by exact, case-sensitive kind name. It returns true for every handled kind
    /// even when no signal is added, such as user messages or blank deltas, so those events never
    /// reach the legacy rules.
    /// </summary>
    private static bool TryParseV1(JsonElement root, string kind, string? eventId, List<OpenHandsSignal> signals)
    {
        switch (kind)
        {
            case "MessageEvent":
                if (!string.Equals(Str(root, "source"), "user", StringComparison.OrdinalIgnoreCase))
                {
                    var text = ExtractMessageText(root);
                    if (!string.IsNullOrWhiteSpace(text))
                    {
                        signals.Add(new OpenHandsSignal(OpenHandsSignalKind.Text, eventId, text));
                    }
                }

                // True is returned even for user messages so that the legacy path does not
                // reinterpret them.
                return true;

            case "StreamingDeltaEvent":
                if (!string.Equals(Str(root, "source"), "user", StringComparison.OrdinalIgnoreCase))
                {
                    var delta = Str(root, "content");
                    if (!string.IsNullOrWhiteSpace(delta))
                    {
                        signals.Add(new OpenHandsSignal(OpenHandsSignalKind.Text, eventId, delta));
                    }
                }

                return true;

            case "ActionEvent":
                signals.Add(new OpenHandsSignal(
                    OpenHandsSignalKind.ToolStarted,
                    eventId,
                    ToolName: Str(root, "tool_name") ?? "tool",
                    ToolCallId: Str(root, "tool_call_id") ?? eventId,
                    InputJson: Raw(root, "action")));
                return true;

            case "ObservationEvent":
                signals.Add(new OpenHandsSignal(
                    OpenHandsSignalKind.ToolCompleted,
                    eventId,
                    Text: ExtractObservationText(root),
                    ToolName: Str(root, "tool_name") ?? "tool",
                    ToolCallId: Str(root, "tool_call_id") ?? eventId));
                return true;

            case "ServerErrorEvent":
            case "AgentErrorEvent":
            case "ConversationErrorEvent":
                signals.Add(new OpenHandsSignal(
                    OpenHandsSignalKind.Error,
                    eventId,
                    Text: Str(root, "error") ?? Str(root, "detail") ?? Str(root, "code") ?? "OpenHands error"));
                return true;

            case "ConversationStateUpdateEvent":
                // Str returns null when "value" is not a string, and then the key name itself is
                // reported as the status.
                var state = Str(root, "value") ?? Str(root, "key");
                if (!string.IsNullOrWhiteSpace(state))
                {
                    signals.Add(new OpenHandsSignal(OpenHandsSignalKind.Status, eventId, Status: state));
                }

                return true;
        }

        return false;
    }

    /// <summary>
    /// Text comes from llm_message.content when that is a string, or from the concatenated "text"
    /// parts when it is an array. It falls back to llm_message.text, or to a top-level "message"
    /// when llm_message is not an object.
    /// </summary>
    private static string? ExtractMessageText(JsonElement root)
    {
        if (!root.TryGetProperty("llm_message", out var llm) || llm.ValueKind != JsonValueKind.Object)
        {
            return Str(root, "message");
        }

        if (llm.TryGetProperty("content", out var content))
        {
            if (content.ValueKind == JsonValueKind.String)
            {
                return content.GetString();
            }

            if (content.ValueKind == JsonValueKind.Array)
            {
                // Example: [{"type":"text","text":"Hi
                // "},{"type":"image_url"},{"type":"text","text":"there"}] gives "Hi there". A text
                // part with no string text contributes nothing, and an array with no text parts
                // gives an empty string, which callers treat as blank.
                return string.Concat(content.EnumerateArray()
                    .Where(part => part.ValueKind == JsonValueKind.Object && string.Equals(Str(part, "type"), "text", StringComparison.OrdinalIgnoreCase))
                    .Select(part => Str(part, "text")));
            }
        }

        return Str(llm, "text");
    }

    /// <summary>
    /// The observation may be a plain string or an object carrying content, text or message. Any
    /// other shape gives null text.
    /// </summary>
    private static string? ExtractObservationText(JsonElement root)
    {
        if (!root.TryGetProperty("observation", out var observation))
        {
            return null;
        }

        if (observation.ValueKind == JsonValueKind.String)
        {
            return observation.GetString();
        }

        if (observation.ValueKind == JsonValueKind.Object)
        {
            return Str(observation, "content") ?? Str(observation, "text") ?? Str(observation, "message");
        }

        return null;
    }

    /// <summary>
    /// Reads extras.agent_state, accepting only a string value.
    /// </summary>
    private static string? StateFromExtras(JsonElement el)
    {
        if (el.ValueKind == JsonValueKind.Object
            && el.TryGetProperty("extras", out var extras)
            && extras.ValueKind == JsonValueKind.Object
            && extras.TryGetProperty("agent_state", out var state)
            && state.ValueKind == JsonValueKind.String)
        {
            return state.GetString();
        }

        return null;
    }

    private static bool IsTextAction(string action) =>
        string.Equals(action, "message", StringComparison.OrdinalIgnoreCase)
        || string.Equals(action, "think", StringComparison.OrdinalIgnoreCase)
        || string.Equals(action, "recall", StringComparison.OrdinalIgnoreCase)
        || string.Equals(action, "summarize", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// A string error counts only when it is non-blank, but any other present non-null value
    /// counts, including false, 0 or an empty object. Callers pass only objects.
    /// </summary>
    private static bool HasError(JsonElement el)
    {
        return el.TryGetProperty("error", out var err)
            && (err.ValueKind == JsonValueKind.String
                ? !string.IsNullOrWhiteSpace(err.GetString())
                : err.ValueKind is not (JsonValueKind.Null or JsonValueKind.Undefined));
    }

    private static string? EventId(JsonElement el)
    {
        if (!el.TryGetProperty("id", out var id))
        {
            return null;
        }

        // Numbers are returned as their JSON text, so 42 becomes "42"; booleans, objects and
        // arrays give no id.
        return id.ValueKind switch
        {
            JsonValueKind.String => id.GetString(),
            JsonValueKind.Number => id.ToString(),
            _ => null
        };
    }

    /// <summary>
    /// Returns the value's JSON text unchanged, for example {"command":"ls"}, so tool input keeps
    /// its original structure.
    /// </summary>
    private static string? Raw(JsonElement el, string name)
    {
        return el.TryGetProperty(name, out var value) && value.ValueKind is not (JsonValueKind.Null or JsonValueKind.Undefined)
            ? value.GetRawText()
            : null;
    }

    private static string? Str(JsonElement el, string name)
    {
        return el.ValueKind == JsonValueKind.Object
               && el.TryGetProperty(name, out var value)
               && value.ValueKind == JsonValueKind.String
            ? value.GetString()
            : null;
    }

    /// <summary>
    /// Tries each name in turn and skips values that are not Int64 integers, such as 1.5, moving on
    /// to the next name. It returns 0 when none fit.
    /// </summary>
    private static long Long(JsonElement el, params string[] names)
    {
        foreach (var name in names)
        {
            if (el.ValueKind == JsonValueKind.Object
                && el.TryGetProperty(name, out var value)
                && value.ValueKind == JsonValueKind.Number
                && value.TryGetInt64(out var result))
            {
                return result;
            }
        }

        return 0L;
    }

    private static decimal? Decimal(JsonElement el, string name)
    {
        return el.ValueKind == JsonValueKind.Object
               && el.TryGetProperty(name, out var value)
               && value.ValueKind == JsonValueKind.Number
               && value.TryGetDecimal(out var result)
            ? result
            : null;
    }

    /// <summary>
    /// A number outside the Int32 range, or with a fraction, gives null, just as a missing field
    /// does.
    /// </summary>
    private static int? Int(JsonElement el, string name)
    {
        return el.ValueKind == JsonValueKind.Object
               && el.TryGetProperty(name, out var value)
               && value.ValueKind == JsonValueKind.Number
               && value.TryGetInt32(out var result)
            ? result
            : null;
    }

    /// <summary>
    /// Case-insensitive substring test; a null or empty value never matches.
    /// </summary>
    private static bool Contains(string? value, string token) =>
        !string.IsNullOrEmpty(value) && value.Contains(token, StringComparison.OrdinalIgnoreCase);
}
