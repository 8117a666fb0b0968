/*
 * Answers a get-history command by deserializing its payload, reading the stored messages and tool
 * calls for the session from HistoryStore, and, when the payload names an agent kind with a
 * matching adapter, merging in that agent's live snapshot along with its token usage and model
 * list. Snapshot rows are renumbered and written back to the store. For OpenCode adapters a title
 * is also generated in the background. The messages and tool calls are then turned into payloads,
 * encrypted when the session's key material says so, and sent back as a HistoryResult message.
 */
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Net.Http.Json;
using System.Net.WebSockets;
using System.Formats.Tar;
using System.Text.Json;
using System.Runtime.InteropServices;
using AgentPlatform.Agents.Abstractions;
using AgentPlatform.Agents.Acp;
using AgentPlatform.Agents.OpenCode;
using AgentPlatform.Connector.Identity;
using AgentPlatform.Contracts;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace AgentPlatform.Connector;

public sealed partial class ConnectorRunner
{
    /// <summary>
    /// A payload that fails JSON parsing, is null, or has a blank SessionExternalId ends the method
    /// with no reply, so the requester receives no HistoryResult in those cases.
    /// </summary>
    private async Task HandleGetHistoryAsync(CloudCommand command)
    {
        GetHistoryCommandPayload? payload;

        try
        {
            payload = JsonSerializer.Deserialize<GetHistoryCommandPayload>(command.Payload, Json);
        }
        catch (JsonException)
        {
            return;
        }

        if (payload is null || string.IsNullOrWhiteSpace(payload.SessionExternalId))
        {
            return;
        }

        var (messages, toolCalls) = HistoryStore.GetSession(payload.SessionExternalId);

        // The mirror only catches up when a run ends. Emit this turn's finished messages from
        // the agent's live snapshot too, so the web sees user messages and progress promptly.
        var agent = string.IsNullOrWhiteSpace(payload.AgentKind) ? null : FindAdapter(payload.AgentKind);
        // These defaults remain in the result whenever no adapter matches or its calls throw, so
        // usage is then reported as zero and the model list as null.
        long snapshotInput = 0;
        long snapshotOutput = 0;
        long snapshotReasoning = 0;
        long snapshotContextTokens = 0;
        decimal snapshotCost = 0;
        IReadOnlyList<ModelInfoPayload>? models = null;
        var snapshotMessages = new List<HistoryMessage>();
        string? snapshotDirectory = null;

        if (agent is not null)
        {
            try
            {
                // Snapshot and model listing sit in separate try blocks, so a failure in one still
                // keeps the other's data; both failures are only logged at debug level.
                var snapshot = await agent.GetSnapshotAsync(payload.SessionExternalId, _runToken);
                snapshotDirectory = snapshot.Session.Directory;
                snapshotInput = snapshot.Session.Usage.Input;
                snapshotOutput = snapshot.Session.Usage.Output;
                snapshotReasoning = snapshot.Session.Usage.Reasoning;
                snapshotContextTokens = snapshot.ContextTokens;
                snapshotCost = snapshot.Session.Usage.Cost;

                foreach (var message in snapshot.Messages)
                {
                    // Only a case-insensitive "user" is kept as user; every other role, such as
                    // "system" or "tool", is recorded as "assistant".
                    var role = string.Equals(message.Role, "user", StringComparison.OrdinalIgnoreCase)
                        ? "user" : "assistant";

                    snapshotMessages.Add(new HistoryMessage(
                        message.ExternalId, role, message.Content, message.OrderIndex, message.CreatedAt));
                }
            }
            catch (Exception exception)
            {
                logger.LogDebug("Could not merge live snapshot for {Session}: {Message}",
                    payload.SessionExternalId, exception.Message);
            }

            try
            {
                var list = await agent.ListModelsAsync(_runToken);
                models = list.Select(ConnectorSelectors.Instance.ToModelInfoPayload).ToList();
            }
            catch (Exception exception)
            {
                logger.LogDebug("Could not list models for {Session}: {Message}",
                    payload.SessionExternalId, exception.Message);
            }
        }

        var opencode = agent as OpenCodeAgentAdapter;
        if (opencode is not null)
        {
            var externalSessionId = payload.SessionExternalId;
            var directory = snapshotDirectory;
            // The title task is not awaited, so a title it stores is not part of this response;
            // its directory is null when the snapshot call failed.
            _ = Task.Run(async () =>
            {
                try
                {
                    var titled = await opencode.GenerateSessionTitleAsync(externalSessionId, directory, _runToken);

                    if (!string.IsNullOrWhiteSpace(titled))
                    {
                        HistoryStore.SetTitle(externalSessionId, titled.Trim());
                    }
                }
                catch (Exception exception)
                {
                    logger.LogDebug("Could not generate title for {Session}: {Message}",
                        externalSessionId, exception.Message);
                }
            }, _runToken);
        }

        // Merged rows are sorted by CreatedAt, then by their old OrderIndex, and renumbered from
        // zero; for example, indices 5, 2 and 7 with rising timestamps become 0, 1 and 2, and
        // these new indices are the ones persisted below.
        var merged = HistoryDedupe.MergeSnapshot(messages, snapshotMessages)
            .OrderBy(message => message.CreatedAt)
            .ThenBy(message => message.OrderIndex)
            .Select((message, index) => message with { OrderIndex = index })
            .ToList();

        // Persist only the rows that came from the live snapshot.
        var snapshotExternalIds = snapshotMessages.Select(message => message.ExternalId).ToHashSet(StringComparer.Ordinal);

        foreach (var message in merged)
        {
            if (!snapshotExternalIds.Contains(message.ExternalId))
            {
                continue;
            }

            HistoryStore.UpsertMessage(
                payload.SessionExternalId,
                message.ExternalId,
                message.Role,
                message.Content,
                message.OrderIndex,
                message.CreatedAt,
                message.AuthorUserId,
                message.AuthorName);
        }

        // Collapsing runs after the upserts, so the store keeps every individual row while only
        // the outgoing response sees the collapsed list.
        merged = HistoryDedupe.CollapseUserMessages(merged);

        // When the key lookup fails, historyKeyMaterial is null and the session is treated as
        // unencrypted.
        var isEncrypted = e2eeSessionKeys.TryGetByExternal(payload.SessionExternalId, out var historyKeyMaterial)
            && historyKeyMaterial.Encrypted;

        // The payload's SessionId wins, then the one held with the key material, and Guid.Empty
        // when neither exists.
        var sessionId = payload.SessionId ?? historyKeyMaterial?.SessionId ?? Guid.Empty;
        var sender = e2eeSessionKeys.SenderDeviceId;

        // HistoryContext seals each entry under the session key (bound to its position and type)
        // when the session is encrypted, and sends it as cleartext otherwise.
        var historyContext = new HistoryContext { Runner = this, encryptHistory = isEncrypted, sessionId = sessionId, sender = sender, historyKey = historyKeyMaterial! };
        // Message indices are positions in the collapsed list, and tool calls are numbered
        // separately from zero; tool calls come only from the store, never from the snapshot.
        var messagePayloads = merged.Select((message, index) => historyContext.CreateMessagePayload(message, index)).ToList();
        var toolPayloads = toolCalls.Select((tool, index) => historyContext.CreateToolPayload(tool, index)).ToList();

        var result = new HistoryResultPayload(
            payload.SessionId,
            payload.SessionExternalId,
            messagePayloads,
            toolPayloads,
            snapshotInput,
            snapshotOutput,
            snapshotReasoning,
            snapshotCost,
            snapshotContextTokens,
            models);

        // The reply uses the runner's token, so cancelling the run also cancels this send.
        await SendAsync(ConnectorMessageTypes.HistoryResult, result, _runToken);
    }
}
