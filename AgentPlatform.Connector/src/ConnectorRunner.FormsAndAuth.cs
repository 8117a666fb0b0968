/*
 * Publishes agent forms and auth state over the connector, runs vendor login commands while
 * watching their output for a sign-in URL, and applies form answers coming back from the cloud.
 * Pending forms are deduplicated through _knownForms and _resolvedForms, and their definitions are
 * kept in _formDefinitions so that a later answer can be shown with field titles and option
 * labels. Auth results are cached per kind in _lastAuth, so RefreshAuthIfChangedAsync only
 * re-sends on a change. A successful captured login is recorded in _loginSucceeded, and for 30
 * days that record turns a not-authenticated report into ready for every kind except amp-acp.
 */
using System.Diagnostics;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using AgentPlatform.Agents.Abstractions;
using AgentPlatform.Agents.Acp;
using AgentPlatform.Contracts;
using static AgentPlatform.Contracts.Payloads;
using AgentPlatform.Crypto;
using AgentPlatform.Connector.Identity;

namespace AgentPlatform.Connector;

public sealed partial class ConnectorRunner
{
    /// <summary>
    /// First prunes resolved ids older than 30 minutes, then publishes each form not yet known. If
    /// SendAsync throws, the id stays in _knownForms, so later syncs will not send it again.
    /// </summary>
    private async Task PublishPendingFormsAsync(IEnumerable<AgentFormRequest> forms, CancellationToken cancellationToken)
    {
        var now = DateTimeOffset.UtcNow;
        // The keys are copied into a list before any removal, so the dictionary is not modified
        // while it is being enumerated.
        foreach (var formId in _resolvedForms.Where(kv => now - kv.Value > TimeSpan.FromMinutes(30)).Select(kv => kv.Key).ToList())
        {
            _resolvedForms.TryRemove(formId, out _);
        }
        foreach (var form in forms)
        {
            // A form answered within the last 30 minutes is skipped even if the adapter still
            // lists it as pending.
            if (_resolvedForms.ContainsKey(form.ExternalId)) continue;
            // TryAdd fails for an id that was already published, so each form id goes out once
            // until HandleReplyFormAsync removes it.
            if (!_knownForms.TryAdd(form.ExternalId, form.SessionId)) continue;
            var fields = form.Fields.Select(f => new FormFieldPayload(
                f.Key, f.Type, f.Title, f.Description, f.Required, f.Custom,
                f.Options.Select(o => new FormOptionPayload(o.Value, o.Label, o.Description)).ToList())).ToList();
            var payload = new FormRequestedFull(form.ExternalId, form.Title, fields);
            // The definition is kept so that BuildFormAnswerDisplay can map answer keys to titles
            // and option values to labels.
            _formDefinitions[form.ExternalId] = payload;
            var evt = new AgentEvent(
                Guid.NewGuid().ToString("N"), form.SessionId, 0, DateTimeOffset.UtcNow,
                AgentEventKind.FormRequested, true, JsonSerializer.SerializeToElement(payload, Json));
            await SendAsync(ConnectorMessageTypes.SessionEvent, evt, cancellationToken);
            logger.LogInformation("Form {FormId} pending for session {SessionId}", form.ExternalId, form.SessionId);
        }
    }

    /// <summary>
    /// Any exception from listing drops this round without a message, and a null list means there
    /// is nothing to publish.
    /// </summary>
    private async Task SyncPendingFormsAsync(IAgentAdapter adapter, CancellationToken cancellationToken)
    {
        IReadOnlyList<AgentFormRequest>? forms;
        try { forms = await adapter.ListPendingFormsAsync(cancellationToken); }
        catch { return; }
        if (forms is null) return;
        await PublishPendingFormsAsync(forms, cancellationToken);
    }

    /// <summary>
    /// Blank kinds and kinds marked in _removedAgents are left out, and the remaining kinds are
    /// deduplicated without regard to case.
    /// </summary>
    private IReadOnlyList<string> InventoryKinds()
        => AllAdapters().Select(a => a.Kind).Where(k => !string.IsNullOrWhiteSpace(k) && !_removedAgents.ContainsKey(k)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();

    /// <summary>
    /// Static and dynamic adapters are merged by Kind without regard to case, and dynamic ones are
    /// written second, so they win. For example, a static "Codex" and a dynamic "codex" yield only
    /// the dynamic adapter.
    /// </summary>
    private IEnumerable<IAgentAdapter> AllAdapters()
    {
        var byKind = new Dictionary<string, IAgentAdapter>(StringComparer.OrdinalIgnoreCase);
        foreach (var a in Adapters)
        {
            byKind[a.Kind] = a;
        }
        foreach (var a in _dynamicAdapters.Values)
        {
            byKind[a.Kind] = a;
        }
        return byKind.Values;
    }

    private async Task SendInventoryAsync(CancellationToken cancellationToken)
    {
        var kinds = InventoryKinds();
        await SendAsync(ConnectorMessageTypes.AgentInventory, new AgentInventoryPayload(kinds), cancellationToken);
        logger.LogInformation("Agent inventory sent: {Kinds}", string.Join(", ", kinds));
    }

    /// <summary>
    /// Replays a ready status for each kind that has a recorded successful login, except amp-acp. A
    /// failure for one kind is logged at debug level and does not stop the others.
    /// </summary>
    private async Task SendCachedAuthStatusesAsync(CancellationToken cancellationToken)
    {
        foreach (var kind in _loginSucceeded.Keys.Where(k => !string.Equals(k, "amp-acp", StringComparison.OrdinalIgnoreCase)))
        {
            try
            {
                await SendAsync(ConnectorMessageTypes.AgentAuthStatus,
                    new AgentAuthStatusPayload(kind, true, "ready", "Login completado.", null, Array.Empty<string>()),
                    cancellationToken);
            }
            catch (Exception ex)
            {
                logger.LogDebug("Could not send cached auth status for {Kind}: {Message}", kind, ex.Message);
            }
        }
    }

    /// <summary>
    /// An exception from the adapter becomes an Unavailable status carrying its message, so a
    /// status is always produced.
    /// </summary>
    private async Task SendAuthStatusAsync(IAgentAdapter adapter, CancellationToken cancellationToken)
    {
        AgentAuthStatus auth;
        try
        {
            auth = await adapter.GetAuthStatusAsync(cancellationToken);
        }
        catch (Exception ex)
        {
            auth = AgentAuthStatus.Unavailable(ex.Message);
        }

        // Example: a login recorded 10 days ago with the adapter reporting false gives Ready. At
        // 31 days, the adapter's own result stands.
        if (!auth.Authenticated
            && !string.Equals(adapter.Kind, "amp-acp", StringComparison.OrdinalIgnoreCase)
            && _loginSucceeded.TryGetValue(adapter.Kind, out var loginAt)
            && DateTimeOffset.UtcNow - loginAt < TimeSpan.FromDays(30))
        {
            auth = AgentAuthStatus.Ready(null, "Login completado.");
        }

        // A removed agent only updates the local status. Nothing is cached or sent to the cloud.
        if (_removedAgents.ContainsKey(adapter.Kind))
        {
            status!.AgentRemoved(adapter.Kind);
            return;
        }

        _lastAuth[adapter.Kind] = auth;
        // Both overloads are fed: one without a kind and one keyed by the adapter's kind.
        status!.AgentAuth(auth.Authenticated, auth.State, auth.Reason, auth.LoginCommand);
        status!.AgentAuth(adapter.Kind, auth.Authenticated, auth.State, auth.Reason, auth.LoginCommand);

        await SendAsync(ConnectorMessageTypes.AgentAuthStatus, new AgentAuthStatusPayload(
            adapter.Kind, auth.Authenticated, auth.State, auth.Reason, auth.LoginCommand, auth.Providers ?? Array.Empty<string>()),
            cancellationToken);
        logger.LogInformation("Auth status for {Kind}: {State}", adapter.Kind, auth.State);
    }

    /// <summary>
    /// Re-evaluate auth for <paramref name="adapter"/> and emit a <c>agent.authstatus</c>
    /// envelope only if the result differs from the last one cached per-kind.
    /// </summary>
    private async Task RefreshAuthIfChangedAsync(IAgentAdapter adapter, CancellationToken cancellationToken)
    {
        // A failing query is dropped, so the cached status and the cloud stay as they were.
        AgentAuthStatus fresh;
        try { fresh = await adapter.GetAuthStatusAsync(cancellationToken); }
        catch { return;}
        // All five fields are compared, and null Providers count as empty. The provider lists must
        // match in order, and a kind with no cached entry always proceeds to send.
        if (_lastAuth.TryGetValue(adapter.Kind, out var prev)
            && prev.Authenticated == fresh.Authenticated
            && prev.State == fresh.State
            && prev.Reason == fresh.Reason
            && prev.LoginCommand == fresh.LoginCommand
            && Enumerable.SequenceEqual(prev.Providers ?? Array.Empty<string>(), fresh.Providers ?? Array.Empty<string>()))
        {
            return; // no-op
        }
        // SendAuthStatusAsync queries the adapter again and applies the 30-day override, instead
        // of sending the fresh value read here.
        await SendAuthStatusAsync(adapter, cancellationToken);
    }

    /// <summary>
    /// Builds a <see cref="ProcessStartInfo"/> with stdout/stderr redirected BEFORE start
    /// so the first URL the vendor CLI emits is read off the live stream and forwarded
    /// as <c>agent.loginPrompt</c>. If the capture fails, falls back to
    /// <see cref="AcpAgentAdapter.BeginLoginAsync"/>.
    /// </summary>
    private async Task StartCapturedLoginAsync(AcpAgentAdapter acp, string exe, string[] args, CancellationToken ct)
    {
        // Any failure while building or starting the process falls back to acp.BeginLoginAsync,
        // and errors from that fallback are ignored.
        try
        {
            try
            {
                // A still-running login process for this kind blocks a second one. The user gets a
                // waiting prompt instead.
                if (_activeLogins.TryGetValue(acp.Kind, out var existing) && !existing.HasExited)
                {
                    await SendAsync(ConnectorMessageTypes.AgentLoginPrompt, new AgentLoginPromptPayload(
                        acp.Kind, null, null,
                        "Ya hay un login de este agente en curso. Completalo en la ventana abierta y volve a probar.",
                        "waiting"), ct);
                    return;
                }
            }
            // A failed notice still leaves the open login alone.
            catch { return; }

            // On Windows, batch scripts are run through cmd.exe after CmdLaunchSafety checks the
            // path and the arguments. Inserting at index 0 reverses the order, so ["login"]
            // becomes ["/c", script, "login"].
            var resolved = AcpCatalog.ResolveExecutable(exe);
            var fileName = resolved;
            var finalArgs = args.ToList();

            if (OperatingSystem.IsWindows())
            {
                if (resolved.EndsWith(".cmd", StringComparison.OrdinalIgnoreCase) || resolved.EndsWith(".bat", StringComparison.OrdinalIgnoreCase))
                {
                    CmdLaunchSafety.EnsureSafeArgument(resolved);
                    CmdLaunchSafety.EnsureSafeArguments(finalArgs);
                    fileName = "cmd.exe";
                    finalArgs.Insert(0, resolved);
                    finalArgs.Insert(0, "/c");
                }
            }

            // Five inserts at index 0 produce -NoProfile -ExecutionPolicy Bypass -File script,
            // followed by the original arguments.
            if (resolved.EndsWith(".ps1", StringComparison.OrdinalIgnoreCase))
            {
                fileName = "powershell.exe";
                finalArgs.Insert(0, resolved);
                finalArgs.Insert(0, "-File");
                finalArgs.Insert(0, "Bypass");
                finalArgs.Insert(0, "-ExecutionPolicy");
                finalArgs.Insert(0, "-NoProfile");
            }
            else if (resolved.EndsWith(".js", StringComparison.OrdinalIgnoreCase) ||
                     resolved.EndsWith(".mjs", StringComparison.OrdinalIgnoreCase) ||
                     resolved.EndsWith(".cjs", StringComparison.OrdinalIgnoreCase))
            {
                // JavaScript entry points are run by the node found on PATH, with the script as
                // its first argument.
                fileName = "node";
                finalArgs.Insert(0, resolved);
            }

            // Redirection must be set before Start so that the output can be read from the live
            // streams. Input is redirected so that a newline can be written to it.
            var psi = new ProcessStartInfo
            {
                FileName = fileName,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                StandardOutputEncoding = Encoding.UTF8,
                StandardErrorEncoding = Encoding.UTF8,
                UseShellExecute = false,
                CreateNoWindow = true
            };
            // ArgumentList quotes each entry itself. The adapter's environment entries override
            // inherited variables, and blank keys are skipped.
            foreach (var arg in finalArgs) psi.ArgumentList.Add(arg);
            foreach (var kv in acp.Options.Env)
            {
                if (!string.IsNullOrWhiteSpace(kv.Key)) psi.Environment[kv.Key] = kv.Value;
            }

            // EnableRaisingEvents is required for the Exited handlers below to fire.
            var process = new Process { StartInfo = psi, EnableRaisingEvents = true };
            var buffer = new StringBuilder();
            // The sent and succeeded flags are captured by the handlers. The sent flag is set
            // under the buffer lock and read again in the Exited handler.
            var sent = false;
            var succeeded = false;

            // stdout and stderr arrive on separate threads; one chunk is handled at a time.
            process.OutputDataReceived += (_, e2) => { lock (buffer) HandleLoginChunk(e2.Data, "stdout"); };
            process.ErrorDataReceived += (_, e2) => { lock (buffer) HandleLoginChunk(e2.Data, "stderr"); };
            process.Start();
            _activeLogins[acp.Kind] = process;
            // Clearing the entry on exit lets the next login attempt for this kind start a new
            // process.
            process.Exited += (_, _) => _activeLogins.TryRemove(acp.Kind, out _);

            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
            // Writes a single empty line and then closes input, so a prompt waiting for Enter
            // proceeds and any further read sees end of input.
            _ = Task.Run(async () =>
            {
                await process.StandardInput.WriteLineAsync();
                try { process.StandardInput.Close(); } catch { }
            }, ct);
            // After 12 hours, unless ct is cancelled first, logs the expiry and re-checks auth.
            // Cancellation ends the watcher without a message.
            _ = Task.Run(async () =>
            {
                try
                {
                    await Task.Delay(TimeSpan.FromHours(12), ct).ConfigureAwait(false);
                    log("long-lived login process watcher expired");
                    await RefreshAuthIfChangedAsync(acp, ct).ConfigureAwait(false);
                }
                catch (OperationCanceledException) { }
                catch (Exception ex)
                {
                    logger.LogDebug(ex, "Long-lived login process watcher failed for {Kind}", acp.Kind);
                }
            }, ct);

            // AcpAgentAdapter.Ready decides success from the exit code. On success, the login time
            // is recorded first so that the SendAuthStatusAsync call that follows applies the
            // 30-day override, and cached statuses are then replayed. The process is disposed only
            // after this work finishes.
            process.Exited += (_, _) =>
            {
                succeeded = AcpAgentAdapter.Ready(process.ExitCode);
                log($"process exited with code {process.ExitCode}; succeeded={succeeded}");
                if (!sent)
                {
                    logger.LogInformation("Login capturado: proceso terminó sin URL (code {Code}); refrescando auth.", process.ExitCode);
                }
                _ = Task.Run(async () =>
                {
                    try
                    {
                        await RefreshAuthIfChangedAsync(acp, ct).ConfigureAwait(false);
                        if (succeeded)
                        {
                            _loginSucceeded[acp.Kind] = DateTimeOffset.UtcNow;
                            await SendAuthStatusAsync(acp, ct).ConfigureAwait(false);
                            await SendCachedAuthStatusesAsync(ct).ConfigureAwait(false);
                        }
                        else
                        {
                            logger.LogInformation("Login capturado para {Kind} terminó con code {Code}; se reintentará polling/URL.", acp.Kind, process.ExitCode);
                        }
                    }
                    catch (Exception ex)
                    {
                        logger.LogDebug(ex, "Post-login prompt/auth refresh failed for {Kind}", acp.Kind);
                    }
                    finally
                    {
                        process.Dispose();
                    }
                });
            };

            logger.LogInformation("Login capturado iniciado para {Kind} ({Exe})", acp.Kind, exe);
            // Appends a timestamped line to the agent auth log file and to stderr. Every error is
            // swallowed, so logging cannot break the capture.
            void log(string message)
            {
                try
                {
                    LocalStateStore.EnsureSecureDirectory();
                    var line = $"{DateTimeOffset.Now:HH:mm:ss.fff} [capture:{acp.Kind}] {message}";
                    File.AppendAllText(LocalStateStore.AgentAuthLogPath, line + "\n", Encoding.UTF8);
                    Console.Error.WriteLine(line);
                }
                catch { }
            }
            // A loose case-insensitive keyword test. For example, "Opening browser..." passes
            // because it contains "open" and "browser".
            static bool LooksLikeLoginUrl(string line)
            {
                var lower = line.ToLowerInvariant();
                return lower.Contains("http://") || lower.Contains("https://") || lower.Contains("login") ||
                       lower.Contains("auth") || lower.Contains("device") || lower.Contains("code") ||
                       lower.Contains("browser") || lower.Contains("open") || lower.Contains("sign in");
            }
            // Lines are appended to the buffer without a separator, and extraction is tried on the
            // current line and then on all output so far. The URL match and the keyword test must
            // both pass. The sent flag is set before the send, so only the first prompt goes out.
            // The send runs on a background task so that the reader is not blocked.
            void HandleLoginChunk(string? chunk, string stream)
            {
                // A null line marks end of stream, and it is ignored here like an empty one.
                if (string.IsNullOrEmpty(chunk)) return;
                log($"{stream}: {chunk.Replace("\n", "\\n").Replace("\r", "\\r")}");
                buffer.Append(chunk);
                if (sent) return;
                if (!TryExtractLoginPrompt(chunk, out var url, out var code) &&
                    !TryExtractLoginPrompt(buffer.ToString(), out url, out code)) return;
                if (!LooksLikeLoginUrl(chunk) && !LooksLikeLoginUrl(buffer.ToString())) return;
                sent = true;
                var prompt = new AgentLoginPromptPayload(acp.Kind, url, code, null, "open_url");
                // The code is replaced by a placeholder in the log line. Only its presence is
                // recorded.
                log($"sending prompt url={url} code={(code is null ? "<none>" : "<redacted>")}");
                _ = Task.Run(async () =>
                {
                    try { await SendAsync(ConnectorMessageTypes.AgentLoginPrompt, prompt, ct); }
                    catch (Exception ex) { logger.LogDebug("Could not send login prompt for {Kind}: {Message}", acp.Kind, ex.Message); }
                });
            }
        }
        catch (Exception ex)
        {
            logger.LogWarning("Login capturado falló para {Kind}: {Message}", acp.Kind, ex.Message);
            try { await acp.BeginLoginAsync(ct); }
            catch { }
        }
    }

    /// <summary>
    /// Returns false when there is no login command. The exe and args outputs are still assigned in
    /// that case.
    /// </summary>
    private static bool TryBuildLoginLaunch(AcpAgentAdapter acp, out string exe, out string[] args)
    {
        exe = acp.Options.Command;
        args = Array.Empty<string>();
        var loginCommand = acp.LoginCommand;
        if (string.IsNullOrWhiteSpace(loginCommand)) return false;

        // openhands-cli logs in through a WSL login shell, and the launch is only usable when wsl
        // is on PATH.
        if (acp.Kind.Equals("openhands-cli", StringComparison.OrdinalIgnoreCase))
        {
            exe = "wsl";
            args = new[] { "bash", "-lc", "openhands login" };
            return AcpCatalog.IsOnPath("wsl");
        }

        // The command is split on spaces with empty entries dropped. The first token is the
        // executable and the rest are arguments.
        var parts = loginCommand.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        var candidateExe = parts[0];
        args = parts.Skip(1).ToArray();

        var launcherName = Path.GetFileNameWithoutExtension(exe);
        // Example: Command "C:\tools\gemini.cmd" with login command "gemini auth login" keeps the
        // configured full path and uses args ["auth","login"].
        if (string.Equals(launcherName, Path.GetFileNameWithoutExtension(candidateExe), StringComparison.OrdinalIgnoreCase)
            && Path.IsPathRooted(exe) && File.Exists(exe))
        {
            return true;
        }

        if (AcpCatalog.IsOnPath(candidateExe))
        {
            exe = candidateExe;
            return true;
        }

        return false;
    }

    /// <summary>
    /// Returns true whenever a URL matches, even without a code. Trailing punctuation is stripped,
    /// so a match ending in ")." loses both characters.
    /// </summary>
    private static bool TryExtractLoginPrompt(string line, out string? url, out string? code)
    {
        url = null;
        code = null;
        var m = LoginUrlRx.Match(line);
        if (!m.Success) return false;
        url = m.Value.TrimEnd('.', ',', ')', ';');
        var cm = LoginCodeRx.Match(line);
        // The code is taken from the first capture group of LoginCodeRx, and it stays null when
        // there is no match.
        if (cm.Success) code = cm.Groups[1].Value;
        return true;
    }

    /// <summary>
    /// An unreadable payload or a missing FormId is ignored. After routing, any failure is logged
    /// and the remaining steps are skipped, so the form stays in _knownForms if the reply fails.
    /// These steps use _runToken rather than a per-command token.
    /// </summary>
    private async Task HandleReplyFormAsync(CloudCommand command)
    {
        ReplyFormCommandPayload? payload = null;
        try { payload = JsonSerializer.Deserialize<ReplyFormCommandPayload>(command.Payload, Json); }
        catch (JsonException) { }
        if (payload is null || string.IsNullOrWhiteSpace(payload.FormId)) return;

        IAgentAdapter adapter;
        try { adapter = Route(payload.AgentKind); }
        catch (InvalidOperationException ex)
        {
            logger.LogWarning("Form reply but no agent available: {Message}", ex.Message);
            return;
        }

        try
        {
            var answerJson = payload.AnswerJson;
            // An encrypted answer replaces AnswerJson. A missing session key throws, and the catch
            // below logs it.
            if (payload.E2eeAnswer is not null)
            {
                if (!e2eeSessionKeys!.TryGetByExternal(payload.SessionExternalId, out var key))
                    throw new InvalidOperationException("No hay clave E2EE para responder el formulario.");
                answerJson = E2eeMessages.DecryptString(payload.E2eeAnswer, key.Key);
            }
            await adapter.ReplyFormAsync(payload.SessionExternalId, payload.FormId, answerJson, payload.Directory, _runToken);
            var formDef = _formDefinitions.TryGetValue(payload.FormId, out var fd) ? fd : null;
            var answerDisplay = BuildFormAnswerDisplay(formDef, answerJson);
            // The id is derived from the form id, so the history entry and the UserMessage event
            // share it.
            var localId = "form-answer-" + payload.FormId;
            HistoryStore!.AddMessage(
                payload.SessionExternalId,
                localId,
                "user",
                answerDisplay,
                null,
                payload.AuthorUserId);
            var userMsgEvt = new AgentEvent(
                Guid.NewGuid().ToString("N"),
                payload.SessionExternalId,
                0L,
                DateTimeOffset.UtcNow,
                AgentEventKind.UserMessage,
                true,
                JsonSerializer.SerializeToElement(new AgentPlatform.Contracts.Payloads.UserMessage(
                    localId, answerDisplay, payload.AuthorUserId, null), Json));
            await SendAsync(ConnectorMessageTypes.SessionEvent, userMsgEvt, _runToken);
            _knownForms.TryRemove(payload.FormId, out _);
            _formDefinitions.TryRemove(payload.FormId, out _);
            // The timestamp keeps PublishPendingFormsAsync from republishing this form for 30
            // minutes while the adapter may still list it.
            _resolvedForms[payload.FormId] = DateTimeOffset.UtcNow;
            logger.LogInformation("Form {FormId} answered", payload.FormId);
            var resolvedEvt = new AgentEvent(
                Guid.NewGuid().ToString("N"),
                payload.SessionExternalId,
                0L,
                DateTimeOffset.UtcNow,
                AgentEventKind.FormResolved,
                true,
                JsonSerializer.SerializeToElement(new FormResolved(payload.FormId, false), Json));
            await SendAsync(ConnectorMessageTypes.SessionEvent, resolvedEvt, _runToken);
        }
        catch (Exception ex)
        {
            logger.LogWarning("Could not answer form {FormId}: {Message}", payload.FormId, ex.Message);
        }
    }

    /// <summary>
    /// Each top-level property becomes "title: values", where the title is the field's Title or
    /// else the key. Array items are joined with ", ", and non-string values use their raw JSON
    /// text.
    /// </summary>
    private static string BuildFormAnswerDisplay(FormRequestedFull? form, string answerJson)
    {
        var lines = new List<string>();
        try
        {
            using var doc = JsonDocument.Parse(answerJson);
            if (doc.RootElement.ValueKind == JsonValueKind.Object)
            {
                foreach (var property in doc.RootElement.EnumerateObject())
                {
                    if (string.IsNullOrWhiteSpace(property.Name)) continue;
                    var field = form?.Fields.FirstOrDefault(f => string.Equals(f.Key, property.Name, StringComparison.Ordinal));
                    var values = property.Value.ValueKind == JsonValueKind.Array
                        ? property.Value.EnumerateArray()
                            .Select(v => v.ValueKind == JsonValueKind.String ? v.GetString() ?? string.Empty : v.ToString())
                            .ToList()
                        : new List<string> { property.Value.ValueKind == JsonValueKind.String ? property.Value.GetString() ?? string.Empty : property.Value.ToString() };
                    // Values are mapped to option labels where an option matches. Example:
                    // {"color":["r","g"]}, with only r defined as Red, renders as "Color: Red, g".
                    var labels = values.Select(value =>
                    {
                        var option = field?.Options.FirstOrDefault(o => string.Equals(o.Value, value, StringComparison.Ordinal));
                        return option?.Label ?? value;
                    });
                    var title = string.IsNullOrWhiteSpace(field?.Title) ? property.Name : field!.Title;
                    lines.Add(title + ": " + string.Join(", ", labels));
                }
            }
        }
        catch (JsonException) { }
        // Invalid JSON, a non-object root, or no named properties leaves lines empty, so the raw
        // answer JSON is shown as the only line.
        if (lines.Count == 0) lines.Add(answerJson);
        return "Contestaste:\n" + string.Join("\n", lines);
    }
}
