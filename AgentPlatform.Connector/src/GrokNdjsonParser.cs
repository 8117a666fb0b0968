/*
 * Turns each line of the Grok CLI's NDJSON output into a GrokSignal record, or into null for lines
 * that are blank, malformed, not a JSON object or of an unrecognised type. ParseLine reads the
 * "type" field and dispatches on it. Simple events are built inline, while tool-call updates go to
 * ParseToolUpdate and token counts go to ParseUsage. The Str, Raw and Long helpers read a property
 * only when it has the expected JSON kind; otherwise they yield null or zero instead of throwing
 * on missing or mistyped fields. No state is kept between calls.
 */
using System.Text.Json;

namespace AgentPlatform.Connector;

// Maps one line of the Grok CLI's streaming JSON output to its provider-neutral
// signal. Unknown event types are dropped rather than failing the turn.
public sealed record GrokSignal(
    GrokSignalKind Kind,
    string? Text = null,
    string? ToolName = null,
    string? ToolCallId = null,
    string? InputJson = null,
    string? Status = null,
    long InputTokens = 0,
    long OutputTokens = 0,
    long CacheReadTokens = 0,
    long CacheWriteTokens = 0,
    long ReasoningTokens = 0,
    string? SessionId = null,
    string? StopReason = null);

public static class GrokNdjsonParser
{
    /// <summary>
    /// Returns null instead of throwing for anything it cannot map, so a caller can skip such a
    /// line and keep reading the stream.
    /// </summary>
    public static GrokSignal? ParseLine(string jsonLine)
    {
        if (string.IsNullOrWhiteSpace(jsonLine))
        {
            return null;
        }

        JsonElement root;
        try
        {
            // JsonDocument owns the backing buffer that gets disposed; clone the
            // root so the parsed signal stays valid after this returns.
            using var document = JsonDocument.Parse(jsonLine);
            root = document.RootElement.Clone();
        }
        catch (JsonException)
        {
            // A malformed or truncated line is handled the same way as an unknown event type.
            return null;
        }

        // Valid JSON that is not an object, such as "42" or "[]", is rejected here because
        // TryGetProperty throws on non-object elements.
        if (root.ValueKind != JsonValueKind.Object)
        {
            return null;
        }

        switch (Str(root, "type"))
        {
            case "text":
                return new GrokSignal(GrokSignalKind.Text, Text: Str(root, "data"));
            case "thought":
                return new GrokSignal(GrokSignalKind.Reasoning, Text: Str(root, "data"));
            case "tool_call":
                // The tool name falls back to "title" when "toolName" is absent or not a string.
                return new GrokSignal(
                    GrokSignalKind.ToolStarted,
                    ToolName: Str(root, "toolName") ?? Str(root, "title"),
                    ToolCallId: Str(root, "toolCallId"),
                    InputJson: Raw(root, "rawInput"),
                    Status: Str(root, "status"));
            case "tool_call_update":
                return ParseToolUpdate(root);
            case "usage":
                return ParseUsage(root);
            case "end":
                return new GrokSignal(
                    GrokSignalKind.End,
                    SessionId: Str(root, "sessionId"),
                    StopReason: Str(root, "stopReason"));
            case "error":
                // "message" is preferred, and "data" is used only when "message" is missing or not
                // a string.
                return new GrokSignal(GrokSignalKind.Error, Text: Str(root, "message") ?? Str(root, "data"));
            default:
                return null;
        }
    }

    // Observed update shape:
    // {"type":"tool_call_update","toolCallId":"...","status":"completed",
    //  "content":[{"type":"content","content":{"type":"text","text":"..."}}],
    //  "rawOutput":"..."}
    private static GrokSignal ParseToolUpdate(JsonElement root)
    {
        var status = Str(root, "status");
        // The comparison is ordinal and exact, so "Completed", a null status or any other value
        // yields ToolProgress.
        var done = string.Equals(status, "completed", StringComparison.Ordinal) || string.Equals(status, "failed", StringComparison.Ordinal);
        // InputJson holds rawOutput only when it is an object or array; a string rawOutput reaches
        // the caller only through Text.
        return new GrokSignal(
            done ? GrokSignalKind.ToolCompleted : GrokSignalKind.ToolProgress,
            Text: UpdateText(root),
            ToolCallId: Str(root, "toolCallId"),
            InputJson: Raw(root, "rawOutput"),
            Status: status);
    }

    private static GrokSignal ParseUsage(JsonElement root)
    {
        // When "usage" is missing or not an object, a Usage signal is still returned with all
        // counts at zero.
        long input = 0, output = 0, cacheRead = 0, cacheWrite = 0, reasoning = 0;
        if (root.TryGetProperty("usage", out var usage) && usage.ValueKind == JsonValueKind.Object)
        {
            input = Long(usage, "input_tokens");
            output = Long(usage, "output_tokens");
            cacheRead = Long(usage, "cache_read_input_tokens");
            cacheWrite = Long(usage, "cache_creation_input_tokens");
            reasoning = Long(usage, "reasoning_tokens");
        }
        return new GrokSignal(
            GrokSignalKind.Usage,
            InputTokens: input,
            OutputTokens: output,
            CacheReadTokens: cacheRead,
            CacheWriteTokens: cacheWrite,
            ReasoningTokens: reasoning);
    }

    private static string? UpdateText(JsonElement root)
    {
        // rawOutput takes precedence over content. A string is returned unescaped and an object or
        // array as raw JSON text, while any other kind (number, null, bool) falls through to the
        // content array.
        if (root.TryGetProperty("rawOutput", out var raw))
        {
            if (raw.ValueKind == JsonValueKind.String)
            {
                return raw.GetString();
            }
            if (raw.ValueKind is JsonValueKind.Object or JsonValueKind.Array)
            {
                return raw.GetRawText();
            }
        }
        if (root.TryGetProperty("content", out var content) && content.ValueKind == JsonValueKind.Array)
        {
            var parts = new List<string>();
            foreach (var item in content.EnumerateArray())
            {
                if (item.ValueKind == JsonValueKind.Object
                    && item.TryGetProperty("content", out var inner)
                    && inner.ValueKind == JsonValueKind.Object
                    && inner.TryGetProperty("text", out var text)
                    && text.ValueKind == JsonValueKind.String)
                {
                    parts.Add(text.GetString() ?? string.Empty);
                }
            }
            if (parts.Count > 0)
            {
                // Text items are joined with newlines, so items "a" and "b" give "a\nb". Entries
                // that lack a nested text string are skipped.
                return string.Join("\n", parts);
            }
        }
        // Null is returned when neither source yields text, including when the content array has
        // no usable items.
        return null;
    }

    private static string? Raw(JsonElement el, string name) =>
        el.TryGetProperty(name, out var v) && v.ValueKind is JsonValueKind.Object or JsonValueKind.Array
            ? v.GetRawText()
            : null;

    private static string? Str(JsonElement el, string name) =>
        el.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

    /// <summary>
    /// A fractional value or a number outside the long range fails TryGetInt64 and reads as 0
    /// instead of throwing.
    /// </summary>
    private static long Long(JsonElement el, string name) =>
        el.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number && v.TryGetInt64(out var n) ? n : 0;
}
