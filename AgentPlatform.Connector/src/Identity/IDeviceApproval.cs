namespace AgentPlatform.Connector.Identity;

/// <summary>Asks whether an enrollment request may be approved.</summary>
public interface IDeviceApproval
{
    Task<bool> ApproveAsync(DeviceApprovalRequest request, CancellationToken cancellationToken = default);
}
