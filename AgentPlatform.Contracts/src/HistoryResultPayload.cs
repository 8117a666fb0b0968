namespace AgentPlatform.Contracts;

/// <summary>
/// Result of fetching/paging session history from an agent, including message sync
/// </summary>
public sealed record HistoryResultPayload(
    Guid? SessionId,
    string? SessionExternalId,
    IReadOnlyList<HistoryMessagePayload> Messages,
    IReadOnlyList<HistoryToolPayload> Tools,
    long InputTokens = 0,
    long OutputTokens = 0,
    long ReasoningTokens = 0,
    decimal Cost = 0m,
    long ContextTokens = 0,
    IReadOnlyList<ModelInfoPayload>? Models = null);
