/*
 * Immutable records carry connector cloud usage totals and plan details, with optional
 * per-machine, team and workspace breakdowns plus lists of agents and computers.
 */
using System;
using System.Collections.Generic;

namespace AgentPlatform.Connector;

/// <summary>
/// Only the four totals and Plan are required; every scoped count and list defaults to null and
/// CanViewTeam to false, so an absent breakdown stays distinguishable from zero.
/// </summary>
public sealed record ConnectorCloudSummary(
    int Devices,
    int Agents,
    int Projects,
    int Sessions,
    string Plan,
    DateTimeOffset? PlanExpiresAt = null,
    int? MachineDevices = null,
    int? MachineAgents = null,
    int? MachineProjects = null,
    int? MachineSessions = null,
    int? TeamDevices = null,
    int? TeamAgents = null,
    int? TeamProjects = null,
    int? TeamSessions = null,
    bool CanViewTeam = false,
    IReadOnlyList<ConnectorTeamAgent>? TeamAgentList = null,
    int? WorkspaceDevices = null,
    int? WorkspaceAgents = null,
    int? WorkspaceProjects = null,
    int? WorkspaceSessions = null,
    IReadOnlyList<ConnectorTeamAgent>? WorkspaceAgentList = null,
    IReadOnlyList<ConnectorComputer>? WorkspaceComputerList = null,
    IReadOnlyList<ConnectorComputer>? TeamComputerList = null);

/// <summary>
/// DeviceId is optional and defaults to null.
/// </summary>
public sealed record ConnectorTeamAgent(
    string Kind,
    string Name,
    string Device,
    bool Online,
    string? DeviceId = null);

/// <summary>
/// As a positional record, equality compares all four values.
/// </summary>
public sealed record ConnectorComputer(string Id, string Name, bool Online, int AgentCount);
