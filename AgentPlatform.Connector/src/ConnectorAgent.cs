namespace AgentPlatform.Connector;

/// <summary>
/// A single coding agent (claude, codex ...) known to this connector process.
/// </summary>
public sealed record ConnectorAgent(
    string Kind,
    string Version,
    bool Online,
    bool? Authenticated = null,
    string? AuthState = null,
    string? AuthReason = null,
    string? LoginCommand = null);
