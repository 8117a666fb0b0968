namespace AgentPlatform.Connector;

/// <summary>
/// Section <c>OpenHands</c>: the OpenHands server the REST adapter talks to. <c>ApiVersion</c> "v1"
/// selects the app-conversations API; otherwise the legacy paths below are used.
/// </summary>
public sealed class OpenHandsOptions
{
    public string Id { get; set; } = "openhands";
    public string? DisplayName { get; set; }
    public string? BaseUrl { get; set; }
    public string? ApiKey { get; set; }
    public string? ApiVersion { get; set; }
    public string? Repository { get; set; }
    public string CreateSessionPath { get; set; } = "/api/conversations";
    public string SendMessagePathFormat { get; set; } = "/api/conversations/{sessionId}/message";
    public string EventsPathFormat { get; set; } = "/api/conversations/{sessionId}/events";
    /// <summary>Blank means the server has no interrupt call.</summary>
    public string? InterruptPathFormat { get; set; } = "/api/conversations/{sessionId}/stop";
    public string HealthPath { get; set; } = "/health";
    public int RequestTimeoutSeconds { get; set; } = 30;
    /// <summary>Polls in a row without a new event before a turn is given up.</summary>
    public int MaxIdlePolls { get; set; } = 60;
    public int PollIntervalMs { get; set; } = 1000;
    public IReadOnlyList<string> Directories { get; set; } = [];
}
