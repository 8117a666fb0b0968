/*
 * Maps cloud rows and agent objects into connector payload records, and drives agent logins in two
 * ways. The first runs an ACP authentication method directly. The second watches a login process's
 * output. Each login path records a success timestamp per agent kind in the runner, saves login
 * state, and pushes auth status. Failures go out as login-prompt messages with a state of "url",
 * "waiting" or "failed". The process watcher's `succeeded` and `sent` flags are shared by its line
 * handler, its 15-second and 3-minute timers and its exit handler, so only the first of them
 * reports a prompt or failure.
 */
namespace AgentPlatform.Connector;

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using AgentPlatform.Agents.Abstractions;
using AgentPlatform.Agents.Acp;
using AgentPlatform.Contracts;
using static AgentPlatform.Contracts.Payloads;
using AgentPlatform.Crypto;

public sealed partial class ConnectorRunner
{
    // ---------------------------
    // Cloud row / payload selectors
    // ---------------------------

    private sealed class ConnectorSelectors
    {
        /// <summary>
        /// The mapping methods below are instance members, so callers reach them through this
        /// single shared instance.
        /// </summary>
        public static readonly ConnectorSelectors Instance = new();

        public static Func<string, bool>? PlainStringFilter;
        public static Func<Guid, bool>? GuidFilter;
        public static Func<CloudAgentRow, ConnectorAgent>? AgentRowToAgent;
        public static Func<ConnectorAgent, bool>? ConnectorAgentFilter;
        public static Func<CloudCatalogRow, bool>? CatalogRowFilter;
        public static Func<CloudCatalogRow, ConnectorCatalogAgent>? CatalogRowToAgent;
        public static Func<ConnectorCatalogAgent, string>? CatalogAgentId;
        public static Func<IGrouping<string, ConnectorCatalogAgent>, ConnectorCatalogAgent>? CatalogGroupFirst;
        public static Func<ConnectorCatalogAgent, string>? CatalogAgentKind;
        public static Func<CloudSummaryAgentRow, ConnectorTeamAgent>? SummaryAgentToTeamAgent;
        public static Func<CloudSummaryAgentRow, ConnectorTeamAgent>? SummaryAgentToTeam;
        public static Func<CloudSummaryDeviceRow, ConnectorComputer>? SummaryDeviceToComputer;
        public static Func<CloudSummaryDeviceRow, ConnectorComputer>? SummaryDeviceToComputerSummary;
        public static Func<AgentPermissionRule, AgentPermissionRulePayload>? PermissionRuleToPayload;
        public static Func<AgentPermissionPolicy, AgentPermissionPolicyPayload>? PermissionPolicyToPayload;
        public static Func<ModelInfo, ModelInfoPayload>? ModelInfoToPayload;
        public static Func<AgentMode, AgentModePayload>? AgentModeToPayload;
        public static Func<KeyValuePair<string, DateTimeOffset>, string>? SessionTimestampKey;
        public static Func<AgentFormOption, FormOptionPayload>? FormOptionToPayload;
        public static Func<AgentFormField, FormFieldPayload>? FormFieldToPayload;
        public static Func<IAgentAdapter, string>? AdapterKey;
        public static Func<string, bool>? IsNonEmptyText;
        public static Func<JsonElement, string>? JsonElementToString;
        public static Func<PromptFilePayload, string>? PromptFileToText;
        public static Func<EncryptedAttachment, string>? AttachmentToText;
        public static Func<string, string>? StringIdentity;
        public static Func<PromptFilePayload, PromptFile>? PromptFileToModel;
        public static Func<IAgentAdapter, string>? AdapterKindSelector;
        public static Func<string, bool>? StringMatch;
        public static Predicate<string>? StringPredicate;
        public static Func<KeyValuePair<string, JsonNode>, string>? JsonNodeEntryKey;
        public static Func<KeyValuePair<string, DateTimeOffset>, string>? TimestampEntryKey;
        public static Func<KeyValuePair<string, DateTimeOffset>, DateTimeOffset>? TimestampEntryValue;
        public static Func<ModelInfo, ModelInfoPayload>? ModelInfoPayloadMapper;
        public static Func<HistoryMessage, DateTimeOffset>? MessageCreatedAt;
        public static Func<HistoryMessage, int>? MessageOrderIndex;
        public static Func<HistoryMessage, int, HistoryMessage>? MessageWithOrder;
        public static Func<HistoryMessage, string>? MessageExternalId;
        public static Func<SessionMessageSnapshot, SessionResyncMessage>? MessageSnapshotToResync;
        public static Func<ToolInvocationSnapshot, SessionResyncTool>? ToolSnapshotToResync;
        public static Func<AgentPermissionRequest, SessionResyncPermission>? PermissionRequestToResync;

        /// <summary>
        /// Readiness becomes both a nullable flag and a status word. For example, Ready = true
        /// gives (true, "ready"), and Ready = false gives (null, "detected"). A null Kind becomes
        /// an empty string, so HasKind later filters such agents out.
        /// </summary>
        internal ConnectorAgent ToConnectorAgent(CloudAgentRow r)
            => new ConnectorAgent(
                r.Kind ?? string.Empty,
                r.Version,
                r.Online,
                r.Ready ? true : (bool?)null,
                r.Ready ? "ready" : "detected",
                null,
                null);

        /// <summary>
        /// Rejects null, empty and whitespace-only kinds.
        /// </summary>
        internal bool HasKind(ConnectorAgent a) => !string.IsNullOrWhiteSpace(a.Kind);

        /// <summary>
        /// Rows with a blank Id are rejected before ToCatalogAgent, which would otherwise copy that
        /// blank Id into the agent.
        /// </summary>
        internal bool HasId(CloudCatalogRow r) => !string.IsNullOrWhiteSpace(r.Id);

        /// <summary>
        /// A blank name falls back to the Id. For example, Id "a1" with Name "  " yields the name
        /// "a1".
        /// </summary>
        internal ConnectorCatalogAgent ToCatalogAgent(CloudCatalogRow r)
            => new ConnectorCatalogAgent(r.Id, string.IsNullOrWhiteSpace(r.Name) ? r.Id : r.Name);

        internal string GetKind(ConnectorCatalogAgent r) => r.Kind;

        /// <summary>
        /// Keeps the first item of each group, so duplicates after grouping collapse to whichever
        /// one came first.
        /// </summary>
        internal ConnectorCatalogAgent FirstOfGroup(IGrouping<string, ConnectorCatalogAgent> g) => g.First();

        internal string GetName(ConnectorCatalogAgent r) => r.Name;

        /// <summary>
        /// Null text fields become empty strings. A missing DeviceId stays null rather than
        /// becoming an empty string.
        /// </summary>
        internal ConnectorTeamAgent ToTeamAgentRow(CloudSummaryAgentRow a)
            => new ConnectorTeamAgent(
                a.Kind ?? string.Empty,
                a.Name ?? string.Empty,
                a.Device ?? string.Empty,
                a.Online,
                a.DeviceId?.ToString());

        /// <summary>
        /// Builds exactly the same values as ToTeamAgentRow.
        /// </summary>
        internal ConnectorTeamAgent ToTeamAgentSummary(CloudSummaryAgentRow a)
            => new ConnectorTeamAgent(
                a.Kind ?? string.Empty,
                a.Name ?? string.Empty,
                a.Device ?? string.Empty,
                a.Online,
                a.DeviceId?.ToString());

        /// <summary>
        /// A missing device Id becomes an empty string, unlike the team-agent mappings, which keep
        /// a null device Id.
        /// </summary>
        internal ConnectorComputer ToComputer(CloudSummaryDeviceRow d)
            => new ConnectorComputer(d.Id?.ToString() ?? string.Empty, d.Name ?? string.Empty, d.Online, d.AgentCount);

        internal ConnectorComputer ToComputerSummary(CloudSummaryDeviceRow d)
            => new ConnectorComputer(d.Id?.ToString() ?? string.Empty, d.Name ?? string.Empty, d.Online, d.AgentCount);

        /// <summary>
        /// A JSON string yields its unquoted value, and a JSON null string yields an empty string.
        /// Any other kind yields the element's text form; for example, the number 42 gives "42".
        /// </summary>
        internal string ReadJsonString(JsonElement v)
            => v.ValueKind == JsonValueKind.String ? v.GetString() ?? string.Empty : v.ToString();

        internal ModelInfoPayload ToModelInfoPayload(ModelInfo m)
            => new ModelInfoPayload(m.ProviderId, m.ProviderName, m.ModelId, m.Name, m.Variants, m.ContextLimit);

        internal DateTimeOffset GetCreatedAt(HistoryMessage m) => m.CreatedAt;

        internal int GetOrderIndex(HistoryMessage m) => m.OrderIndex;

        /// <summary>
        /// The `with` expression returns a copy carrying the new index, so the original message
        /// keeps its old OrderIndex.
        /// </summary>
        internal HistoryMessage WithOrderIndex(HistoryMessage m, int index) => m with { OrderIndex = index };

        internal string GetExternalId(HistoryMessage m) => m.ExternalId;
    }

    // ---------------------------
    // Agent login flows
    // ---------------------------

    /// <summary>
    /// Runs an ACP authentication method and reports the result (auth status on success,
    /// a failed login prompt otherwise).
    /// </summary>
    private sealed class AgentAuthContext
    {
        /// <summary>
        /// The runner supplies the shared success-timestamp map, state persistence, sending and the
        /// run-wide cancellation token.
        /// </summary>
        public ConnectorRunner Runner = null!;
        public AcpAgentAdapter Adapter = null!;
        public string methodId = null!;

        /// <summary>
        /// Any exception thrown by AuthenticateAsync itself propagates to the caller. Only the
        /// reporting steps after it are wrapped and silenced.
        /// </summary>
        internal async Task StartLogin()
        {
            var result = await Adapter.AuthenticateAsync(methodId, Runner._runToken);
            if (result.Started)
            {
                // The success timestamp is keyed by the adapter's kind and persisted at once,
                // before auth status is sent.
                Runner._loginSucceeded[Adapter.Kind] = DateTimeOffset.UtcNow;
                Runner.SaveLoginState();
                try
                {
                    await Runner.SendAuthStatusAsync(Adapter, Runner._runToken);
                }
                catch
                {
                }
                return;
            }

            try
            {
                // A null message is replaced by a default Spanish text. The text is redacted
                // before it is checked or sent.
                var message = LoginOutputRedactor.Redact(result.Message ?? "No se pudo iniciar sesión.");
                // Two phrases, matched case-insensitively, mark an agent that cannot log in here
                // and needs its own command run by hand.
                var needsManualLogin = message.Contains("Authentication required", StringComparison.OrdinalIgnoreCase)
                    || message.Contains("Please run", StringComparison.OrdinalIgnoreCase);
                // The manual-login hint is used only when the adapter knows a login command.
                // Otherwise the redacted agent message is sent unchanged.
                var text = needsManualLogin && Adapter.HasKnownLogin
                    ? "El agente requiere login manual. Ejecutá `" + Adapter.LoginCommand + "` en una terminal y volvé a intentar."
                    : message;
                await Runner.SendAsync(
                    ConnectorMessageTypes.AgentLoginPrompt,
                    new AgentLoginPromptPayload(Adapter.Kind, null, null, text, "failed"),
                    Runner._runToken);
            }
            catch
            {
            }
        }
    }

    private sealed class AuthRefresh
    {
        public ConnectorRunner Runner = null!;
        public AcpAgentAdapter Adapter = null!;
        /// <summary>
        /// Unlike AgentAuthContext, this uses its own token, so a login process can be cancelled
        /// apart from the run token.
        /// </summary>
        public CancellationToken Token;

        /// <summary>
        /// Sends current auth status, and any failure is silenced, so it can run fire-and-forget on
        /// the thread pool.
        /// </summary>
        internal async Task StartRefresh()
        {
            try
            {
                await Runner.SendAuthStatusAsync(Adapter, Token);
            }
            catch
            {
            }
        }
    }

    private sealed class LoginAttempt
    {
        public string kind = null!;
        public AuthRefresh Refresh = null!;

        internal void OnProcessExited(object? sender, EventArgs e)
        {
            // Frees this kind's entry in the runner's active-login map once the login process
            // exits.
            Refresh.Runner._activeLogins.TryRemove(kind, out _);
        }
    }

    /// <summary>
    /// Watches a login process: forwards a login URL/code as soon as one appears, falls back
    /// to the raw output after 15 s, gives up after 3 minutes and reports the exit result.
    /// </summary>
    private sealed class LoginProcessWatcher
    {
        /// <summary>
        /// Holds all non-blank lines from both output streams. It also serves as the lock object
        /// for every flag and buffer access.
        /// </summary>
        public StringBuilder buffer = null!;
        /// <summary>
        /// Set once login is known to have worked. It stops the 3-minute timeout and makes the exit
        /// handler report success.
        /// </summary>
        public bool succeeded;
        /// <summary>
        /// Set once anything has gone to the user. It stops the 15-second fallback and the exit
        /// handler's failure report from sending again.
        /// </summary>
        public bool sent;
        public Process process = null!;
        public LoginAttempt Cleanup = null!;

        internal void ProcessLine(string? line)
        {
            // Null marks the end of a stream, and blank lines carry nothing, so neither reaches
            // the buffer.
            if (string.IsNullOrWhiteSpace(line))
                return;

            lock (buffer)
            {
                buffer.AppendLine(line);
            }

            var runner = Cleanup.Refresh.Runner;
            // Success is checked before prompts, so a success line is never reported as a login
            // URL.
            if (!succeeded && LooksLikeLoginSuccess(line))
            {
                // Setting `sent` as well keeps the 15-second fallback from later sending the
                // buffered output.
                succeeded = true;
                sent = true;
                runner._loginSucceeded[Cleanup.kind] = DateTimeOffset.UtcNow;
                runner.SaveLoginState();
                try
                {
                    // Kill(true) ends the whole process tree, since the login tool may have
                    // started child processes.
                    if (!process.HasExited)
                        process.Kill(true);
                }
                catch
                {
                }
                // Auth status is pushed on the thread pool, so this output callback does not wait
                // on network I/O.
                Task.Run(Cleanup.Refresh.StartRefresh);
                return;
            }

            // Only the first URL or code found is sent, with state "url". The send is not awaited,
            // and its errors are not observed.
            if (!sent && TryExtractLoginPrompt(line, out var url, out var code))
            {
                sent = true;
                _ = runner.SendAsync(
                    ConnectorMessageTypes.AgentLoginPrompt,
                    new AgentLoginPromptPayload(Cleanup.kind, url, code, null, "url"),
                    Cleanup.Refresh.Token);
            }
        }

        // One line is handled at a time, so a success or prompt seen on both streams is acted on once.
        internal void OnStandardOutput(object? sender, DataReceivedEventArgs e) { lock (buffer) ProcessLine(e.Data); }

        /// <summary>
        /// Shares the same lock as standard output, since login tools may print the URL on either
        /// stream.
        /// </summary>
        internal void OnStandardError(object? sender, DataReceivedEventArgs e) { lock (buffer) ProcessLine(e.Data); }

        internal async Task MonitorOutputAsync()
        {
            try
            {
                // When cancellation fires during the delay, it throws into the empty catch, and
                // nothing is sent.
                await Task.Delay(TimeSpan.FromSeconds(15), Cleanup.Refresh.Token);
                if (sent)
                    return;

                // When no URL appeared, the user gets the raw redacted and truncated output with
                // state "waiting", so they can follow it by hand.
                sent = true;
                string output;
                lock (buffer)
                {
                    output = buffer.ToString();
                }
                await Cleanup.Refresh.Runner.SendAsync(
                    ConnectorMessageTypes.AgentLoginPrompt,
                    new AgentLoginPromptPayload(Cleanup.kind, null, null, Truncate(LoginOutputRedactor.Redact(output)), "waiting"),
                    Cleanup.Refresh.Token);
            }
            catch
            {
            }
        }

        internal async Task WaitForTimeoutAsync()
        {
            try
            {
                // Gives the whole login three minutes from when this starts. Cancellation ends it
                // quietly through the catch.
                await Task.Delay(TimeSpan.FromMinutes(3), Cleanup.Refresh.Token);
                if (succeeded)
                    return;

                try
                {
                    // The process is killed before the failure message. Setting `sent` first keeps
                    // the resulting exit from sending a second failure with the raw output.
                    if (!process.HasExited)
                        process.Kill(true);
                }
                catch
                {
                }
                // This failure is sent even when a URL prompt already went out, because the prompt
                // alone does not prove the user finished.
                sent = true;
                await Cleanup.Refresh.Runner.SendAsync(
                    ConnectorMessageTypes.AgentLoginPrompt,
                    new AgentLoginPromptPayload(
                        Cleanup.kind,
                        null,
                        null,
                        "El login no se completó en 3 minutos. Reintentá o completalo desde tu equipo.",
                        "failed"),
                    Cleanup.Refresh.Token);
            }
            catch
            {
            }
        }

        internal void OnExited(object? sender, EventArgs e)
        {
            // Exit handling runs on the thread pool, so the Exited event returns at once.
            Task.Run(HandleExitAsync);
        }

        internal async Task HandleExitAsync()
        {
            var refresh = Cleanup.Refresh;
            var runner = refresh.Runner;

            // It stays -1 when ExitCode cannot be read, which counts as failure unless a success
            // line was already seen.
            var exitCode = -1;
            try
            {
                exitCode = process.ExitCode;
            }
            catch
            {
            }

            // A process killed after a success line exits nonzero, so `succeeded` must be checked
            // too, not just exit code 0.
            if (succeeded || exitCode == 0)
            {
                // Marked here too, so a clean exit without a success line also stops the 3-minute
                // timeout.
                succeeded = true;
                runner._loginSucceeded[Cleanup.kind] = DateTimeOffset.UtcNow;
                runner.SaveLoginState();
                try
                {
                    await runner.SendAuthStatusAsync(refresh.Adapter, refresh.Token);
                }
                catch
                {
                }
            }
            else if (!sent)
            {
                // Only when nothing was sent yet does the buffered output go out as the failure
                // text. This covers quick exits inside the 15-second window.
                sent = true;
                string output;
                lock (buffer)
                {
                    output = buffer.ToString();
                }
                try
                {
                    await runner.SendAsync(
                        ConnectorMessageTypes.AgentLoginPrompt,
                        new AgentLoginPromptPayload(Cleanup.kind, null, null, Truncate(LoginOutputRedactor.Redact(output)), "failed"),
                        refresh.Token);
                }
                catch
                {
                }
            }

            // The agent may persist its credentials a moment after exiting; re-check a few times.
            for (var attempt = 0; attempt < 3; attempt++)
            {
                try
                {
                    // The waits are 1, 2 and 3 seconds, about 6 seconds in total. Any exception,
                    // including cancellation, ends the retries early.
                    await Task.Delay(TimeSpan.FromSeconds(1 + attempt), refresh.Token);
                    await runner.RefreshAuthIfChangedAsync(refresh.Adapter, refresh.Token);
                }
                catch
                {
                    break;
                }
            }
        }
    }
}
