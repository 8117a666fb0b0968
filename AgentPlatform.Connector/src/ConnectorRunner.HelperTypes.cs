/*
 * Small helper objects that the runner sets up with values and then passes around as predicates,
 * callbacks or short jobs. Some are case-sensitive or case-insensitive matchers over form fields,
 * catalog entries and JSON nodes. Others merge agent environment secrets, forward install
 * progress, build history payloads (encrypting and signing them when history encryption is on),
 * reconcile pending forms, and hand the outcome of pairing to a waiter through a semaphore. Each
 * object carries only the fields its callers assign, so those fields must be set before any method
 * runs.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using AgentPlatform.Agents.Abstractions;
using AgentPlatform.Agents.Acp;
using AgentPlatform.Agents.OpenCode;
using AgentPlatform.Connector.Identity;
using AgentPlatform.Contracts;
using static AgentPlatform.Contracts.Payloads;
using AgentPlatform.Crypto;
using Microsoft.Extensions.Logging;

namespace AgentPlatform.Connector;

public sealed partial class ConnectorRunner
{
    private sealed class PropertyKeyMatcher
    {
        public JsonProperty property;

        /// <summary>
        /// Compares the field key with the property name using ordinal, case-sensitive comparison.
        /// </summary>
        internal bool MatchesFieldKey(FormFieldPayload f) =>
            string.Equals(f.Key, property.Name, StringComparison.Ordinal);
    }

    private sealed class FormFieldLabelResolver
    {
        public FormFieldPayload? @field;

        /// <summary>
        /// Returns the label of the first option whose value matches ordinally. It falls back to
        /// the raw value when no field is set or nothing matches: for example, "b" against a single
        /// option ("a", "Alpha") returns "b".
        /// </summary>
        internal string ResolveOptionLabel(string value)
        {
            var option = @field?.Options.FirstOrDefault(o => string.Equals(o.Value, value, StringComparison.Ordinal));
            return option?.Label ?? value;
        }
    }

    private sealed class OptionValueMatcher
    {
        public string value;

        internal bool MatchesOptionValue(FormOptionPayload o) =>
            string.Equals(o.Value, value, StringComparison.Ordinal);
    }

    /// <summary>The runner a launch spec resolves its secrets through.</summary>
    private struct RunnerContext
    {
        public ConnectorRunner runner;
    }

    /// <summary>The settings document a node filter edits in place.</summary>
    private struct JsonConfigDocument
    {
        public JsonObject root;
    }

    private sealed class AgentLaunchSpec
    {
        public string kind;
        public Dictionary<string, string>? requestedEnv;

        /// <summary>
        /// Starts from the secrets resolved for this kind and command and returns them unchanged
        /// when no environment was requested. Otherwise it copies them into a case-insensitive
        /// dictionary where requested entries win. For example, secret API_KEY=x plus requested
        /// api_key=y gives one entry, API_KEY=y.
        /// </summary>
        internal IReadOnlyDictionary<string, string> ResolveEnvironment(string command, ref RunnerContext context)
        {
            var secrets = context.runner.ResolveSecrets(kind, command);
            if (requestedEnv is null || requestedEnv.Count == 0)
                return secrets;

            var merged = new Dictionary<string, string>(secrets, StringComparer.OrdinalIgnoreCase);
            foreach (var pair in requestedEnv)
                merged[pair.Key] = pair.Value;
            return merged;
        }

        /// <summary>
        /// Catalog ids are matched ignoring case.
        /// </summary>
        internal bool MatchesCatalogEntry(AcpCatalogEntry e) =>
            string.Equals(e.Id, kind, StringComparison.OrdinalIgnoreCase);
    }

    private sealed class AgentInstallJob
    {
        public ConnectorRunner Runner;
        public string kind;
        public CancellationTokenSource CancellationSource;
        public AcpCatalogEntry entry;
        public IReadOnlyDictionary<string, string> extraEnv;

        /// <summary>
        /// The send task is discarded, so reporting progress never waits on the network. The send
        /// still observes this job's cancellation token.
        /// </summary>
        internal void ReportProgress(AcpInstallProgress p)
        {
            _ = Runner.SendAsync(
                ConnectorMessageTypes.AgentInstallProgress,
                new AgentInstallProgressPayload(kind, p.Phase, p.Percent, p.Message, p.DownloadedBytes, p.TotalBytes),
                CancellationSource.Token);
        }
    }

    private sealed class JsonNodeFilter
    {
        public string kind;

        internal bool MatchesKind(string k) =>
            string.Equals(k, kind, StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Compares the node's string value ignoring case. A null node yields null, so it never
        /// matches a non-null kind.
        /// </summary>
        internal bool MatchesNodeValue(JsonNode? n) =>
            string.Equals(n?.GetValue<string>(), kind, StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Does nothing when the section is absent or not an object, or the list is absent or not
        /// an array.
        /// </summary>
        internal void RemoveMatchingItems(string sectionName, string listName, ref JsonConfigDocument document)
        {
            if (document.root[sectionName] is not JsonObject section || section[listName] is not JsonArray list)
                return;

            // Matches are copied with ToList first, because removing items from the array while
            // enumerating it would break the enumeration.
            foreach (var item in list.Where(MatchesId).ToList())
                list.Remove(item);
        }

        /// <summary>
        /// Only object items whose "Id" string equals the kind, ignoring case, count as matches.
        /// </summary>
        internal bool MatchesId(JsonNode? n) =>
            n is JsonObject obj && string.Equals(obj["Id"]?.GetValue<string>(), kind, StringComparison.OrdinalIgnoreCase);
    }

    private sealed class HistoryContext
    {
        public OpenCodeAgentAdapter openCode;
        public ConnectorRunner Runner;
        public bool encryptHistory;
        public Guid sessionId;
        public string sender;
        public E2eeSessionKeyMaterial historyKey;

        internal HistoryMessagePayload CreateMessagePayload(HistoryMessage m, int index)
        {
            // With encryption off, the content travels in clear and the envelope slot stays null.
            if (!encryptHistory)
                return new HistoryMessagePayload(m.ExternalId, m.Role, m.Content, m.OrderIndex, m.CreatedAt, null, m.AuthorUserId, m.AuthorName);

            // The envelope context binds the ciphertext to the session id (D format), external id,
            // sender, key epoch, position index and a "history-message" label. Null content is
            // encrypted as an empty string, and the plaintext content field is sent as null.
            var context = new EnvelopeContext(sessionId.ToString("D"), m.ExternalId, sender, historyKey.KeyEpoch, index, "history-message");
            var envelope = Runner.e2eeSessionKeys.SignOutgoingEnvelope(
                E2eeMessages.EncryptString(historyKey.Key, context, m.Content ?? string.Empty, null));
            return new HistoryMessagePayload(m.ExternalId, m.Role, null, m.OrderIndex, m.CreatedAt, E2eeJson.Serialize(envelope), m.AuthorUserId, m.AuthorName);
        }

        internal HistoryToolPayload CreateToolPayload(HistoryTool t, int index)
        {
            if (!encryptHistory)
                return new HistoryToolPayload(t.CallId, t.ToolName, t.InputSummary, t.Status, t.ExitCode, ParsePaths(t.AffectedPathsJson), t.ErrorSummary, null);

            // The descriptive tool fields are bundled into one JSON object and encrypted together.
            var details = JsonSerializer.SerializeToElement(new
            {
                t.ToolName,
                t.InputSummary,
                t.Status,
                t.ExitCode,
                AffectedPaths = ParsePaths(t.AffectedPathsJson),
                t.ErrorSummary,
            }, Json);
            var context = new EnvelopeContext(sessionId.ToString("D"), t.CallId, sender, historyKey.KeyEpoch, index, "history-tool");
            var envelope = Runner.e2eeSessionKeys.SignOutgoingEnvelope(
                E2eeMessages.EncryptString(historyKey.Key, context, details.GetRawText(), null));
            // The outer payload keeps only call id, status and exit code. It replaces the tool
            // name with "encrypted" and empties the paths.
            return new HistoryToolPayload(t.CallId, "encrypted", null, t.Status, t.ExitCode, Array.Empty<string>(), null, E2eeJson.Serialize(envelope));
        }
    }

    private sealed class OpenCodeSyncJob
    {
        public string externalSessionId;
        public string directory;
        public HistoryContext HistoryContext;

        /// <summary>
        /// Fetches the session's pending forms and publishes them, both under the runner's run
        /// token. Cancellation is swallowed silently, and other failures are only logged at debug
        /// level.
        /// </summary>
        internal async Task ReconcileAsync()
        {
            try
            {
                var forms = await HistoryContext.openCode.ListPendingFormsForSessionAsync(externalSessionId, directory, HistoryContext.Runner._runToken);
                await HistoryContext.Runner.PublishPendingFormsAsync(forms, HistoryContext.Runner._runToken);
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception ex)
            {
                HistoryContext.Runner.logger.LogDebug("Could not reconcile pending forms for {Session}: {Message}", externalSessionId, ex.Message);
            }
        }
    }

    private sealed class PairingApprovalWaiter
    {
        public PairingApprovedPayload? approvedAccount;
        public SemaphoreSlim signal;
        public bool cancelled;

        internal Task OnPairingApproved(PairingApprovedPayload payload)
        {
            // The payload is stored before the release, so whoever wakes on the signal sees it.
            approvedAccount = payload;
            signal.Release();
            return Task.CompletedTask;
        }

        internal Task OnPairingCancelled()
        {
            // The flag is set before the release for the same reason as the approval path.
            cancelled = true;
            signal.Release();
            return Task.CompletedTask;
        }
    }

    private sealed class AdapterKindMatcher
    {
        public IAgentAdapter adapter;

        /// <summary>
        /// Uses exact ordinal equality, unlike MatchesCatalogEntry, which ignores case.
        /// </summary>
        internal bool MatchesAdapterKind(AcpCatalogEntry e) => e.Id == adapter.Kind;
    }
}
