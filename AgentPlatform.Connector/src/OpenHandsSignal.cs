namespace AgentPlatform.Connector;

/// <summary>
/// One event of an OpenHands conversation, as <see cref="OpenHandsEventMapper"/> reads it; only the
/// fields that suit Kind are set.
/// </summary>
public sealed record OpenHandsSignal(
    OpenHandsSignalKind Kind,
    string? EventId,
    string? Text = null,
    string? ToolName = null,
    string? ToolCallId = null,
    string? InputJson = null,
    int? ExitCode = null,
    long InputTokens = 0,
    long OutputTokens = 0,
    decimal Cost = 0m,
    string? Status = null);
