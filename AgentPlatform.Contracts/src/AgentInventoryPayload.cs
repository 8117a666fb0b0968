namespace AgentPlatform.Contracts;

/// <summary>
/// Broadcast by node on connect: which agent kinds it can run.
/// </summary>
public sealed record AgentInventoryPayload(IReadOnlyList<string> Kinds);
