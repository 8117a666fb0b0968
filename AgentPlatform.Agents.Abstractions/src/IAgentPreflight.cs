/*
 * Contract for an asynchronous check of a directory that reports its outcome as an
 * AgentPreflightResult.
 */
namespace AgentPlatform.Agents.Abstractions;
public interface IAgentPreflight
{
    Task<AgentPreflightResult> PreflightAsync(string directory, CancellationToken cancellationToken);
}
