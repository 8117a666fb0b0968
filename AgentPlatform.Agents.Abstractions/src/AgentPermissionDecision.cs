/*
 * Three decision values; declared order gives Approve, Always and Reject the underlying values 0,
 * 1 and 2.
 */
namespace AgentPlatform.Agents.Abstractions;
public enum AgentPermissionDecision
{
    Approve,
    Always,
    Reject,
}
