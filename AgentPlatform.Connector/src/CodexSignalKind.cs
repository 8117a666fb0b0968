using System.Text.Json;

namespace AgentPlatform.Connector;

/// <summary>
/// Normalized shape an incoming <c>codex exec --json</c> event is translated into.
/// </summary>
public enum CodexSignalKind
{
    Unknown = 0,
    Session,
    Text,
    Reasoning,
    ToolStarted,
    ToolCompleted,
    Usage,
    Error,
}
