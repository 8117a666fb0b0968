/*
 * Holds the fixed parameters and the pipe-joined strings that the end-to-end encryption code uses
 * as AES-GCM associated data, HKDF info and signature input. Each builder joins its fields with
 * '|' and formats numbers with the invariant culture, so sender and receiver build byte-identical
 * strings whatever the machine's locale. BuildEnvelopeSignaturePayload embeds the whole envelope
 * AAD, so every field bound into message encryption is also covered by the signature input.
 */
using System.Collections.Immutable;
using System.Globalization;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace AgentPlatform.Crypto;

public static class E2eeProtocol
{
    /// <summary>
    /// Written as "v1" at the start of both AAD strings, so changing it makes data produced under
    /// the old value fail GCM authentication.
    /// </summary>
    public const int Version = 1;
    public const string Algorithm = "P256-HKDF-SHA256-AES256GCM";
    /// <summary>
    /// Sizes in bytes: the 32-byte key selects AES-256, and GCM uses a 12-byte nonce and a 16-byte
    /// tag.
    /// </summary>
    public const int KeySize = 32;
    public const int NonceSize = 12;
    public const int TagSize = 16;
    public const int SaltSize = 32;

    /// <summary>
    /// These labels are HKDF domain separators; SessionKeyInfo and MessageKeyInfo become the first
    /// field of the info strings built below.
    /// </summary>
    public const string SessionKeyInfo = "agentplatform/e2ee/session-key/v1";
    public const string MessageKeyInfo = "agentplatform/e2ee/message-key/v1";
    public const string DeviceSignatureInfo = "agentplatform/e2ee/device-signature/v1";
    public const string DeviceApprovalInfo = "agentplatform/e2ee/device-approval/v1";

    /// <summary>
    /// Example: sessionId "s", messageId "m", senderDeviceId "d", keyEpoch 2, sequence 7,
    /// contentType "text" gives "v1|s|m|d|2|7|text".
    /// </summary>
    public static string BuildEnvelopeAad(string sessionId, string messageId, string senderDeviceId, int keyEpoch, long sequence, string contentType) =>
        string.Join('|', $"v{Version}", sessionId, messageId, senderDeviceId, keyEpoch.ToString(CultureInfo.InvariantCulture), sequence.ToString(CultureInfo.InvariantCulture), contentType);

    public static string BuildKeyWrapAad(string sessionId, int keyEpoch, string senderDeviceId, string recipientDeviceId, string ephemeralPublicKey) =>
        string.Join('|', $"v{Version}", sessionId, keyEpoch.ToString(CultureInfo.InvariantCulture), senderDeviceId, recipientDeviceId, ephemeralPublicKey);

    /// <summary>
    /// Prefixed with "sig-v1", then version and algorithm; nonce and ciphertext are appended
    /// exactly as passed, usually as their encoded text.
    /// </summary>
    public static string BuildEnvelopeSignaturePayload(int version, string algorithm, string sessionId, string messageId, string senderDeviceId, int keyEpoch, long sequence, string contentType, string nonce, string ciphertext) =>
        string.Join('|', "sig-v1", version.ToString(CultureInfo.InvariantCulture), algorithm, BuildEnvelopeAad(sessionId, messageId, senderDeviceId, keyEpoch, sequence, contentType), nonce, ciphertext);

    public static string BuildMessageKeyInfo(string sessionId, string messageId, int keyEpoch, string contentType) =>
        string.Join('|', MessageKeyInfo, sessionId, messageId, keyEpoch.ToString(CultureInfo.InvariantCulture), contentType);

    /// <summary>
    /// Binds the derived wrapping key to session, epoch and both device ids, so the same shared
    /// secret yields a different key for any other combination.
    /// </summary>
    public static string BuildSessionKeyInfo(string sessionId, int keyEpoch, string senderDeviceId, string recipientDeviceId) =>
        string.Join('|', SessionKeyInfo, sessionId, keyEpoch.ToString(CultureInfo.InvariantCulture), senderDeviceId, recipientDeviceId);
}
