/*
 * Creates and uses per-device P-256 key pairs: an ECDSA pair for signing and an ECDH pair for key
 * agreement. All keys are kept as Base64 strings, with private keys as PKCS#8 and public keys as
 * SubjectPublicKeyInfo. DeviceKeyMaterial holds both halves, and its Public property projects the
 * shareable DevicePublicIdentity. Signing takes the private material while verification needs only
 * the public identity. Signatures use SHA-256, either in the explicit IEEE P1363 fixed-field
 * format or in the default format of ECDsa.SignData. The payload builders pipe-join a protocol
 * label with the signed fields, so signer and verifier must build identical strings.
 */
using System.Security.Cryptography;
using System.Text;

namespace AgentPlatform.Crypto;

public sealed record DevicePublicIdentity(string DeviceId, string SigningPublicKey, string KeyAgreementPublicKey)
{
    /// <summary>
    /// Computed on each access from the public keys, so it changes whenever either key does.
    /// </summary>
    public string Fingerprint => E2eeDeviceKeys.Fingerprint(this);
}

public sealed class DeviceKeyMaterial
{
    public required string DeviceId { get; init; }
    public required string SigningPrivateKey { get; init; }
    public required string SigningPublicKey { get; init; }
    public required string KeyAgreementPrivateKey { get; init; }
    public required string KeyAgreementPublicKey { get; init; }
    public DevicePublicIdentity Public => new(DeviceId, SigningPublicKey, KeyAgreementPublicKey);
    /// <summary>
    /// Prints only the device id, so logging or interpolating the object does not expose the Base64
    /// private keys.
    /// </summary>
    public override string ToString() => $"DeviceKeyMaterial({DeviceId}, private keys redacted)";
}

public static class E2eeDeviceKeys
{
    /// <summary>
    /// A null, empty or whitespace id is replaced by a new GUID in "D" form. The temporary key
    /// objects are disposed once their keys are exported.
    /// </summary>
    public static DeviceKeyMaterial Create(string? deviceId = null)
    {
        using var signing = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        using var agreement = ECDiffieHellman.Create(ECCurve.NamedCurves.nistP256);
        return new DeviceKeyMaterial
        {
            DeviceId = string.IsNullOrWhiteSpace(deviceId) ? Guid.NewGuid().ToString("D") : deviceId,
            SigningPrivateKey = Convert.ToBase64String(signing.ExportPkcs8PrivateKey()),
            SigningPublicKey = Convert.ToBase64String(signing.ExportSubjectPublicKeyInfo()),
            KeyAgreementPrivateKey = Convert.ToBase64String(agreement.ExportPkcs8PrivateKey()),
            KeyAgreementPublicKey = Convert.ToBase64String(agreement.ExportSubjectPublicKeyInfo())
        };
    }

    /// <summary>
    /// Imports the PKCS#8 signing key on every call and returns the Base64 SHA-256 signature in
    /// fixed-field r||s layout.
    /// </summary>
    public static string SignIeee(DeviceKeyMaterial device, ReadOnlySpan<byte> data)
    {
        using var ecdsa = ECDsa.Create();
        ecdsa.ImportPkcs8PrivateKey(Convert.FromBase64String(device.SigningPrivateKey), out _);
        return Convert.ToBase64String(ecdsa.SignData(data, HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation));
    }

    /// <summary>
    /// Any failure, including bad Base64, an unreadable key or a malformed signature, is reported
    /// as false rather than thrown.
    /// </summary>
    public static bool VerifyIeee(DevicePublicIdentity device, ReadOnlySpan<byte> data, string signature)
    {
        try
        {
            using var ecdsa = ECDsa.Create();
            ecdsa.ImportSubjectPublicKeyInfo(Convert.FromBase64String(device.SigningPublicKey), out _);
            return ecdsa.VerifyData(data, Convert.FromBase64String(signature), HashAlgorithmName.SHA256,
                DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// Same as SignIeee, except the signature encoding is left to the ECDsa.SignData default.
    /// </summary>
    public static string Sign(DeviceKeyMaterial device, ReadOnlySpan<byte> data)
    {
        using var ecdsa = ECDsa.Create();
        ecdsa.ImportPkcs8PrivateKey(Convert.FromBase64String(device.SigningPrivateKey), out _);
        return Convert.ToBase64String(ecdsa.SignData(data, HashAlgorithmName.SHA256));
    }

    /// <summary>
    /// Must be paired with Sign, not SignIeee, since it uses the default signature format. As with
    /// VerifyIeee, every exception becomes false.
    /// </summary>
    public static bool Verify(DevicePublicIdentity device, ReadOnlySpan<byte> data, string signature)
    {
        try
        {
            using var ecdsa = ECDsa.Create();
            ecdsa.ImportSubjectPublicKeyInfo(Convert.FromBase64String(device.SigningPublicKey), out _);
            return ecdsa.VerifyData(data, Convert.FromBase64String(signature), HashAlgorithmName.SHA256);
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// Hashes the decoded signing key bytes followed by the agreement key bytes with SHA-256. It
    /// then writes the digest as 64 lowercase hex characters split into 16 space-separated groups
    /// of four, such as "3fa0 9c1e ...".
    /// </summary>
    public static string Fingerprint(DevicePublicIdentity device)
    {
        var signing = Convert.FromBase64String(device.SigningPublicKey);
        var exchange = Convert.FromBase64String(device.KeyAgreementPublicKey);
        var material = new byte[signing.Length + exchange.Length];
        Buffer.BlockCopy(signing, 0, material, 0, signing.Length);
        Buffer.BlockCopy(exchange, 0, material, signing.Length, exchange.Length);
        var digest = Convert.ToHexString(SHA256.HashData(material)).ToLowerInvariant();
        var groups = new List<string>(digest.Length / 4);
        for (var i = 0; i < digest.Length; i += 4) groups.Add(digest.Substring(i, 4));
        return string.Join(' ', groups);
    }

    /// <summary>
    /// Canonical string covering the device id and both public keys. The agreement key is therefore
    /// bound to the signing key that signs it.
    /// </summary>
    public static string DeviceIdentityPayload(string deviceId, string signingPublicKey,
        string keyAgreementPublicKey) =>
        string.Join('|', E2eeProtocol.DeviceSignatureInfo,
            deviceId, signingPublicKey, keyAgreementPublicKey);

    /// <summary>
    /// The row id is rendered in GUID "D" form, so both sides serialize it identically.
    /// </summary>
    public static string ApprovalPayload(string action, Guid deviceRowId) =>
        string.Join('|', E2eeProtocol.DeviceApprovalInfo,
            action, deviceRowId.ToString("D"));

    /// <summary>
    /// The device signs its own identity, which shows it holds the private key matching the
    /// advertised signing key.
    /// </summary>
    public static string SignDeviceIdentity(DeviceKeyMaterial device) =>
        Sign(device, Encoding.UTF8.GetBytes(DeviceIdentityPayload(
            device.DeviceId, device.SigningPublicKey, device.KeyAgreementPublicKey)));

    /// <summary>
    /// Checks the signature against the signing key carried in the same identity being verified.
    /// </summary>
    public static bool VerifyDeviceIdentity(DevicePublicIdentity device, string signature) =>
        Verify(device, Encoding.UTF8.GetBytes(DeviceIdentityPayload(
            device.DeviceId, device.SigningPublicKey, device.KeyAgreementPublicKey)), signature);

    /// <summary>
    /// Signs an action applied to a device row under the approval label, so an identity signature
    /// cannot be reused as an approval.
    /// </summary>
    public static string SignApproval(DeviceKeyMaterial device, string action, Guid deviceRowId) =>
        Sign(device, Encoding.UTF8.GetBytes(ApprovalPayload(action, deviceRowId)));

    public static bool VerifyApproval(DevicePublicIdentity device, string action, Guid deviceRowId,
        string signature) =>
        Verify(device, Encoding.UTF8.GetBytes(ApprovalPayload(action, deviceRowId)), signature);
}
