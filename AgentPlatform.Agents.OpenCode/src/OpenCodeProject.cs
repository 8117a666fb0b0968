using System.Text.Json.Serialization;

namespace AgentPlatform.Agents.OpenCode;

/// <summary>One entry of the OpenCode server's project list; Path is the project's worktree.</summary>
public sealed record OpenCodeProject(string Id, [property: JsonPropertyName("worktree")] string? Path);
