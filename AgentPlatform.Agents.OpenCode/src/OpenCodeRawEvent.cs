using System.Text.Json;

namespace AgentPlatform.Agents.OpenCode;

/// <summary>
/// One event of the OpenCode bus, as it arrives in an SSE <c>data:</c> frame:
/// <c>{"id":"…","type":"…","properties":{…}}</c>. <see cref="Data"/> is the properties object (or the
/// frame itself when it has none); the path readers walk it.
/// </summary>
public sealed class OpenCodeRawEvent
{
    public required string Type { get; init; }
    public string? Id { get; init; }
    public required string Raw { get; init; }
    public JsonElement Data { get; init; }

    /// <summary>Null when the text is not a JSON object with a type, so the caller skips it.</summary>
    public static OpenCodeRawEvent? Parse(string json)
    {
        try
        {
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            if (root.ValueKind != JsonValueKind.Object ||
                !root.TryGetProperty("type", out var type) || type.ValueKind != JsonValueKind.String)
            {
                return null;
            }
            var data = root.TryGetProperty("properties", out var properties) && properties.ValueKind == JsonValueKind.Object
                ? properties
                : root;
            return new OpenCodeRawEvent
            {
                Type = type.GetString()!,
                Id = root.TryGetProperty("id", out var id) && id.ValueKind == JsonValueKind.String ? id.GetString() : null,
                Raw = json,
                Data = data.Clone(),
            };
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>The string at the path; objects, arrays, numbers and booleans come back as their raw JSON text.</summary>
    public string? GetString(params string[] path) =>
        Find(path) is { } value
            ? value.ValueKind switch
            {
                JsonValueKind.String => value.GetString(),
                JsonValueKind.Null => null,
                _ => value.GetRawText(),
            }
            : null;

    public long? GetLong(params string[] path) =>
        Find(path) is { ValueKind: JsonValueKind.Number } value && value.TryGetInt64(out var l) ? l : null;

    public decimal? GetDecimal(params string[] path) =>
        Find(path) is { ValueKind: JsonValueKind.Number } value && value.TryGetDecimal(out var d) ? d : null;

    /// <summary>The string items of the array at the path; empty when there is none.</summary>
    public IReadOnlyList<string> GetStringArray(params string[] path) =>
        Find(path) is { ValueKind: JsonValueKind.Array } value
            ? value.EnumerateArray().Where(e => e.ValueKind == JsonValueKind.String).Select(e => e.GetString()!).ToList()
            : [];

    private JsonElement? Find(string[] path)
    {
        var current = Data;
        foreach (var name in path)
        {
            if (current.ValueKind != JsonValueKind.Object || !current.TryGetProperty(name, out current))
            {
                return null;
            }
        }
        return current;
    }
}
