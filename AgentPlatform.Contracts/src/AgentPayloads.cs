using System.Text.Json.Serialization;

namespace AgentPlatform.Contracts;

/// <summary>
/// Payload for `agent.detected` published after detection completes.
/// </summary>
public sealed record AgentDetectedPayload(
    [property: JsonPropertyName("kind")] string Kind,
    [property: JsonPropertyName("version")] string Version,
    [property: JsonPropertyName("capabilities")] AgentCapabilities Capabilities,
    [property: JsonPropertyName("status")] string Status,
    [property: JsonPropertyName("user_initiated")] bool UserInitiated = false);

/// <summary>
/// Payload for `agent.state_changed`.
/// </summary>
public sealed record AgentStateChangedPayload(
    [property: JsonPropertyName("kind")] string Kind,
    [property: JsonPropertyName("status")] string Status);

/// <summary>
/// Payload for `agent.auth_status` published after a provider auth probe.
/// `login_command` is the per-agent CLI hint operators can run.
/// </summary>
public sealed record AgentAuthStatusPayload(
    [property: JsonPropertyName("kind")] string AgentKind,
    [property: JsonPropertyName("authenticated")] bool Authenticated,
    [property: JsonPropertyName("state")] string State,
    [property: JsonPropertyName("reason")] string Reason,
    [property: JsonPropertyName("login_command")] string LoginCommand,
    [property: JsonPropertyName("providers")] IReadOnlyList<string> Providers);
