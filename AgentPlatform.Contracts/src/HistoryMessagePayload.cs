/*
 * Records describing history entries (messages and tool calls), each of which may carry an E2EE
 * envelope string.
 */
namespace AgentPlatform.Contracts;

/// <summary>
/// If CreatedAt is omitted it is DateTimeOffset's default value, not the current time.
/// </summary>
public sealed record HistoryMessagePayload(
    string ExternalId,
    string Role,
    string Content,
    int OrderIndex,
    DateTimeOffset CreatedAt = default,
    string? E2eeEnvelope = null,
    Guid? AuthorUserId = null,
    string? AuthorName = null);

public sealed record HistoryToolPayload(
    string CallId,
    string ToolName,
    string InputSummary,
    string Status,
    int? ExitCode,
    IReadOnlyList<string> AffectedPaths,
    string? ErrorSummary,
    string? E2eeEnvelope = null);
