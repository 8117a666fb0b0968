using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace AgentPlatform.Connector;

/// <summary>
/// Verificaciones de integridad aplicadas ANTES de ejecutar un instalador descargado:
///   1. la URL de descarga debe ser HTTPS (salvo loopback frente a un cloud loopback);
///   2. el SHA-256 del fichero debe coincidir con el valor publicado por el servidor;
///   3. opcionalmente, firma Authenticode (Windows) y un thumbprint fijado;
///   4. si algo de lo anterior no se cumple, NO se ejecuta el instalador.
/// </summary>
public static class UpdateIntegrity
{
    private const uint WTD_UI_NONE = 2;              // WTD_UI_NONE: sin UI
    private const uint WTD_REVOKE_NONE = 0;          // comprobación de revocación: ninguna (offline-friendly)
    private const uint WTD_CHOICE_FILE = 1;          // pásale un fichero
    private const uint WTD_STATEACTION_IGNORE = 0;   // un solo paso, no necesita estado
    private const uint WTD_REVOCATION_CHECK_NONE = 0x00000010;

    /// <summary>'WinVerifyTrust' de wintrust.dll.</summary>
    [DllImport("wintrust.dll", EntryPoint = "WinVerifyTrust", ExactSpelling = true)]
    private static extern int WinVerifyTrustNative(nint hwnd, ref Guid actionId, nint data);
    private static readonly Guid WinTrustActionGenericVerifyV2 = new("00AAC56B-CD44-11D0-8CC2-00C04FC295EE");

    private struct WinTrustData // WINTRUST_DATA (layout x64)
    {
        public uint cbStruct;
        public nint pPolicyCallbackData;
        public nint pSIPClientData;
        public uint dwUIChoice, fdwRevocationChecks, dwUnionChoice;
        public nint pFile;
        public uint dwStateAction;
        public nint hWVTStateData, pwszURLReference;
        public uint dwProvFlags, dwUIContext;
        public nint pSignatureSettings;
    }

    private struct WinTrustFileInfo // WINTRUST_FILE_INFO (layout x64)
    {
        public uint cbStruct;
        public nint pcwszFilePath, hFile, pgKnownSubject;
    }

    /// <summary>
    /// Valida que la URL de descarga sea segura: HTTPS, salvo loopback frente a un cloud loopback
    /// (entornos de desarrollo). Esto impide degradar la descarga a http:// aunque el servidor lo pida.
    /// </summary>
    public static bool IsTrustedDownloadUrl(string? url, string? cloudUrl)
    {
        // Only absolute URLs pass; a null, empty or relative value is rejected before any scheme
        // check.
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri)) return false;
        // Any embedded user or password part is refused outright, even over HTTPS.
        if (!string.IsNullOrEmpty(uri.UserInfo)) return false;
        if (uri.Scheme == Uri.UriSchemeHttps) return true;
        // Plain HTTP is accepted only when the download host is loopback and the cloud URL is
        // loopback too; anything else non-HTTPS fails.
        if (uri.Scheme != Uri.UriSchemeHttp || !uri.IsLoopback) return false;
        return IsLoopbackCloud(cloudUrl);
    }

    private static bool IsLoopbackCloud(string? cloudUrl)
    {
        if (!Uri.TryCreate(cloudUrl, UriKind.Absolute, out var c)) return false;
        return c.IsLoopback && (c.Scheme == Uri.UriSchemeHttp || c.Scheme == Uri.UriSchemeHttps);
    }

    /// <summary>
    /// Accepts forms such as "sha256:ab-cd", "0xABCD" or spaced hex and reduces them to bare
    /// uppercase hex, so "sha256:ab cd" becomes "ABCD". Null or blank input gives an empty string,
    /// which never passes IsSha256Hex.
    /// </summary>
    public static string NormalizeSha256(string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return string.Empty;
        var n = value.Trim();
        if (n.StartsWith("sha256:", StringComparison.OrdinalIgnoreCase)) n = n[7..];
        if (n.StartsWith("0x", StringComparison.OrdinalIgnoreCase)) n = n[2..];
        return n.Replace("-", string.Empty).Replace(" ", string.Empty).ToUpperInvariant();
    }

    public static bool IsSha256Hex(string? value)
    {
        var n = NormalizeSha256(value);
        // 64 hex characters is 32 bytes, the SHA-256 digest size; IsHex checks uppercase only,
        // which holds because normalization has already uppercased the string.
        return n.Length == 64 && n.All(IsHex);
    }

    public static async Task<string> ComputeSha256Async(Stream stream, CancellationToken cancellationToken = default)
    {
        // HashDataAsync acumula de forma incremental sobre el stream: no carga el fichero entero
        // en memoria (los instaladores pueden ser de cientos de MB).
        var hash = await SHA256.HashDataAsync(stream, cancellationToken);
        // Convert.ToHexString yields uppercase hex, the same form NormalizeSha256 produces, so the
        // ordinal comparison in MatchesSha256 lines up.
        return Convert.ToHexString(hash);
    }

    /// <summary>SHA-256 en hex mayúsculas de un fichero local.</summary>
    public static string ComputeSha256(string path)
    {
        using var stream = System.IO.File.OpenRead(path);
        using var sha = SHA256.Create();
        return Convert.ToHexString(sha.ComputeHash(stream));
    }

    /// <summary>
    /// Comprueba que el SHA-256 calculado coincide con el valor publicado por el servidor.
    /// Devuelve false si el hash publicado no tiene el formato esperado.
    /// </summary>
    public static bool MatchesSha256(string actual, string expected)
    {
        var normalizedExpected = NormalizeSha256(expected);
        // A malformed published value fails here instead of being compared, so an empty expected
        // hash never matches an empty computed one.
        if (!IsSha256Hex(normalizedExpected)) return false;
        return string.Equals(NormalizeSha256(actual), normalizedExpected, StringComparison.Ordinal);
    }

    /// <summary>
    /// Verificación combinada: SHA-256 contra el publicado y, opcionalmente, firma Authenticode.
    /// </summary>
    public static UpdateIntegrityResult VerifyFile(string path, string expectedSha256, bool requireSignature, string? publisherThumbprint = null)
    {
        // Checked before any file I/O, so a server that publishes no hash cannot get a file
        // through even when the signature check is off.
        if (!IsSha256Hex(expectedSha256))
            return UpdateIntegrityResult.Fail("El servidor no publicó un SHA-256 válido para el instalador.");
        if (!System.IO.File.Exists(path))
            return UpdateIntegrityResult.Fail("El instalador descargado no existe.");

        string actual;
        try { actual = ComputeSha256(path); }
        catch (Exception ex) { return UpdateIntegrityResult.Fail("No se pudo calcular el SHA-256: " + ex.Message); }

        if (!MatchesSha256(actual, expectedSha256))
            return UpdateIntegrityResult.Fail("El SHA-256 del instalador no coincide con el publicado por el servidor.");

        // The signature is checked only after the hash matches; with requireSignature false the
        // hash alone decides.
        if (requireSignature && !HasValidAuthenticodeSignature(path, publisherThumbprint))
            return UpdateIntegrityResult.Fail("El instalador no tiene una firma Authenticode válida del publicador esperado.");

        return UpdateIntegrityResult.Ok;
    }

    /// <summary>
    /// ¿El fichero tiene una firma Authenticode cuya cadena valida el sistema y, si se indica,
    /// su certificado coincide con un thumbprint fijado? No sustituye al hash publicado; es una
    /// segunda comprobación cuando se exige.
    /// </summary>
    public static bool HasValidAuthenticodeSignature(string path, string? expectedPublisherThumbprint = null)
    {
        // Off Windows there is no Authenticode check, so a required signature always fails there
        // and VerifyFile rejects the file.
        if (!OperatingSystem.IsWindows() || !System.IO.File.Exists(path)) return false;
        try
        {
            // Primero se compara el certificado del firmante con el thumbprint fijado; la cadena
            // y el hash los comprueba después la API nativa WinVerifyTrust.
            using var cert = X509CertificateLoader.LoadCertificate(X509Certificate.CreateFromSignedFile(path).GetRawCertData());
            // A blank thumbprint skips pinning; any chain the system trusts is then accepted.
            if (!string.IsNullOrWhiteSpace(expectedPublisherThumbprint))
            {
                var expected = NormalizeThumbprint(expectedPublisherThumbprint);
                var actual = NormalizeThumbprint(cert.Thumbprint);
                // A thumbprint made only of spaces or colons normalizes to empty and is refused,
                // not taken as "no pin".
                if (expected.Length == 0 || !string.Equals(actual, expected, StringComparison.OrdinalIgnoreCase))
                    return false;
            }
        }
        catch
        {
            // An unsigned file makes CreateFromSignedFile throw; that ends up here as a rejection.
            return false;
        }

        // Only 0 counts as valid; any HRESULT or error code from WinVerifyTrust is a failure.
        return WinVerifyTrust(path) == 0;
    }

    private static string NormalizeThumbprint(string? value)
        => (value ?? string.Empty).Replace(" ", string.Empty).Replace(":", string.Empty).Trim().ToUpperInvariant();

    /// <summary>
    /// Uppercase only: callers pass values already run through NormalizeSha256.
    /// </summary>
    private static bool IsHex(char c) => c is >= '0' and <= '9' or >= 'A' and <= 'F';

    /// <summary>
    /// Verificación de confianza del proveedor WinTrust sobre la firma embebida del fichero.
    /// 0 (ERROR_SUCCESS) = firma embebida, cadena válida hasta una CA de confianza,
    /// hash correcto y sin alterar. Cualquier otro valor = no firmado / inválido / sin confianza.
    /// </summary>
    private static int WinVerifyTrust(string path)
    {
        var pathPtr = Marshal.StringToHGlobalUni(path);
        var fileInfoPtr = System.IntPtr.Zero;
        var dataPtr = System.IntPtr.Zero;

        try
        {
            // WINTRUST_FILE_INFO (x64, 32 bytes, alineado a 8):  cbStruct u32 | pcwszFilePath * | hFile * | pgKnownSubject *
            var fileInfo = new WinTrustFileInfo
            {
                cbStruct = (uint)Marshal.SizeOf<WinTrustFileInfo>(),
                pcwszFilePath = pathPtr,
                hFile = System.IntPtr.Zero,
                pgKnownSubject = System.IntPtr.Zero,
            };
            // The struct is copied into unmanaged memory because WINTRUST_DATA stores a raw
            // pointer to it; the memory has to stay alive until the native call returns, and the
            // finally block frees it.
            fileInfoPtr = Marshal.AllocHGlobal(Marshal.SizeOf<WinTrustFileInfo>());
            Marshal.StructureToPtr(fileInfo, fileInfoPtr, false);

            // WINTRUST_DATA (x64, el tamaño lo da Marshal.SizeOf con el padding a 8):
            // cbStruct u32 | pPolicyCallbackData * | pSIPClientData * | dwUIChoice u32 | fdwRevocationChecks u32
            // | dwUnionChoice u32 | pFile * | dwStateAction u32 | hWVTStateData * | pwszURLReference *
            // | dwProvFlags u32 | dwUIContext u32 | pSignatureSettings *
            var data = new WinTrustData
            {
                cbStruct = (uint)Marshal.SizeOf<WinTrustData>(),
                pPolicyCallbackData = System.IntPtr.Zero,
                pSIPClientData = System.IntPtr.Zero,
                dwUIChoice = WTD_UI_NONE,                  // sin UI (el proceso no tiene sesión interactiva)
                fdwRevocationChecks = WTD_REVOKE_NONE,     // sin comprobación de revocación (puede no haber red)
                dwUnionChoice = WTD_CHOICE_FILE,
                pFile = fileInfoPtr,
                dwStateAction = WTD_STATEACTION_IGNORE,
                hWVTStateData = System.IntPtr.Zero,
                pwszURLReference = System.IntPtr.Zero,
                dwProvFlags = WTD_REVOCATION_CHECK_NONE,   // firma embebida: ni revocación ni UI
                dwUIContext = 0,
                pSignatureSettings = System.IntPtr.Zero,
            };
            dataPtr = Marshal.AllocHGlobal(Marshal.SizeOf<WinTrustData>());
            Marshal.StructureToPtr(data, dataPtr, false);

            var guid = WinTrustActionGenericVerifyV2;
            // Passing a null hwnd together with WTD_UI_NONE means the call never tries to show a
            // dialog.
            return WinVerifyTrustNative(System.IntPtr.Zero, ref guid, dataPtr);
        }
        catch
        {
            // Any marshalling exception maps to a non-zero code, so HasValidAuthenticodeSignature
            // returns false and the update is refused.
            return unchecked((int)0x80004005); // E_FAIL — no pudimos invocar la API
        }
        finally
        {
            if (dataPtr != System.IntPtr.Zero) Marshal.FreeHGlobal(dataPtr);
            if (fileInfoPtr != System.IntPtr.Zero) Marshal.FreeHGlobal(fileInfoPtr);
            // pathPtr is allocated before the try, so it is always non-zero here and is freed
            // without a check.
            Marshal.FreeHGlobal(pathPtr);
        }
    }
}

/// <summary>Outcome of <see cref="UpdateIntegrity.VerifyFile"/>; Error says why a file was rejected.</summary>
public sealed record UpdateIntegrityResult(bool IsValid, string? Error)
{
    public static UpdateIntegrityResult Ok { get; } = new(true, null);

    public static UpdateIntegrityResult Fail(string error) => new(false, error);
}
