namespace AgentPlatform.Connector;

/// <summary>
/// The normalized shape an incoming OpenHands event is translated into. Anything not recognized maps to
/// <see cref="OpenHandsSignalKind.Unknown"/>.
/// </summary>
public enum OpenHandsSignalKind
{
    Unknown = 0,
    Text,
    ToolStarted,
    ToolCompleted,
    Usage,
    Error,
    Status,
}
