using System.Collections.Generic;

namespace AgentPlatform.Contracts;

public sealed record AgentLoginCommandPayload(string AgentKind);

/// <summary>
/// Create defaults to false, so a payload that omits it leaves the flag off.
/// </summary>
public sealed record AddProjectCommandPayload(string Path, bool Create = false);

public sealed record MeasureAgentCommandPayload(string AgentKind);

public sealed record TestAgentCommandPayload(string AgentKind, string Prompt);

public sealed record AcceptAgentLicenseCommandPayload(string AgentKind);

/// <summary>
/// Null Kinds is the default and is a distinct value from an empty list; the code shown gives no
/// further meaning to either.
/// </summary>
public sealed record DetectAgentsCommandPayload(IReadOnlyList<string>? Kinds = null);

public sealed record ConfigureOpenHandsCommandPayload(string BaseUrl, string ApiKey, string? DisplayName = null, string? Repository = null);

public sealed record SetAgentProviderCommandPayload(string AgentKind, string ApiKey, string BaseUrl, string Model);

public sealed record CancelAgentInstallCommandPayload(string AgentKind);

/// <summary>
/// The connector's answer to a command (<c>command.result</c>): CommandId echoes the command, and
/// MessageId lets the hub confirm the optimistic message of a sendPrompt.
/// </summary>
public sealed record CommandResultPayload(string CommandId, bool Success, string? Error, Guid? SessionId = null, Guid? MessageId = null);
