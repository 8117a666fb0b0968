/*
 * Immutable records describing plan options, prompt attachments, agent instances and their
 * authentication state; as records they compare by value.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace AgentPlatform.Contracts;

/// <summary>
/// Callers that omit MaxConcurrentDevices get a limit of one device.
/// </summary>
public sealed record PlanOptionDto(string Key, string DisplayName, decimal MonthlyUsd, int MaxMachines,
    int MaxProjects, int MaxConcurrentSessions, int MaxUsers, bool SharedPool, int MaxConcurrentDevices = 1);

public sealed record PromptAttachmentDto(string Name, string Mime, string Base64);
/// <summary>
/// If not given, Auth is null, Validated is true and UserAdded is false.
/// </summary>
public sealed record AgentInstanceDto(Guid Id, string Kind, string Version, string Status,
    AgentCapabilities Capabilities, IReadOnlyList<ModelInfoDto> Models, IReadOnlyList<ProjectDto> Projects,
    AgentAuthDto? Auth = null, bool Validated = true, bool UserAdded = false);

public sealed record AgentAuthDto(bool Authenticated, string State, string? Reason, string? LoginCommand,
    IReadOnlyList<string> Providers);
