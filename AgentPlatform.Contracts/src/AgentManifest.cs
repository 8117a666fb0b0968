using System.Text.Json;

namespace AgentPlatform.Contracts;

/// <summary>
/// How one agent CLI is launched and authenticated — a thin projection of the packaged records.
/// </summary>
public sealed record AgentManifestDto(
    string Id,
    string Name,
    string Command,
    IReadOnlyList<string> Args,
    IReadOnlyDictionary<string, string> Env,
    string Auth,
    IReadOnlyList<string> AuthEnv,
    string? LoginCommand,
    string Install,
    string Certification,
    string? CertificationNote,
    string? Notes);

/// <summary>
/// The packaged agent manifests (single source: agent-manifests.json embedded in this assembly).
/// </summary>
public static class AgentManifestCatalog
{
    /// <summary>
    /// Web defaults bind camelCase JSON property names to these PascalCase record members.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    /// <summary>
    /// Lazy&lt;T&gt; runs the load once, thread-safely, on first access; a failed load stays cached
    /// as an empty catalog for the life of the process.
    /// </summary>
    private static readonly Lazy<IReadOnlyList<AgentManifestDto>> Lazy = new(Load);

    public static IReadOnlyList<AgentManifestDto> All => Lazy.Value;

    /// <summary>
    /// Null or blank ids resolve to null; otherwise the first case-insensitive id match wins when
    /// ids repeat.
    /// </summary>
    public static AgentManifestDto? Resolve(string? id) =>
        string.IsNullOrWhiteSpace(id)
            ? null
            : All.FirstOrDefault(m => string.Equals(m.Id, id, StringComparison.OrdinalIgnoreCase));

    private static IReadOnlyList<AgentManifestDto> Load()
    {
        // An unreadable/absent embedded resource yields an empty catalog rather than throwing.
        try
        {
            using var stream = typeof(AgentManifestCatalog).Assembly
                .GetManifestResourceStream("agent-manifests.json");
            // A null stream means no resource carries that exact name.
            if (stream is null) return [];
            using var reader = new StreamReader(stream);
            return JsonSerializer.Deserialize<List<AgentManifestDto>>(reader.ReadToEnd(), Json) ?? [];
        }
        catch
        {
            return [];
        }
    }
}
