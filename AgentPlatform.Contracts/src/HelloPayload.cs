namespace AgentPlatform.Contracts;

/// <summary>
/// What a connector reports about itself when it first connects to the Api.
/// </summary>
public sealed record HelloPayload(
    string ConnectorVersion,
    string Os,
    string Arch,
    string? Fingerprint = null,
    string? DefaultProjectRoot = null);
