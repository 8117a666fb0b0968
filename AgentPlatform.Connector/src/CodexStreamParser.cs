/*
 * Turns one line of a newline-delimited JSON event stream into CodexSignal values by switching on
 * the object's string "type" property. Blank, malformed or non-object lines, and lines without a
 * string "type", give an empty list. Every other line gives exactly one signal, except item events
 * whose item type isn't handled, which give none. Str, Int and Long read fields defensively,
 * returning null or 0 when a field is missing or has the wrong kind. ParseLine keeps no state
 * between lines, so a ToolStarted and its ToolCompleted can only be matched through the ToolCallId
 * both carry.
 */
using System.Text.Json;

namespace AgentPlatform.Connector;

public static class CodexStreamParser
{
    public static IReadOnlyList<CodexSignal> ParseLine(string jsonLine)
    {
        var output = new List<CodexSignal>();
        if (string.IsNullOrWhiteSpace(jsonLine))
            return output;

        JsonElement root;
        try
        {
            // Clone copies the root out of the document, because the document is disposed when
            // this scope ends and root is read long after.
            using var doc = JsonDocument.Parse(jsonLine);
            root = doc.RootElement.Clone();
        }
        catch (JsonException) { return output; }

        // For example, a line like [1] or {"type":5} passes JSON parsing but is dropped here.
        if (root.ValueKind != JsonValueKind.Object ||
            !root.TryGetProperty("type", out var typeEl) || typeEl.ValueKind != JsonValueKind.String)
            return output;

        var type = typeEl.GetString();

        if (string.Equals(type, "thread.started", StringComparison.Ordinal))
        {
            output.Add(new CodexSignal(CodexSignalKind.Session,
                Text: Str(root, "thread_id")));
            return output;
        }

        // A command item emits ToolStarted on both its started and its updated events, so one
        // command can yield several ToolStarted signals with the same id. Non-command items are
        // ignored here.
        if (string.Equals(type, "item.started", StringComparison.Ordinal) ||
            string.Equals(type, "item.updated", StringComparison.Ordinal))
        {
            if (root.TryGetProperty("item", out var item) && item.ValueKind == JsonValueKind.Object &&
                string.Equals(Str(item, "type"), "command_execution", StringComparison.Ordinal))
            {
                output.Add(new CodexSignal(CodexSignalKind.ToolStarted,
                    ToolName: "command",
                    ToolCallId: Str(item, "id"),
                    InputJson: Str(item, "command")));
            }
            return output;
        }

        if (string.Equals(type, "item.completed", StringComparison.Ordinal))
        {
            if (root.TryGetProperty("item", out var item) && item.ValueKind == JsonValueKind.Object)
            {
                var itemType = Str(item, "type");
                if (string.Equals(itemType, "agent_message", StringComparison.Ordinal))
                {
                    var text = Str(item, "text");
                    if (!string.IsNullOrEmpty(text))
                        output.Add(new CodexSignal(CodexSignalKind.Text, Text: text));
                }
                else if (string.Equals(itemType, "reasoning", StringComparison.Ordinal))
                {
                    var text = Str(item, "text");
                    if (!string.IsNullOrEmpty(text))
                        output.Add(new CodexSignal(CodexSignalKind.Reasoning, Text: text));
                }
                else if (string.Equals(itemType, "command_execution", StringComparison.Ordinal))
                {
                    // ExitCode stays null when exit_code is absent, not a number, or outside Int32
                    // range.
                    output.Add(new CodexSignal(CodexSignalKind.ToolCompleted,
                        Text: Str(item, "aggregated_output"),
                        ToolName: "command",
                        ToolCallId: Str(item, "id"),
                        ExitCode: Int(item, "exit_code")));
                }
                else if (string.Equals(itemType, "error", StringComparison.Ordinal))
                {
                    // Falls back to the item's text when message is missing or not a string. If
                    // both are missing, Text is null.
                    output.Add(new CodexSignal(CodexSignalKind.Error, Text: Str(item, "message") ?? Str(item, "text")));
                }
            }
            return output;
        }

        if (string.Equals(type, "turn.completed", StringComparison.Ordinal))
        {
            // A Usage signal is emitted even without a usage object, with both counts left at 0.
            long inTok = 0, outTok = 0;
            if (root.TryGetProperty("usage", out var usage) && usage.ValueKind == JsonValueKind.Object)
            {
                inTok = Long(usage, "input_tokens");
                outTok = Long(usage, "output_tokens");
            }
            output.Add(new CodexSignal(CodexSignalKind.Usage, InputTokens: inTok, OutputTokens: outTok));
            return output;
        }

        if (string.Equals(type, "error", StringComparison.Ordinal))
        {
            output.Add(new CodexSignal(CodexSignalKind.Error, Text: Str(root, "message")));
            return output;
        }

        // Unrecognised event types are passed on with the type name as Text rather than dropped.
        output.Add(new CodexSignal(CodexSignalKind.Unknown, Text: type));
        return output;
    }

    private static string? Str(JsonElement el, string name)
    {
        if (el.ValueKind != JsonValueKind.Object || !el.TryGetProperty(name, out var p) || p.ValueKind != JsonValueKind.String)
            return null;
        return p.GetString();
    }

    private static int? Int(JsonElement el, string name)
    {
        if (el.ValueKind != JsonValueKind.Object || !el.TryGetProperty(name, out var p) || p.ValueKind != JsonValueKind.Number)
            return null;
        // A value that is fractional or too large for Int32, such as 1.5 or 3000000000, gives null
        // instead of throwing.
        return p.TryGetInt32(out var v) ? v : null;
    }

    private static long Long(JsonElement el, string name)
    {
        if (el.ValueKind != JsonValueKind.Object || !el.TryGetProperty(name, out var p) || p.ValueKind != JsonValueKind.Number)
            return 0;
        // Fractional or out-of-range numbers read as 0, which cannot be told apart from a real
        // zero count.
        return p.TryGetInt64(out var v) ? v : 0;
    }
}
