/*
 * Stored permission rule record, plus a request form without Id or CreatedAt.
 */
namespace AgentPlatform.Contracts;

public sealed record PermissionPolicyRuleDto(
    Guid Id,
    string Pattern,
    string Effect,
    DateTimeOffset CreatedAt);

public sealed record PermissionPolicyRuleRequest(string Pattern, string Effect);
