/*
 * Records for device pairing: starting yields a device code, a short code, an expiry and a poll
 * interval, and polling returns a status with optional machine, token and account details. Only
 * the start and poll records fix camelCase JSON names by attribute.
 */
using System.Text.Json.Serialization;

namespace AgentPlatform.Contracts;

public sealed record PairingStartResponse(
    [property: JsonPropertyName("deviceCode")] string DeviceCode,
    [property: JsonPropertyName("code")] string Code,
    [property: JsonPropertyName("expiresAt")] DateTimeOffset ExpiresAt,
    [property: JsonPropertyName("intervalSeconds")] int IntervalSeconds);

/// <summary>
/// MachineId, MachineName and Token are nullable but must be passed; the account fields default to
/// null.
/// </summary>
public sealed record PairingPollResponse(
    [property: JsonPropertyName("status")] string Status,
    [property: JsonPropertyName("machineId")] string? MachineId,
    [property: JsonPropertyName("machineName")] string? MachineName,
    [property: JsonPropertyName("token")] string? Token,
    [property: JsonPropertyName("accountName")] string? AccountName = null,
    [property: JsonPropertyName("accountEmail")] string? AccountEmail = null,
    [property: JsonPropertyName("planName")] string? PlanName = null);

public sealed record PairingApprovedPayload(
    string AccountName,
    string AccountEmail,
    string? PlanName = null);

public sealed record PairingCodeRequest(string Code);

/// <summary>
/// A null ProjectCount keeps an unknown count apart from zero.
/// </summary>
public sealed record PairingInspectResponse(
    string MachineName,
    string Os,
    string Arch,
    string ConnectorVersion,
    string AgentKind,
    string AgentVersion,
    int? ProjectCount,
    DateTimeOffset ExpiresAt);

public sealed record PairingClaimResponse(string MachineName);
