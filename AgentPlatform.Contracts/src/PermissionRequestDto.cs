/*
 * Permission request record linking a session, machine and project to an action on resources.
 */
namespace AgentPlatform.Contracts;

/// <summary>
/// E2eeEnvelope is optional and defaults to null when omitted.
/// </summary>
public sealed record PermissionRequestDto(
    Guid Id,
    Guid SessionId,
    Guid MachineId,
    Guid ProjectId,
    string ExternalId,
    string Action,
    IReadOnlyList<string> Resources,
    string? SourceToolCallId,
    string? Message,
    string Status,
    DateTimeOffset CreatedAt,
    DateTimeOffset? RespondedAt,
    string? Response,
    Guid? ResponderUserId,
    string? ResolveError,
    string? E2eeEnvelope = null);
