/*
 * Permission status record for a session; Response and RespondedAt may be null.
 */
namespace AgentPlatform.Contracts;

public sealed record PermissionStateDto(
    Guid PermissionId,
    Guid SessionId,
    string Status,
    string? Response,
    DateTimeOffset? RespondedAt);
