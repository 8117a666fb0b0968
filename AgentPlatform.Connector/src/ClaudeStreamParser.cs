/*
 * Turns one line of newline-delimited JSON into a list of ClaudeSignal values. ParseLine reads the
 * top-level "type" and dispatches. System lines give one session signal. Assistant and user
 * messages are split per content block by ParseContent. Result lines become one usage or error
 * signal through ParseResult. Str and Long read fields defensively and return null or zero on a
 * missing or mistyped value, so partial input yields fewer or emptier signals rather than
 * exceptions.
 */
using System.Text.Json;

namespace AgentPlatform.Connector;

public static class ClaudeStreamParser
{
    /// <summary>
    /// Returns an empty list, not null, for blank text, malformed JSON, a non-object root or a
    /// missing or non-string "type".
    /// </summary>
    public static IReadOnlyList<ClaudeSignal> ParseLine(string jsonLine)
    {
        var signals = new List<ClaudeSignal>();
        if (string.IsNullOrWhiteSpace(jsonLine)) return signals;

        JsonElement root;
        try
        {
            using var doc = JsonDocument.Parse(jsonLine);
            // Clone detaches the element from the document, which the using statement disposes at
            // the end of this block; later reads would fail without it.
            root = doc.RootElement.Clone();
        }
        catch (JsonException)
        {
            return signals;
        }

        if (root.ValueKind != JsonValueKind.Object
            || !root.TryGetProperty("type", out var typeEl)
            || typeEl.ValueKind != JsonValueKind.String)
        {
            return signals;
        }

        var type = typeEl.GetString();
        switch (type)
        {
            case "system":
                signals.Add(new ClaudeSignal(
                    ClaudeSignalKind.Session,
                    SessionId: Str(root, "session_id"),
                    Subtype: Str(root, "subtype")));
                break;

            case "assistant":
                if (root.TryGetProperty("message", out var amsg) && amsg.ValueKind == JsonValueKind.Object)
                    signals.AddRange(ParseContent(amsg, assistant: true));
                break;

            case "user":
                if (root.TryGetProperty("message", out var umsg) && umsg.ValueKind == JsonValueKind.Object)
                    signals.AddRange(ParseContent(umsg, assistant: false));
                break;

            case "result":
                signals.Add(ParseResult(root));
                break;

            default:
                // Unrecognized types are kept as Unknown signals carrying the raw type in Subtype,
                // so callers can see them; an empty type string also lands here.
                signals.Add(new ClaudeSignal(ClaudeSignalKind.Unknown, Subtype: type));
                break;
        }

        return signals;
    }

    /// <summary>
    /// Only object blocks of type text, thinking, tool_use or tool_result produce signals; any
    /// other block is skipped. Text and thinking blocks that are empty also produce nothing.
    /// </summary>
    private static IEnumerable<ClaudeSignal> ParseContent(JsonElement message, bool assistant)
    {
        if (!message.TryGetProperty("content", out var content) || content.ValueKind != JsonValueKind.Array)
            yield break;

        foreach (var block in content.EnumerateArray())
        {
            if (block.ValueKind != JsonValueKind.Object) continue;
            var blockType = Str(block, "type");

            if (string.Equals(blockType, "text", StringComparison.Ordinal))
            {
                var text = Str(block, "text");
                if (!string.IsNullOrEmpty(text))
                    yield return new ClaudeSignal(ClaudeSignalKind.Text, Text: text);
            }
            else if (string.Equals(blockType, "thinking", StringComparison.Ordinal))
            {
                // Prefers the "thinking" field and falls back to "text" when it is missing or not
                // a string.
                var thinking = Str(block, "thinking") ?? Str(block, "text");
                if (!string.IsNullOrEmpty(thinking))
                    yield return new ClaudeSignal(ClaudeSignalKind.Reasoning, Text: thinking);
            }
            else if (string.Equals(blockType, "tool_use", StringComparison.Ordinal))
            {
                string? input = null;
                // Keeps the input as raw JSON text of whatever kind it is; InputJson stays null
                // only when the property is absent.
                if (block.TryGetProperty("input", out var inEl))
                    input = inEl.GetRawText();
                yield return new ClaudeSignal(ClaudeSignalKind.ToolUse,
                    ToolName: Str(block, "name"),
                    ToolCallId: Str(block, "id"),
                    InputJson: input);
            }
            else if (string.Equals(blockType, "tool_result", StringComparison.Ordinal))
            {
                // Only a literal JSON true counts; a string "true" or a missing flag leaves
                // IsError false.
                var isError = block.TryGetProperty("is_error", out var ie) && ie.ValueKind == JsonValueKind.True;
                yield return new ClaudeSignal(ClaudeSignalKind.ToolResult,
                    Text: ContentText(block),
                    ToolCallId: Str(block, "tool_use_id"),
                    IsError: isError);
            }
        }
    }

    private static ClaudeSignal ParseResult(JsonElement root)
    {
        var subtype = Str(root, "subtype");
        // A subtype other than "success" forces an error even when is_error is false; a missing
        // subtype with no is_error gives Usage.
        var isError = (root.TryGetProperty("is_error", out var ie) && ie.ValueKind == JsonValueKind.True)
                      || (!string.IsNullOrEmpty(subtype) && !string.Equals(subtype, "success", StringComparison.Ordinal));

        // Counts stay zero when usage is absent or not an object, and each missing field falls
        // back to zero separately.
        long inTok = 0, outTok = 0, cacheRead = 0, cacheWrite = 0;
        if (root.TryGetProperty("usage", out var usage) && usage.ValueKind == JsonValueKind.Object)
        {
            inTok = Long(usage, "input_tokens");
            outTok = Long(usage, "output_tokens");
            cacheRead = Long(usage, "cache_read_input_tokens");
            cacheWrite = Long(usage, "cache_creation_input_tokens");
        }

        decimal? cost = null;
        // A cost that is not a number or does not fit a decimal leaves CostUsd null.
        if (root.TryGetProperty("total_cost_usd", out var c) && c.ValueKind == JsonValueKind.Number && c.TryGetDecimal(out var d))
            cost = d;

        return new ClaudeSignal(
            isError ? ClaudeSignalKind.Error : ClaudeSignalKind.Usage,
            Text: Str(root, "result"),
            IsError: isError,
            InputTokens: inTok,
            OutputTokens: outTok,
            CacheReadTokens: cacheRead,
            CacheWriteTokens: cacheWrite,
            CostUsd: cost,
            SessionId: Str(root, "session_id"),
            Subtype: subtype);
    }

    /// <summary>
    /// Never returns null. For
    /// [{"type":"text","text":"a"},{"type":"image"},{"type":"text","text":"b"}] the result is "ab",
    /// joined with no separator.
    /// </summary>
    private static string ContentText(JsonElement block)
    {
        if (!block.TryGetProperty("content", out var content)) return string.Empty;
        if (content.ValueKind == JsonValueKind.String) return content.GetString() ?? string.Empty;
        if (content.ValueKind == JsonValueKind.Array)
        {
            return string.Concat(content.EnumerateArray()
                .Where(b => b.ValueKind == JsonValueKind.Object && string.Equals(Str(b, "type"), "text", StringComparison.Ordinal))
                .Select(b => Str(b, "text") ?? string.Empty));
        }
        return string.Empty;
    }

    /// <summary>
    /// Numbers, booleans and JSON null all give null here, not their text form.
    /// </summary>
    private static string? Str(JsonElement el, string name) =>
        el.ValueKind == JsonValueKind.Object
        && el.TryGetProperty(name, out var v)
        && v.ValueKind == JsonValueKind.String
            ? v.GetString()
            : null;

    /// <summary>
    /// Fractions such as 1.5 and integers beyond the Int64 range give 0, because TryGetInt64 fails
    /// for them.
    /// </summary>
    private static long Long(JsonElement el, string name) =>
        el.ValueKind == JsonValueKind.Object
        && el.TryGetProperty(name, out var v)
        && v.ValueKind == JsonValueKind.Number
        && v.TryGetInt64(out var n)
            ? n
            : 0;
}
