namespace AgentPlatform.Agents.OpenCode;

// Holder for the live OpenCode service endpoint, refreshed when the backend
// has moved to a new port/password.
public sealed class OpenCodeConnectionState
{
    public string? Url { get; set; }

    public string? Password { get; set; }

    public string? Version { get; set; }

    /// <summary>
    /// Ready only needs a non-blank URL; Password and Version are not checked.
    /// </summary>
    public bool IsReady => !string.IsNullOrWhiteSpace(Url);
}
