using AgentPlatform.Connector.Identity;

namespace AgentPlatform.Connector;

public sealed partial class ConnectorRunner
{
    private sealed partial record CloudSummaryRow;

    /// <summary>
    /// Counts only, with no agent or device lists, unlike the team row, which carries both lists
    /// beside its totals.
    /// </summary>
    private sealed record CloudSummaryScopeRow(
        int Devices,
        int Agents,
        int Projects,
        int Sessions);

    private sealed record CloudSummaryTeamRow(
        int Devices,
        int Agents,
        int Projects,
        int Sessions,
        IReadOnlyList<CloudSummaryAgentRow> AgentList,
        IReadOnlyList<CloudSummaryDeviceRow> DeviceList);

    private sealed record CloudSummaryAgentRow(
        string Kind,
        string Name,
        string Device,
        bool Online,
        Guid? DeviceId);

    /// <summary>
    /// Id is nullable, so a device row can exist without a cloud identifier.
    /// </summary>
    private sealed record CloudSummaryDeviceRow(
        Guid? Id,
        string Name,
        bool Online,
        int AgentCount);

    /// <summary>
    /// Cancelled marks a pairing the user abandoned; PlanName defaults to null when the account
    /// reports no plan.
    /// </summary>
    private sealed record PairingOutcome(
        MachineIdentity Identity,
        bool Cancelled,
        string AccountName,
        string AccountEmail,
        string? PlanName = null);
}
