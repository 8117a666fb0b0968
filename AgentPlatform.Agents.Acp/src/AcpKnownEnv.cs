using AgentPlatform.Contracts;

namespace AgentPlatform.Agents.Acp;

/// <summary>
/// Well-known environment variables each agent reads at startup, sourced from the shared
/// <see cref="AgentManifestCatalog"/>. The host strips the process environment before
/// spawning agents, so without these an installed CLI could not see the provider
/// credentials the user already has configured.
/// </summary>
public static class AcpKnownEnv
{
    /// <summary>
    /// Shared empty map returned for unknown kinds; callers must not rely on it being writable.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> Empty =
        new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Returns null-free: an unknown kind or a manifest without Env yields the empty map.
    /// </summary>
    public static IReadOnlyDictionary<string, string> For(string kind) =>
        AgentManifestCatalog.Resolve(kind)?.Env ?? Empty;
}
