/*
 * Heartbeat message carrying only a status string, serialized under "status".
 */
using System.Text.Json.Serialization;

namespace AgentPlatform.Contracts;

public sealed record HeartbeatPayload(
    [property: JsonPropertyName("status")] string Status);
