namespace AgentPlatform.Crypto;

/// <summary>
/// Session key wrapped (encrypted) for a specific recipient using their P-256 key-agreement public key.
/// Only the intended recipient's private key can unwrap it.
/// </summary>
public sealed record WrappedSessionKey(
    int Version,
    string Algorithm,
    string SessionId,
    int KeyEpoch,
    string SenderDeviceId,
    string RecipientDeviceId,
    string EphemeralPublicKey,
    string Salt,
    string Nonce,
    string WrappedKey,
    string? SenderSigningPublicKey = null);
