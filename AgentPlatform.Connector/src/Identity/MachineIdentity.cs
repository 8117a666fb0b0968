/*
 * Holds the machine's identifier and token, plus optional account details.
 */
namespace AgentPlatform.Connector.Identity;

public sealed record MachineIdentity(Guid MachineId, string Token, string? AccountName = null, string? AccountEmail = null, string? AccountPlan = null);
