/*
 * Immutable record summarizing one session for a recent-sessions list, pairing project and machine
 * ids with their names; omitted trailing arguments mean no agent, "Everyone" visibility and not
 * owner.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace AgentPlatform.Contracts;
public sealed record RecentSessionDto(
    Guid Id,
    string Title,
    string Status,
    string Outcome,
    Guid ProjectId,
    string ProjectName,
    Guid MachineId,
    string MachineName,
    DateTimeOffset UpdatedAt,
    string? Agent = null,
    string TeamVisibility = "Everyone",
    bool IsOwner = false);
