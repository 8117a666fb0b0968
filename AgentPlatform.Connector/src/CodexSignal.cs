/*
 * Immutable record for one Codex event; optional fields default to null, token counts to zero.
 */
using System.Text.Json;

namespace AgentPlatform.Connector;

public sealed record CodexSignal(
    CodexSignalKind Kind,
    string? Text = null,
    string? ToolName = null,
    string? ToolCallId = null,
    string? InputJson = null,
    int? ExitCode = null,
    long InputTokens = 0,
    long OutputTokens = 0);
