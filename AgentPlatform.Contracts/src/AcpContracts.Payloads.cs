/*
 * Immutable record payloads, most keyed by an agent kind string, plus two that carry device public
 * keys or a session id with an external id; trailing optional fields default to null so callers
 * may omit them.
 */
using System;
using System.Collections.Generic;

namespace AgentPlatform.Contracts;

/// <summary>
/// Percent is nullable, so a phase may report no percentage.
/// </summary>
public sealed record AgentInstallProgressPayload(
    string AgentKind,
    string Phase,
    int? Percent,
    string Message,
    long? DownloadedBytes = null,
    long? TotalBytes = null);

public sealed record AgentMeasurementPayload(
    string AgentKind,
    bool Ok,
    string Status,
    string Detail,
    int Seconds,
    string? Reply = null);

public sealed record AgentLoginPromptPayload(
    string AgentKind,
    string Url,
    string Code,
    string Message,
    string? Status = null);

/// <summary>
/// Every field but AgentKind defaults to null.
/// </summary>
public sealed record AgentAddCommandPayload(
    string AgentKind,
    string? Command = null,
    string? DisplayName = null,
    IReadOnlyList<string>? Args = null,
    string? Type = null,
    IReadOnlyDictionary<string, string>? Env = null);

public sealed record E2eeDevicesPayload(IReadOnlyList<E2eeDevicePublicKey> Devices);

public sealed record E2eeEnsureSessionKeyPayload(Guid SessionId, string ExternalId);
