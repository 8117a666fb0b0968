/*
 * Handles the cloud commands that change which agents this connector runs and how they are
 * configured: adding a custom agent after a local approval check, removing one, installing one
 * from the catalog in the background, accepting a license, setting a provider, adding project
 * folders, and measuring or testing an agent. The handlers share the per-kind concurrent
 * dictionaries (_dynamicAdapters, _activeAgents, _removedAgents, _installCts, _loginSucceeded,
 * _runtimeSecrets). Reconfiguring an agent follows one pattern: build a new AcpAgentAdapter from
 * altered options, store it in _dynamicAdapters, take the old instance out of _activeAgents,
 * dispose it, then call RegisterAgentAsync. Settings are saved by reading, changing and rewriting
 * connector.settings.json in the application base directory, after copying it to a .bak file.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net.Http.Json;
using System.Text.Json;
using AgentPlatform.Agents.Abstractions;
using AgentPlatform.Agents.Acp;
using AgentPlatform.Agents.OpenCode;
using AgentPlatform.Contracts;
using AgentPlatform.Crypto;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace AgentPlatform.Connector;

public sealed partial class ConnectorRunner
{
    /// <summary>
    /// Passes the payload, the configured approval requirement, the approval service, the account
    /// email, the machine name and the run token to CustomCommandApproval, and returns that
    /// decision unchanged. The rest of the method only logs: a warning when a non-blank command is
    /// rejected, and a warning when it is accepted with local confirmation turned off.
    /// </summary>
    private async Task<bool> ApproveCustomCommandAsync(string kind, AgentAddCommandPayload payload)
    {
        // The setting defaults to true when it is absent, so local confirmation stays required
        // unless the configuration explicitly sets it to false.
        var requireApproval = configuration.GetValue("Connector:RequireLocalApprovalForCustomCommands", true);
        var approved = await CustomCommandApproval.IsApprovedAsync(
            payload,
            requireApproval,
            _commandApproval,
            status.Snapshot.AccountEmail,
            status.Snapshot.MachineName,
            _runToken);

        // A blank or whitespace-only command produces no log line at all, whatever the decision
        // was.
        if (!string.IsNullOrWhiteSpace(payload.Command))
        {
            if (!approved)
            {
                logger.LogWarning("Comando personalizado rechazado localmente: agente={Kind}, comando={Command}.",
                    kind, payload.Command);
            }
            else if (!requireApproval)
            {
                logger.LogWarning("Ejecutando comando personalizado SIN confirmación local (RequireLocalApprovalForCustomCommands=false): agente={Kind}, comando={Command}.",
                    kind, payload.Command);
            }
        }

        return approved;
    }

    /// <summary>
    /// Validates the payload and resolves the kind, then asks for approval. It then builds and
    /// persists the adapter, registers it, schedules a cloud refresh and reports success. Any
    /// failure while building the adapter is sent back with its exception message.
    /// </summary>
    private async Task HandleAddAgentAsync(CloudCommand command)
    {
        AgentAddCommandPayload? payload = null;
        // Malformed JSON is swallowed, so it gets the same "invalid command" reply as a null
        // payload or a blank command.
        try { payload = JsonSerializer.Deserialize<AgentAddCommandPayload>(command.Payload, Json); }
        catch (JsonException) { }

        if (payload is null || string.IsNullOrWhiteSpace(payload.Command))
        {
            await TrySendCommandResultAsync(command.CommandId, false, "Comando inválido.");
            return;
        }

        // A blank AgentKind becomes "custom", so each later add with a blank kind replaces that
        // same entry in _dynamicAdapters. Other kinds are trimmed, so "  foo " becomes "foo".
        var kind = string.IsNullOrWhiteSpace(payload.AgentKind) ? "custom" : payload.AgentKind.Trim();
        var approved = await ApproveCustomCommandAsync(kind, payload);
        if (!approved)
        {
            await TrySendCommandResultAsync(command.CommandId, false, "La adición del agente fue rechazada en el equipo.");
            return;
        }

        try
        {
            var adapter = BuildAndPersistCustomAdapter(payload);
            _dynamicAdapters[kind] = adapter;
            // Clearing the removal mark lets a kind that was deleted earlier be added again under
            // the same name.
            _removedAgents.TryRemove(kind, out _);
            logger.LogInformation("Hot-registering new agent {Kind} (command={Command})", kind, payload.Command);
            // A failure to register with the cloud is only logged. The adapter stays in
            // _dynamicAdapters, and the command still reports success.
            try
            {
                await RegisterAgentAsync(adapter, _runToken, probeInBackground: true);
            }
            catch (Exception ex)
            {
                logger.LogWarning(ex, "New agent {Kind} registered locally but cloud sync failed", kind);
            }
            ScheduleCloudRefresh();
            await TrySendCommandResultAsync(command.CommandId, true);
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Add agent failed");
            await TrySendCommandResultAsync(command.CommandId, false, ex.Message);
        }
    }

    /// <summary>
    /// Marks the kind as removed, drops it from every per-kind dictionary and disposes its adapter.
    /// It then deletes the persisted definition and tells the status hub and the cloud. Once the
    /// payload is valid, the command always reports success.
    /// </summary>
    private async Task HandleRemoveAgentAsync(CloudCommand command)
    {
        RemoveAgentCommandPayload? payload = null;
        try { payload = JsonSerializer.Deserialize<RemoveAgentCommandPayload>(command.Payload, Json); }
        catch (JsonException) { }

        if (payload is null || string.IsNullOrWhiteSpace(payload.AgentKind))
        {
            await TrySendCommandResultAsync(command.CommandId, false, "Agente inválido.");
            return;
        }

        var kind = payload.AgentKind;
        // Marks the kind as removed. HandleAddAgentAsync and a finished catalog install clear this
        // entry when the same kind comes back.
        _removedAgents[kind] = 0;

        _activeAgents.TryRemove(kind, out var adapter);
        _dynamicAdapters.TryRemove(kind, out _);
        _lastAuth.TryRemove(kind, out _);
        _loginSucceeded.TryRemove(kind, out _);
        _runtimeSecrets.TryRemove(kind, out _);
        _projectCountsByKind.TryRemove(kind, out _);
        // Runs after the kind's entry in _projectCountsByKind is removed, so the recomputed total
        // no longer includes this agent.
        RefreshProjectCount();

        // When no active instance exists, falls back to a case-insensitive search over
        // AllAdapters, so an adapter that is known but inactive is still disposed.
        adapter ??= AllAdapters().FirstOrDefault(a => string.Equals(a.Kind, kind, StringComparison.OrdinalIgnoreCase));
        try
        {
            // IAsyncDisposable is matched first, so an adapter that implements both interfaces
            // gets only DisposeAsync.
            switch (adapter)
            {
                case IAsyncDisposable asyncDisposable:
                    await asyncDisposable.DisposeAsync();
                    break;
                case IDisposable disposable:
                    disposable.Dispose();
                    break;
            }
        }
        catch (Exception ex)
        {
            // Disposal errors are logged at debug level and ignored, so the persisted definition
            // is still deleted and the result is still sent.
            logger.LogDebug("Could not dispose removed agent {Kind}: {Message}", kind, ex.Message);
        }

        RemovePersistedAgent(kind);
        status.AgentRemoved(kind);
        // A failure to send the "disconnected" state is swallowed, so the command result below is
        // still delivered.
        try { await SendAsync(ConnectorMessageTypes.AgentStateChanged, new AgentStateChangedPayload(kind, "disconnected"), _runToken); }
        catch { }
        logger.LogInformation("Agente {Kind} eliminado del equipo", kind);
        await TrySendCommandResultAsync(command.CommandId, true);
    }

    /// <summary>
    /// Sends install progress with the last two payload fields null. Every send failure is
    /// swallowed, so progress reporting can never stop an install or its cleanup.
    /// </summary>
    private async Task TrySendInstallProgressAsync(string kind, string phase, int? percent, string? message)
    {
        try
        {
            await SendAsync(ConnectorMessageTypes.AgentInstallProgress,
                new AgentInstallProgressPayload(kind, phase, percent, message, null, null),
                _runToken);
        }
        catch { }
    }

    /// <summary>
    /// Allows only one install per kind: if _installCts already holds the kind, the new linked
    /// source is disposed and the call does nothing. Otherwise a background task downloads the
    /// agent and checks it with a throwaway probe adapter. If the check passes, it registers a
    /// second adapter built from the same options. The token is linked to _runToken, so either a
    /// cancel command or connector shutdown stops the install.
    /// </summary>
    private void StartInstallAsync(AcpCatalogEntry entry, IReadOnlyDictionary<string, string>? extraEnv = null)
    {
        var kind = entry.Id;
        var cts = CancellationTokenSource.CreateLinkedTokenSource(_runToken);
        if (!_installCts.TryAdd(kind, cts))
        {
            cts.Dispose();
            return;
        }

        // Fire-and-forget: the outcome reaches the cloud only as the progress phases
        // "registering", "ready", "failed" or "cancelled".
        _ = Task.Run(async () =>
        {
            var job = new AgentInstallJob { Runner = this, kind = kind, CancellationSource = cts, entry = entry, extraEnv = extraEnv! };
            // The task runs on the thread pool with no synchronization context, so Progress<T>
            // invokes job.ReportProgress on pool threads.
            var progress = new Progress<AcpInstallProgress>(job.ReportProgress);
            try
            {
                var command = await CatalogInstaller.InstallAsync(entry, progress, cts.Token);
                logger.LogInformation("Instalación descargada para {Kind}: {Command}", kind, command);
                // await using disposes the probe when the try block exits. The probe is used only
                // for the health and ACP-support check. Env is a fresh case-insensitive copy of
                // extraEnv, or empty when extraEnv is null.
                await using var probe = new AcpAgentAdapter(
                    new AcpAgentOptions
                    {
                        Id = kind,
                        DisplayName = kind,
                        Command = command,
                        Args = entry.Args,
                        Directories = _directories.Snapshot().ToList(),
                        Env = new Dictionary<string, string>(extraEnv ?? new Dictionary<string, string>(), StringComparer.OrdinalIgnoreCase)
                    }, acpEventNormalizer!, loggerFactory.CreateLogger<AcpAgentAdapter>());
                var available = await probe.HealthAsync(cts.Token);
                // The agent must be both healthy and speak ACP. If it fails either check, "failed"
                // is sent with the probe's health message, or a fixed text when that is null, and
                // nothing is stored, persisted or registered.
                if (!available || !probe.SupportsAcp)
                {
                    logger.LogWarning("La instalación de {Kind} no responde como agente: {Message}", kind, probe.HealthMessage);
                    await TrySendInstallProgressAsync(kind, "failed", null, probe.HealthMessage ?? "El comando instalado no responde.");
                    return;
                }
                // This second instance, built from identical options, is the one kept, because the
                // probe is disposed at the end of the scope.
                var adapter = new AcpAgentAdapter(
                    new AcpAgentOptions
                    {
                        Id = kind,
                        DisplayName = kind,
                        Command = command,
                        Args = entry.Args,
                        Directories = _directories.Snapshot().ToList(),
                        Env = new Dictionary<string, string>(extraEnv ?? new Dictionary<string, string>(), StringComparer.OrdinalIgnoreCase)
                    }, acpEventNormalizer!, loggerFactory.CreateLogger<AcpAgentAdapter>());
                _dynamicAdapters[kind] = adapter;
                // A kind removed earlier and installed again is enabled again; its definition is
                // replaced by the persisted one below.
                _removedAgents.TryRemove(kind, out _);
                EnablePersistedAgent(kind);
                PersistDynamicAdapter(adapter);
                // "registering" is sent before RegisterAgentAsync. "ready" is sent only if
                // registration did not throw, and carries the installed command as its message.
                await TrySendInstallProgressAsync(kind, "registering", null, null);
                await RegisterAgentAsync(adapter, _runToken, probeInBackground: true);
                await TrySendInstallProgressAsync(kind, "ready", null, command);
            }
            catch (OperationCanceledException)
            {
                // Reached when a cancel command or _runToken cancellation interrupts the download,
                // the probe or registration.
                await TrySendInstallProgressAsync(kind, "cancelled", null, null);
            }
            catch (Exception ex)
            {
                logger.LogWarning(ex, "Instalación de {Kind} falló", kind);
                await TrySendInstallProgressAsync(kind, "failed", null, ex.Message);
            }
            finally
            {
                // Removing the entry before disposing lets a later install of the same kind start.
                // A cancel command that already fetched this source can hit a disposed one, which
                // HandleCancelAgentInstallAsync tolerates.
                _installCts.TryRemove(kind, out _);
                cts.Dispose();
            }
        });
    }

    /// <summary>
    /// Only signals cancellation; the install task itself reports "cancelled". Success is returned
    /// even when no install for that kind is running. An invalid payload gets no reply.
    /// </summary>
    private async Task HandleCancelAgentInstallAsync(CloudCommand command)
    {
        CancelAgentInstallCommandPayload? payload = null;
        try { payload = JsonSerializer.Deserialize<CancelAgentInstallCommandPayload>(command.Payload, Json); }
        catch (JsonException) { }

        if (payload is null || string.IsNullOrWhiteSpace(payload.AgentKind))
        {
            return;
        }

        if (_installCts.TryGetValue(payload.AgentKind, out var cts))
        {
            // Exceptions from Cancel are swallowed, including the case where the install's finally
            // block has already disposed the source.
            try { cts.Cancel(); }
            catch { }
        }
        await TrySendCommandResultAsync(command.CommandId, true);
    }

    /// <summary>
    /// Creates the folder when Create is set; otherwise the folder must already exist. It then
    /// records the folder, saves the folder list, replies, and starts agent detection again. An
    /// invalid payload gets no reply.
    /// </summary>
    private async Task HandleAddProjectAsync(CloudCommand command)
    {
        AddProjectCommandPayload? payload = null;
        try { payload = JsonSerializer.Deserialize<AddProjectCommandPayload>(command.Payload, Json); }
        catch (JsonException) { }

        if (payload is null || string.IsNullOrWhiteSpace(payload.Path))
        {
            return;
        }

        var path = payload.Path.Trim();
        try
        {
            if (payload.Create)
            {
                // CreateDirectory does nothing when the folder already exists, so Create=true also
                // accepts existing folders.
                Directory.CreateDirectory(path);
            }
            else if (!Directory.Exists(path))
            {
                await TrySendCommandResultAsync(command.CommandId, false, "La carpeta no existe: " + path);
                return;
            }
        }
        catch (Exception ex)
        {
            logger.LogWarning("Add project failed for {Path}: {Message}", path, ex.Message);
            await TrySendCommandResultAsync(command.CommandId, false, ex.Message);
            return;
        }

        // The folder is added only after the existence check or creation succeeds. Failures return
        // before this line, so nothing is recorded.
        _directories.Add(path);
        PersistDirectories();
        logger.LogInformation("Registered project folder {Path}", path);
        await TrySendCommandResultAsync(command.CommandId, true);
        // Detection runs after the success reply is sent, so its outcome does not change that
        // reply.
        await HandleDetectAgentsAsync(null);
    }

    /// <summary>
    /// Restarts the adapter first, when RestartAdapterAsync applies, so that a reconfigured ACP
    /// agent starts as a new instance. It then sends a fixed short prompt, updates the login state
    /// and the status hub, sends the measurement and schedules a cloud refresh.
    /// </summary>
    private async Task HandleMeasureAgentAsync(CloudCommand command)
    {
        MeasureAgentCommandPayload? payload = null;
        try { payload = JsonSerializer.Deserialize<MeasureAgentCommandPayload>(command.Payload, Json); }
        catch (JsonException) { }

        if (payload is null || string.IsNullOrWhiteSpace(payload.AgentKind))
        {
            return;
        }

        var kind = payload.AgentKind;
        var adapter = FindAdapter(kind);
        var ct = _runToken.CanBeCanceled ? _runToken : CancellationToken.None;
        var sw = Stopwatch.StartNew();
        bool success;
        string status;
        string? message;

        string? resultSessionId = null;

        // An unknown kind is reported as "no_arranca" without any probe attempt.
        if (adapter is null)
        {
            success = false;
            status = "no_arranca";
            message = "El agente no está disponible en el Connector.";
        }
        else
        {
            // The assignment happens only when the restart succeeds, so on failure the measurement
            // runs against the original adapter.
            try { adapter = await RestartAdapterAsync(adapter, ct); }
            catch (Exception ex) { logger.LogWarning("No se pudo reiniciar {Kind} antes de medir: {Message}", adapter.Kind, ex.Message); }
            (success, status, message, resultSessionId) = await TryMeasureAsync(adapter, "Responde únicamente: ok", ct);
        }

        // "requiere_login" forgets any remembered login success, and a success records the current
        // UTC time. Every other failure leaves the stored login state as it was.
        if (string.Equals(status, "requiere_login", StringComparison.OrdinalIgnoreCase))
        {
            _loginSucceeded.TryRemove(kind, out _);
            SaveLoginState();
        }
        else if (success)
        {
            _loginSucceeded[kind] = DateTimeOffset.UtcNow;
            SaveLoginState();
        }

        if (success) { StatusHub.AgentDetected(kind, null); } else { StatusHub.AgentRemoved(kind); }
        // Elapsed time is truncated to whole seconds, so 2.9 s is reported as 2.
        logger.LogInformation("Measured agent {Kind}: {Status} ({Seconds}s)", kind, status, (int)sw.Elapsed.TotalSeconds);
        await SendAsync(ConnectorMessageTypes.AgentMeasurement,
            new AgentMeasurementPayload(kind, success, status, message, (int)sw.Elapsed.TotalSeconds, resultSessionId),
            ct);
        ScheduleCloudRefresh();
    }

    /// <summary>
    /// Follows the measure flow but uses the caller's prompt. It skips the restart, the log line
    /// and the cloud refresh, and starts from a failed "no_arranca" result, which stays in place
    /// when the adapter is missing.
    /// </summary>
    private async Task HandleTestAgentAsync(CloudCommand command)
    {
        TestAgentCommandPayload? payload = null;
        try { payload = JsonSerializer.Deserialize<TestAgentCommandPayload>(command.Payload, Json); }
        catch (JsonException) { }

        if (payload is null || string.IsNullOrWhiteSpace(payload.AgentKind) ||
            string.IsNullOrWhiteSpace(payload.Prompt))
        {
            return;
        }

        var kind = payload.AgentKind;
        var adapter = FindAdapter(kind);
        var ct = _runToken.CanBeCanceled ? _runToken : CancellationToken.None;
        var sw = Stopwatch.StartNew();
        var success = false;
        var status = "no_arranca";
        string? message = null;
        string? resultSessionId = null;

        if (adapter is null)
        {
            message = "El agente no está disponible en el Connector.";
        }
        else
        {
            (success, status, message, resultSessionId) = await TryMeasureAsync(adapter, payload.Prompt, ct);
        }

        if (string.Equals(status, "requiere_login", StringComparison.OrdinalIgnoreCase))
        {
            _loginSucceeded.TryRemove(kind, out _);
            SaveLoginState();
        }
        else if (success)
        {
            _loginSucceeded[kind] = DateTimeOffset.UtcNow;
            SaveLoginState();
        }

        if (success) { StatusHub.AgentDetected(kind, null); } else { StatusHub.AgentRemoved(kind); }

        await SendAsync(ConnectorMessageTypes.AgentMeasurement,
            new AgentMeasurementPayload(kind, success, status, message, (int)sw.Elapsed.TotalSeconds, resultSessionId),
            ct);
    }

    /// <summary>
    /// Replaces the whole OpenHands section of connector.settings.json with these five values; any
    /// other keys in that section are dropped. The file is written indented as UTF-8 without a
    /// byte-order mark. Any failure is logged and rethrown.
    /// </summary>
    private void PersistOpenHands(OpenHandsOptions options)
    {
        try
        {
            var path = Path.Combine(AppContext.BaseDirectory, "connector.settings.json");
            System.Text.Json.Nodes.JsonObject root;
            if (File.Exists(path))
            {
                // The .bak file is overwritten on every save, so it holds the contents from just
                // before this write.
                File.Copy(path, path + ".bak", overwrite: true);
                // Content that parses but is not an object, such as an array, starts from an empty
                // object. Invalid JSON throws and ends up in the catch block.
                root = System.Text.Json.Nodes.JsonNode.Parse(File.ReadAllText(path)) as System.Text.Json.Nodes.JsonObject
                       ?? new System.Text.Json.Nodes.JsonObject();
            }
            else
            {
                root = new System.Text.Json.Nodes.JsonObject();
            }

            var oh = new System.Text.Json.Nodes.JsonObject
            {
                ["BaseUrl"] = options.BaseUrl,
                ["ApiKey"] = options.ApiKey,
                ["ApiVersion"] = options.ApiVersion,
                ["Repository"] = options.Repository,
                ["DisplayName"] = options.DisplayName,
            };
            root["OpenHands"] = oh;
            File.WriteAllText(path,
                root.ToJsonString(new System.Text.Json.JsonSerializerOptions { WriteIndented = true }),
                new System.Text.UTF8Encoding(encoderShouldEmitUTF8Identifier: false));
            logger.LogInformation("OpenHands configurado en {BaseUrl}", options.BaseUrl);
        }
        catch (Exception ex)
        {
            // Rethrown, so the configure command reports that the settings were not saved.
            logger.LogWarning("No se pudo persistir OpenHands: {Message}", ex.Message);
            throw;
        }
    }

    /// <summary>
    /// Only ACP adapters are accepted. It rebuilds the arguments with exactly one --accept-license
    /// flag and swaps in a new adapter. The old active instance is disposed at once, the new one is
    /// registered without persistence, and its definition is then persisted explicitly.
    /// </summary>
    private async Task HandleAcceptAgentLicenseAsync(CloudCommand command)
    {
        AcceptAgentLicenseCommandPayload? payload = null;
        try { payload = JsonSerializer.Deserialize<AcceptAgentLicenseCommandPayload>(command.Payload, Json); }
        catch (JsonException) { }

        if (payload is null || string.IsNullOrWhiteSpace(payload.AgentKind))
        {
            return;
        }

        var kind = payload.AgentKind;
        if (FindAdapter(kind) is not AcpAgentAdapter adapter)
        {
            await TrySendCommandResultAsync(command.CommandId, false, $"El agente '{kind}' no admite aceptación de licencia desde la app. Aceptá sus términos en su web de origen.");
            return;
        }

        var options = adapter.Options;
        // Existing flags are removed case-insensitively, so repeating the command does not add the
        // flag twice.
        var args = options.Args.Where(a => !string.Equals(a, "--accept-license", StringComparison.OrdinalIgnoreCase))
            .ToList();
        // The flag goes before the last "acp" or "serve": ["x","acp"] becomes
        // ["x","--accept-license","acp"], and ["acp","serve"] becomes
        // ["acp","--accept-license","serve"]. With neither word present it is appended, so ["x"]
        // becomes ["x","--accept-license"].
        var subIdx = args.FindLastIndex(a => string.Equals(a, "acp", StringComparison.OrdinalIgnoreCase) ||
                                               string.Equals(a, "serve", StringComparison.OrdinalIgnoreCase));
        if (subIdx >= 0) { args.Insert(subIdx, "--accept-license"); }
        else { args.Add("--accept-license"); }

        var newOptions = new AcpAgentOptions
        {
            Id = options.Id,
            DisplayName = options.DisplayName,
            Command = options.Command,
            Args = args.ToArray(),
            Directories = options.Directories,
            Env = options.Env
        };
        var newAdapter = new AcpAgentAdapter(newOptions, acpEventNormalizer!, loggerFactory.CreateLogger<AcpAgentAdapter>());
        _dynamicAdapters[kind] = newAdapter;
        // Unlike the restart and provider paths, which wait 30 seconds, the old instance is
        // disposed right away. The ReferenceEquals check keeps the new adapter from being
        // disposed, and any disposal error is ignored.
        if (_activeAgents.TryRemove(kind, out var oldActive) && !ReferenceEquals(oldActive, newAdapter)
            && oldActive is IAsyncDisposable oldDisposable)
        {
            try { await oldDisposable.DisposeAsync(); } catch { }
        }
        try { await RegisterAgentAsync(newAdapter, _runToken, probeInBackground: true, persistDynamic: false); }
        catch (Exception ex) { logger.LogWarning("Licencia aceptada para {Kind}, pero falló re-registrar: {Message}", kind, ex.Message); }
        // Persistence comes after registration and outside its try block, so the new arguments are
        // saved even if re-registration failed.
        PersistDynamicAdapter(newAdapter);
        logger.LogInformation("Licencia aceptada para {Kind} (args: {Args})", kind, string.Join(" ", args));
        await TrySendCommandResultAsync(command.CommandId, true);
    }

    /// <summary>
    /// Only an ACP adapter that has an entry in _dynamicAdapters is rebuilt; anything else is
    /// returned unchanged. The new instance uses the same options, the old active one is disposed
    /// after a delay, and registration exceptions propagate to the caller.
    /// </summary>
    private async Task<IAgentAdapter> RestartAdapterAsync(IAgentAdapter adapter, CancellationToken cancellationToken)
    {
        if (adapter is not AcpAgentAdapter acp || !_dynamicAdapters.ContainsKey(acp.Kind))
        {
            return adapter;
        }

        var newAdapter = new AcpAgentAdapter(acp.Options, acpEventNormalizer!, loggerFactory.CreateLogger<AcpAgentAdapter>());
        _dynamicAdapters[acp.Kind] = newAdapter;
        if (_activeAgents.TryRemove(acp.Kind, out var old) && !ReferenceEquals(old, newAdapter) && old is IAsyncDisposable oldDisposable)
        {
            _ = DisposeLaterAsync(oldDisposable);
        }
        await RegisterAgentAsync(newAdapter, cancellationToken, probeInBackground: true, persistDynamic: false);
        logger.LogInformation("Agente {Kind} reiniciado para tomar credenciales nuevas", acp.Kind);
        return newAdapter;
    }

    /// <summary>
    /// Keeps the old instance alive for 30 seconds before disposing it. No cancellation token is
    /// involved, and every error, including those from disposal, is swallowed.
    /// </summary>
    private static async Task DisposeLaterAsync(IAsyncDisposable disposable)
    {
        try
        {
            await Task.Delay(TimeSpan.FromSeconds(30));
            await disposable.DisposeAsync();
        }
        catch { }
    }

    /// <summary>
    /// Copies the adapter's environment into a case-insensitive dictionary and applies the new
    /// credentials to it. It saves them as the kind's secret bundle, then swaps in an adapter with
    /// the new environment. The old instance is disposed after a delay, and success is reported
    /// even if re-registration fails.
    /// </summary>
    private async Task HandleSetAgentProviderAsync(CloudCommand command)
    {
        SetAgentProviderCommandPayload? payload = null;
        try { payload = JsonSerializer.Deserialize<SetAgentProviderCommandPayload>(command.Payload, Json); }
        catch (JsonException) { }

        if (payload is null || string.IsNullOrWhiteSpace(payload.AgentKind))
        {
            return;
        }

        var kind = payload.AgentKind;
        if (FindAdapter(kind) is not AcpAgentAdapter adapter)
        {
            await TrySendCommandResultAsync(command.CommandId, false, $"El agente '{kind}' no admite configuración de proveedor.");
            return;
        }

        var options = adapter.Options;
        var env = new Dictionary<string, string>(options.Env!, StringComparer.OrdinalIgnoreCase);
        var provider = AcpProviderCatalog.Resolve(kind);
        if (provider is not null)
        {
            // A kind known to AcpProviderCatalog gets the variables that provider defines. Unknown
            // kinds fall back to the OPENAI_* names below.
            AcpProviderCatalog.ApplyProviderEnv(provider, env, payload.ApiKey, payload.BaseUrl, payload.Model);
        }
        else
        {
            // Blank values leave the existing entries as they are. A payload carrying only Model
            // "m" changes only OPENAI_MODEL.
            if (!string.IsNullOrWhiteSpace(payload.ApiKey)) { env["OPENAI_API_KEY"] = payload.ApiKey; }
            if (!string.IsNullOrWhiteSpace(payload.BaseUrl)) { env["OPENAI_BASE_URL"] = payload.BaseUrl; }
            if (!string.IsNullOrWhiteSpace(payload.Model)) { env["OPENAI_MODEL"] = payload.Model; }
        }

        // PersistSecretBundle swallows its own errors, so the adapter is still rebuilt with the
        // new environment even if the file could not be written.
        PersistSecretBundle(kind, env);

        var newOptions = new AcpAgentOptions
        {
            Id = options.Id,
            DisplayName = options.DisplayName,
            Command = options.Command,
            Args = options.Args,
            Directories = options.Directories,
            Env = env
        };
        var newAdapter = new AcpAgentAdapter(newOptions, acpEventNormalizer!, loggerFactory.CreateLogger<AcpAgentAdapter>());
        _dynamicAdapters[kind] = newAdapter;
        if (_activeAgents.TryRemove(kind, out var oldActive) && !ReferenceEquals(oldActive, newAdapter)
            && oldActive is IAsyncDisposable oldDisposable)
        {
            _ = DisposeLaterAsync(oldDisposable);
        }
        try { await RegisterAgentAsync(newAdapter, _runToken, probeInBackground: true, persistDynamic: false); }
        catch (Exception ex) { logger.LogWarning("Proveedor configurado para {Kind}, pero falló re-registrar: {Message}", kind, ex.Message); }
        // Only variable names are logged, never their values.
        logger.LogInformation("Proveedor configurado para {Kind} (env: {Vars})", kind, string.Join(", ", env.Keys));
        await TrySendCommandResultAsync(command.CommandId, true);
    }

    /// <summary>
    /// Replaces Connector.Directories with the current snapshot and keeps the other keys in the
    /// Connector section. Unlike PersistOpenHands, failures are only logged and not rethrown.
    /// </summary>
    private void PersistDirectories()
    {
        try
        {
            var path = Path.Combine(AppContext.BaseDirectory, "connector.settings.json");
            System.Text.Json.Nodes.JsonObject root;
            if (File.Exists(path))
            {
                File.Copy(path, path + ".bak", overwrite: true);
                root = System.Text.Json.Nodes.JsonNode.Parse(File.ReadAllText(path)) as System.Text.Json.Nodes.JsonObject
                       ?? new System.Text.Json.Nodes.JsonObject();
            }
            else
            {
                root = new System.Text.Json.Nodes.JsonObject();
            }

            // A missing or non-object Connector section is replaced by a new object, so the write
            // still succeeds.
            var connector = root["Connector"] as System.Text.Json.Nodes.JsonObject ?? new System.Text.Json.Nodes.JsonObject();
            var arr = new System.Text.Json.Nodes.JsonArray();
            foreach (var d in _directories.Snapshot()) arr.Add(d);
            connector["Directories"] = arr;
            root["Connector"] = connector;
            File.WriteAllText(path, root.ToJsonString(new System.Text.Json.JsonSerializerOptions { WriteIndented = true }));
        }
        catch (Exception ex)
        {
            logger.LogWarning("No se pudieron persistir las carpetas de proyecto: {Message}", ex.Message);
        }
    }

    /// <summary>
    /// Stores env as the kind's bundle under Connector.SecretBundles, replacing only that kind's
    /// entry and keeping the other kinds.
    /// </summary>
    private void PersistSecretBundle(string kind, IReadOnlyDictionary<string, string> env)
    {
        try
        {
            var path = Path.Combine(AppContext.BaseDirectory, "connector.settings.json");
            System.Text.Json.Nodes.JsonObject root;
            if (File.Exists(path))
            {
                File.Copy(path, path + ".bak", overwrite: true);
                root = System.Text.Json.Nodes.JsonNode.Parse(File.ReadAllText(path)) as System.Text.Json.Nodes.JsonObject
                       ?? new System.Text.Json.Nodes.JsonObject();
            }
            else
            {
                root = new System.Text.Json.Nodes.JsonObject();
            }
            var connector = root["Connector"] as System.Text.Json.Nodes.JsonObject ?? new System.Text.Json.Nodes.JsonObject();
            var bundles = connector["SecretBundles"] as System.Text.Json.Nodes.JsonObject ?? new System.Text.Json.Nodes.JsonObject();
            var obj = new System.Text.Json.Nodes.JsonObject();
            foreach (var kv in env) { obj[kv.Key] = kv.Value; }
            bundles[kind] = obj;
            connector["SecretBundles"] = bundles;
            root["Connector"] = connector;
            File.WriteAllText(path, root.ToJsonString(new System.Text.Json.JsonSerializerOptions { WriteIndented = true }));
            // The in-memory copy is updated only after the file write succeeds, so on failure
            // _runtimeSecrets keeps the previous bundle.
            _runtimeSecrets[kind] = new Dictionary<string, string>(env, StringComparer.OrdinalIgnoreCase);
        }
        catch (Exception ex)
        {
            logger.LogWarning("No se pudo persistir el proveedor de {Kind}: {Message}", kind, ex.Message);
        }
    }
}
