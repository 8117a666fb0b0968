using System.Text.Json.Serialization;

namespace AgentPlatform.Contracts;

/// <summary>
/// Body with which the connector announces itself for device-code pairing.
/// </summary>
public sealed record PairingStartRequest(
	string MachineName,
	string Os,
	string Arch,
	string ConnectorVersion,
	// Optional (default null) so old connectors can still pair.
	string? AgentKind = null,
	string? AgentVersion = null,
	int? ProjectCount = null);

/// <summary>
/// Body of a pairing poll: the device code plus the machine info.
/// </summary>
public sealed record PairingPollRequest(
	string DeviceCode,
	string MachineName,
	string Os,
	string Arch,
	string ConnectorVersion);
