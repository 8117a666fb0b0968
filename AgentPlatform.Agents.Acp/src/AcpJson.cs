using System.Text.Json;

namespace AgentPlatform.Agents.Acp;

/// <summary>
/// Small, allocation-light accessors for ACP payloads. Agents evolve their JSON shapes faster
/// than this codebase, so reads are tolerant: a missing or differently-typed field yields null
/// rather than a throw.
/// </summary>
internal static class AcpJson
{
    /// <summary>
    /// Non-object elements return null instead of throwing, unlike JsonElement.TryGetProperty.
    /// </summary>
    public static string? Str(JsonElement el, string name) =>
        el.ValueKind == JsonValueKind.Object && el.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String
            ? v.GetString() : null;

    /// <summary>
    /// Numbers that do not fit in a long, or have a fraction, yield null.
    /// </summary>
    public static long? Long(JsonElement el, string name) =>
        el.ValueKind == JsonValueKind.Object && el.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number && v.TryGetInt64(out var l)
            ? l : null;

    public static decimal? Decimal(JsonElement el, string name) =>
        el.ValueKind == JsonValueKind.Object && el.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number && v.TryGetDecimal(out var d)
            ? d : null;

}
