/*
 * Immutable records that adapters use to report an agent's handshake, its sign-in state, the
 * result of a login attempt, the projects it knows and its token and cost usage.
 */
using AgentPlatform.Contracts;

namespace AgentPlatform.Agents.Abstractions;

public sealed record AgentHandshake(
    string Kind,
    string? Version,
    string? Endpoint,
    AgentCapabilities Capabilities);

/// <summary>
/// Authenticated and State only stay in step when built through the three factories below; the
/// positional constructor accepts any pairing.
/// </summary>
public sealed record AgentAuthStatus(
    bool Authenticated,
    string State,
    string? Reason = null,
    string? LoginCommand = null,
    IReadOnlyList<string>? Providers = null)
{
    public static AgentAuthStatus Ready(IReadOnlyList<string>? providers = null, string? reason = null) =>
        new(true, "ready", reason, null, providers);

    /// <summary>
    /// Sets Authenticated false and always leaves Providers null; loginCommand may be omitted.
    /// </summary>
    public static AgentAuthStatus LoginRequired(string reason, string? loginCommand = null) =>
        new(false, "login_required", reason, loginCommand, null);

    /// <summary>
    /// Sets Authenticated false and leaves LoginCommand and Providers null.
    /// </summary>
    public static AgentAuthStatus Unavailable(string reason) =>
        new(false, "unavailable", reason, null, null);
}

public sealed record AgentLoginResult(bool Started, string Message, string? LoginCommand = null);

/// <summary>A project this agent knows, with its native id.</summary>
public sealed record ProjectRef(string ExternalId, string? Name, string? CanonicalPath, string? Vcs);

/// <summary>Token/cost usage reported by an adapter.</summary>
public sealed record TokenUsage(long Input, long Output, long Reasoning, long CacheRead, long CacheWrite, decimal Cost);
