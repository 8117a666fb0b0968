/*
 * Immutable record for one parsed stream event; only Kind is required, and fields unused by that
 * kind keep null or zero defaults.
 */
namespace AgentPlatform.Connector;

public sealed record ClaudeSignal(
    ClaudeSignalKind Kind,
    string? Text = null,
    string? ToolName = null,
    string? ToolCallId = null,
    string? InputJson = null,
    bool IsError = false,
    long InputTokens = 0,
    long OutputTokens = 0,
    long CacheReadTokens = 0,
    long CacheWriteTokens = 0,
    decimal? CostUsd = null,
    string? SessionId = null,
    string? Subtype = null);
