/*
 * Contract for asynchronously asking whether a session in a directory has pending shells.
 */
namespace AgentPlatform.Agents.Abstractions;

public interface IPendingShellProbe
{
    Task<bool> HasPendingShellsAsync(string sessionId, string directory, CancellationToken cancellationToken);
}
