namespace AgentPlatform.Crypto;

/// <summary>
/// Context bound to an encrypted envelope as AAD (Associated Additional Data).
/// Ensures authenticity of routing fields even though they're not encrypted.
/// </summary>
public sealed record EnvelopeContext(
    string SessionId,
    string MessageId,
    string SenderDeviceId,
    int KeyEpoch,
    long Sequence,
    string ContentType);

/// <summary>
/// An encrypted envelope containing routing metadata (plaintext) and encrypted content.
/// </summary>
public sealed record EncryptedEnvelope(
    int Version,
    string Algorithm,
    string SessionId,
    string MessageId,
    string SenderDeviceId,
    int KeyEpoch,
    long Sequence,
    string ContentType,
    string Nonce,
    string Ciphertext,
    string? Signature = null);
