/*
 * Records carried between parts of the platform: an agent event with its session, sequence number,
 * kind, JSON payload and optional encrypted envelope, and a machine with its agent instances,
 * permission flags and optional team-sharing settings.
 */
using AgentPlatform.Crypto;
using System.Text.Json;

namespace AgentPlatform.Contracts;

public sealed record AgentEvent(
    string EventId,
    string SessionId,
    long Seq,
    DateTimeOffset Timestamp,
    AgentEventKind Kind,
    bool Durable,
    JsonElement Payload,
    EncryptedEnvelope? Envelope = null);

public sealed record MachineDto(
    Guid Id,
    string Name,
    string Os,
    string Status,
    DateTimeOffset? LastSeenUtc,
    IReadOnlyList<AgentInstanceDto> Agents,
    string? Nickname = null,
    Guid OwnerUserId = default,
    bool CanViewMachine = true,
    bool CanViewProjects = true,
    bool CanViewSessions = true,
    bool CanChat = false,
    bool CanApprovePermissions = false,
    string? DefaultProjectRoot = null,
    bool IsTeamShared = false,
    bool IsMachineOwner = false,
    MachineTeamSharingDto? TeamSharing = null)
{
    /// <summary>
    /// Falls back to Name when Nickname is null, empty or only whitespace, so a Nickname of "  "
    /// still shows Name.
    /// </summary>
    public string DisplayName => string.IsNullOrWhiteSpace(Nickname) ? Name : Nickname!;
}

public sealed record MachineTeamSharingDto(
    string ViewMachines,
    string ViewProjects,
    string ViewSessions,
    string Execute,
    string ApprovePermissions);
