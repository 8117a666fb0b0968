namespace AgentPlatform.Connector;

/// <summary>One row of the machine agent catalog (an agent this machine can run, installed or not).</summary>
public sealed record ConnectorCatalogAgent(string Kind, string Name);
