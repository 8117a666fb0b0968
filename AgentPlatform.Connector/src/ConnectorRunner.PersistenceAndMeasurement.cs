/*
 * Saves runtime agent changes to a JSON settings file beside the executable, keeps a per-agent
 * login timestamp file, tests whether an agent really answers a prompt, and records session events
 * into history. The three settings writers share _settingsFileLock. Each one reads the file,
 * copies it to .bak when an existing file will be rewritten, edits the JSON tree in memory and
 * writes it back. Removing an agent drops its definition and adds the kind to Acp:DisabledAgents,
 * which LoadRemovedAgents reads. Enabling an agent takes the kind off that list again.
 * TryMeasureAsync probes the agent, may run a preflight, opens a session in a throwaway temp
 * folder, sends one prompt and turns the collected event text into a status string.
 */
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Net.Http.Json;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Channels;
using AgentPlatform.Agents.Abstractions;
using AgentPlatform.Agents.Acp;
using AgentPlatform.Agents.OpenCode;
using AgentPlatform.Contracts;
using static AgentPlatform.Contracts.Payloads;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace AgentPlatform.Connector;

public sealed partial class ConnectorRunner
{
    /// <summary>
    /// Maps the adapter type to the section and list it is stored under; any other adapter type is
    /// not saved. A write failure is logged as a warning and does not reach the caller.
    /// </summary>
    private void PersistDynamicAdapter(IAgentAdapter adapter)
    {
        try
        {
            switch (adapter)
            {
                case AcpAgentAdapter acp:
                    PersistAgentDefinition("Acp", "Agents", acp.Options.Id, acp.Options.DisplayName, acp.Options.Command, acp.Options.Args);
                    break;
                case CliAgentAdapter cli:
                    PersistAgentDefinition("Connector", "CliAgents", cli.Options.Id, cli.Options.DisplayName, cli.Options.Command, cli.Options.Args);
                    break;
            }
        }
        catch (Exception ex)
        {
            logger.LogWarning("No se pudo persistir el agente {Kind}: {Message}", adapter.Kind, ex.Message);
        }
    }

    /// <summary>
    /// Guarda un agente registrado en runtime en connector.settings.json (en la misma carpeta
    /// que el ejecutable del Connector) para que vuelva a cargarse en cada arranque.
    /// </summary>
    private void PersistAgentDefinition(string sectionName, string listName, string id, string displayName, string command, IReadOnlyList<string> args)
    {
        // A blank id or command returns at once: nothing is written and nothing is logged.
        if (string.IsNullOrWhiteSpace(id) || string.IsNullOrWhiteSpace(command))
        {
            return;
        }

        // The lock makes this read-modify-write wait for removal and enabling; without it, two
        // writers could each read the old file and one change would be lost.
        lock (_settingsFileLock)
        {
            var settingsPath = Path.Combine(AppContext.BaseDirectory, "connector.settings.json");
            JsonObject root;
            if (File.Exists(settingsPath))
            {
                // The previous contents are kept as .bak before the file is rewritten.
                File.Copy(settingsPath, settingsPath + ".bak", overwrite: true);
                // A file whose top level is not an object is treated as empty, and its contents
                // are dropped on rewrite. Malformed JSON throws and is caught by
                // PersistDynamicAdapter.
                root = JsonNode.Parse(File.ReadAllText(settingsPath)) as JsonObject ?? new JsonObject();
            }
            else
            {
                root = new JsonObject();
            }

            // A missing or wrongly typed section or list is replaced by a new node. The new node
            // only reaches the file through the assignments below.
            var section = root[sectionName] as JsonObject ?? new JsonObject();
            var list = section[listName] as JsonArray ?? new JsonArray();

            // Entries with the same Id, compared case-insensitively, are removed first, so saving
            // again replaces the entry instead of duplicating it. For example, saving "myagent"
            // drops a stored "MyAgent". ToList copies the matches because the array is changed
            // inside the loop.
            foreach (var existing in list.Where(n => n is JsonObject obj && string.Equals(obj["Id"]?.GetValue<string>(), id, StringComparison.OrdinalIgnoreCase)).ToList())
            {
                list.Remove(existing);
            }

            var argsArray = new JsonArray();
            foreach (var a in args)
            {
                argsArray.Add(a);
            }

            // DisplayName falls back to the id when it is blank, so every stored entry has a
            // display name.
            list.Add(new JsonObject
            {
                ["Id"] = id,
                ["DisplayName"] = string.IsNullOrWhiteSpace(displayName) ? id : displayName,
                ["Command"] = command,
                ["Args"] = argsArray
            });

            section[listName] = list;
            root[sectionName] = section;

            // Written as indented UTF-8 without a byte-order mark.
            File.WriteAllText(settingsPath, root.ToJsonString(new JsonSerializerOptions { WriteIndented = true }), new UTF8Encoding(false));
            logger.LogInformation("Agente {Kind} persistido en {Section}:{List}", id, sectionName, listName);
        }
    }

    /// <summary>
    /// El opuesto de PersistDynamicAdapter: cuando un agente se elimina en runtime, borramos su definición
    /// de connector.settings.json. Sin esto, "eliminar" es una ficción que desaparece al reiniciar el Connector.
    /// </summary>
    private void RemovePersistedAgent(string kind)
    {
        // Any failure in reading, parsing or writing is logged as a warning and swallowed.
        try
        {
            lock (_settingsFileLock)
            {
                var settingsPath = Path.Combine(AppContext.BaseDirectory, "connector.settings.json");
                // Without a settings file there is no definition to drop, but the removal itself
                // must still be written, or the agent comes back on the next start.
                JsonObject root = new();
                if (File.Exists(settingsPath))
                {
                    // The old file is copied to .bak before it is rewritten.
                    File.Copy(settingsPath, settingsPath + ".bak", overwrite: true);
                    root = JsonNode.Parse(File.ReadAllText(settingsPath)) as JsonObject ?? new JsonObject();
                }

                // Un agente registrado dinámicamente vive bajo cualquiera de las dos secciones según su protocolo.
                foreach (var (sectionName, listName) in new[] { ("Acp", "Agents"), ("Connector", "CliAgents") })
                {
                    // A section or list that is absent or of the wrong JSON type is skipped, not
                    // created, because there is nothing to remove there.
                    if (root[sectionName] is not JsonObject section || section[listName] is not JsonArray list)
                    {
                        continue;
                    }

                    // Matching is by Id, case-insensitive, in both lists, so the kind is removed
                    // whichever protocol section holds it.
                    foreach (var existing in list.Where(n => n is JsonObject obj && string.Equals(obj["Id"]?.GetValue<string>(), kind, StringComparison.OrdinalIgnoreCase)).ToList())
                    {
                        list.Remove(existing);
                    }
                }

                // También se descartan los paquetes de secretos guardados para ese agente.
                if (root["Connector"] is JsonObject connectorSection && connectorSection["SecretBundles"] is JsonObject rawWorkspace)
                {
                    // Keys are chosen with IsBundleForAgent and copied to a list before removal,
                    // because the object cannot change while it is being enumerated.
                    foreach (var existing in rawWorkspace.Select(p => p.Key).Where(k => IsBundleForAgent(k, kind)).ToList())
                    {
                        rawWorkspace.Remove(existing);
                    }
                }

                // Además de borrar la definición, lo anotamos en Acp:DisabledAgents para que no vuelva
                // a cargarse en el próximo arranque.
                var acpSection = root["Acp"] as JsonObject ?? (JsonObject)(root["Acp"] = new JsonObject());
                // A missing or non-array DisabledAgents is replaced with a new array.
                if (acpSection["DisabledAgents"] is not JsonArray disabled)
                {
                    disabled = (JsonArray)(acpSection["DisabledAgents"] = new JsonArray());
                }

                // The kind is added only if it is not already there, compared case-insensitively,
                // so removing an agent twice still leaves one entry.
                if (!disabled.Any(n => string.Equals(n?.GetValue<string>(), kind, StringComparison.OrdinalIgnoreCase)))
                {
                    disabled.Add(kind);
                }

                // The file is written even when no definition matched, so the disabled entry is
                // saved. With no earlier file, this creates one that holds only the Acp section.
                File.WriteAllText(settingsPath, root.ToJsonString(new JsonSerializerOptions { WriteIndented = true }), new UTF8Encoding(false));
            }

            // This line is logged whether or not any definition or bundle matched.
            logger.LogInformation("Definición guardada de {Kind} eliminada", kind);
        }
        catch (Exception ex)
        {
            logger.LogWarning("No se pudo eliminar la definición guardada de {Kind}: {Message}", kind, ex.Message);
        }
    }

    /// <summary>
    /// El espejo de RemovePersistedAgent: quita el agente de Acp:DisabledAgents para que vuelva a
    /// cargarse en el próximo arranque.
    /// </summary>
    private void EnablePersistedAgent(string kind)
    {
        try
        {
            lock (_settingsFileLock)
            {
                var settingsPath = Path.Combine(AppContext.BaseDirectory, "connector.settings.json");
                // With no settings file there is no disabled list to undo, and no file is created.
                if (!File.Exists(settingsPath))
                {
                    return;
                }

                var root = JsonNode.Parse(File.ReadAllText(settingsPath)) as JsonObject;
                // A non-object root, or a missing Acp section or DisabledAgents array, leaves the
                // file untouched.
                if (root?["Acp"] is not JsonObject acpSection || acpSection["DisabledAgents"] is not JsonArray disabled)
                {
                    return;
                }

                var matches = disabled.Where(n => string.Equals(n?.GetValue<string>(), kind, StringComparison.OrdinalIgnoreCase)).ToList();

                // When the kind is not listed, the method returns before the backup and the write,
                // so neither the file nor its .bak changes.
                if (matches.Count == 0)
                {
                    return;
                }
                foreach (var match in matches)
                {
                    disabled.Remove(match);
                }

                // The backup copies the file still on disk, which is the unchanged version,
                // because the edits so far exist only in memory.
                File.Copy(settingsPath, settingsPath + ".bak", overwrite: true);
                File.WriteAllText(settingsPath, root.ToJsonString(new JsonSerializerOptions { WriteIndented = true }), new UTF8Encoding(false));
            }
        }
        catch (Exception ex)
        {
            logger.LogWarning("No se pudo rehabilitar el agente {Kind}: {Message}", kind, ex.Message);
        }
    }

    // Lee de la configuración los agentes que el usuario eliminó (Acp:DisabledAgents).
    private static ConcurrentDictionary<string, byte> LoadRemovedAgents(IConfiguration configuration)
    {
        // The case-insensitive comparer makes lookups match however the kind was cased when it was
        // disabled. Only the keys matter; the dictionary works as a thread-safe set.
        var set = new ConcurrentDictionary<string, byte>(StringComparer.OrdinalIgnoreCase);
        foreach (var child in configuration.GetSection("Acp:DisabledAgents").GetChildren())
        {
            // Blank entries are skipped, so an empty string never counts as a disabled kind.
            if (!string.IsNullOrWhiteSpace(child.Value))
            {
                set[child.Value] = 0;
            }
        }

        return set;
    }

    // El estado de "ya se logueó bien" vive aparte del settings, en su propio archivo.
    private static string LoginStatePath => Path.Combine(AppContext.BaseDirectory, "connector.loginstate.json");

    /// <summary>
    /// Deserializes kind-to-timestamp pairs and copies them into a case-insensitive concurrent
    /// dictionary, because the deserialized Dictionary uses the default ordinal comparer. Keys that
    /// differ only in case collapse to the last one read.
    /// </summary>
    private static ConcurrentDictionary<string, DateTimeOffset> LoadLoginState()
    {
        var ontologia = new ConcurrentDictionary<string, DateTimeOffset>(StringComparer.OrdinalIgnoreCase);
        try
        {
            if (File.Exists(LoginStatePath))
            {
                var raw = JsonSerializer.Deserialize<Dictionary<string, DateTimeOffset>>(File.ReadAllText(LoginStatePath), Json);
                if (raw is not null)
                {
                    foreach (var kv in raw)
                    {
                        ontologia[kv.Key] = kv.Value;
                    }
                }
            }
        }
        catch
        {
            // Estado corrupto: arrancar sin él en lugar de no arrancar.
        }

        // A missing file, a literal null, an empty file or malformed contents all give an empty
        // dictionary.
        return ontologia;
    }

    private void SaveLoginState()
    {
        try
        {
            // Descartamos las entradas de más de 30 días.
            var cutoff = DateTimeOffset.UtcNow.AddDays(-30);
            // Entries older than 30 days are left out of the file but stay in memory. For example,
            // a login from 31 days ago is gone after the next save and the next restart.
            var snapshot = _loginSucceeded
                .Where(kv => kv.Value >= cutoff)
                .ToDictionary(kv => kv.Key, kv => kv.Value);
            // The snapshot is written with the serializer's default naming, not the shared Json
            // options used for reading. Any write error is swallowed.
            File.WriteAllText(LoginStatePath, JsonSerializer.Serialize(snapshot, new JsonSerializerOptions { WriteIndented = true }));
        }
        catch
        {
        }
    }

    /// <summary>
    /// Runs one real prompt against an agent. Returns whether it worked, a status such as funciona,
    /// sin_creditos, requiere_login, no_arranca or incompatible, an optional short detail, and the
    /// gathered reply text where the path keeps it.
    /// </summary>
    private async Task<(bool Ok, string Status, string? Detail, string? Reply)> TryMeasureAsync(
        IAgentAdapter adapter,
        string prompt,
        CancellationToken ct)
    {
        // Los modelos con thinking (fast-agent) y OpenHands pueden tardar bastante más en arrancar y responder.
        var isSlowModel = string.Equals(adapter.Kind, "fast-agent", StringComparison.OrdinalIgnoreCase);
        var isKilo = string.Equals(adapter.Kind, "kilo", StringComparison.OrdinalIgnoreCase);
        var isOpenHands = string.Equals(adapter.Kind, "openhands", StringComparison.OrdinalIgnoreCase) || string.Equals(adapter.Kind, "openhands-cli", StringComparison.OrdinalIgnoreCase);
        var isQwen = string.Equals(adapter.Kind, "qwen-code", StringComparison.OrdinalIgnoreCase);
        var isStakpak = string.Equals(adapter.Kind, "stakpak", StringComparison.OrdinalIgnoreCase);
        // Timeouts are in seconds and depend on the kind. An unlisted kind gets 15 startup, 20
        // prompt and 25 wait; a slow-model kind gets 60, 90 and 100. The wait always exceeds the
        // prompt timeout by 5 to 10 seconds, so the prompt cancellation normally ends the reader
        // before the wait runs out.
        var startupTimeout = (isSlowModel || isOpenHands) ? 60 : (isQwen || isStakpak) ? 30 : 15;
        var promptTimeout = isSlowModel ? 90 : isOpenHands ? 120 : isQwen ? 45 : isStakpak ? 45 : 20;
        var waitTimeout = isSlowModel ? 100 : isOpenHands ? 130 : isQwen ? 50 : isStakpak ? 50 : 25;

        // Each measurement gets its own temp folder, named from the kind plus 8 hex characters of
        // a new GUID, so parallel measurements of one kind do not share a directory.
        var directory = Path.Combine(Path.GetTempPath(), "ap-measure-" + adapter.Kind + "-" + Guid.NewGuid().ToString("N")[..8]);

        try
        {
            // Each startup phase gets its own linked source, so probing and session creation each
            // get the full startup timeout while outer cancellation still applies.
            using (var probeCts = CancellationTokenSource.CreateLinkedTokenSource(ct))
            {
                probeCts.CancelAfter(TimeSpan.FromSeconds(startupTimeout));
                await adapter.ProbeAsync(probeCts.Token);
            }
            // The folder is created only after the probe succeeds. The finally block checks that
            // it exists before deleting it.
            Directory.CreateDirectory(directory);

            // Si el adapter ya conoce un problema del agente, respondemos al instante sin levantar
            // el agente ni gastar tokens. Si el preflight falla, se sigue con el turno real.
            if (adapter is IAgentPreflight preflight)
            {
                AgentPreflightResult pre;
                try
                {
                    using var preflightCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
                    // The preflight is capped at 5 seconds, or at the startup timeout if that is
                    // smaller.
                    preflightCts.CancelAfter(TimeSpan.FromSeconds(Math.Min(startupTimeout, 5)));
                    pre = await preflight.PreflightAsync(directory, preflightCts.Token);
                }
                catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
                {
                    // The filter lets a cancellation of the caller's token propagate. Preflight
                    // errors, and the preflight's own timeout, are treated as Ready.
                    logger.LogDebug(ex, "El preflight de {Kind} falló; se continúa con el turno real", adapter.Kind);
                    pre = AgentPreflightResult.Ready;
                }

                if (!pre.Ok)
                {
                    logger.LogInformation("Medición de {Kind} omitida por el preflight: {Status} ({Detail})", adapter.Kind, pre.Status, pre.Detail);
                    // The preflight's own status, detail and reply are returned unchanged.
                    return (false, pre.Status, pre.Detail, pre.Reply);
                }
            }

            SessionRef session;
            using (var sessionCts = CancellationTokenSource.CreateLinkedTokenSource(ct))
            {
                sessionCts.CancelAfter(TimeSpan.FromSeconds(startupTimeout));
                session = await adapter.CreateSessionAsync(new CreateSessionRequest(directory, directory, "measure"), sessionCts.Token);
            }

            var buffer = new StringBuilder();
            var completed = false;

            // This source bounds both the event listener and the reader loop. It cancels after the
            // prompt timeout.
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            cts.CancelAfter(TimeSpan.FromSeconds(promptTimeout));

            // Reunimos el texto real de la respuesta leyendo el stream de eventos de la sesión:
            // así distinguimos una respuesta genuina de un mensaje de error del adapter. Los eventos
            // llegan por el bombeo del connector, que ya lee el stream del adapter.
            var events = ListenToEvents(adapter, directory, cts.Token);
            var reader = Task.Run(async () =>
            {
                try
                {
                    await foreach (var evt in events.ReadAllAsync(cts.Token))
                    {
                        // Events from other sessions in the same stream are skipped by an ordinal
                        // id comparison.
                        if (!string.Equals(evt.SessionId, session.ExternalId, StringComparison.Ordinal))
                        {
                            continue;
                        }

                        switch (evt.Kind)
                        {
                            case AgentEventKind.MessageDelta:
                                // Deltas are appended in arrival order; a null payload or delta
                                // appends nothing.
                                buffer.Append(JsonSerializer.Deserialize<MessageDelta>(evt.Payload, Json)?.Delta);
                                break;
                            case AgentEventKind.MessageCompleted:
                                // The completed message repeats the deltas already gathered; it
                                // counts only for adapters that stream none.
                                if (buffer.Length == 0)
                                    buffer.Append(JsonSerializer.Deserialize<MessageCompleted>(evt.Payload, Json)?.Text);
                                break;
                            case AgentEventKind.Error:
                                // El mensaje de error forma parte del texto que se devuelve como detalle.
                                var errorMessage = JsonSerializer.Deserialize<ErrorPayload>(evt.Payload, Json)?.Message;
                                if (!string.IsNullOrWhiteSpace(errorMessage))
                                {
                                    buffer.Append(errorMessage);
                                }
                                break;
                            case AgentEventKind.Retry:
                                // El adapter va a reintentar solo; el aviso también se junta en el texto.
                                var retryMessage = JsonSerializer.Deserialize<Retry>(evt.Payload, Json)?.Message;
                                if (!string.IsNullOrWhiteSpace(retryMessage))
                                {
                                    buffer.Append(retryMessage);
                                }
                                break;
                            case AgentEventKind.SessionCompleted:
                                // Only SessionCompleted sets completed, and it ends the reader, so
                                // no later events are read.
                                completed = true;
                                return;
                        }
                    }
                }
                catch
                {
                    // el reader termina por cancelación o por timeout; no es un error del agente
                }
            });

            // The send uses the caller's token, not the prompt-timeout source.
            await adapter.SendPromptAsync(session.ExternalId, new PromptInput(prompt, null), ct);

            try
            {
                // If the reader has not finished, this throws TimeoutException, and completed
                // stays false unless SessionCompleted already arrived.
                await reader.WaitAsync(TimeSpan.FromSeconds(waitTimeout));
            }
            catch (TimeoutException)
            {
                // sin respuesta dentro del plazo: se clasifica por lo que se juntó
            }

            // Checks run in a fixed order: credit markers come first, then a clean completed
            // reply, then an empty completed turn, then login or start failure, then timeout. For
            // example, completed text "Error: out of credits" is sin_creditos only if a
            // CreditMarkers entry matches; otherwise it looks like an error and becomes
            // requiere_login or no_arranca.
            var text = buffer.ToString();

            if (LooksLikeCredits(text))
            {
                // One kind gets a fixed message and every other kind gets the truncated text. The
                // full text is still returned as the reply.
                var creditsDetail = isStakpak
                    ? "Stakpak no completó el turno: el proveedor rechazó la solicitud por falta de créditos, saldo o cuota. Carga saldo en la cuenta o configura otro proveedor."
                    : Truncate(text);
                return (false, "sin_creditos", creditsDetail, text);
            }

            // Text counts as an error when, after leading whitespace, it starts with Error, or
            // when it contains either phrase anywhere. For example, "  error: bad key" matches.
            var looksLikeError = text.TrimStart().StartsWith("Error", StringComparison.OrdinalIgnoreCase)
                                 || text.Contains("Connection error", StringComparison.OrdinalIgnoreCase)
                                 || text.Contains("Authentication required", StringComparison.OrdinalIgnoreCase);

            // Success needs all three: the turn completed, some text was gathered, and the text
            // does not look like an error.
            if (completed && !string.IsNullOrWhiteSpace(text) && !looksLikeError)
            {
                return (true, "funciona", null, text);
            }

            // A completed turn with no text at all is treated as a billing or subscription
            // problem, with a hint chosen by kind.
            if (completed && string.IsNullOrWhiteSpace(text))
            {
                // Algunos CLIs terminan el turno sin texto cuando el proveedor los rechaza por saldo o suscripción.
                var hint = adapter.Kind switch
                {
                    "kimi" => "Kimi terminó sin devolver texto. Revisa la suscripción de Kimi Code (puede faltar acceso al plan).",
                    "junie" => "Junie canceló el turno. Requiere una suscripción JetBrains AI activa (NO_LICENSE).",
                    "qwen-code" => "Qwen Code terminó sin devolver texto. La API key puede ser válida pero sin saldo, o el modelo/endpoint no es compatible. Revisa los créditos y OPENAI_MODEL.",
                    _ => "El agente terminó sin devolver texto. Revisa el saldo o la suscripción del modelo."
                };
                return (false, "sin_creditos", hint, null);
            }

            if (completed)
            {
                // The completed cases left here have error-looking text. A login phrase selects
                // requiere_login and any other text gives no_arranca; the word "credentials"
                // anywhere in the text counts as a login phrase.
                var needsLogin = text.Contains("Authentication required", StringComparison.OrdinalIgnoreCase)
                                 || text.Contains("not logged in", StringComparison.OrdinalIgnoreCase)
                                 || text.Contains("must login", StringComparison.OrdinalIgnoreCase)
                                 || text.Contains("credentials", StringComparison.OrdinalIgnoreCase);

                return (false, needsLogin ? "requiere_login" : "no_arranca", Truncate(text), text);
            }

            // Reaching here means SessionCompleted never arrived within the wait. The result is
            // no_arranca, with a hint that depends on the kind.
            return (false, "no_arranca", isKilo
                ? "Kilo no respondió. Verificá que el modelo configurado sea openai/gpt-5.5 y que ese proveedor tenga créditos. La clave puede ser válida pero sin saldo."
                : isOpenHands
                    ? $"OpenHands no respondió en {waitTimeout} s. El sandbox Cloud puede tardar 40-60 s; verificá URL, API key, repositorio y saldo."
                    : isSlowModel
                        ? $"El modelo no respondió en {waitTimeout} s. Verificá la API key, el modelo y el saldo."
                        : "Sin respuesta (timeout).", null);
        }
        catch (Exception ex)
        {
            // Exceptions from probing, session creation or sending are sorted by their message. A
            // missing session/new method means incompatible, and an auth phrase, or "login"
            // together with "auth", means requiere_login. Credit markers override both. A
            // cancellation by the caller also lands here and becomes no_arranca unless its message
            // matches.
            var message = ex.Message;
            var notFound = message.Contains("Method not found", StringComparison.OrdinalIgnoreCase)
                           && message.Contains("session/new", StringComparison.OrdinalIgnoreCase);
            var needsAuth = message.Contains("Authentication required", StringComparison.OrdinalIgnoreCase)
                            || (message.Contains("login", StringComparison.OrdinalIgnoreCase)
                                && message.Contains("auth", StringComparison.OrdinalIgnoreCase));
            var status = notFound ? "incompatible" : needsAuth ? "requiere_login" : "no_arranca";
            if (LooksLikeCredits(message))
            {
                status = "sin_creditos";
            }

            var visibleMessage = status == "sin_creditos" && string.Equals(adapter.Kind, "stakpak", StringComparison.OrdinalIgnoreCase)
                ? "Stakpak no completó el turno. OpenAI rechazó la solicitud: revisa los créditos o el saldo y que el modelo configurado sea gpt-4o. Detalle: " + Truncate(message)
                : Truncate(message);
            return (false, status, visibleMessage, null);
        }
        finally
        {
            // The temp folder is deleted on every path, including early returns and exceptions.
            try
            {
                if (Directory.Exists(directory))
                {
                    Directory.Delete(directory, recursive: true);
                }
            }
            catch
            {
                // limpieza best-effort: un temporal colgado no rompe la medición
            }
        }
    }

    /// <summary>
    /// Null or whitespace never counts. Otherwise, any CreditMarkers entry found as a
    /// case-insensitive substring counts.
    /// </summary>
    private static bool LooksLikeCredits(string? text)
    {
        return !string.IsNullOrWhiteSpace(text) && CreditMarkers.Any(m => text.Contains(m, StringComparison.OrdinalIgnoreCase));
    }

    // Solo confía en frases concretas de éxito, y nunca si la línea dice que falta el login.
    private static bool LooksLikeLoginSuccess(string line)
    {
        // Lower-casing first makes both checks case-insensitive, provided every
        // LoginSuccessMarkers entry is lower case.
        var s = line.ToLowerInvariant();
        // The negative phrases win, so a line holding both a success marker and "not logged in"
        // returns false.
        if (s.Contains("not logged in") || s.Contains("login required") || s.Contains("authentication required"))
        {
            return false;
        }

        return LoginSuccessMarkers.Any(m => s.Contains(m));
    }

    /// <summary>
    /// Blank input gives null. Otherwise the text is trimmed, line feeds become spaces and the
    /// first 200 characters are kept; carriage returns stay. For example, a 250-character reply
    /// gives its first 200.
    /// </summary>
    private static string? Truncate(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return null;
        }

        var trimmed = text.Trim().Replace('\n', ' ');
        return trimmed.Length <= 200 ? trimmed : trimmed[..200];
    }

    /// <summary>
    /// Maps event kinds to HistoryStore calls and ignores other kinds. Parse errors, store errors
    /// and a null HistoryStore are all logged at debug level and not rethrown.
    /// </summary>
    private void RecordHistory(AgentEvent @event)
    {
        try
        {
            switch (@event.Kind)
            {
                case AgentEventKind.MessageCompleted:
                    if (JsonSerializer.Deserialize<MessageCompleted>(@event.Payload, Json) is { } completed)
                    {
                        HistoryStore!.AddMessage(@event.SessionId, completed.MessageId, "assistant", completed.Text);
                    }
                    break;
                case AgentEventKind.UserMessage:
                    if (JsonSerializer.Deserialize<UserMessage>(@event.Payload, Json) is { } userMessage)
                    {
                        // Limpiamos ecos sintéticos del mismo texto que se guardaron antes.
                        HistoryStore!.RemoveSyntheticUserEchoes(@event.SessionId, userMessage.Text);
                        // The stored message keeps the author id and name from the event.
                        HistoryStore.AddMessage(@event.SessionId, userMessage.MessageId, "user", userMessage.Text, authorUserId: userMessage.AuthorUserId, authorName: userMessage.AuthorName);
                    }
                    break;
                case AgentEventKind.ToolStarted:
                    if (JsonSerializer.Deserialize<ToolStarted>(@event.Payload, Json) is { } started)
                    {
                        // Start, completion and failure all pass the same CallId to UpsertTool,
                        // with status Running, Completed or Failed. The later two pass "tool" as
                        // the name, no input, and the current UTC time as completion time.
                        HistoryStore!.UpsertTool(@event.SessionId, started.CallId, started.ToolName, started.Input, "Running");
                    }
                    break;
                case AgentEventKind.ToolCompleted:
                    if (JsonSerializer.Deserialize<ToolCompleted>(@event.Payload, Json) is { } done)
                    {
                        HistoryStore!.UpsertTool(@event.SessionId, done.CallId, "tool", null, "Completed", done.ExitCode, done.AffectedPaths, null, completedAt: DateTimeOffset.UtcNow);
                    }
                    break;
                case AgentEventKind.ToolFailed:
                    if (JsonSerializer.Deserialize<ToolFailed>(@event.Payload, Json) is { } failed)
                    {
                        HistoryStore!.UpsertTool(@event.SessionId, failed.CallId, "tool", null, "Failed", error: failed.Error, completedAt: DateTimeOffset.UtcNow);
                    }
                    break;
            }
        }
        catch (Exception ex)
        {
            logger.LogDebug("History record failed: {Message}", ex.Message);
        }
    }

    /// <summary>
    /// Parses a JSON array of strings; for example, ["a","b"] gives two paths. Blank input, a
    /// literal null and malformed JSON all give an empty list. Only JsonException is caught.
    /// </summary>
    private static IReadOnlyList<string> ParsePaths(string? json)
    {
        if (string.IsNullOrWhiteSpace(json))
        {
            return Array.Empty<string>();
        }

        try
        {
            return JsonSerializer.Deserialize<List<string>>(json, Json) ?? new List<string>();
        }
        catch (JsonException)
        {
            return Array.Empty<string>();
        }
    }
}
