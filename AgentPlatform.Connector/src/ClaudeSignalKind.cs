using System.Text.Json;

namespace AgentPlatform.Connector;

/// <summary>
/// The normalized shape an incoming Claude Code <c>stream-json</c> line is translated into.
/// </summary>
public enum ClaudeSignalKind
{
    Unknown = 0,
    Session,
    Text,
    Reasoning,
    ToolUse,
    ToolResult,
    Usage,
    Error,
}
