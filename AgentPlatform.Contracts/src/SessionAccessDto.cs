/*
 * Immutable per-session permission flags; owner fields and the team flag default to null and false
 * when omitted.
 */
namespace AgentPlatform.Contracts;

public sealed record SessionAccessDto(
    bool CanViewMachine,
    bool CanViewProject,
    bool CanViewSession,
    bool CanChat,
    bool CanApprovePermissions,
    Guid? OwnerUserId = null,
    string? OwnerName = null,
    bool IsTeamSession = false);
