/*
 * Encrypts message bodies into versioned EncryptedEnvelopes with AES-GCM under a per-message key
 * derived by HKDF from the session key. It also signs, verifies and decrypts those envelopes.
 * Encrypt returns an unsigned envelope with a null Signature. SignEnvelope then attaches the
 * sender device's signature over every header field plus the Base64 nonce and ciphertext. Decrypt
 * does not check that signature, so VerifyEnvelope must be called separately before trusting the
 * sender. The message key covers session, message id, epoch and content type. The AAD additionally
 * covers sender and sequence, so a change to any header field makes authentication fail.
 */
using System.Security.Cryptography;
using System.Text;

namespace AgentPlatform.Crypto;

public static class E2eeMessages
{
    public static EncryptedEnvelope Encrypt(
        ReadOnlySpan<byte> sessionKey,
        EnvelopeContext context,
        ReadOnlySpan<byte> plaintext,
        byte[]? nonce = null)
    {
        // The session key must be exactly KeySize bytes, and the same check is repeated in
        // Decrypt.
        if (sessionKey.Length != E2eeProtocol.KeySize)
            throw new ArgumentException($"La clave de sesión debe tener {E2eeProtocol.KeySize} bytes.", nameof(sessionKey));

        // A caller-supplied nonce is used as given and must be unique under the same message key.
        // Otherwise a random one is drawn.
        nonce ??= RandomNumberGenerator.GetBytes(E2eeProtocol.NonceSize);
        if (nonce.Length != E2eeProtocol.NonceSize) throw new ArgumentException($"El nonce debe tener {E2eeProtocol.NonceSize} bytes.", nameof(nonce));

        var messageKey = DeriveMessageKey(sessionKey, context);
        var aad = Encoding.UTF8.GetBytes(E2eeProtocol.BuildEnvelopeAad(
            context.SessionId, context.MessageId, context.SenderDeviceId,
            context.KeyEpoch, context.Sequence, context.ContentType));

        var ciphertext = new byte[plaintext.Length];
        var tag = new byte[E2eeProtocol.TagSize];
        using (var aes = new AesGcm(messageKey, tag.Length))
            aes.Encrypt(nonce, plaintext, ciphertext, tag, aad);

        // Packs ciphertext then tag into one blob, which Decrypt splits by taking the last TagSize
        // bytes.
        var blob = new byte[ciphertext.Length + tag.Length];
        Buffer.BlockCopy(ciphertext, 0, blob, 0, ciphertext.Length);
        Buffer.BlockCopy(tag, 0, blob, ciphertext.Length, tag.Length);

        return new EncryptedEnvelope(
            E2eeProtocol.Version, E2eeProtocol.Algorithm, context.SessionId, context.MessageId,
            context.SenderDeviceId, context.KeyEpoch, context.Sequence, context.ContentType,
            Convert.ToBase64String(nonce), Convert.ToBase64String(blob), null);
    }

    public static EncryptedEnvelope EncryptString(
        ReadOnlySpan<byte> sessionKey,
        EnvelopeContext context,
        string plaintext,
        byte[]? nonce = null)
        => Encrypt(sessionKey, context, Encoding.UTF8.GetBytes(plaintext), nonce);

    public static EncryptedEnvelope SignEnvelope(DeviceKeyMaterial device, EncryptedEnvelope envelope)
    {
        // Ordinal comparison, so a device can only sign envelopes that name it exactly as sender.
        if (!string.Equals(device.DeviceId, envelope.SenderDeviceId, StringComparison.Ordinal))
            throw new InvalidOperationException("El sobre no pertenece al dispositivo que lo firma.");
        // The signed payload uses the Base64 nonce and ciphertext strings as they appear in the
        // envelope, not the decoded bytes.
        var payload = Encoding.UTF8.GetBytes(E2eeProtocol.BuildEnvelopeSignaturePayload(
            envelope.Version, envelope.Algorithm, envelope.SessionId, envelope.MessageId,
            envelope.SenderDeviceId, envelope.KeyEpoch, envelope.Sequence, envelope.ContentType,
            envelope.Nonce, envelope.Ciphertext));
        // The with-expression returns a copy carrying the signature and leaves the passed envelope
        // unsigned.
        return envelope with { Signature = E2eeDeviceKeys.SignIeee(device, payload) };
    }

    public static bool VerifyEnvelope(EncryptedEnvelope envelope, DevicePublicIdentity sender)
    {
        // A missing signature or a sender id that differs from the identity fails immediately
        // without any cryptographic work.
        if (string.IsNullOrWhiteSpace(envelope.Signature) ||
            !string.Equals(envelope.SenderDeviceId, sender.DeviceId, StringComparison.Ordinal))
            return false;
        var payload = Encoding.UTF8.GetBytes(E2eeProtocol.BuildEnvelopeSignaturePayload(
            envelope.Version, envelope.Algorithm, envelope.SessionId, envelope.MessageId,
            envelope.SenderDeviceId, envelope.KeyEpoch, envelope.Sequence, envelope.ContentType,
            envelope.Nonce, envelope.Ciphertext));
        // VerifyIeee turns malformed keys or signatures into false, so this method does not throw
        // for them.
        return E2eeDeviceKeys.VerifyIeee(sender, payload, envelope.Signature!);
    }

    public static byte[] Decrypt(
        EncryptedEnvelope envelope,
        ReadOnlySpan<byte> sessionKey,
        EnvelopeContext? expected = null)
    {
        // Version and algorithm are checked first, so an envelope from another protocol version is
        // rejected before any decoding.
        if (envelope.Version != E2eeProtocol.Version ||
            !string.Equals(envelope.Algorithm, E2eeProtocol.Algorithm, StringComparison.Ordinal))
            throw new CryptographicException("Versión/algoritmo de sobre no soportado.");

        // When an expected context is given, all six fields must match exactly. This rejects an
        // envelope presented in another session, position or epoch before decryption.
        if (expected is not null && !Matches(envelope, expected))
            throw new CryptographicException("El contexto del sobre no coincide con el esperado.");

        if (sessionKey.Length != E2eeProtocol.KeySize)
            throw new ArgumentException($"La clave de sesión debe tener {E2eeProtocol.KeySize} bytes.", nameof(sessionKey));

        // Invalid Base64 here surfaces as a FormatException from Convert, not as a
        // CryptographicException.
        var nonce = Convert.FromBase64String(envelope.Nonce);
        if (nonce.Length != E2eeProtocol.NonceSize) throw new CryptographicException("Nonce inválido.");

        var blob = Convert.FromBase64String(envelope.Ciphertext);
        if (blob.Length < E2eeProtocol.TagSize) throw new CryptographicException("Sobre inválido.");

        // The key is rebuilt from the envelope's own header fields, so an edited header yields a
        // different key and AAD and the tag check fails.
        var messageKey = DeriveMessageKey(sessionKey, new EnvelopeContext(
            envelope.SessionId, envelope.MessageId, envelope.SenderDeviceId,
            envelope.KeyEpoch, envelope.Sequence, envelope.ContentType));
        var aad = Encoding.UTF8.GetBytes(E2eeProtocol.BuildEnvelopeAad(
            envelope.SessionId, envelope.MessageId, envelope.SenderDeviceId,
            envelope.KeyEpoch, envelope.Sequence, envelope.ContentType));

        // The body is everything before the final TagSize bytes. A blob of exactly TagSize bytes
        // decrypts to an empty message.
        var ciphertext = blob.AsSpan(0, blob.Length - E2eeProtocol.TagSize);
        var tag = blob.AsSpan(blob.Length - E2eeProtocol.TagSize);
        var plaintext = new byte[ciphertext.Length];
        using var aes = new AesGcm(messageKey, tag.Length);
        // Throws a CryptographicException on tag mismatch, so no unauthenticated plaintext is
        // returned.
        aes.Decrypt(nonce, ciphertext, tag, plaintext, aad);
        return plaintext;
    }

    /// <summary>
    /// Decodes the plaintext bytes as UTF-8, matching the encoding used by EncryptString.
    /// </summary>
    public static string DecryptString(
        EncryptedEnvelope envelope,
        ReadOnlySpan<byte> sessionKey,
        EnvelopeContext? expected = null)
        => Encoding.UTF8.GetString(Decrypt(envelope, sessionKey, expected));

    private static byte[] DeriveMessageKey(ReadOnlySpan<byte> sessionKey, EnvelopeContext context)
    {
        // The message id serves as HKDF salt, and the protocol's info string adds session, epoch
        // and content type.
        var salt = Encoding.UTF8.GetBytes(context.MessageId);
        var info = Encoding.UTF8.GetBytes(E2eeProtocol.BuildMessageKeyInfo(
            context.SessionId, context.MessageId, context.KeyEpoch, context.ContentType));
        return HKDF.DeriveKey(HashAlgorithmName.SHA256, sessionKey.ToArray(), E2eeProtocol.KeySize, salt, info);
    }

    /// <summary>
    /// Version and algorithm are not part of the comparison because Decrypt checks them separately.
    /// </summary>
    private static bool Matches(EncryptedEnvelope envelope, EnvelopeContext expected)
        => string.Equals(envelope.SessionId, expected.SessionId, StringComparison.Ordinal) &&
           string.Equals(envelope.MessageId, expected.MessageId, StringComparison.Ordinal) &&
           string.Equals(envelope.SenderDeviceId, expected.SenderDeviceId, StringComparison.Ordinal) &&
           envelope.KeyEpoch == expected.KeyEpoch &&
           envelope.Sequence == expected.Sequence &&
           string.Equals(envelope.ContentType, expected.ContentType, StringComparison.Ordinal);
}
