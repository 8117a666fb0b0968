/*
 * Decides whether the command in an AgentAdd payload may run. A payload with no command, or a
 * setting that requires no approval, is allowed at once. Otherwise the decision goes to the
 * ICommandApproval, and the answer is no when there is none, the token is already cancelled, or
 * the prompt throws.
 */
using AgentPlatform.Contracts;

namespace AgentPlatform.Connector;

/// <summary>
/// Applies the local approval rule for cloud-requested commands.
/// </summary>
public static class CustomCommandApproval
{
    public static async Task<bool> IsApprovedAsync(
        AgentAddCommandPayload payload,
        bool requireApproval,
        ICommandApproval? approval,
        string? accountEmail,
        string machineName,
        CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(payload.Command))
            return true;

        if (!requireApproval)
            return true;

        if (approval is null)
            return false;

        if (cancellationToken.IsCancellationRequested)
            return false;

        var request = new CommandApprovalRequest(
            payload.AgentKind,
            payload.Command,
            payload.Args ?? Array.Empty<string>(),
            payload.Env,
            accountEmail,
            machineName);

        // Every exception, cancellation included, maps to false, so a failing prompt can never
        // count as an approval.
        try
        {
            return await approval.ApproveAsync(request, cancellationToken);
        }
        catch (OperationCanceledException)
        {
            return false;
        }
        catch
        {
            return false;
        }
    }
}
