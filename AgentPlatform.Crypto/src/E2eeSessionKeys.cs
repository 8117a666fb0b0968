/*
 * Wraps a random 32-byte session key for one recipient device and unwraps it again, using
 * ephemeral-static ECDH on P-256, HKDF-SHA256 and AES-256-GCM. Wrap derives a shared secret
 * between an ephemeral key and the recipient's public key, expands it with HKDF using a salt and
 * an info string naming session, epoch and both devices, then encrypts the session key under AAD
 * that also carries the ephemeral public key. Unwrap rebuilds the same info and AAD from the
 * fields stored in WrappedSessionKey, so a change to any of them, or to the salt or keys, surfaces
 * as a failed tag check.
 */
using System.Security.Cryptography;

namespace AgentPlatform.Crypto;

public static class E2eeSessionKeys
{
    /// <summary>
    /// Drawn from the platform's cryptographically secure random generator.
    /// </summary>
    public static byte[] GenerateSessionKey() => RandomNumberGenerator.GetBytes(E2eeProtocol.KeySize);

    /// <summary>
    /// Keys are Base64 SPKI (public) or PKCS#8 (private); supplying ephemeralPrivateKey, salt and
    /// nonce makes the output deterministic, and otherwise each call draws fresh ones.
    /// senderSigningPublicKey is only passed through, blank becoming null.
    /// </summary>
    public static WrappedSessionKey Wrap(
        ReadOnlySpan<byte> sessionKey,
        string sessionId,
        int keyEpoch,
        string senderDeviceId,
        string recipientDeviceId,
        string recipientKeyAgreementPublicKey,
        string? ephemeralPrivateKey = null,
        byte[]? salt = null,
        byte[]? nonce = null,
        string? senderSigningPublicKey = null)
    {
        if (sessionKey.Length != E2eeProtocol.KeySize)
        {
            throw new ArgumentException($"La clave de sesión debe tener {E2eeProtocol.KeySize} bytes.", nameof(sessionKey));
        }

        using var recipient = ECDiffieHellman.Create();
        recipient.ImportSubjectPublicKeyInfo(Convert.FromBase64String(recipientKeyAgreementPublicKey), out _);

        // A fresh P-256 key is generated first; an imported ephemeral private key replaces it.
        using var ephemeral = ECDiffieHellman.Create(ECCurve.NamedCurves.nistP256);
        if (!string.IsNullOrWhiteSpace(ephemeralPrivateKey))
        {
            ephemeral.ImportPkcs8PrivateKey(Convert.FromBase64String(ephemeralPrivateKey), out _);
        }

        // Exported after the optional import, so it matches the private key used below and is what
        // goes into the AAD.
        var ephemeralPublicKey = Convert.ToBase64String(ephemeral.ExportSubjectPublicKeyInfo());
        // The raw agreement value is fed through HKDF below, not used as a key directly.
        var sharedSecret = ephemeral.DeriveRawSecretAgreement(recipient.PublicKey);
        salt ??= RandomNumberGenerator.GetBytes(E2eeProtocol.SaltSize);
        nonce ??= RandomNumberGenerator.GetBytes(E2eeProtocol.NonceSize);
        // Checked after defaulting, so only caller-supplied salts can fail; the minimum is 16
        // although the default is 32.
        if (salt.Length < 16)
        {
            throw new ArgumentException("El salt debe tener al menos 16 bytes.", nameof(salt));
        }

        if (nonce.Length != E2eeProtocol.NonceSize)
        {
            throw new ArgumentException($"El nonce debe tener {E2eeProtocol.NonceSize} bytes.", nameof(nonce));
        }

        var info = System.Text.Encoding.UTF8.GetBytes(E2eeProtocol.BuildSessionKeyInfo(sessionId, keyEpoch, senderDeviceId, recipientDeviceId));
        var wrappingKey = HKDF.DeriveKey(HashAlgorithmName.SHA256, sharedSecret, E2eeProtocol.KeySize, salt, info);

        var aad = System.Text.Encoding.UTF8.GetBytes(E2eeProtocol.BuildKeyWrapAad(sessionId, keyEpoch, senderDeviceId, recipientDeviceId, ephemeralPublicKey));
        var ciphertext = new byte[sessionKey.Length];
        var tag = new byte[E2eeProtocol.TagSize];
        using var aes = new AesGcm(wrappingKey, tagSizeInBytes: E2eeProtocol.TagSize);
        aes.Encrypt(nonce, sessionKey, ciphertext, tag, aad);

        // Layout is ciphertext followed by tag: 32 + 16 = 48 bytes, encoded as 64 Base64
        // characters.
        var wrapped = new byte[ciphertext.Length + tag.Length];
        Buffer.BlockCopy(ciphertext, 0, wrapped, 0, ciphertext.Length);
        Buffer.BlockCopy(tag, 0, wrapped, ciphertext.Length, tag.Length);

        return new WrappedSessionKey(
            E2eeProtocol.Version,
            E2eeProtocol.Algorithm,
            sessionId,
            keyEpoch,
            senderDeviceId,
            recipientDeviceId,
            ephemeralPublicKey,
            Convert.ToBase64String(salt),
            Convert.ToBase64String(nonce),
            Convert.ToBase64String(wrapped),
            String.IsNullOrWhiteSpace(senderSigningPublicKey) ? null : senderSigningPublicKey);
    }

    public static byte[] Unwrap(WrappedSessionKey wrapped, string recipientKeyAgreementPrivateKey)
    {
        // Rejects unknown formats before doing any key work.
        if (wrapped.Version != E2eeProtocol.Version || !string.Equals(wrapped.Algorithm, E2eeProtocol.Algorithm, StringComparison.Ordinal))
        {
            throw new CryptographicException("Versión/algoritmo de clave de sesión no soportado.");
        }

        using var recipient = ECDiffieHellman.Create();
        recipient.ImportPkcs8PrivateKey(Convert.FromBase64String(recipientKeyAgreementPrivateKey), out _);

        using var ephemeral = ECDiffieHellman.Create();
        ephemeral.ImportSubjectPublicKeyInfo(Convert.FromBase64String(wrapped.EphemeralPublicKey), out _);
        // Recipient private times ephemeral public gives the same secret the sender derived from
        // ephemeral private times recipient public.
        var sharedSecret = recipient.DeriveRawSecretAgreement(ephemeral.PublicKey);
        var salt = Convert.FromBase64String(wrapped.Salt);
        var nonce = Convert.FromBase64String(wrapped.Nonce);
        if (nonce.Length != E2eeProtocol.NonceSize)
        {
            throw new CryptographicException("Nonce inválido.");
        }

        var info = System.Text.Encoding.UTF8.GetBytes(E2eeProtocol.BuildSessionKeyInfo(wrapped.SessionId, wrapped.KeyEpoch, wrapped.SenderDeviceId, wrapped.RecipientDeviceId));
        var wrappingKey = HKDF.DeriveKey(HashAlgorithmName.SHA256, sharedSecret, E2eeProtocol.KeySize, salt, info);
        var aad = System.Text.Encoding.UTF8.GetBytes(E2eeProtocol.BuildKeyWrapAad(wrapped.SessionId, wrapped.KeyEpoch, wrapped.SenderDeviceId, wrapped.RecipientDeviceId, wrapped.EphemeralPublicKey));
        var ciphertextAndTag = Convert.FromBase64String(wrapped.WrappedKey);
        // Keeps the slicing below from going negative; a 48-byte blob splits into 32 ciphertext
        // bytes and a 16-byte tag.
        if (ciphertextAndTag.Length < E2eeProtocol.TagSize)
        {
            throw new CryptographicException("Clave envuelta inválida.");
        }

        var ciphertext = ciphertextAndTag.AsSpan(0, ciphertextAndTag.Length - E2eeProtocol.TagSize);
        var tag = ciphertextAndTag.AsSpan(ciphertextAndTag.Length - E2eeProtocol.TagSize);
        var plaintext = new byte[ciphertext.Length];
        using var aes = new AesGcm(wrappingKey, tagSizeInBytes: E2eeProtocol.TagSize);
        // Decrypt throws a CryptographicException on a tag mismatch, so nothing is returned unless
        // session, epoch, devices, ephemeral key, salt and ciphertext all match.
        aes.Decrypt(nonce, ciphertext, tag, plaintext, aad);
        // Checked after authentication: a valid 32-byte blob would decrypt to a 16-byte key and is
        // still refused.
        if (plaintext.Length != E2eeProtocol.KeySize)
        {
            throw new CryptographicException("La clave de sesión tiene un tamaño inválido.");
        }

        return plaintext;
    }
}
