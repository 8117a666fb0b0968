/*
 * Immutable record holding one snapshot of the connector's status: state, machine, account,
 * pairing code and expiry, agent status and authentication, pending update, agent lists and cloud
 * summary. Properties are init-only, so a changed snapshot is made with a with expression, and
 * record equality compares the lists by reference, not by contents.
 */
namespace AgentPlatform.Connector;

public sealed record ConnectorSnapshot
{
    public ConnectorState State { get; init; }
    public string? MachineName { get; init; }
    public string? Os { get; init; }
    public string? AccountName { get; init; }
    public string? AccountEmail { get; init; }
    public string? AccountPlan { get; init; }
    public string? PairingCode { get; init; }
    public DateTimeOffset? PairingExpiresAt { get; init; }
    public bool AgentOnline { get; init; }
    public string? AgentKind { get; init; }
    public string? AgentVersion { get; init; }
    public int ProjectCount { get; init; }
    public bool IsDiscoveryRunning { get; init; }
    /// <summary>
    /// Nullable, so an unset value stays distinct from an explicit false.
    /// </summary>
    public bool? AgentAuthenticated { get; init; }
    public string? AgentAuthState { get; init; }
    public string? AgentAuthReason { get; init; }
    public string? AgentAuthLoginCommand { get; init; }
    public string? UpdateUrl { get; init; }
    public string? UpdateVersion { get; init; }
    public string? UpdateSha256 { get; init; }
    public bool UpdateRequired { get; init; }
    /// <summary>
    /// The list properties start as empty collections, so unset ones are empty rather than null.
    /// </summary>
    public IReadOnlyList<ConnectorAgent> Agents { get; init; } = [];
    public IReadOnlyList<ConnectorCatalogAgent> Catalog { get; init; } = [];
    public IReadOnlyList<ConnectorAgent> DetectedAgents { get; init; } = [];
    public ConnectorCloudSummary? CloudSummary { get; init; }
}
