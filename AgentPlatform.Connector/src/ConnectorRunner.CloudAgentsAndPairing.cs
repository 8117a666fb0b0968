/*
 * Pulls the agent list, account catalog and usage summary from the Cloud into the shared status
 * object, and waits for a browser pairing to finish. RefreshCloudAgentsAsync uses the stored
 * bearer token for three GETs in a fixed order: the agent list must succeed, the catalog is
 * optional, and the summary is applied only when it succeeds. WaitForPairingAsync runs a SignalR
 * push connection alongside a polling loop. Push events store what they carry and release a
 * semaphore that cuts short the wait between polls. The poll response is still the only source of
 * the token and machine id. The private records give the JSON shapes read here.
 */
using System.Data.Common;
using System.Net.Http.Json;
using System.Text.Json;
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
    /// Fetches the real list of agents installed on this machine from the
    /// Cloud (which detects them over the outbound tunnel) and
    /// stores it in <see cref="ConnectorStatus"/> so the local UI and
    /// heartbeats show what's actually there, instead of an empty or
    /// hardcoded list.
    /// </summary>
    private async Task RefreshCloudAgentsAsync(CancellationToken cancellationToken)
    {
        // Without a token there is nothing to authorize with, so the refresh is skipped without
        // touching status or the refresh timestamp.
        if (string.IsNullOrWhiteSpace(_token))
        {
            return;
        }

        try
        {
            // A new client is built for each refresh with a 10 second timeout, and the
            // Authorization header set on it is reused by all three requests below.
            using var request = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
            request.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", _token);
            using var response = await request.GetAsync($"{_options.CloudUrl.TrimEnd('/')}/api/connector/agents", cancellationToken);
            // A failed agents request returns at once, so the catalog and summary are not fetched
            // and _lastCloudAgentsRefresh keeps its previous value.
            if (!response.IsSuccessStatusCode)
            {
                return;
            }

            var raw = await response.Content.ReadAsStringAsync(cancellationToken);
            // A JSON body of null deserializes to null and becomes an empty list, which still
            // replaces the detected agents with nothing.
            var parsed = JsonSerializer.Deserialize<List<CloudAgentRow>>(raw, Json) ?? [];
            // Ready maps to true with state "ready", while not ready gives null rather than false,
            // with state "detected". Example: a row with Kind "x" and Ready false becomes
            // ConnectorAgent("x", version, online, null, "detected", null, null). A null Kind
            // becomes an empty string, so the Where drops that row after mapping.
            var cloudAgents = parsed
                .Select(r => new ConnectorAgent(
                    r.Kind ?? string.Empty,
                    r.Version,
                    r.Online,
                    r.Ready ? true : null,
                    r.Ready ? "ready" : "detected",
                    null,
                    null))
                .Where(a => !string.IsNullOrWhiteSpace(a.Kind))
                .ToList();
            status.SetDetectedAgents(cloudAgents);

            // Best-effort: refresh the account-level agent catalog too, which
            // doesn't depend on the tunnel like /agents does. An older Cloud
            // version without this endpoint just 404s and keeps the last known
            // catalog (if any).
            try
            {
                using var catalogResponse = await request.GetAsync($"{_options.CloudUrl.TrimEnd('/')}/api/connector/catalog", cancellationToken);
                if (catalogResponse.IsSuccessStatusCode)
                {
                    var catalogRaw = await catalogResponse.Content.ReadAsStringAsync(cancellationToken);
                    var catalogParsed = JsonSerializer.Deserialize<List<CloudCatalogRow>>(catalogRaw, Json) ?? [];
                    // Rows with a blank Id are dropped, and a blank Name falls back to the Id.
                    // Duplicates by Kind are removed ignoring case, keeping the first row, so ids
                    // "a" then "A" keep only "a". The result is sorted by display name.
                    var catalog = catalogParsed
                        .Where(r => !string.IsNullOrWhiteSpace(r.Id))
                        .Select(r => new ConnectorCatalogAgent(r.Id, string.IsNullOrWhiteSpace(r.Name) ? r.Id : r.Name))
                        .GroupBy(r => r.Kind, StringComparer.OrdinalIgnoreCase)
                        .Select(g => g.First())
                        .OrderBy(r => r.Name, StringComparer.CurrentCultureIgnoreCase)
                        .ToList();
                    status.SetCatalog(catalog);
                }
            }
            catch (Exception exception)
            {
                // A catalog failure is only logged and does not stop the summary request that
                // follows.
                logger.LogDebug("No se pudo refrescar el catálogo del Cloud: {Message}", exception.Message);
            }

            // Unlike the agents request, a failed summary request is skipped without returning, so
            // the refresh timestamp is still updated.
            using var summaryResponse = await request.GetAsync($"{_options.CloudUrl.TrimEnd('/')}/api/connector/summary", cancellationToken);
            if (summaryResponse.IsSuccessStatusCode)
            {
                var summaryRaw = await summaryResponse.Content.ReadAsStringAsync(cancellationToken);
                var summary = JsonSerializer.Deserialize<CloudSummaryRow>(summaryRaw, Json);
                if (summary is not null)
                {
                    // Machine, Team and Workspace are each optional, and a missing scope yields
                    // null counts and null lists. A null device Guid becomes an empty string for
                    // computers but a null DeviceId for team agents. The workspace lists come
                    // before the team device list, matching the constructor's argument order.
                    status.SetCloudSummary(new ConnectorCloudSummary(
                        summary.Devices,
                        summary.Agents,
                        summary.Projects,
                        summary.Sessions,
                        summary.Plan,
                        summary.PlanExpiresAt,
                        summary.Machine?.Devices,
                        summary.Machine?.Agents,
                        summary.Machine?.Projects,
                        summary.Machine?.Sessions,
                        summary.Team?.Devices,
                        summary.Team?.Agents,
                        summary.Team?.Projects,
                        summary.Team?.Sessions,
                        summary.CanViewTeam,
                        summary.Team?.AgentList?.Select(a => new ConnectorTeamAgent(a.Kind ?? string.Empty, a.Name ?? string.Empty, a.Device ?? string.Empty, a.Online, a.DeviceId?.ToString())).ToList(),
                        summary.Workspace?.Devices,
                        summary.Workspace?.Agents,
                        summary.Workspace?.Projects,
                        summary.Workspace?.Sessions,
                        summary.Workspace?.AgentList?.Select(a => new ConnectorTeamAgent(a.Kind ?? string.Empty, a.Name ?? string.Empty, a.Device ?? string.Empty, a.Online, a.DeviceId?.ToString())).ToList(),
                        summary.Workspace?.DeviceList?.Select(d => new ConnectorComputer(d.Id?.ToString() ?? string.Empty, d.Name ?? string.Empty, d.Online, d.AgentCount)).ToList(),
                        summary.Team?.DeviceList?.Select(d => new ConnectorComputer(d.Id?.ToString() ?? string.Empty, d.Name ?? string.Empty, d.Online, d.AgentCount)).ToList()));
                }
            }

            // Reached only when the agents request succeeded and no exception escaped the steps
            // above.
            _lastCloudAgentsRefresh = DateTimeOffset.UtcNow;
        }
        catch (Exception exception)
        {
            // Every exception, including timeouts and cancellation, is swallowed here, so callers
            // never see a refresh failure.
            logger.LogDebug("No se pudo refrescar la lista de agentes del Cloud: {Message}", exception.Message);
        }
    }

    /// <summary>
    /// Waits for the user to finish the browser flow, preferring the real-time
    /// SignalR connection and falling back to polling. Returns
    /// an empty identity when the pairing was cancelled or never finished.
    /// </summary>
    private async Task<PairingOutcome> WaitForPairingAsync(
        PairingStartResponse start,
        string machineName,
        CancellationToken cancellationToken)
    {
        // The poll interval is never below 2 seconds: IntervalSeconds 0 or 1 gives 2 seconds, and
        // 5 gives 5 seconds.
        var pollInterval = TimeSpan.FromSeconds(Math.Max(2, start.IntervalSeconds));
        // The semaphore starts at zero, so the wait in the loop lasts a full poll interval unless
        // a push event releases it and triggers an immediate poll.
        var signal = new SemaphoreSlim(0, 1);
        // The event handlers write cancelled and approvedAccount, and the polling loop reads them.
        var cancelled = false;
        PairingApprovedPayload? approvedAccount = null;

        PairingConnection? connection = null;

        try
        {
            connection = new PairingConnection(loggerFactory.CreateLogger<PairingConnection>());
            // Approval over SignalR only stores the account payload and wakes the loop; the
            // identity itself comes from the next poll.
            connection.Approved += payload =>
            {
                approvedAccount = payload;
                signal.Release();
                return Task.CompletedTask;
            };
            connection.Cancelled += () =>
            {
                cancelled = true;
                signal.Release();
                return Task.CompletedTask;
            };

            // If ConnectAsync throws, connection is already assigned, so the finally block still
            // disposes it.
            await connection.ConnectAsync(_options.CloudUrl, start.DeviceCode, cancellationToken);
        }
        catch (Exception exception)
        {
            // SignalR is an optimization; fall back to polling when it fails.
            logger.LogDebug("Pairing SignalR unavailable ({Message}); using polling fallback", exception.Message);
        }

        try
        {
            // When the token is cancelled the loop ends and falls through to a non-cancelled empty
            // outcome, not a user cancellation.
            while (!cancellationToken.IsCancellationRequested)
            {
                // A cancellation pushed over SignalR is checked before each poll and reported as
                // Cancelled.
                if (cancelled)
                {
                    return new PairingOutcome(null, true);
                }

                PairingPollResponse? poll;
                try
                {
                    poll = await pairing.PollAsync(
                        _options.CloudUrl,
                        new PairingPollRequest(start.DeviceCode, machineName, OsName(), Arch(), ConnectorVersion()),
                        cancellationToken);
                }
                catch (Exception exception)
                {
                    // A failed poll becomes null, which matches no case, so the loop waits for the
                    // next interval and tries again.
                    logger.LogWarning("Pairing poll failed: {Message}", exception.Message);
                    poll = null;
                }

                switch (poll?.Status)
                {
                    case "approved":
                        // An approval missing a token or a parseable machine id breaks out of the
                        // switch and keeps polling. Account fields come from the poll first and
                        // fall back to the SignalR payload.
                        if (poll.Token is not null && Guid.TryParse(poll.MachineId, out var machineId))
                        {
                            var accountName = poll.AccountName ?? approvedAccount?.AccountName;
                            var accountEmail = poll.AccountEmail ?? approvedAccount?.AccountEmail;
                            var planName = poll.PlanName ?? approvedAccount?.PlanName;
                            return new PairingOutcome(
                                new MachineIdentity(machineId, poll.Token, accountName, accountEmail, planName),
                                false,
                                accountName,
                                accountEmail,
                                planName);
                        }
                        break;
                    case "cancelled":
                        return new PairingOutcome(null, true);
                    case "expired":
                    // These statuses end the wait with no identity and without marking it
                    // cancelled. Any other status, or none, keeps polling.
                    case "invalid":
                    case "completed":
                        return new PairingOutcome(null, false);
                }

                try
                {
                    // The wait ends on a release or on timeout, and its result is ignored.
                    // Cancellation is swallowed so the loop condition ends the loop.
                    await signal.WaitAsync(pollInterval, cancellationToken);
                }
                catch (OperationCanceledException)
                {
                }
            }
        }
        finally
        {
            if (connection is not null)
            {
                // Disposal runs on every exit path, including early returns from inside the loop.
                await connection.DisposeAsync();
            }
        }

        // Reached only after the cancellation token has stopped the loop.
        return new PairingOutcome(null, false);
    }

    /// <summary>
    /// Result of the local approval wait: the stored identity plus the plan
    /// label the Cloud returned (so the UI can show it without guessing).
    /// </summary>
    private sealed record PairingOutcome(
        MachineIdentity? Identity,
        bool Cancelled,
        string? AccountName = null,
        string? AccountEmail = null,
        string? PlanName = null);

    /// <summary>
    /// Shape of one row returned by <c>GET /api/connector/agents</c>.
    /// </summary>
    private sealed record CloudAgentRow(
        string? Id,
        string? Kind,
        string? Version,
        bool Online,
        bool Ready);

    /// <summary>
    /// Shape of one row returned by <c>GET /api/connector/catalog</c>.
    /// </summary>
    private sealed record CloudCatalogRow(string? Id, string? Name);

    private sealed partial record CloudSummaryRow(
        int Devices,
        int Agents,
        int Projects,
        int Sessions,
        string? Plan,
        DateTimeOffset? PlanExpiresAt,
        CloudSummaryTeamRow? Machine,
        CloudSummaryTeamRow? Team,
        bool CanViewTeam,
        CloudSummaryTeamRow? Workspace);

    private sealed record CloudSummaryScopeRow(
        int Devices,
        int Agents,
        int Projects,
        int Sessions);

    /// <summary>
    /// Shared shape for the Machine, Team and Workspace scopes of the summary. Either list may be
    /// absent, which yields null lists in the status.
    /// </summary>
    private sealed record CloudSummaryTeamRow(
        int Devices,
        int Agents,
        int Projects,
        int Sessions,
        IReadOnlyList<CloudSummaryAgentRow>? AgentList,
        IReadOnlyList<CloudSummaryDeviceRow>? DeviceList);

    /// <summary>
    /// An entry of a scope's AgentList. A null Kind, Name or Device is turned into an empty string
    /// when mapped.
    /// </summary>
    private sealed record CloudSummaryAgentRow(
        string? Kind,
        string? Name,
        string? Device,
        System.Guid? DeviceId,
        bool Online);

    /// <summary>
    /// An entry of a scope's DeviceList. A null Id is mapped to an empty string.
    /// </summary>
    private sealed record CloudSummaryDeviceRow(
        System.Guid? Id,
        string? Name,
        bool Online,
        int AgentCount);
}
