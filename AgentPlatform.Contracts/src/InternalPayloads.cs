/*
 * JSON records for end-to-end encryption, describing devices by their public keys and carrying
 * wrapped session keys, with snake_case property names.
 */
using System.Text.Json.Serialization;
using AgentPlatform.Crypto;

namespace AgentPlatform.Contracts;

/// <summary>
/// Holds a device's identity, both public keys and a signature, all as strings.
/// </summary>
public sealed record E2eeDevicePayload(
    [property: JsonPropertyName("device_id")] string DeviceId,
    [property: JsonPropertyName("kind")] string Kind,
    [property: JsonPropertyName("name")] string Name,
    [property: JsonPropertyName("signing_public_key")] string SigningPublicKey,
    [property: JsonPropertyName("key_agreement_public_key")] string KeyAgreementPublicKey,
    [property: JsonPropertyName("signature")] string Signature);

/// <summary>
/// Only the device id and key agreement key are required; signing key, name and fingerprint default
/// to null.
/// </summary>
public sealed record E2eeDevicePublicKey(
    [property: JsonPropertyName("device_id")] string DeviceId,
    [property: JsonPropertyName("key_agreement_public_key")] string KeyAgreementPublicKey,
    [property: JsonPropertyName("signing_public_key")] string? SigningPublicKey = null,
    [property: JsonPropertyName("name")] string? Name = null,
    [property: JsonPropertyName("fingerprint")] string? Fingerprint = null);

/// <summary>
/// Pairs a session id with its wrapped key; ExternalId defaults to null.
/// </summary>
public sealed record E2eeSessionKeyPayload(
    [property: JsonPropertyName("session_id")] Guid SessionId,
    [property: JsonPropertyName("key")] WrappedSessionKey Key,
    [property: JsonPropertyName("external_id")] string? ExternalId = null);
