using System.Text.Json;
using AgentPlatform.Contracts;

namespace AgentPlatform.Connector.Identity;

/// <summary>
/// <b>E2EE — trust on first use</b>. Persiste las claves públicas de los
/// dispositivos confiables para no tener que reaprobarlos en cada arranque.
///
/// <para>Ante un dispositivo desconocido pregunta al usuario y, si acepta, lo fija.
/// En el primer arranque, sin ningún dispositivo fijado, el primero que llega se fija
/// directamente.</para>
///
/// <para><b>Fichero aparte.</b> Va en <c>e2ee-device-pins.json</c>, así la
/// aprobación se pregunta una vez por máquina y no una vez por arranque.</para>
/// </summary>
public sealed class E2eeDevicePinStore
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { WriteIndented = true };

    private readonly string _path;
    private readonly object _gate = new();
    private Dictionary<string, PinnedDevice> _pins;
    private bool _firstRun;

    public E2eeDevicePinStore(string? path = null)
    {
        _path = path
            ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "AgentPlatform", "e2ee-device-pins.json");
        // First-run state depends only on whether the file exists at construction; a corrupt file
        // therefore does not count as first run, and unknown devices still need approval.
        _firstRun = !File.Exists(_path);
        _pins = Load();
    }

    /// <summary>Primer arranque: aún no existía el fichero de dispositivos fijados.</summary>
    public bool IsFirstRun => _firstRun;

    /// <summary>
    /// ¿Este dispositivo es digno de fe? Con <paramref name="requireApproval"/> apagado se
    /// acepta todo lo que llegue: modo demo.
    /// </summary>
    public async Task<bool> IsApprovedAsync(
        E2eeDevicePublicKey device,
        bool requireApproval,
        IDeviceApproval? approval,
        CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(device.DeviceId) || string.IsNullOrWhiteSpace(device.KeyAgreementPublicKey))
            return false;

        var known = Get(device.DeviceId);
        // Anclaje: si el dispositivo ya está fijado y su clave coincide con la guardada, se acepta.
        if (known is not null)
        {
            // A stored or incoming signing key that is empty does not block the match; only two
            // non-empty keys that differ count as a key change.
            if (string.Equals(known.KeyAgreementPublicKey, device.KeyAgreementPublicKey, StringComparison.Ordinal)
                && (string.IsNullOrEmpty(known.SigningPublicKey) || string.IsNullOrEmpty(device.SigningPublicKey)
                    || string.Equals(known.SigningPublicKey, device.SigningPublicKey, StringComparison.Ordinal)))
            {
                // Re-pinning a match is a no-op unless it supplies a signing key that was missing.
                Pin(device);
                return true;
            }
            // La clave cambió respecto de la que teníamos anclada → tratar como dispositivo nuevo.
        }
        else if (_firstRun && PinCount == 0)
        {
            // SÓLO en el primer arranque y sin ningún dispositivo fijado se fija directamente.
            Pin(device);
            return true;
        }

        // Demo mode also silently re-pins a device whose key changed, overwriting the stored keys.
        if (!requireApproval)
        {
            // Modo de compatibilidad (aprobación desactivada): se fija lo que llegue.
            Pin(device);
            return true;
        }

        if (approval is null)
            return false; // no hay forma de preguntar: fallar cerrado

        try
        {
            var request = new DeviceApprovalRequest(
                device.DeviceId,
                device.Name,
                device.Fingerprint,
                device.KeyAgreementPublicKey,
                device.SigningPublicKey);
            // Cancellation and exceptions from the approval UI both land in the catch and count as
            // a rejection; nothing is pinned.
            var approved = await approval.ApproveAsync(request, cancellationToken);
            if (approved) Pin(device);
            return approved;
        }
        catch
        {
            return false; // ante cualquier duda de interfaz: no entregamos la clave de contenido
        }
    }

    private PinnedDevice? Get(string deviceId)
    {
        lock (_gate) return _pins.TryGetValue(deviceId, out var p) ? p : null;
    }

    private int PinCount { get { lock (_gate) return _pins.Count; } }

    private void Pin(E2eeDevicePublicKey device)
    {
        lock (_gate)
        {
            // Si ya estaba exactamente así, no se toca y no se reescribe.
            // Si llega la clave de firmado que faltaba, se actualiza.
            if (_pins.TryGetValue(device.DeviceId, out var known) &&
                string.Equals(known.KeyAgreementPublicKey, device.KeyAgreementPublicKey, StringComparison.Ordinal) &&
                (string.IsNullOrEmpty(device.SigningPublicKey) || string.Equals(known.SigningPublicKey, device.SigningPublicKey, StringComparison.Ordinal)))
                return;

            // Save runs under the lock, so concurrent pins cannot interleave writes to the file.
            _pins[device.DeviceId] = new PinnedDevice(device.KeyAgreementPublicKey, device.SigningPublicKey, DateTimeOffset.UtcNow);
            _firstRun = false;
            Save();
        }
    }

    private Dictionary<string, PinnedDevice> Load()
    {
        try
        {
            if (!File.Exists(_path))
                return new Dictionary<string, PinnedDevice>(StringComparer.Ordinal);
            var json = File.ReadAllText(_path);
            // A file containing JSON null deserializes to null and gives an empty store; a loaded
            // dictionary uses the default comparer, not the ordinal one set explicitly elsewhere.
            return JsonSerializer.Deserialize<Dictionary<string, PinnedDevice>>(json, Json)
                   ?? new Dictionary<string, PinnedDevice>(StringComparer.Ordinal);
        }
        catch
        {
            // Un fichero corrupto no debe invalidar E2EE: se vuelve a empezar sin dispositivos
            // fijados, pidiendo aprobación para cada dispositivo.
            return new Dictionary<string, PinnedDevice>(StringComparer.Ordinal);
        }
    }

    private void Save()
    {
        try
        {
            var dir = Path.GetDirectoryName(_path);
            if (!string.IsNullOrWhiteSpace(dir)) Directory.CreateDirectory(dir);
            File.WriteAllText(_path, JsonSerializer.Serialize(_pins, Json));
        }
        catch
        {
            // La confianza queda en memoria y, en el peor caso, se preguntará otra vez tras el próximo
            // arranque. Perder el fichero tampoco debe tumbar el cifrado.
        }
    }

    private sealed record PinnedDevice(
        string KeyAgreementPublicKey,
        string? SigningPublicKey,
        DateTimeOffset PinnedAt);
}
