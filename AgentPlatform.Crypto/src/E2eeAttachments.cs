/*
 * Encrypts and decrypts a single file attachment with AES-GCM. The key is derived per file from
 * the session key with HKDF-SHA256. Both directions rebuild the same derived key and additional
 * authenticated data from the session id, file id, name and MIME type. Changing any of these after
 * encryption therefore makes decryption fail authentication. The ciphertext and tag travel as one
 * Base64 blob, tag last, next to the Base64 nonce in an EncryptedAttachment.
 */
using System.Security.Cryptography;
using System.Text;

namespace AgentPlatform.Crypto;

public sealed record EncryptedAttachment(string FileId, string Name, string Mime, string Nonce, string Ciphertext);

public static class E2eeAttachments
{
    public static EncryptedAttachment Encrypt(
        ReadOnlySpan<byte> sessionKey,
        string sessionId,
        string fileId,
        string name,
        string mime,
        ReadOnlySpan<byte> plaintext,
        byte[]? nonce = null)
    {
        // A fresh random nonce is drawn only when none is passed. A supplied nonce is used as
        // given, so it must not repeat under the same derived key.
        nonce ??= RandomNumberGenerator.GetBytes(E2eeProtocol.NonceSize);
        if (nonce.Length != E2eeProtocol.NonceSize)
            throw new ArgumentException($"El nonce debe tener {E2eeProtocol.NonceSize} bytes.", nameof(nonce));

        // The key depends on name and MIME type as well as the file id, so renaming the attachment
        // yields a different key.
        var key = DeriveFileKey(sessionKey, sessionId, fileId, name, mime);
        // The same fields go into the AAD, so tampered metadata fails the tag check rather than
        // decrypting silently.
        var aad = Encoding.UTF8.GetBytes(BuildAad(sessionId, fileId, name, mime));
        var ciphertext = new byte[plaintext.Length];
        var tag = new byte[E2eeProtocol.TagSize];
        using (var aes = new AesGcm(key, tag.Length))
            aes.Encrypt(nonce, plaintext, ciphertext, tag, aad);

        // Blob layout is ciphertext followed by the tag. For example, a 100-byte file gives 100 +
        // TagSize bytes, which Decrypt splits from the end.
        var blob = new byte[ciphertext.Length + tag.Length];
        Buffer.BlockCopy(ciphertext, 0, blob, 0, ciphertext.Length);
        Buffer.BlockCopy(tag, 0, blob, ciphertext.Length, tag.Length);
        return new EncryptedAttachment(fileId, name, mime, Convert.ToBase64String(nonce), Convert.ToBase64String(blob));
    }

    public static byte[] Decrypt(
        ReadOnlySpan<byte> sessionKey,
        string sessionId,
        EncryptedAttachment attachment)
    {
        var key = DeriveFileKey(sessionKey, sessionId, attachment.FileId, attachment.Name, attachment.Mime);
        var aad = Encoding.UTF8.GetBytes(BuildAad(sessionId, attachment.FileId, attachment.Name, attachment.Mime));
        var nonce = Convert.FromBase64String(attachment.Nonce);
        var blob = Convert.FromBase64String(attachment.Ciphertext);
        // Rejects a blob shorter than the tag before slicing. A blob exactly TagSize long is
        // accepted and decrypts to an empty file.
        if (nonce.Length != E2eeProtocol.NonceSize || blob.Length < E2eeProtocol.TagSize) throw new CryptographicException("Adjunto cifrado inválido.");

        var body = blob.AsSpan(0, blob.Length - E2eeProtocol.TagSize);
        var tag = blob.AsSpan(blob.Length - E2eeProtocol.TagSize);
        var plaintext = new byte[body.Length];
        using var aes = new AesGcm(key, tag.Length);
        aes.Decrypt(nonce, body, tag, plaintext, aad);
        return plaintext;
    }

    private static byte[] DeriveFileKey(ReadOnlySpan<byte> sessionKey, string sessionId, string fileId, string name, string mime)
    {
        // The file id serves as HKDF salt, and a fixed label plus all metadata forms the info
        // string.
        var salt = Encoding.UTF8.GetBytes(fileId);
        var info = Encoding.UTF8.GetBytes(string.Join('|',
            "agentplatform/e2ee/file-key/v1", sessionId, fileId, name, mime));
        return HKDF.DeriveKey(HashAlgorithmName.SHA256, sessionKey.ToArray(), E2eeProtocol.KeySize, salt, info);
    }

    /// <summary>
    /// Produces "v{Version}|session|file|name|mime". Both Encrypt and Decrypt must build this exact
    /// string.
    /// </summary>
    private static string BuildAad(string sessionId, string fileId, string name, string mime) =>
        string.Join('|', $"v{E2eeProtocol.Version}", sessionId, fileId, name, mime);
}
