namespace AgentPlatform.Contracts;

/// <summary>A single transcript entry.</summary>
public sealed record MessageDto(
    Guid Id,
    string Role,
    string Content,
    int OrderIndex,
    DateTimeOffset CreatedAt,
    string? ExternalId = null,
    string? E2eeEnvelope = null,
    Guid? AuthorUserId = null,
    string? AuthorName = null,
    bool IsMine = true);

/// <summary>
/// A tool run's record. Completion time and exit code are nullable, so a run still in progress
/// carries null in both. When E2eeEnvelope is set, the readable fields may hold placeholders and
/// the real payload travels encrypted.
/// </summary>
public sealed record ToolInvocationDto(
    Guid Id,
    string CallId,
    string ToolName,
    string InputSummary,
    string Status,
    DateTimeOffset StartedAt,
    DateTimeOffset? CompletedAt,
    int? ExitCode,
    string? AffectedPaths,
    string? ErrorSummary,
    string? E2eeEnvelope = null);

/// <param name="ProjectName">Optional project label for the session.</param>
/// <param name="Modes">The agent's session modes; null when none are given.</param>
/// <param name="Forms">Pending form requests from the agent; null when none are given.</param>
/// <param name="Capabilities">The attached agent's per-session capabilities; null for an agent that declares none.</param>
public sealed record SessionDetailDto(
    SessionDto Session,
    IReadOnlyList<MessageDto> Messages,
    IReadOnlyList<ToolInvocationDto> Tools,
    IReadOnlyList<ModelInfoDto> Models,
    string? ProjectName = null,
    IReadOnlyList<AgentModeDto>? Modes = null,
    IReadOnlyList<FormRequestDto>? Forms = null,
    AgentCapabilities? Capabilities = null,
    bool MachineConnected = true,
    string? ProjectBranch = null,
    IReadOnlyList<string>? MessageDays = null);
