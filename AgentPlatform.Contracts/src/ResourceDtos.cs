/*
 * Immutable records carrying project, session and accepted-prompt data, compared by value.
 */
namespace AgentPlatform.Contracts;

/// <summary>
/// Branch and TeamVisibility are optional trailing parameters, so callers omitting them get null
/// and "Everyone".
/// </summary>
public sealed record ProjectDto(
    Guid Id,
    Guid MachineId,
    Guid AgentInstanceId,
    string ExternalId,
    string Name,
    string CanonicalPath,
    string Vcs,
    IReadOnlyList<PermissionRuleDto> Permissions,
    string? Branch = null,
    string TeamVisibility = "Everyone");

/// <summary>
/// Token counts are long and Cost is decimal, avoiding int overflow and binary rounding.
/// </summary>
public sealed record SessionDto(
    Guid Id,
    Guid MachineId,
    Guid ProjectId,
    string ExternalId,
    string Title,
    string Agent,
    string Model,
    string Status,
    string Outcome,
    long InputTokens,
    long OutputTokens,
    long ReasoningTokens,
    long ContextTokens,
    decimal Cost,
    DateTimeOffset CreatedAt,
    DateTimeOffset UpdatedAt);

public sealed record PromptAcceptedDto(Guid MessageId, int OrderIndex, DateTimeOffset CreatedAt);
