namespace AgentPlatform.Connector;

/// <summary>Confirms a Local command with the Local Machine User.</summary>
public interface ICommandApproval
{
    Task<bool> ApproveAsync(CommandApprovalRequest request, CancellationToken cancellationToken = default);
}
