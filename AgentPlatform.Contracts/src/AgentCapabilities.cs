using System.Text.Json.Serialization;

namespace AgentPlatform.Contracts;

/// <summary>
/// What an agent kind can do. Each flag says whether the feature is supported.
/// </summary>
public sealed record AgentCapabilities(
	bool Projects = true,
	bool Sessions = true,
	bool StreamingText = true,
	bool Reasoning = false,
	bool Tools = true,
	bool ToolProgress = false,
	bool ShellCommands = false,
	bool ReliableFileChangeEvents = false,
	bool Permissions = false,
	bool Interrupt = false,
	bool ResyncByRest = false,
	bool TokenUsage = false,
	bool Cost = false,
	bool Attachments = false,
	bool Forms = false,
	bool StatefulSessions = false,
	bool Compaction = false);
