/*
 * Round trips for the end-to-end encryption helpers, each paired with the changes that must break
 * them. Session keys are wrapped for one device, messages are encrypted under an envelope context
 * and signed by the sending device, and attachments are encrypted under the session. Every test
 * also alters one bound field, a key or a signer and expects a CryptographicException or a failed
 * verification, which shows that the field is authenticated.
 */
using System.Security.Cryptography;
using System.Text;
using AgentPlatform.Crypto;

namespace AgentPlatform.Tests;

public class E2eeCryptoTests
{
    /// <summary>
    /// One session key, generated once and shared by all tests in the class.
    /// </summary>
    private static readonly byte[] SessionKey = E2eeSessionKeys.GenerateSessionKey();

    [Fact]
    public void WrappedSessionKey_UnwrapsOnlyWithTheRecipientsKey()
    {
        var connector = E2eeDeviceKeys.Create("connector");
        var phone = E2eeDeviceKeys.Create("phone");
        var other = E2eeDeviceKeys.Create("other");

        // The key is wrapped from the connector to the phone under session "s1"; the recipient's
        // public key agreement key is the only key material passed.
        var wrapped = E2eeSessionKeys.Wrap(SessionKey, "s1", 1, connector.DeviceId, phone.DeviceId, phone.KeyAgreementPublicKey);

        Assert.Equal(SessionKey, E2eeSessionKeys.Unwrap(wrapped, phone.KeyAgreementPrivateKey));
        // Another device's private key cannot unwrap it.
        Assert.ThrowsAny<CryptographicException>(() => E2eeSessionKeys.Unwrap(wrapped, other.KeyAgreementPrivateKey));
        // Changing only the session id breaks the unwrap, so the id is bound into the wrapped key.
        Assert.ThrowsAny<CryptographicException>(() => E2eeSessionKeys.Unwrap(wrapped with { SessionId = "s2" }, phone.KeyAgreementPrivateKey));
    }

    [Fact]
    public void Envelope_DecryptsOnlyUnderItsOwnContext()
    {
        // Every context field (session, message, sender, the two numbers and the kind) can be
        // bound into the ciphertext.
        var context = new EnvelopeContext("s1", "m1", "connector", 1, 7, "assistant-message");
        var envelope = E2eeMessages.EncryptString(SessionKey, context, "hola");

        Assert.Equal("hola", E2eeMessages.DecryptString(envelope, SessionKey, context));
        // Decrypting under a context that differs only in session id fails.
        Assert.ThrowsAny<CryptographicException>(() => E2eeMessages.DecryptString(envelope, SessionKey, context with { SessionId = "s2" }));
        // The overload that takes no context still fails when the envelope's own sequence is
        // changed, so the sequence is authenticated.
        Assert.ThrowsAny<CryptographicException>(() => E2eeMessages.DecryptString(envelope with { Sequence = 8 }, SessionKey));
        // A freshly generated key fails, as expected for authenticated encryption.
        Assert.ThrowsAny<CryptographicException>(() => E2eeMessages.DecryptString(envelope, E2eeSessionKeys.GenerateSessionKey()));
    }

    [Fact]
    public void EnvelopeSignature_FailsAfterTamperingOrFromAnotherDevice()
    {
        var phone = E2eeDeviceKeys.Create("phone");
        var envelope = E2eeMessages.SignEnvelope(phone,
            E2eeMessages.EncryptString(SessionKey, new EnvelopeContext("s1", "m1", "phone", 1, 1, "user-message"), "hola"));

        // The signature verifies only against the signer's public keys.
        Assert.True(E2eeMessages.VerifyEnvelope(envelope, phone.Public));
        // Ciphertext swapped for another valid encryption under the same context still fails
        // verification, so the signature covers the ciphertext.
        Assert.False(E2eeMessages.VerifyEnvelope(envelope with { Ciphertext = E2eeMessages.EncryptString(SessionKey,
            new EnvelopeContext("s1", "m1", "phone", 1, 1, "user-message"), "adios").Ciphertext }, phone.Public));
        // Altering the sequence, or removing the signature, also fails.
        Assert.False(E2eeMessages.VerifyEnvelope(envelope with { Sequence = 2 }, phone.Public));
        Assert.False(E2eeMessages.VerifyEnvelope(envelope with { Signature = null }, phone.Public));
        // A second device created with the same name gets different keys, so the name alone proves
        // nothing.
        var impostor = E2eeDeviceKeys.Create("phone");
        Assert.False(E2eeMessages.VerifyEnvelope(envelope, impostor.Public));
    }

    [Fact]
    public void Attachment_RoundTripsAndRejectsRenaming()
    {
        var bytes = Encoding.UTF8.GetBytes("contenido del archivo");
        // The file name and content type are passed with the bytes; "f1" identifies the
        // attachment.
        var attachment = E2eeAttachments.Encrypt(SessionKey, "s1", "f1", "notas.txt", "text/plain", bytes);

        Assert.Equal(bytes, E2eeAttachments.Decrypt(SessionKey, "s1", attachment));
        // Renaming the attachment breaks decryption, so the name is authenticated, and so is the
        // session id.
        Assert.ThrowsAny<CryptographicException>(() => E2eeAttachments.Decrypt(SessionKey, "s1", attachment with { Name = "otro.txt" }));
        Assert.ThrowsAny<CryptographicException>(() => E2eeAttachments.Decrypt(SessionKey, "s2", attachment));
    }
}
