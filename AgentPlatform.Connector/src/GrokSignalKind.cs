namespace AgentPlatform.Connector;

/// <summary>
/// The normalized categories the Grok <c>--output-format streaming-json</c> event set is translated into.
/// </summary>
public enum GrokSignalKind
{
    Unknown = 0,
    Session,
    Text,
    Reasoning,
    ToolStarted,
    ToolProgress,
    ToolCompleted,
    Usage,
    Error,
    End,
}
