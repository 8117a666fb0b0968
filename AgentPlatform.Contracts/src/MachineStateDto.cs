/*
 * Immutable record carrying a machine's status and optional last-seen time.
 */
namespace AgentPlatform.Contracts;

public sealed record MachineStateDto(
    Guid MachineId,
    string Status,
    DateTimeOffset? LastSeenUtc);
