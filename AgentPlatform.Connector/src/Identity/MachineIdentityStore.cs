/*
 * Reads, writes and deletes the machine identity as JSON at a configured or default per-user path,
 * and encrypts it with user-scoped DPAPI on Windows. Load returns null for a missing, unreadable
 * or undecryptable file, which callers can treat as a need to pair again. Save creates the folder
 * if needed and overwrites the file.
 */
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Extensions.Options;

namespace AgentPlatform.Connector.Identity;

/// <summary>
/// Persists the machine identity on disk. On Windows the payload is protected with DPAPI bound to the current user;
/// on other platforms it is stored as plaintext JSON.
/// </summary>
public sealed class MachineIdentityStore(IOptions<ConnectorOptions> options, ILogger<MachineIdentityStore> logger)
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    private readonly ConnectorOptions _options = options.Value;
    private readonly ILogger<MachineIdentityStore> _logger = logger;

    /// <summary>
    /// The path is recomputed on each access with environment variables expanded, so a setting like
    /// %APPDATA%\x.bin resolves for the current user.
    /// </summary>
    private string Path
    {
        get
        {
            if (!string.IsNullOrWhiteSpace(_options.CredentialFile))
            {
                return Environment.ExpandEnvironmentVariables(_options.CredentialFile);
            }

            var directory = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            return System.IO.Path.Combine(directory, "AgentPlatform", "connector-credential.bin");
        }
    }

    public MachineIdentity? Load()
    {
        if (!File.Exists(Path))
        {
            return null;
        }

        try
        {
            var bytes = File.ReadAllBytes(Path);
            // CurrentUser scope means another account cannot decrypt the file. Unprotect then
            // throws, and the catch below returns null.
            var payload = OperatingSystem.IsWindows()
                ? ProtectedData.Unprotect(bytes, null, DataProtectionScope.CurrentUser)
                : bytes;

            // A file containing JSON null also yields null here.
            return JsonSerializer.Deserialize<MachineIdentity>(payload, Json);
        }
        catch (Exception error)
        {
            _logger.LogWarning(error, "Could not read stored machine identity; will re-pair");
            return null;
        }
    }

    public void Save(MachineIdentity identity)
    {
        // The full path always has a directory part, even for a configured bare file name.
        var directory = System.IO.Path.GetDirectoryName(System.IO.Path.GetFullPath(Path))!;
        Directory.CreateDirectory(directory);

        // Web defaults write camelCase names and read them case-insensitively, so Load accepts
        // what Save writes.
        var plain = JsonSerializer.SerializeToUtf8Bytes(identity, Json);
        var protectedBytes = OperatingSystem.IsWindows()
            ? ProtectedData.Protect(plain, null, DataProtectionScope.CurrentUser)
            : plain;

        File.WriteAllBytes(Path, protectedBytes);
        _logger.LogInformation("Machine identity stored at {Path}", Path);
    }

    public void Clear()
    {
        // Deleting only an existing file keeps Clear harmless when nothing was stored.
        if (File.Exists(Path))
        {
            File.Delete(Path);
            _logger.LogWarning("Stored machine identity cleared; a new pairing will be required");
        }
    }
}
