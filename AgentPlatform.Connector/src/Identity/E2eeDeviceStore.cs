using System.Security.Cryptography;
using System.Text;
using AgentPlatform.Crypto;
using Microsoft.Extensions.Logging;

namespace AgentPlatform.Connector.Identity;

/// <summary>
/// Clave de dispositivo del PC.
///
/// <para>Se crea una vez por instalación y se persiste, para que el connector conserve
/// su identidad dentro del chat E2EE entre arranques.</para>
/// </summary>
public sealed class E2eeDeviceStore
{
    private readonly ILogger<E2eeDeviceStore> _logger;
    private readonly object _gate = new();
    private DeviceKeyMaterial? _cached;

    public E2eeDeviceStore(ILogger<E2eeDeviceStore> logger) => _logger = logger;

    private static string Path => System.IO.Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "AgentPlatform",
        "e2ee-device.bin");

    public DeviceKeyMaterial GetOrCreate()
    {
        lock (_gate)
        {
            // The key is loaded or created once per process; later changes to the file are not
            // seen.
            if (_cached is not null) return _cached;

            if (File.Exists(Path))
            {
                try
                {
                    var protectedBytes = File.ReadAllBytes(Path);
                    var bytes = OperatingSystem.IsWindows()
                        ? ProtectedData.Unprotect(protectedBytes, null, DataProtectionScope.CurrentUser)
                        : protectedBytes;
                    var device = E2eeJson.Deserialize<DeviceKeyMaterial>(Encoding.UTF8.GetString(bytes));
                    if (device is not null)
                    {
                        _cached = device;
                        return device;
                    }
                }
                catch (Exception ex)
                {
                    // A file that cannot be read or decrypted gives a new device ID, so peers see
                    // an unknown key and must approve it again.
                    _logger.LogWarning(ex, "No se pudo leer la identidad E2EE; se genera una nueva");
                }
            }

            var created = E2eeDeviceKeys.Create();
            // Save can throw; that exception reaches the caller and nothing is cached, so the next
            // call tries again.
            Save(created);
            _cached = created;
            _logger.LogInformation("E2EE device identity created: {DeviceId}", created.DeviceId);
            return created;
        }
    }

    private static void Save(DeviceKeyMaterial device)
    {
        var dir = System.IO.Path.GetDirectoryName(Path)!;
        Directory.CreateDirectory(dir);
        var plain = E2eeJson.SerializeToUtf8Bytes(device);
        // En Windows el fichero se cifra con DPAPI (CurrentUser): sólo la cuenta que ejecuta
        // el connector puede leerlo. En el resto de SO va en claro.
        var protectedBytes = OperatingSystem.IsWindows()
            ? ProtectedData.Protect(plain, null, DataProtectionScope.CurrentUser)
            : plain;
        File.WriteAllBytes(Path, protectedBytes);
    }
}
