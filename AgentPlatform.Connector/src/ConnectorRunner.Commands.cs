/*
 * Receives each command from the cloud connection, checks it against the connector's update
 * status, and dispatches it by type to a handler that reads its JSON payload. Most handlers pick
 * an agent adapter through Route, call that adapter, and report back with
 * TrySendCommandResultAsync. When a handler throws, OnCommandAsync turns the exception into a
 * failed command result, using whatever session and message ids the payload holds. The handlers
 * share the E2EE key store, the local history store, the prompt-author map and the dynamic adapter
 * cache, and run under _runToken. Agent detection and session sync run as background tasks so they
 * don't hold up the command loop.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Net.Http.Json;
using System.Text.Json;
using AgentPlatform.Agents.Abstractions;
using AgentPlatform.Agents.Acp;
using AgentPlatform.Agents.OpenCode;
using AgentPlatform.Connector.Cloud;
using AgentPlatform.Connector.Identity;
using AgentPlatform.Contracts;
using AgentPlatform.Crypto;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace AgentPlatform.Connector;

public sealed partial class ConnectorRunner
{
    /// <summary>
    /// Handles one command at a time. For SyncSessions and DetectAgents it returns as soon as their
    /// background task is queued, so exceptions from those tasks never reach the catch below and
    /// produce no failed result.
    /// </summary>
    private async Task OnCommandAsync(CloudCommand command)
    {
        // An outdated connector must not obey commands meant for a newer version (createSession/sendPrompt…).
        // Only the welcome gets through, so the update policy it carries can still be applied, and
        // a revocation, so a revoked credential is not kept.
        if (status.Snapshot.UpdateRequired && command.Type is not (CloudCommandTypes.Welcome or CloudCommandTypes.Revoked))
        {
            // The dropped command gets no command result, neither success nor failure; only this
            // warning records it.
            logger.LogWarning("Connector desactualizado ({Current} < {Required}): se ignora el comando {Type}.",
                ConnectorVersion(), status.Snapshot.UpdateVersion, command.Type);
            return;
        }
        try
        {
            // Each case awaits its handler, so an exception from any awaited handler falls through
            // to the outer catch and is reported as a failed result for this command id.
            switch (command.Type)
            {
                // The welcome carries session aliases, heartbeat, device list, agent lists and the
                // update policy, and they are applied in that order.
                case CloudCommandTypes.Welcome:
                    logger.LogInformation("Cloud welcome received");
                    try
                    {
                        // Only a JsonException is swallowed here. Any other exception reaches the
                        // outer catch, but the finally block still runs first.
                        var welcome = JsonSerializer.Deserialize<WelcomePayload>(command.Payload.GetRawText(), Json);
                        // Sync the aliases for sessions known to the cloud onto the machine.
                        if (welcome?.Sessions is { } sessions) e2eeSessionKeys.SetSessions(sessions);
                        // A zero, negative or missing heartbeat keeps the previous
                        // _welcomeHeartbeatSeconds value.
                        if (welcome is { HeartbeatSeconds: > 0 }) _welcomeHeartbeatSeconds = welcome.HeartbeatSeconds;
                        if (welcome?.E2eeDevices is { } devices)
                        {
                            // The device list is applied before any keys are published, so
                            // PublishSessionKeysAsync sees the updated devices. The null session
                            // id is passed because these materials are not tied to a single
                            // command.
                            await e2eeSessionKeys.SetDevicesAsync(devices, e2eeOptions.Value.RequireDeviceApproval, _deviceApproval, _runToken);
                            // Keys may have arrived before the cloud allowed this device:
                            // publish them to every device that can read the session key now.
                            foreach (var material in e2eeSessionKeys.AllMaterials())
                                await PublishSessionKeysAsync(material, null);
                        }
                        // An empty or missing list is skipped, so a welcome without agent lists
                        // leaves the current adapters as they are.
                        if (welcome?.AllowedAgents is { Count: > 0 } allowedAgents)
                            await ApplyAllowedAgentsAsync(allowedAgents);
                        if (welcome?.RemovedAgents is { Count: > 0 } removedAgents)
                            await ApplyRemovedAgentsAsync(removedAgents);
                        // Startup reconcile: an adapter rebuilt from the local catalog that the cloud
                        // already knows as removed has no other way to learn it. Runs even without removals.
                        if (welcome is not null) ReconcileRemovedAgents(welcome.RemovedAgents);
                        // Runs when the payload deserialized to null, in which case all three
                        // arguments are null. It does not run when a JsonException was thrown
                        // above.
                        ApplyUpdatePolicy(welcome?.LatestConnectorVersion, welcome?.UpdateUrl, welcome?.UpdateSha256);
                    }
                    catch (JsonException)
                    {
                        // ignore malformed welcome
                    }
                    finally
                    {
                        // TrySetResult is used so that a later welcome, for example after a
                        // reconnect, does not throw on an already completed source. Anything
                        // waiting for the first welcome is released even when that welcome was
                        // malformed.
                        _welcomeReceived.TrySetResult();
                    }
                    break;

                // The credential is cleared before the connection stops, so the connector does not
                // reconnect with a revoked identity. This case also passes the update gate above.
                case CloudCommandTypes.Revoked:
                    logger.LogWarning("Cloud revoked this machine's credential. Switching to pairing...");
                    ClearCredential();
                    status.Revoked();
                    await cloudConnection.StopAsync();
                    break;

                // Uses CancellationToken.None, so this refresh is not cut short when _runToken is
                // cancelled.
                case CloudCommandTypes.RefreshAccount:
                    // The account's plan changed in the cloud: re-sync. (Ignored before pairing completes.)
                    if (identityStore.Load() is { } pairedIdentity)
                        await RefreshAccountAsync(pairedIdentity, CancellationToken.None);
                    break;

                case CloudCommandTypes.CreateSession:
                    await HandleCreateSessionAsync(command);
                    break;

                case CloudCommandTypes.SendPrompt:
                    await HandleSendPromptAsync(command);
                    break;

                case CloudCommandTypes.SetModel:
                    await HandleSetModelAsync(command);
                    break;

                case CloudCommandTypes.SetMode:
                    await HandleSetModeAsync(command);
                    break;

                case CloudCommandTypes.Interrupt:
                    await HandleInterruptAsync(command);
                    break;

                case CloudCommandTypes.Resync:
                    await HandleResyncAsync(command);
                    break;

                case CloudCommandTypes.SyncSessions:
                    // One-shot, triggered by the phone: imports sessions created outside this machine
                    // without blocking the command loop.
                    _ = Task.Run(() => SyncDiscoveredSessionsAsync(_runToken), _runToken);
                    break;

                case CloudCommandTypes.ResolvePermission:
                    await HandleResolvePermissionAsync(command);
                    break;

                case CloudCommandTypes.DetectAgents:
                    // Detection can be slow: do not block the socket loop.
                    _ = Task.Run(() => HandleDetectAgentsAsync(command), _runToken);
                    break;

                case CloudCommandTypes.AgentLogin:
                    await HandleAgentLoginAsync(command);
                    break;

                case CloudCommandTypes.AddAgent:
                    await HandleAddAgentAsync(command);
                    // Publish right away so the new agent shows up in the cloud.
                    RefreshCloudAgentsAsync(_runToken);
                    break;

                case CloudCommandTypes.RemoveAgent:
                    await HandleRemoveAgentAsync(command);
                    // As with AddAgent, the refresh is skipped when the removal throws.
                    RefreshCloudAgentsAsync(_runToken);
                    break;

                case CloudCommandTypes.E2eeDevices:
                    await HandleE2eeDevicesAsync(command);
                    break;

                case CloudCommandTypes.EnsureE2eeSessionKey:
                    await HandleEnsureE2eeSessionKeyAsync(command);
                    break;

                case CloudCommandTypes.MigrateLegacy:
                    await HandleMigrateLegacyAsync(command);
                    break;

                case CloudCommandTypes.AddProject:
                    await HandleAddProjectAsync(command);
                    break;

                case CloudCommandTypes.MeasureAgent:
                    await HandleMeasureAgentAsync(command);
                    break;

                case CloudCommandTypes.TestAgent:
                    await HandleTestAgentAsync(command);
                    break;

                case CloudCommandTypes.AcceptAgentLicense:
                    await HandleAcceptAgentLicenseAsync(command);
                    break;

                case CloudCommandTypes.ConfigureOpenHands:
                    await HandleConfigureOpenHandsAsync(command);
                    break;

                case CloudCommandTypes.SetAgentProvider:
                    await HandleSetAgentProviderAsync(command);
                    break;

                case CloudCommandTypes.CancelAgentInstall:
                    await HandleCancelAgentInstallAsync(command);
                    break;

                case CloudCommandTypes.ReplyForm:
                    await HandleReplyFormAsync(command);
                    break;

                case CloudCommandTypes.GetHistory:
                    await HandleGetHistoryAsync(command);
                    break;

                // Ping has an explicit case so that it is not logged as unknown. It sends no
                // result.
                case CloudCommandTypes.Ping:
                    break;

                default:
                    // Unknown types are only logged at debug level, and no result is sent back for
                    // them.
                    logger.LogDebug("Unknown command {Type}", command.Type);
                    break;
            }
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Command {Type} failed", command.Type);
            // The exception message is sent to the cloud as the failure text. The session and
            // message ids are extracted best-effort, so the failure can be attached to the right
            // conversation when the payload has them.
            await TrySendCommandResultAsync(command.CommandId, false, ex.Message, TryGetSessionId(command), TryGetMessageId(command));
        }
    }

    /// <summary>
    /// Tries the camelCase property first, then PascalCase. If neither property holds a parseable
    /// GUID string, the result is null.
    /// </summary>
    private static Guid? TryGetSessionId(CloudCommand command) =>
        TryGetPayloadGuid(command, "sessionId") ?? TryGetPayloadGuid(command, "SessionId");

    private static Guid? TryGetMessageId(CloudCommand command) =>
        TryGetPayloadGuid(command, "messageId") ?? TryGetPayloadGuid(command, "MessageId");

    /// <summary>
    /// Returns null unless the payload is a JSON object whose property is a string that
    /// Guid.TryParse accepts. A number, a non-object payload or text such as "abc" all give null,
    /// and nothing here throws.
    /// </summary>
    private static Guid? TryGetPayloadGuid(CloudCommand command, string propertyName) =>
        command.Payload.ValueKind == JsonValueKind.Object
        && command.Payload.TryGetProperty(propertyName, out var value)
        && value.ValueKind == JsonValueKind.String
        && Guid.TryParse(value.GetString(), out var guid)
            ? guid
            : null;

    /// <summary>
    /// Order matters here: route, open the directory stream, create the session in the agent,
    /// announce it, publish its keys, send the models, and finally report success. A throw at any
    /// step leaves the later steps undone and fails the command.
    /// </summary>
    private async Task HandleCreateSessionAsync(CloudCommand command)
    {
        // A JSON literal null deserializes to null and is turned into an exception here. Malformed
        // JSON throws JsonException, which also ends up as a failed result.
        var payload = JsonSerializer.Deserialize<CreateSessionCommandPayload>(command.Payload.GetRawText(), Json)
            ?? throw new InvalidOperationException("Invalid createSession payload.");
        // An unknown agent kind throws from Route before anything else is touched.
        var adapter = Route(payload.AgentKind);
        await EnsureStreamAsync(adapter, payload.ProjectDirectory, _runToken);
        var stopwatch = Stopwatch.StartNew();
        // The stopwatch measures only the agent-side creation, which is logged in milliseconds.
        var session = await adapter.CreateSessionAsync(
            new CreateSessionRequest(payload.ProjectExternalId, payload.ProjectDirectory, payload.Title),
            _runToken);
        logger.LogInformation("Agent session created: {ExternalId} in {Ms} ms", session.ExternalId, stopwatch.ElapsedMilliseconds);
        // Links the cloud's SessionId to the agent's ExternalId. The remaining fields are null or
        // zero because a new session has no history or counters yet.
        await SendAsync(ConnectorMessageTypes.SessionUpserted, new SessionUpsertedPayload(
            payload.SessionId.ToString(), session.ExternalId, session.Title, session.Agent, session.Model,
            null, null, null, 0, 0, 0, 0, null, null), _runToken);
        // Send the session E2EE key envelope so the app can decrypt the session.
        var keyMaterial = e2eeSessionKeys.GetOrCreate(payload.SessionId, session.ExternalId);
        // GetOrCreate keys the material by both ids. Publishing it with the session id lets the
        // app decrypt this session's messages from the start.
        await PublishSessionKeysAsync(keyMaterial, payload.SessionId);
        // Sent after creation so the app learns which models the routed adapter offers.
        await SendModelsAsync(adapter, _runToken);
        await TrySendCommandResultAsync(command.CommandId, true, null, payload.SessionId);
    }

    /// <summary>
    /// Resolves the prompt text (plain, or decrypted from a verified E2EE envelope), collects the
    /// attachments, records the user message locally, sends it to the agent, and only then records
    /// the envelope as applied.
    /// </summary>
    private async Task HandleSendPromptAsync(CloudCommand command)
    {
        var payload = JsonSerializer.Deserialize<SendPromptCommandPayload>(command.Payload.GetRawText(), Json)
            ?? throw new InvalidOperationException("Invalid sendPrompt payload.");
        var adapter = Route(payload.AgentKind);

        // This is the plaintext path. It is replaced below when an envelope is present.
        var promptText = payload.Text;
        // Replay identity, recorded only after a successful send (MarkEnvelopeApplied below): a resubmitted
        // envelope whose first pass failed after decryption must still apply, and an accepted one must not.
        string? replayExternalId = null, replaySenderDeviceId = null, replayMessageId = null;
        if (payload.E2eeEnvelope is { } env)
        {
            // A duplicate envelope returns silently, without a command result, and without loading
            // the session or touching history.
            if (e2eeSessionKeys.IsEnvelopeAlreadyApplied(payload.ExternalId, env.SenderDeviceId, env.MessageId))
            {
                logger.LogWarning("Sobre E2EE repetido ignorado: sesión {ExternalId}, mensaje {MessageId}.",
                    payload.ExternalId, env.MessageId);
                return;
            }

            // The checks run in order: a key exists for this session, the envelope's session id
            // and epoch match, and the signature verifies. Any failing check throws, so the prompt
            // is never decrypted.
            if (!e2eeSessionKeys.TryGetByExternal(payload.ExternalId, out var material))
                throw new InvalidOperationException("No hay una clave E2EE para esta sesión.");
            // ToString("D") gives lowercase hyphenated hex such as 8-4-4-4-12 groups. Because the
            // comparison is ordinal, an envelope carrying the same GUID in uppercase or without
            // hyphens does not match.
            if (!string.Equals(env.SessionId, payload.SessionId.ToString("D"), StringComparison.Ordinal)
                || env.KeyEpoch != material.KeyEpoch)
                throw new InvalidOperationException("El sobre E2EE no corresponde a esta sesión/epoch.");
            if (!e2eeSessionKeys.VerifyIncomingEnvelope(env, e2eeOptions.Value.RequireEnvelopeSignatures))
                throw new InvalidOperationException("La firma del sobre E2EE no es válida.");

            // MarkEncrypted runs only after decryption succeeds, so a failed decrypt does not flag
            // the session.
            promptText = E2eeMessages.DecryptString(env, material.Key);
            e2eeSessionKeys.MarkEncrypted(payload.ExternalId);
            replayExternalId = payload.ExternalId;
            replaySenderDeviceId = env.SenderDeviceId;
            replayMessageId = env.MessageId;
        }

        // Names come from both plain and encrypted attachments, and only the history text uses
        // them.
        var incomingFileNames = new List<string>();
        if (payload.Files is { Count: > 0 }) incomingFileNames.AddRange(payload.Files.Select(f => f.Name));
        if (payload.E2eeFiles is { Count: > 0 }) incomingFileNames.AddRange(payload.E2eeFiles.Select(f => f.Name));

        // The conversation shows a text with the attachment names, but the agent receives the
        // text and the files themselves (see below).
        var historyLine = HistoryDedupe.StripAttachmentLines(promptText);
        // Example: text "fix this" with files a.png, A.PNG and b.txt gives "fix this", a blank
        // line, then "📎 a.png" and "📎 b.txt", because the case-insensitive Distinct keeps the
        // first spelling. With blank text, only the attachment lines remain.
        var historyText = incomingFileNames.Count > 0
            ? $"{(string.IsNullOrWhiteSpace(historyLine) ? string.Empty : historyLine.TrimEnd() + "\n\n")}{string.Join("\n", incomingFileNames.Distinct(StringComparer.OrdinalIgnoreCase).Select(name => $"📎 {name}"))}"
            : historyLine;
        // Who wrote it (the account that sends it).
        _promptAuthors[payload.ExternalId] = (payload.AuthorUserId, payload.AuthorName, HistoryDedupe.TextKey(historyText), HistoryDedupe.TextKey(promptText), DateTimeOffset.UtcNow);

        // Invalid base64 throws a FormatException here, before the session is loaded or history is
        // written.
        IReadOnlyList<PromptFile>? files = payload.Files is { Count: > 0 }
            ? payload.Files.Select(f => new PromptFile(f.Name, f.Mime, Convert.FromBase64String(f.Base64))).ToList()
            : null;
        // Encrypted attachments replace the plain list entirely rather than being added to it.
        // When both are present, only the decrypted ones reach the agent.
        if (payload.E2eeFiles is { Count: > 0 })
        {
            // The attachments are bound to this session's key id: one meant for another session fails here.
            if (!e2eeSessionKeys.TryGetByExternal(payload.ExternalId, out var fileKey))
                throw new InvalidOperationException("No hay una clave E2EE para descifrar los adjuntos.");
            // The same "D" string of the cloud session id serves as the key id for attachment
            // decryption.
            var sessionKeyId = payload.SessionId.ToString("D");
            files = payload.E2eeFiles
                .Select(file => new PromptFile(file.Name, file.Mime, E2eeAttachments.Decrypt(fileKey.Key, sessionKeyId, file)))
                .ToList();
        }

        // After a restart the session's folder has no pump yet: open it, as createSession does.
        await EnsureStreamAsync(adapter, payload.ProjectDirectory, _runToken);
        // The session is loaded after its directory stream exists and before the prompt is sent.
        await adapter.LoadSessionAsync(payload.ExternalId, payload.ProjectDirectory, _runToken);
        // Record it locally too, so the next history refresh keeps it even if the agent's stored
        // text differs. It is recorded only once the attachments are read and the session loaded.
        HistoryStore.AddMessage(payload.ExternalId, $"user-{command.CommandId}", "user", historyText,
            null, payload.AuthorUserId, payload.AuthorName);
        // The history entry uses the id "user-" plus the command id, so the catch below can remove
        // exactly this entry.
        try
        {
            await SendPromptWithRetryAsync(adapter, payload.ExternalId, promptText, files, _runToken);
        }
        catch
        {
            // Nothing accepted it (send failed): do not show a bubble the agent never received.
            HistoryStore.RemoveMessage(payload.ExternalId, $"user-{command.CommandId}");
            // After the bubble is removed, the exception is rethrown, so OnCommandAsync sends the
            // failed result.
            throw;
        }
        // The success result carries both SessionId and MessageId, so the app can match it to the
        // message it sent.
        await TrySendCommandResultAsync(command.CommandId, true, null, payload.SessionId, payload.MessageId);
        // Persist the applied envelope only after the send succeeded, so a resubmission retries decryption.
        if (replayExternalId is not null && replaySenderDeviceId is not null && replayMessageId is not null)
            e2eeSessionKeys.MarkEnvelopeApplied(replayExternalId, replaySenderDeviceId, replayMessageId);
    }

    /// <summary>
    /// OpenCode adapters are probed first and get one retry after an HttpRequestException: wait 800
    /// ms, probe again, send again. A failure on the second send propagates. Other adapters get a
    /// single send.
    /// </summary>
    private async Task SendPromptWithRetryAsync(IAgentAdapter adapter, string externalId, string promptText, IReadOnlyList<PromptFile>? files, CancellationToken cancellationToken)
    {
        if (adapter is OpenCodeAgentAdapter)
        {
            await WaitForOpenCodeAsync(adapter, cancellationToken);
            try
            {
                await adapter.SendPromptAsync(externalId, new PromptInput(promptText, files), cancellationToken);
                return;
            }
            catch (HttpRequestException)
            {
                logger.LogWarning("OpenCode no respondía al enviar el mensaje; reintentando tras re-detectar el servicio.");
                await Task.Delay(TimeSpan.FromMilliseconds(800), cancellationToken);
                await WaitForOpenCodeAsync(adapter, cancellationToken);
                await adapter.SendPromptAsync(externalId, new PromptInput(promptText, files), cancellationToken);
                return;
            }
        }
        await adapter.SendPromptAsync(externalId, new PromptInput(promptText, files), cancellationToken);
    }

    /// <summary>
    /// Probes every 2 seconds until a probe succeeds or 120 seconds pass. The deadline is only
    /// checked when a probe fails, so a single slow probe can run past it.
    /// </summary>
    private async Task WaitForOpenCodeAsync(IAgentAdapter adapter, CancellationToken cancellationToken)
    {
        if (adapter is not OpenCodeAgentAdapter openCode)
            return;

        var deadline = DateTimeOffset.UtcNow.AddSeconds(120);
        while (true)
        {
            try
            {
                await openCode.ProbeAsync(cancellationToken);
                return;
            }
            catch (OperationCanceledException)
            {
                // Cancellation is rethrown before the filtered catch, so it is never retried or
                // wrapped.
                throw;
            }
            catch (Exception ex) when (DateTimeOffset.UtcNow < deadline)
            {
                // The when filter is evaluated at the moment of each failure. Once the deadline
                // has passed, the next failure falls to the catch below.
                logger.LogWarning("OpenCode no responde; reintentando en 2s: {Message}", ex.Message);
                await Task.Delay(TimeSpan.FromSeconds(2), cancellationToken);
            }
            catch (Exception ex)
            {
                // The original exception is kept as InnerException. Only the outer message reaches
                // the cloud, through the failed command result.
                throw new InvalidOperationException("OpenCode no está respondiendo en este equipo. Reinicia OpenCode o vuelve a intentarlo en unos segundos.", ex);
            }
        }
    }

    /// <summary>
    /// The provider, model and variant are passed through unchanged. Validation, if any, is left to
    /// the adapter.
    /// </summary>
    private async Task HandleSetModelAsync(CloudCommand command)
    {
        var payload = JsonSerializer.Deserialize<SetModelCommandPayload>(command.Payload.GetRawText(), Json)
            ?? throw new InvalidOperationException("Invalid setModel payload.");
        var adapter = Route(payload.AgentKind);
        await adapter.SetModelAsync(payload.ExternalId, payload.ProviderId, payload.ModelId, payload.Variant, _runToken);
        await TrySendCommandResultAsync(command.CommandId, true, null, payload.SessionId);
    }

    /// <summary>
    /// Same shape as setModel: route, apply, report success with the session id.
    /// </summary>
    private async Task HandleSetModeAsync(CloudCommand command)
    {
        var payload = JsonSerializer.Deserialize<SetModeCommandPayload>(command.Payload.GetRawText(), Json)
            ?? throw new InvalidOperationException("Invalid setMode payload.");
        var adapter = Route(payload.AgentKind);
        await adapter.SetModeAsync(payload.ExternalId, payload.ModeId, _runToken);
        await TrySendCommandResultAsync(command.CommandId, true, null, payload.SessionId);
    }

    /// <summary>
    /// The result is sent before the resync, so a resync failure (which is only logged) cannot turn
    /// the interrupt into a failure.
    /// </summary>
    private async Task HandleInterruptAsync(CloudCommand command)
    {
        var payload = JsonSerializer.Deserialize<InterruptCommandPayload>(command.Payload.GetRawText(), Json)
            ?? throw new InvalidOperationException("Invalid interrupt payload.");
        var adapter = Route(payload.AgentKind);
        await adapter.InterruptAsync(payload.ExternalId, _runToken);
        await TrySendCommandResultAsync(command.CommandId, true, null, payload.SessionId);
        // Resync so the UI clears its "Working" indicator without waiting for the next tick.
        await SendResyncForSessionAsync(adapter, payload.ExternalId, _runToken);
    }

    /// <summary>
    /// Reports through PermissionResolutionResult instead of a command result. Agent errors are
    /// caught here, so OnCommandAsync sends no failed command result for them; only payload or
    /// routing errors reach it.
    /// </summary>
    private async Task HandleResolvePermissionAsync(CloudCommand command)
    {
        var payload = JsonSerializer.Deserialize<ResolvePermissionCommandPayload>(command.Payload.GetRawText(), Json)
            ?? throw new InvalidOperationException("Invalid resolvePermission payload.");
        var adapter = Route(payload.AgentKind);
        // Any value other than "reject" or "always" maps to Approve, including null, empty or
        // unknown text. The match is case-insensitive.
        var decision = (payload.Decision ?? string.Empty).ToLowerInvariant() switch
        {
            PermissionDecisions.Reject => AgentPermissionDecision.Reject,
            PermissionDecisions.Always => AgentPermissionDecision.Always,
            _ => AgentPermissionDecision.Approve
        };
        try
        {
            // Make sure the stream for the permission's directory is open before replying.
            await EnsureStreamAsync(adapter, payload.Directory ?? string.Empty, _runToken);
            // A null Directory is passed to the adapter as null, while the stream above was opened
            // with an empty string.
            await adapter.ReplyPermissionAsync(payload.SessionExternalId, payload.ExternalPermissionId, decision, payload.Directory, _runToken);
            await SendAsync(ConnectorMessageTypes.PermissionResolutionResult, new PermissionResolutionResultPayload(
                payload.PermissionId, payload.ExternalPermissionId, true, null), _runToken);
            // Resync so the resolved permission is cleared from the transcript.
            await SendResyncForSessionAsync(adapter, payload.SessionExternalId, _runToken);
        }
        catch (Exception ex)
        {
            logger.LogWarning("Permission {ExternalPermissionId} could not be resolved in the agent: {Message}", payload.ExternalPermissionId, ex.Message);
            // SafeSendAsync is used on the error path, so the failure report itself is sent
            // through a separate method from the success path.
            await SafeSendAsync(ConnectorMessageTypes.PermissionResolutionResult, new PermissionResolutionResultPayload(
                payload.PermissionId, payload.ExternalPermissionId, false, ex.Message), _runToken);
        }
    }

    /// <summary>
    /// Works out whether the session is still working: it is active in the adapter, or it has
    /// pending shells. It then sends a full resync snapshot. Any failure is only logged at debug
    /// level.
    /// </summary>
    private async Task SendResyncForSessionAsync(IAgentAdapter adapter, string externalSessionId, CancellationToken cancellationToken)
    {
        try
        {
            var active = await adapter.ListActiveSessionIdsAsync(cancellationToken);
            var snapshot = await adapter.GetSnapshotAsync(externalSessionId, cancellationToken);
            // The pending-shell check runs only when the session is not in the active list,
            // because || short-circuits.
            var isWorking = active.Contains(externalSessionId) || await HasPendingShellsAsync(adapter, externalSessionId, snapshot.Session.Directory, cancellationToken);
            await SendAsync(ConnectorMessageTypes.SessionResynced, BuildResyncPayload(snapshot, isWorking), cancellationToken);
        }
        catch (Exception ex)
        {
            logger.LogDebug("Post-permission resync for {ExternalId} failed: {Message}", externalSessionId, ex.Message);
        }
    }

    /// <summary>
    /// The synchronous HasActiveShells check comes first. The asynchronous probe is consulted only
    /// for adapters that implement IPendingShellProbe.
    /// </summary>
    private static async Task<bool> HasPendingShellsAsync(IAgentAdapter adapter, string sessionId, string? directory, CancellationToken cancellationToken)
    {
        if (adapter.HasActiveShells(sessionId))
            return true;
        // Adapters that can report pending shells are asked too; a failed probe counts as none.
        if (adapter is not IPendingShellProbe probe)
            return false;
        try { return await probe.HasPendingShellsAsync(sessionId, directory, cancellationToken); }
        catch { return false; }
    }

    /// <summary>
    /// Falls back to _adapter, and throws when no adapter is set.
    /// </summary>
    private IAgentAdapter RequireAdapter() =>
        _adapter ?? throw new InvalidOperationException("No coding agent is available on this machine.");

    /// <summary>The commanded agent on this machine; null/empty falls back to the first available.</summary>
    private IAgentAdapter Route(string? agentKind)
    {
        // Whitespace counts as empty here, so "  " routes to the default adapter.
        if (string.IsNullOrWhiteSpace(agentKind))
            return RequireAdapter();

        // The match is case-insensitive, and the first adapter with that Kind wins when several
        // share it.
        var adapter = AllAdapters().FirstOrDefault(a => string.Equals(a.Kind, agentKind, StringComparison.OrdinalIgnoreCase));
        return adapter ?? throw new InvalidOperationException($"Agent '{agentKind}' is not available on this machine.");
    }

    /// <summary>
    /// Without a command, or when the payload is malformed or lists no kinds, every currently known
    /// adapter kind is detected.
    /// </summary>
    private async Task HandleDetectAgentsAsync(CloudCommand? command = null)
    {
        // The requested kinds, or all known kinds.
        IReadOnlyList<string>? requested = null;
        if (command is not null)
        {
            try
            {
                requested = JsonSerializer.Deserialize<DetectAgentsCommandPayload>(command.Payload.GetRawText(), Json)?.Kinds;
            }
            catch (JsonException) { }
        }
        // Example: {"kinds":["x"]} detects only x, while {"kinds":[]} falls back to all kinds from
        // AllAdapters.
        IReadOnlyList<string> toDetect = requested is { Count: > 0 } ? requested : AllAdapters().Select(a => a.Kind).ToList();

        foreach (var kind in toDetect)
        {
            try
            {
                // A removed agent must not be brought back by detection.
                if (_removedAgents.ContainsKey(kind)) continue;
                // An existing adapter is preferred. Otherwise the catalog may build one, or start
                // an install and return null.
                var adapter = FindAdapter(kind) ?? RestoreFromCatalog(kind);
                if (adapter is null)
                {
                    logger.LogDebug("Agent {Kind} is not available to restore", kind);
                    continue;
                }
                // Failures are caught per kind, so one agent that fails to register does not stop
                // detection of the others.
                await RegisterAgentAsync(adapter, _runToken, false, true);
                // Runs only after registration succeeds, so an adapter that failed registration is
                // not persisted.
                PersistDynamicAdapter(adapter);
            }
            catch (Exception ex)
            {
                logger.LogDebug("Agent {Kind} not available during detection: {Message}", kind, ex.Message);
            }
        }
    }

    /// <summary>
    /// Returns the cached dynamic adapter for the kind if there is one. Otherwise it looks the kind
    /// up in the ACP catalog by id, case-insensitively, and builds an adapter only when the catalog
    /// command is found on the path.
    /// </summary>
    private IAgentAdapter? RestoreFromCatalog(string kind)
    {
        if (_dynamicAdapters.TryGetValue(kind, out var existing))
            return existing;

        var entry = AgentPlatform.Agents.Acp.AcpCatalog.All
            .FirstOrDefault(e => string.Equals(e.Id, kind, StringComparison.OrdinalIgnoreCase));
        // A catalog entry without a command cannot be started, so it is treated like an unknown
        // kind.
        if (entry is null || string.IsNullOrWhiteSpace(entry.Command))
            return null;
        // A catalog agent that is not on this machine yet is installed first; the install
        // registers it once it answers.
        if (!AcpCatalog.IsOnPath(entry.Command))
        {
            // Returns null right away, so the current detection pass logs the kind as not
            // available.
            StartInstallAsync(entry, ResolveSecrets(entry.Id, entry.Command));
            return null;
        }

        // The environment is a case-insensitive copy of the resolved secrets, and the adapter gets
        // the directory list current at build time.
        var adapter = new AcpAgentAdapter(
            new AcpAgentOptions
            {
                Id = entry.Id,
                DisplayName = entry.DisplayName,
                Command = entry.Command,
                Args = entry.Args,
                Directories = _directories.Items,
                Env = new Dictionary<string, string>(ResolveSecrets(entry.Id, entry.Command), StringComparer.OrdinalIgnoreCase)
            },
            acpEventNormalizer,
            loggerFactory.CreateLogger<AcpAgentAdapter>());
        // Cached under the kind exactly as given, so the next RestoreFromCatalog call with that
        // key returns this same instance.
        _dynamicAdapters[kind] = adapter;
        return adapter;
    }
}
