/*
 * Command records for removing an agent kind or requesting session history.
 */
namespace AgentPlatform.Contracts;

public sealed record RemoveAgentCommandPayload(string AgentKind);

public sealed record GetHistoryCommandPayload(
    Guid? SessionId,
    string SessionExternalId,
    string? AgentKind = null);
