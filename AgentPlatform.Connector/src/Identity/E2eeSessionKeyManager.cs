/*
 * Keeps one symmetric key per chat session for end-to-end encryption, indexed both by session id
 * and by external id. The keys are persisted to a file under the user's application data folder,
 * which is protected with DPAPI for the current user on Windows and written as plain bytes
 * elsewhere. It also holds the set of approved peer devices and wraps a session key for each of
 * them. It signs outgoing envelopes, verifies incoming ones against stored signing keys, and
 * records applied envelopes in a replay cache. Key lookups call EnsureLoaded first, so the file is
 * read lazily once, and every key change rewrites the whole file through Save.
 */
using System.Security.Cryptography;
using System.Text;
using System.Collections.Concurrent;
using AgentPlatform.Contracts;
using AgentPlatform.Crypto;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace AgentPlatform.Connector.Identity;

/// <summary>
/// Key is the raw bytes decoded from the stored Base64 string, and Encrypted mirrors the stored
/// flag.
/// </summary>
public sealed record E2eeSessionKeyMaterial(Guid SessionId, string ExternalId, int KeyEpoch, byte[] Key, bool Encrypted);

public sealed class E2eeSessionKeyManager
{
    private readonly E2eeDeviceStore _deviceStore;
    private readonly ILogger<E2eeSessionKeyManager> _logger;
    /// <summary>
    /// Serialises the one-time load and every key change that is followed by Save.
    /// </summary>
    private readonly object _gate = new();
    /// <summary>
    /// GetOrCreate can make several session ids point at the same StoredKey record.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, StoredKey> _bySession = new();
    /// <summary>
    /// Maps an external id to the session id whose key it uses; on disk this is rebuilt from
    /// StoredKey.ExternalId.
    /// </summary>
    private readonly ConcurrentDictionary<string, Guid> _byExternal = new(StringComparer.Ordinal);
    /// <summary>
    /// Aliases from SetSessions live only in memory and are replaced wholesale on each call.
    /// </summary>
    private readonly ConcurrentDictionary<string, Guid> _currentSessionByExternal = new(StringComparer.Ordinal);
    /// <summary>
    /// Maps a device id to its key-agreement public key; signing keys are held separately, and only
    /// for devices that supplied one.
    /// </summary>
    private readonly ConcurrentDictionary<string, string> _devices = new(StringComparer.Ordinal);
    private readonly ConcurrentDictionary<string, string> _deviceSigningKeys = new(StringComparer.Ordinal);
    private readonly E2eeReplayCache _replayCache = new(10000);
    private readonly E2eeDevicePinStore _pins;
    /// <summary>
    /// Set inside the lock by EnsureLoaded; the unlocked check there is only a fast path.
    /// </summary>
    private bool _loaded;
    public E2eeSessionKeyManager(E2eeDeviceStore deviceStore, ILogger<E2eeSessionKeyManager> logger, E2eeDevicePinStore? pinStore = null)
    {
        _deviceStore = deviceStore;
        _logger = logger;
        _pins = pinStore ?? new E2eeDevicePinStore(null);
    }
    private static string Path => System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "AgentPlatform", "e2ee-session-keys.bin");
    /// <summary>
    /// Replaces the device set with no approval check, skipping entries that lack a device id or a
    /// key-agreement key.
    /// </summary>
    public void SetDevices(IEnumerable<E2eeDevicePublicKey> devices)
    {
        _devices.Clear();
        _deviceSigningKeys.Clear();
        foreach (var d in devices) if (!string.IsNullOrWhiteSpace(d.DeviceId) && !string.IsNullOrWhiteSpace(d.KeyAgreementPublicKey))
        {
            _devices[d.DeviceId] = d.KeyAgreementPublicKey;
            if (!string.IsNullOrWhiteSpace(d.SigningPublicKey))
            {
                _deviceSigningKeys[d.DeviceId] = d.SigningPublicKey;
            }
        }
        _logger.LogInformation("E2EE approved devices: {Count}", _devices.Count);
    }

    /// <summary>
    /// Every device is checked against the pin store before the live dictionaries are touched, so
    /// an exception or cancellation during the awaits leaves the previous set in place.
    /// </summary>
    public async Task SetDevicesAsync(IEnumerable<E2eeDevicePublicKey> devices, bool requireApproval, IDeviceApproval? approval, CancellationToken cancellationToken = default)
    {
        var accepted = new Dictionary<string, string>(StringComparer.Ordinal);
        var acceptedSigning = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var device in devices)
        {
            if (string.IsNullOrWhiteSpace(device.DeviceId) || string.IsNullOrWhiteSpace(device.KeyAgreementPublicKey))
                continue;
            var ok = await _pins.IsApprovedAsync(device, requireApproval, approval, cancellationToken);
            if (ok)
            {
                accepted[device.DeviceId] = device.KeyAgreementPublicKey;
                if (!string.IsNullOrWhiteSpace(device.SigningPublicKey))
                {
                    acceptedSigning[device.DeviceId] = device.SigningPublicKey;
                }
            }
            else
                _logger.LogWarning("Dispositivo E2EE no autorizado localmente: {DeviceId} ({Name}). No se le enviarán claves.", device.DeviceId, device.Name ?? "sin nombre");
        }
        // The accepted set replaces the old one entirely, so a device rejected now stops receiving
        // keys even if it was accepted earlier.
        _devices.Clear();
        _deviceSigningKeys.Clear();
        foreach (var item in accepted)
        {
            _devices[item.Key] = item.Value;
            if (acceptedSigning.TryGetValue(item.Key, out var signingKey))
            {
                _deviceSigningKeys[item.Key] = signingKey;
            }
        }
        _logger.LogInformation("E2EE approved devices: {Count}", _devices.Count);
    }
    public void SetSessions(IEnumerable<SessionAlias> sessions)
    {
        _currentSessionByExternal.Clear();
        foreach (var alias in sessions)
        {
            if (alias.Id != Guid.Empty && !string.IsNullOrWhiteSpace(alias.ExternalId))
                _currentSessionByExternal[alias.ExternalId] = alias.Id;
        }
        _logger.LogInformation("E2EE session aliases: {Count}", _currentSessionByExternal.Count);
    }
    /// <summary>
    /// A key first created under an older session id is published under the current alias for its
    /// external id; with no alias, the material's own id is used.
    /// </summary>
    public Guid ResolvePublishSessionId(E2eeSessionKeyMaterial material)
    {
        return _currentSessionByExternal.TryGetValue(material.ExternalId, out var sessionId) ? sessionId : material.SessionId;
    }
    public bool TryGetCurrentSessionId(string externalId, out Guid sessionId) => _currentSessionByExternal.TryGetValue(externalId, out sessionId);
    public string SenderDeviceId => _deviceStore.GetOrCreate().DeviceId;
    public bool IsEnvelopeAlreadyApplied(string externalId, string senderDeviceId, string messageId) => _replayCache.Contains(E2eeReplayCache.Key(externalId, senderDeviceId, messageId));
    public void MarkEnvelopeApplied(string externalId, string senderDeviceId, string messageId) => _replayCache.Mark(E2eeReplayCache.Key(externalId, senderDeviceId, messageId));
    public EncryptedEnvelope SignOutgoingEnvelope(EncryptedEnvelope envelope) => E2eeMessages.SignEnvelope(_deviceStore.GetOrCreate(), envelope);
    /// <summary>
    /// Unsigned envelopes, and senders with no known signing key, pass only when requireSignature
    /// is false; a signed envelope from a known device must verify.
    /// </summary>
    public bool VerifyIncomingEnvelope(EncryptedEnvelope envelope, bool requireSignature)
    {
        if (string.IsNullOrWhiteSpace(envelope.Signature))
        {
            return !requireSignature;
        }
        if (!_deviceSigningKeys.TryGetValue(envelope.SenderDeviceId, out var signingPublicKey) || string.IsNullOrWhiteSpace(signingPublicKey))
        {
            return !requireSignature;
        }
        var identity = new DevicePublicIdentity(envelope.SenderDeviceId, signingPublicKey, string.Empty);
        return E2eeMessages.VerifyEnvelope(envelope, identity);
    }
    /// <summary>
    /// Lookup order is external id, then session id, then a new key. Example: session A was created
    /// with external id "x"; a later call with session B and "x" returns A's key and also stores it
    /// under B.
    /// </summary>
    public E2eeSessionKeyMaterial GetOrCreate(Guid sessionId, string externalId)
    {
        EnsureLoaded();
        lock (_gate)
        {
            if (!string.IsNullOrWhiteSpace(externalId) && _byExternal.TryGetValue(externalId, out var existingSessionId) && _bySession.TryGetValue(existingSessionId, out var existing))
            {
                if (existingSessionId != sessionId)
                {
                    // The aliased record still carries SessionId A, so after a reload only A maps
                    // to it.
                    _bySession[sessionId] = existing;
                    Save();
                }
                return ToMaterial(existing);
            }
            if (_bySession.TryGetValue(sessionId, out existing))
            {
                // Links the external id to the found session, but the stored record's own
                // ExternalId field is left unchanged.
                if (!string.IsNullOrWhiteSpace(externalId)) { _byExternal[externalId] = sessionId; Save(); }
                return ToMaterial(existing);
            }
            // New keys start at epoch 1 and are already marked Encrypted.
            var key = E2eeSessionKeys.GenerateSessionKey();
            var stored = new StoredKey(sessionId, externalId ?? string.Empty, 1, Convert.ToBase64String(key), true, DateTimeOffset.UtcNow);
            _bySession[sessionId] = stored;
            if (!string.IsNullOrWhiteSpace(externalId)) _byExternal[externalId] = sessionId;
            Save();
            return ToMaterial(stored);
        }
    }
    /// <summary>
    /// Besides returning the key, this persists Encrypted = true, so a lookup by external id counts
    /// as turning encryption on.
    /// </summary>
    public bool TryGetByExternal(string externalId, out E2eeSessionKeyMaterial material)
    {
        EnsureLoaded();
        material = null!;
        if (string.IsNullOrWhiteSpace(externalId) || !_byExternal.TryGetValue(externalId, out var id) || !_bySession.TryGetValue(id, out var stored))
            return false;
        if (!stored.Encrypted)
        {
            // The with-expression makes a new record and stores it only under id; aliases under
            // other session ids keep the old record.
            lock (_gate) { stored = stored with { Encrypted = true, UpdatedAt = DateTimeOffset.UtcNow }; _bySession[id] = stored; Save(); }
        }
        material = ToMaterial(stored); return true;
    }
    /// <summary>
    /// Same flip as TryGetByExternal without returning the key; an unknown external id is ignored
    /// and nothing is logged.
    /// </summary>
    public void MarkEncrypted(string externalId)
    {
        EnsureLoaded();
        if (!_byExternal.TryGetValue(externalId, out var id) || !_bySession.TryGetValue(id, out var stored)) return;
        if (!stored.Encrypted)
        {
            lock (_gate) { _bySession[id] = stored with { Encrypted = true, UpdatedAt = DateTimeOffset.UtcNow }; Save(); }
            _logger.LogInformation("Session {ExternalId} marked as E2EE", externalId);
        }
    }

    /// <summary>
    /// Only keys reachable through an external id are returned, and the HashSet on the stored
    /// SessionId drops aliases that share one record.
    /// </summary>
    public IReadOnlyList<E2eeSessionKeyMaterial> AllMaterials()
    {
        EnsureLoaded();
        var ids = new HashSet<Guid>();
        var materials = new List<E2eeSessionKeyMaterial>();
        foreach (var externalId in _byExternal.Values)
        {
            // The loop variable holds a session id taken from _byExternal.
            if (_bySession.TryGetValue(externalId, out var stored) && ids.Add(stored.SessionId))
            {
                materials.Add(ToMaterial(stored));
            }
        }
        return materials;
    }

    public IReadOnlyList<WrappedSessionKey> WrapForApprovedDevices(E2eeSessionKeyMaterial material)
    {
        return WrapForApprovedDevices(material, material.SessionId);
    }

    /// <summary>
    /// Each wrap carries publishSessionId, so callers can publish under the id returned by
    /// ResolvePublishSessionId. The sender's own device is skipped, and a device whose wrap throws
    /// is logged and left out rather than failing the whole list.
    /// </summary>
    public IReadOnlyList<WrappedSessionKey> WrapForApprovedDevices(E2eeSessionKeyMaterial material, Guid publishSessionId)
    {
        var sender = SenderDeviceId;
        var senderSigningKey = _deviceStore.GetOrCreate().SigningPublicKey;
        var wraps = new List<WrappedSessionKey>(_devices.Count);
        foreach (var (deviceId, publicKey) in _devices)
        {
            if (string.Equals(deviceId, sender, StringComparison.Ordinal))
                continue;
            try
            {
                wraps.Add(E2eeSessionKeys.Wrap(material.Key, publishSessionId.ToString("D"), material.KeyEpoch,
                    sender, deviceId, publicKey,
                    senderSigningPublicKey: senderSigningKey));
            }
            catch (Exception ex)
            {
                _logger.LogWarning("Could not wrap session key for device {DeviceId}: {Message}", deviceId, ex.Message);
            }
        }
        return wraps;
    }

    /// <summary>
    /// Decodes the Base64 key on each call, so every material gets a fresh byte array.
    /// </summary>
    private static E2eeSessionKeyMaterial ToMaterial(StoredKey stored) => new(stored.SessionId, stored.ExternalId, stored.KeyEpoch, Convert.FromBase64String(stored.SessionKey), stored.Encrypted);
    /// <summary>
    /// Records with no UpdatedAt get synthetic times starting one day ago and rising one second per
    /// list entry, which keeps file order. When two records share an external id, the later or
    /// equal time wins, so on ties the last one in the file wins. A read or decrypt failure is only
    /// logged and leaves the store empty but marked as loaded.
    /// </summary>
    private void EnsureLoaded() { if (_loaded) return; lock (_gate) { if (_loaded) return; _loaded = true; if (!File.Exists(Path)) return; try { var raw = File.ReadAllBytes(Path); var plain = OperatingSystem.IsWindows() ? ProtectedData.Unprotect(raw, null, DataProtectionScope.CurrentUser) : raw; var list = E2eeJson.Deserialize<List<StoredKey>>(Encoding.UTF8.GetString(plain)) ?? new(); var fallbackUpdatedAt = DateTimeOffset.UtcNow.AddDays(-1); foreach (var i in list) { var stored = i.UpdatedAt == default ? i with { UpdatedAt = fallbackUpdatedAt } : i; fallbackUpdatedAt = fallbackUpdatedAt.AddSeconds(1); _bySession[i.SessionId] = stored; if (!string.IsNullOrWhiteSpace(stored.ExternalId) && (!_byExternal.TryGetValue(stored.ExternalId, out var ids) || !_bySession.TryGetValue(ids, out var existing) || stored.UpdatedAt >= existing.UpdatedAt)) _byExternal[stored.ExternalId] = stored.SessionId; } } catch (Exception ex) { _logger.LogWarning(ex, "No se pudieron leer las claves E2EE locales"); } } }
    /// <summary>
    /// Overwrites the file with all records ordered by UpdatedAt, oldest first. Failures are only
    /// logged, so memory can hold keys the file lacks.
    /// </summary>
    private void Save() { try { var dir = System.IO.Path.GetDirectoryName(Path)!; Directory.CreateDirectory(dir); var list = _bySession.Values.OrderBy(static k => k.UpdatedAt).ToList(); var json = E2eeJson.Serialize(list); var bytes = Encoding.UTF8.GetBytes(json); byte[] store = OperatingSystem.IsWindows() ? ProtectedData.Protect(bytes, null, DataProtectionScope.CurrentUser) : bytes; File.WriteAllBytes(Path, store); } catch (Exception ex) { _logger.LogWarning(ex, "No se pudieron guardar las claves E2EE locales"); } }
    /// <summary>
    /// SessionKey holds the key as Base64, and a default UpdatedAt marks a record that EnsureLoaded
    /// must give a synthetic time.
    /// </summary>
    private sealed record StoredKey(Guid SessionId, string ExternalId, int KeyEpoch, string SessionKey, bool Encrypted = false, DateTimeOffset UpdatedAt = default);
}
