using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net;
using System.Net.Http.Headers;
using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Text.Json;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using AgentPlatform.Agents.Abstractions;
using AgentPlatform.Agents.Acp;
using AgentPlatform.Connector.Cloud;
using AgentPlatform.Connector.Identity;
using AgentPlatform.Contracts;
using static AgentPlatform.Contracts.Payloads;
using AgentPlatform.Crypto;

namespace AgentPlatform.Connector;

public sealed partial class ConnectorRunner
{
    private readonly ConnectorOptions _options;
    private readonly bool _e2eeEnabled;
    private readonly bool _e2eeFailClosed;
    private readonly SandboxGuard _sandbox;
    private readonly bool _sandboxWarning;
    private readonly AcpBinaryInstaller _installer;
    private readonly PackageRunnerInstaller _packageRuntimes;
    private readonly ICommandApproval _commandApproval;
    private readonly IDeviceApproval _deviceApproval;
    private readonly bool _packageRuntimesRegistered;
    private readonly ConnectorDirectories _directories;
    private readonly AccountPoolRegistry _accountRegistry;
    private readonly ConcurrentDictionary<string, byte> _streams = new();
    private readonly ConcurrentDictionary<string, IAgentAdapter> _activeAgents = new();
    // Runtime account isolation: named agents each own their own adapter,
    // keyed by the agent name the cloud assigned to that npx package. These live
    // in a SEPARATE dictionary from _activeAgents so a session.create / session.load
    // that doesn't name a specific agent keeps routing to the default _adapter (the
    // first active agent), exactly as before. A session.create that DOES name one
    // routes to the adapter with that exact npx package, spawned with that agent's
    // scoped secrets.
    private readonly ConcurrentDictionary<string, IAgentAdapter> _dynamicAdapters = new();
    private readonly ConcurrentDictionary<string, AgentAuthStatus> _lastAuth = new();
    private readonly ConcurrentDictionary<string, byte> _removedAgents;
    private readonly ConcurrentDictionary<string, DateTimeOffset> _loginSucceeded;
    private readonly ConcurrentDictionary<string, Process> _activeLogins = new(StringComparer.OrdinalIgnoreCase);
    // Named agents' scoped npx env, keyed by the agent's npx package, held HERE
    // so a brand-new adapter spawned after the initial secrets push still gets
    // a secret registered later.
    private readonly ConcurrentDictionary<string, Dictionary<string, string>> _runtimeSecrets =
        new(StringComparer.OrdinalIgnoreCase);
    private readonly ConcurrentDictionary<string, CancellationTokenSource> _installCts = new();
    // Duplicate-form detection (connector side). Two layers so a fresh, brand-new
    // form_requested (new FormId, or none at all) whose question is a near-word
    // re-ask of an effective form Claude already has open is still caught:
    //   1. _knownForms — ExternalId → fingerprint, for the SAME effective form
    //      being re-sent (idempotent format-retry / Question-only re-ask).
    //   2. _formDefinitions / _resolvedForms — every form Claude has been set up
    //      with (active or just resolved), keyed by ExternalId, so
    //      IsDuplicateOfOpenForm can compare a genuinely-NEW form against the
    //      effective definition.
    private readonly ConcurrentDictionary<string, string> _knownForms = new();
    private readonly ConcurrentDictionary<string, FormRequestedFull> _formDefinitions = new(StringComparer.Ordinal);
    private readonly ConcurrentDictionary<string, DateTimeOffset> _resolvedForms = new(StringComparer.Ordinal);
    // ExternalId → the user who sent the prompt that opened (or set up) that turn,
    // so a later form_requested on the same turn can be attributed to whoever
    // caused it.
    private readonly ConcurrentDictionary<string, (Guid? SentByUserId, string Name, string Avatar, string Color, DateTimeOffset RecordedAt)> _promptAuthors = new(StringComparer.Ordinal);

    private readonly ConcurrentDictionary<string, int> _projectCountsByKind = new(StringComparer.OrdinalIgnoreCase);
    private readonly object _settingsFileLock = new();

    private IEnumerable<IAgentAdapter> Adapters;
    private AcpEventNormalizer acpEventNormalizer;
    private LocalHistoryStore HistoryStore;
    private CloudConnection cloudConnection;
    private PairingClient pairing;
    private MachineIdentityStore identityStore;
    private E2eeDeviceStore e2eeDeviceStore;
    private E2eeSessionKeyManager e2eeSessionKeys;
    private ConnectorStatus status;
    private IOptions<E2eeOptions> e2eeOptions;
    private IConfiguration configuration;
    private ILoggerFactory loggerFactory;
    private ILogger<ConnectorRunner> logger;
    private string? _machineId;
    private string? _token;
    private int _welcomeHeartbeatSeconds;
    private IAgentAdapter? _adapter;
    private ResyncCommandPayload? _pendingResync;
    private bool _subscribed;
    private bool _loopsStarted;
    private DateTimeOffset _lastCloudAgentsRefresh = DateTimeOffset.MinValue;
    private DateTimeOffset _lastSessionDiscovery = DateTimeOffset.MinValue;
    private bool _updateLoopStarted;
    private int _updateDisconnect;
    private CancellationToken _runToken;
    private TaskCompletionSource _cloudClosed = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private TaskCompletionSource _welcomeReceived = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private volatile CancellationTokenSource? _pairingWaitCts;

    public ConnectorRunner(
        IEnumerable<IAgentAdapter> adapters,
        AcpEventNormalizer acpNormalizer,
        LocalHistoryStore history,
        CloudConnection cloud,
        PairingClient pairing,
        MachineIdentityStore identityStore,
        E2eeDeviceStore e2eeDeviceStore,
        E2eeSessionKeyManager e2eeSessionKeys,
        ConnectorStatus status,
        IOptions<ConnectorOptions> options,
        IOptions<E2eeOptions> e2eeOptions,
        IConfiguration configuration,
        ILoggerFactory loggerFactory,
        ILogger<ConnectorRunner> logger,
        SandboxGuard? sandbox = null,
        ConnectorDirectories? directories = null,
        AcpBinaryInstaller? installer = null,
        PackageRunnerInstaller? packageRuntimes = null,
        ICommandApproval? commandApproval = null,
        IDeviceApproval? deviceApproval = null)
    {
        Adapters = adapters;
        acpEventNormalizer = acpNormalizer;
        HistoryStore = history;
        cloudConnection = cloud;
        this.pairing = pairing;
        this.identityStore = identityStore;
        this.e2eeDeviceStore = e2eeDeviceStore;
        this.e2eeSessionKeys = e2eeSessionKeys;
        this.status = status;
        this.e2eeOptions = e2eeOptions;
        this.configuration = configuration;
        this.loggerFactory = loggerFactory;
        this.logger = logger;
        _options = options.Value;
        _e2eeEnabled = this.e2eeOptions.Value.Enabled;
        _e2eeFailClosed = this.e2eeOptions.Value.FailClosed;
        // The null-forgiving operators only silence warnings; these optional dependencies are
        // stored as null when not supplied.
        _sandbox = sandbox!;
        // Must run after logger is assigned above, since the warning is written through it.
        _sandboxWarning = WarnIfSandboxIsOpen(sandbox, this.logger);
        _installer = installer!;
        _packageRuntimes = packageRuntimes!;
        _commandApproval = commandApproval!;
        _deviceApproval = deviceApproval!;
        _packageRuntimesRegistered = RegisterPackageRuntimes();
        _directories = directories ?? new ConnectorDirectories(options.Value.Directories);
        _removedAgents = LoadRemovedAgents(this.configuration);
        _loginSucceeded = LoadLoginState();
        _accountRegistry = new AccountPoolRegistry(options.Value.AccountPools);
    }

    // The status hub is long-lived: always the same instance captured
    // at construction.
    private ConnectorStatus StatusHub => status;

    // A Connector with no sandbox is legitimate and intentionally open by
    // default — warn once at startup so it is visible in the logs.
    // Always returns true so it can be used as an initializer.
    private static bool WarnIfSandboxIsOpen(SandboxGuard? guard, ILogger<ConnectorRunner> logger)
    {
        // Warns only for a sandbox that is enabled yet restricts nothing; a missing or disabled
        // guard stays silent.
        if (guard is not null && guard.Enabled && !guard.IsRestricting)
        {
            logger.LogWarning("Connector:Sandbox está activo pero no tiene AllowedRoots: el agente no queda confinado a ninguna carpeta.");
        }

        return true;
    }

    // Registers the installed package runtimes. Always returns true so it can
    // be used as an initializer.
    private static bool RegisterPackageRuntimes()
    {
        PackageRunnerInstaller.RegisterInstalledRuntimes();
        return true;
    }

    public void RequestNewPairing()
    {
        try
        {
            // Cancelling the current pairing wait is how a new pairing is requested; with no wait
            // in progress this does nothing.
            _pairingWaitCts?.Cancel();
        }
        catch (ObjectDisposedException)
        {
            // The previous pairing-wait CTS was disposed concurrently with this
            // ping; there's nothing left to cancel.
        }
    }

    /// <summary>Forgets the stored credential and the token and machine id taken from it.</summary>
    private void ClearCredential()
    {
        identityStore.Clear();
        _token = null;
        _machineId = null;
    }

    /// <summary>
    /// Asks the Cloud to unlink every device (<c>POST /api/connector/unlink-all</c>)
    /// and, on success — or when the Cloud no longer recognises the credential —
    /// clears the pairing locally, reverts to the unpaired state and stops the
    /// cloud connection.
    /// </summary>
    public async Task<bool> UnlinkAllDevicesAsync(CancellationToken cancellationToken = default)
    {
        // Without a token there is nothing to authenticate with, so the call reports failure and
        // leaves local state untouched.
        if (string.IsNullOrWhiteSpace(_token))
        {
            return false;
        }

        try
        {
            // A short-lived client with a 15 second timeout; a timeout or cancellation lands in
            // the catch and returns false without touching local state.
            using var client = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
            client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", _token);
            using var response = await client.PostAsync($"{_options.CloudUrl.TrimEnd('/')}/api/connector/unlink-all", null, cancellationToken);
            // A 401 is treated like success: the cloud no longer accepts this credential, so local
            // pairing is cleared the same way as after a completed unlink.
            if (!response.IsSuccessStatusCode)
            {
                if (response.StatusCode == HttpStatusCode.Unauthorized)
                {
                    // Already revoked server-side; clear the stale credential and carry on.
                    logger.LogWarning("El Cloud ya no reconoce este enlace; se limpia la credencial local.");
                    ClearCredential();
                    status.Revoked();
                    await cloudConnection.StopAsync();
                    return true;
                }

                logger.LogWarning("No se pudo dar de baja los equipos ({Status}).", response.StatusCode);
                return false;
            }
        }
        catch (Exception ex)
        {
            logger.LogWarning(ex, "No se pudo dar de baja los equipos del Cloud.");
            return false;
        }

        // Local credentials are cleared only after the cloud confirmed the unlink, so a failed
        // request never leaves the machine unpaired while still linked server-side.
        logger.LogWarning("Todos los equipos fueron dados de baja; se reinicia el enlace.");
        ClearCredential();
        status.Revoked();
        await cloudConnection.StopAsync();
        return true;
    }

    public Task RequestAgentLoginAsync()
    {
        // Picks whichever active agent the dictionary enumerates first, which is not a stable
        // order; with none active nothing happens.
        var adapter = _activeAgents.Values.FirstOrDefault();
        return adapter is null ? Task.CompletedTask : RequestAgentLoginAsync(adapter.Kind);
    }
    public async Task RequestAgentLoginAsync(string kind)
    {
        var adapter = FindAdapter(kind);
        if (adapter is null)
        {
            return;
        }

        // Before RunAsync has stored a token, _runToken is default and cannot cancel, so None is
        // used explicitly.
        var ct = _runToken.CanBeCanceled ? _runToken : CancellationToken.None;
        try
        {
            await adapter.BeginLoginAsync(ct);
        }
        catch
        {
            // BeginLoginAsync already ran the login command; a failure here no
            // longer necessarily means the login failed. Fall through and let
            // RefreshAuthIfChangedAsync re-detect the adapter's real state
            // below instead of guessing from the exception.
        }

        await RefreshAuthIfChangedAsync(adapter, ct);
    }

    private IAgentAdapter? FindAdapter(string kind)
        => AllAdapters().FirstOrDefault(a => string.Equals(a.Kind, kind, StringComparison.OrdinalIgnoreCase));

    public async Task RunAsync(CancellationToken cancellationToken)
    {
        // Stored so handlers invoked outside RunAsync (reconnect, commands, login) share the
        // host's cancellation.
        _runToken = cancellationToken;
        await CheckForMandatoryUpdateAsync(cancellationToken);

        // Handlers are attached only once even if RunAsync is entered again, so each cloud event
        // reaches one handler invocation.
        if (!_subscribed)
        {
            cloudConnection.CommandReceived += OnCommandAsync;
            cloudConnection.Reconnected += OnCloudReconnectedAsync;
            cloudConnection.Closed += OnCloudClosedAsync;
            _subscribed = true;
        }

        while (!cancellationToken.IsCancellationRequested)
        {
            // A fresh completion source per pass is needed because a TrySetResult from the
            // previous connection would otherwise leave the wait at the bottom of the loop already
            // finished, spinning reconnects without pause.
            _cloudClosed = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);

            await ConnectAndIdentifyAsync(cancellationToken);

            // Registration frames: hello, cloud agents (not awaited), device,
            // inventory and cached auth statuses.
            await SafeSendAsync(ConnectorMessageTypes.Hello, new HelloPayload(ConnectorVersion(), OsName(), Arch(), DeviceFingerprint(), DefaultProjectRootPath()), cancellationToken);
            // Deliberately not awaited, so a slow or failing cloud-agents fetch cannot hold back
            // the device, inventory and auth frames that follow; its result and any fault are
            // dropped.
            RefreshCloudAgentsAsync(cancellationToken);
            await SendE2eeDeviceAsync(cancellationToken);
            await SafeSendAsync(ConnectorMessageTypes.AgentInventory, new AgentInventoryPayload(InventoryKinds()), cancellationToken);
            await SendCachedAuthStatusesAsync(cancellationToken);

            // After reconnect / re-enroll, re-register every active agent
            // adapter so the cloud knows about each of them again, then read
            // the cloud lists once more, since the early fetch ran before these.
            foreach (var active in _activeAgents.Values.ToList())
            {
                await ReRegisterAgentAsync(active, cancellationToken);
            }
            if (!_activeAgents.IsEmpty)
                ScheduleCloudRefresh();

            // Start the loops once. On a later reconnect we skip it so they
            // don't stack up.
            if (!_loopsStarted)
            {
                _loopsStarted = true;
                status.DiscoveryStarted();
                _ = Task.Run(() => HeartbeatLoopAsync(cancellationToken), cancellationToken);
                _ = Task.Run(() => DiscoveryLoopAsync(cancellationToken), cancellationToken);
            }
            if (!_updateLoopStarted)
            {
                _updateLoopStarted = true;
                _ = Task.Run(() => UpdateCheckLoopAsync(cancellationToken), cancellationToken);
            }

            // Stay connected until the socket closes, then loop to reconnect.
            await Task.WhenAny(_cloudClosed.Task, Task.Delay(Timeout.Infinite, cancellationToken));
        }
    }

    private Task OnCloudClosedAsync()
    {
        status.Disconnected();
        _cloudClosed.TrySetResult();
        return Task.CompletedTask;
    }

    /// <summary>
    /// Re-sends agent.register for one active agent adapter after a
    /// WebSocket reconnect or full re-enroll. Errors from one agent's register
    /// must not skip the rest of the loop, so this swallows them with a warning.
    /// </summary>
    private async Task ReRegisterAgentAsync(IAgentAdapter adapter, CancellationToken cancellationToken)
    {
        try
        {
            await RegisterAgentAsync(adapter, cancellationToken, suppressRelogin: false, forceAuthRefresh: true);
        }
        catch (Exception ex)
        {
            logger.LogWarning("Re-registration after reconnect failed: {Message}", ex.Message);
        }
    }

    private async Task OnCloudReconnectedAsync()
    {
        // A fresh WebSocket means a fresh Cloud ConnectionId — the identity we
        // told the Cloud about doesn't carry over, so presence must be refreshed.
        try
        {
            // Unlike the initial pass, these sends are not wrapped individually; the first failure
            // skips the remaining registrations and lands in the catch below.
            await SendAsync(ConnectorMessageTypes.Hello, new HelloPayload(ConnectorVersion(), OsName(), Arch(), DeviceFingerprint(), DefaultProjectRootPath()), _runToken);
            await SendE2eeDeviceAsync(_runToken);

            // Cover EVERY active adapter, not just the default one.
            foreach (var adapter in _activeAgents.Values.ToList())
            {
                await RegisterAgentAsync(adapter, _runToken, suppressRelogin: false, forceAuthRefresh: true);
            }

            await SendInventoryAsync(_runToken);
            // Awaited here, unlike the fire-and-forget call in RunAsync, so its failure is logged
            // with the rest of this re-registration.
            await RefreshCloudAgentsAsync(_runToken);
        }
        catch (Exception ex)
        {
            // Transient: the next reconnect (or the periodic refresh) will retry.
            logger.LogWarning("Re-registration after reconnect failed: {Message}", ex.Message);
        }
    }

    private async Task SendE2eeDeviceAsync(CancellationToken cancellationToken)
    {
        try
        {
            var material = e2eeDeviceStore.GetOrCreate();
            // The device name falls back to "Connector" when the machine name is blank, and the
            // identity is signed over the generated material.
            await SendAsync(ConnectorMessageTypes.E2eeDevice, new E2eeDevicePayload(
                material.DeviceId,
                "connector",
                string.IsNullOrWhiteSpace(Environment.MachineName) ? "Connector" : Environment.MachineName,
                material.SigningPublicKey,
                material.KeyAgreementPublicKey,
                E2eeDeviceKeys.SignDeviceIdentity(material)), cancellationToken);
        }
        catch (Exception ex)
        {
            // A transient send failure must NOT kill the socket.
            logger.LogWarning("Could not publish E2EE device identity: {Message}", ex.Message);
        }
    }

    // The Connector never removes an agent from its own list here: it only
    // returns a locally-removed kind back into discovery.
    private Task ApplyAllowedAgentsAsync(IReadOnlyList<string> allowedAgents)
    {
        foreach (var kind in allowedAgents)
        {
            // Kinds not currently removed are still passed to EnablePersistedAgent; the in-memory
            // removal is a no-op for them.
            _removedAgents.TryRemove(kind, out _);
            // Returning an agent to discovery must repair a tombstone on disk
            // too, or a restart would silently hide it again.
            EnablePersistedAgent(kind);
        }

        return Task.CompletedTask;
    }

    /// <summary>
    /// Undoes local removals the cloud no longer lists as removed, returning
    /// those kinds to discovery.
    /// </summary>
    private void ReconcileRemovedAgents(IReadOnlyList<string> serverRemoved)
    {
        // A null list is treated as empty, which re-enables every locally removed kind.
        var keep = (serverRemoved ?? Array.Empty<string>()).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // ToList snapshots the keys so entries can be removed from the dictionary while iterating.
        foreach (var kind in _removedAgents.Keys.Where(kind => !keep.Contains(kind)).ToList())
        {
            // Only the caller that actually removed the entry re-enables and logs it, so a
            // concurrent removal cannot double-process the same kind.
            if (_removedAgents.TryRemove(kind, out _))
            {
                EnablePersistedAgent(kind);
                logger.LogInformation("Agente {Kind} rehabilitado para detección (ya no estaba quitado en la Web)", kind);
            }
        }
    }

    /// <summary>
    /// Removes the accepted agent kinds from the advertised inventory and
    /// stops their adapters. The Connector cannot uninstall provider/global
    /// binaries blindly; removing it here prevents relaunch/discovery again.
    /// </summary>
    private async Task ApplyRemovedAgentsAsync(IEnumerable<string> kinds)
    {
        foreach (var kind in kinds.Where(k => !string.IsNullOrWhiteSpace(k)))
        {
            // Captured first so a repeated removal of the same kind neither rewrites the persisted
            // tombstone nor logs again.
            var wasRemoved = _removedAgents.ContainsKey(kind);
            // Marked removed before the adapter is dropped, so a concurrent discovery pass cannot
            // re-add the kind in between.
            _removedAgents[kind] = 0;
            _activeAgents.TryRemove(kind, out var removedAdapter);
            _dynamicAdapters.TryRemove(kind, out _);
            _lastAuth.TryRemove(kind, out _);
            _projectCountsByKind.TryRemove(kind, out _);
            RefreshProjectCount();
            status.AgentRemoved(kind);

            // Disposal failures are swallowed so one misbehaving adapter cannot abort removal of
            // the remaining kinds in the list.
            try
            {
                if (removedAdapter is IAsyncDisposable asyncDisposable) await asyncDisposable.DisposeAsync();
                else if (removedAdapter is IDisposable disposable) disposable.Dispose();
            }
            catch
            {
            }

            // An explicit removal must survive a connector/host restart,
            // not just the rest of this session.
            if (!wasRemoved)
            {
                RemovePersistedAgent(kind);
                logger.LogInformation("Agente {Kind} oculto desde la Web; se deja de detectar", kind);
            }
        }
    }

    private async Task HandleE2eeDevicesAsync(CloudCommand command)
    {
        try
        {
            var payload = JsonSerializer.Deserialize<E2eeDevicesPayload>(command.Payload, Json);
            if (payload is null)
            {
                return;
            }

            // Devices not seen before are put to the local approval when E2EE:RequireDeviceApproval
            // is set; afterwards every known session key is republished so newly listed devices
            // receive wrapped copies.
            await e2eeSessionKeys.SetDevicesAsync(payload.Devices, requireApproval: e2eeOptions.Value.RequireDeviceApproval, _deviceApproval, _runToken);
            foreach (var material in e2eeSessionKeys.AllMaterials())
            {
                await PublishSessionKeysAsync(material);
            }
        }
        catch (JsonException)
        {
        }
    }

    private async Task HandleEnsureE2eeSessionKeyAsync(CloudCommand command)
    {
        try
        {
            var payload = JsonSerializer.Deserialize<E2eeEnsureSessionKeyPayload>(command.Payload, Json);
            // Missing ExternalId returns without any command result, so the cloud gets no reply
            // for that command.
            if (payload is null || string.IsNullOrWhiteSpace(payload.ExternalId))
            {
                return;
            }

            // The key is created or reused per session before replying, so the success result is
            // sent only after the keys were published.
            var material = e2eeSessionKeys.GetOrCreate(payload.SessionId, payload.ExternalId);
            await PublishSessionKeysAsync(material, payload.SessionId);
            await TrySendCommandResultAsync(command.CommandId, true, null, payload.SessionId);
        }
        catch (Exception ex)
        {
            await TrySendCommandResultAsync(command.CommandId, false, ex.Message);
        }
    }

    private async Task HandleMigrateLegacyAsync(CloudCommand command)
    {
        try
        {
            var payload = JsonSerializer.Deserialize<MigrateLegacyCommandPayload>(command.Payload, Json);
            if (payload is null || string.IsNullOrWhiteSpace(payload.ExternalId))
            {
                return;
            }

            // Every migrated row is encrypted under this one key and tagged with its epoch, so a
            // client needs only that epoch to decrypt the whole migrated history.
            var key = e2eeSessionKeys.GetOrCreate(payload.SessionId, payload.ExternalId);
            await PublishSessionKeysAsync(key, payload.SessionId);
            var migrated = new List<MigratedMessagePayload>(payload.Messages.Count);
            var sender = e2eeSessionKeys.SenderDeviceId;
            foreach (var message in payload.Messages)
            {
                // The associated data binds session id, row id, sender device, key epoch, order
                // index and role, so a ciphertext moved to another row, position or role fails to
                // decrypt.
                var aadContext = new EnvelopeContext(
                    payload.SessionId.ToString("D"),
                    message.Id.ToString("D"),
                    sender,
                    key.KeyEpoch,
                    message.OrderIndex,
                    string.Equals(message.Role, "User", StringComparison.OrdinalIgnoreCase) ? "user-message" : "assistant-message");
                var envelope = E2eeMessages.EncryptString(key.Key, aadContext, message.Content);
                migrated.Add(new MigratedMessagePayload(message.Id, e2eeSessionKeys.SignOutgoingEnvelope(envelope)));
            }

            // Carry the legacy tool-call / permission payloads across too,
            // each tagged with the same epoch so the client can decrypt them.
            var migratedTools = new List<MigratedToolPayload>();
            if (payload.Tools is { Count: > 0 })
            {
                foreach (var tool in payload.Tools)
                {
                    // The tool fields are re-serialized into one JSON object and encrypted as its
                    // raw text, so the client must parse that shape after decrypting.
                    var content = JsonSerializer.SerializeToElement(new
                    {
                        toolName = tool.ToolName,
                        input = tool.Input,
                        status = tool.Status,
                        error = tool.Error,
                        paths = tool.Paths,
                    }, Json);
                    var aadContext = new EnvelopeContext(
                        payload.SessionId.ToString("D"),
                        tool.Id.ToString("D"),
                        sender,
                        key.KeyEpoch,
                        tool.OrderIndex,
                        // Tool/permission rows get their own discriminators,
                        // distinct from the message ones, so one's ciphertext
                        // cannot be replayed as the other.
                        "history-tool");
                    var envelope = E2eeMessages.EncryptString(key.Key, aadContext, content.GetRawText());
                    migratedTools.Add(new MigratedToolPayload(tool.Id, e2eeSessionKeys.SignOutgoingEnvelope(envelope)));
                }
            }

            var migratedPermissions = new List<MigratedPermissionPayload>();
            if (payload.Permissions is { Count: > 0 })
            {
                foreach (var permission in payload.Permissions)
                {
                    var content = JsonSerializer.SerializeToElement(new
                    {
                        action = permission.Action,
                        resources = permission.Resources,
                        message = permission.Message,
                    }, Json);
                    var aadContext = new EnvelopeContext(
                        payload.SessionId.ToString("D"),
                        permission.Id.ToString("D"),
                        sender,
                        key.KeyEpoch,
                        permission.OrderIndex,
                        "history-permission");
                    var envelope = E2eeMessages.EncryptString(key.Key, aadContext, content.GetRawText());
                    migratedPermissions.Add(new MigratedPermissionPayload(permission.Id, e2eeSessionKeys.SignOutgoingEnvelope(envelope)));
                }
            }

            // Marked encrypted before the migrated payload is sent; if the send fails the session
            // stays marked while the cloud reports failure through the catch.
            e2eeSessionKeys.MarkEncrypted(payload.ExternalId);
            await SendAsync(ConnectorMessageTypes.E2eeMigrated, new E2eeMigratedPayload(payload.SessionId, migrated, migratedTools, migratedPermissions), _runToken);
            await TrySendCommandResultAsync(command.CommandId, true, null, payload.SessionId);
            logger.LogInformation("Legacy history migrated for session {SessionId} ({Count} mensajes)", payload.SessionId, migrated.Count);
        }
        catch (Exception ex)
        {
            await TrySendCommandResultAsync(command.CommandId, false, ex.Message);
        }
    }
}
