namespace AgentPlatform.Contracts;

/// <summary>
/// Wire DTO that mirrors <c>AgentPlatform.Services.AgentPolicy</c> over the
/// Noise channel so a node can receive a per-dispatch snapshot and replay it locally
/// via <c>AgentPlatform.Services.IPolicyEngine.PushForDispatch</c>. Kept in Contracts
/// because both sides (node consumer, server producer) need the same shape; the
/// services-layer types stay Services-owned to preserve semantic ownership.
///
/// Empty Rules means "no restrictions" per AgentPolicy's documented convention; the
/// producer is expected to pass an empty list when the agent has no ACL rows so
/// a default agent still authorises uniformly.
/// </summary>
public sealed record AgentPermissionPolicyPayload(
    string AgentId,
    IReadOnlyList<AgentPermissionRulePayload> Rules);

/// <summary>Single rule in the wire-level policy snapshot. Action is an EffectiveAction enum value (e.g. ssh/http); Resource is the target (empty for http). Effect is "deny" or "allow".</summary>
public sealed record AgentPermissionRulePayload(string Action, string Resource, string Effect);
