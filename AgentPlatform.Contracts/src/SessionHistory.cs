/*
 * Immutable records for a session's transcript, token usage and live state; a history bundles
 * messages and tool invocations with optional days, usage and model lists.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace AgentPlatform.Contracts;

public sealed record SessionUsageDto(long InputTokens, long OutputTokens, long ReasoningTokens, long ContextTokens, decimal Cost);

public sealed record SessionHistoryDto(IReadOnlyList<MessageDto> Messages, IReadOnlyList<ToolInvocationDto> Tools, bool Fresh = true,
    IReadOnlyList<string>? Days = null, SessionUsageDto? Usage = null, IReadOnlyList<ModelInfoDto>? Models = null);

/// <summary>
/// Unlike SessionUsageDto, no context token count is carried here; ErrorSummary defaults to null
/// and Turn to 0.
/// </summary>
public sealed record SessionStateDto(Guid SessionId, string Status, string Outcome,
    long InputTokens, long OutputTokens, long ReasoningTokens, decimal Cost, string? ErrorSummary = null, int Turn = 0);
