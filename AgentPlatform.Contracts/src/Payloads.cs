/// <summary>
/// Strongly-typed contracts for the JSON payloads carried by agent_events.
/// </summary>
namespace AgentPlatform.Contracts;

/// <summary>
/// Defines immutable positional records, one per kind of agent event, nested in a static holder so
/// callers name them as Payloads.X. Every event record derives from the abstract Payload, so one
/// Payload-typed value can hold any of them and be told apart with type patterns. FormOptionPayload
/// and FormFieldPayload do not derive from it and appear only nested inside FormRequestedFull.
/// Records compare by value, but list fields compare by reference.
/// </summary>
public static class Payloads
{
    // Session lifecycle
    public abstract record Payload;
    public sealed record SessionStarted(string Title, string ProjectExternalId, string Agent, string? Model) : Payload;
    public sealed record StatusChanged(string Status) : Payload;

    // Reasoning stream
    public sealed record ReasoningDelta(string MessageId, string Delta) : Payload;

    // Message streaming
    public sealed record MessageDelta(string MessageId, string Delta) : Payload;
    public sealed record MessageCompleted(string MessageId, string Text) : Payload;
    /// <summary>
    /// AuthorUserId and AuthorName default to null, so a message can be built from MessageId and
    /// Text alone.
    /// </summary>
    public sealed record UserMessage(string MessageId, string Text, Guid? AuthorUserId = null, string? AuthorName = null) : Payload;

    // Tool calls
    public sealed record ToolStarted(string CallId, string ToolName, string Input) : Payload;
    public sealed record ToolProgress(string CallId, string Metadata) : Payload;
    /// <summary>
    /// ExitCode is nullable, so a result without an exit code can still be recorded.
    /// </summary>
    public sealed record ToolCompleted(
        string CallId,
        string Result,
        int? ExitCode,
        IReadOnlyList<string> AffectedPaths) : Payload;
    public sealed record ToolFailed(string CallId, string Error) : Payload;

    // File / shell visibility
    public sealed record FileChanged(string Path, string ChangeType) : Payload;
    public sealed record CommandStarted(string ShellId, string Command, string Cwd) : Payload;
    public sealed record CommandCompleted(string ShellId, int? ExitCode) : Payload;

    // Usage / cost
    public sealed record UsageUpdated(long InputTokens, long OutputTokens, long ReasoningTokens, long CacheRead, long CacheWrite, decimal Cost) : Payload;
    /// <summary>
    /// Unlike UsageUpdated, this carries no cache read or write counts.
    /// </summary>
    public sealed record UsageSnapshot(long InputTokens, long OutputTokens, long ReasoningTokens, decimal Cost) : Payload;
    /// <summary>
    /// ContextSize and Cost may be null, while ContextTokens is always given.
    /// </summary>
    public sealed record UsageContext(long ContextTokens, long? ContextSize, decimal? Cost) : Payload;

    // Failure and recovery
    public sealed record ErrorPayload(string Message) : Payload;
    public sealed record Retry(int? Attempt, string Message) : Payload;
    public sealed record SessionCompleted(string Outcome, string? Error) : Payload;
    public sealed record SessionRenamed(string Title) : Payload;

    // Forms (single-question and multi-field)
    public sealed record FormRequested(string FormId, string Title, IReadOnlyList<string> Questions) : Payload;
    public sealed record FormOptionPayload(string Value, string Label, string Description);
    public sealed record FormFieldPayload(
        string Key,
        string Type,
        string Title,
        string Description,
        bool Required,
        bool Custom,
        IReadOnlyList<FormOptionPayload> Options);
    /// <summary>
    /// Carries typed fields with options, whereas FormRequested carries only plain question
    /// strings.
    /// </summary>
    public sealed record FormRequestedFull(string FormId, string Title, IReadOnlyList<FormFieldPayload> Fields) : Payload;
    /// <summary>
    /// Records only whether the form was cancelled and carries no answers.
    /// </summary>
    public sealed record FormResolved(string FormId, bool Cancelled) : Payload;

    // Permissions
    public sealed record PermissionRequested(
        string ExternalPermissionId,
        string Action,
        IReadOnlyList<string> Resources,
        string? SourceToolCallId,
        string? Message) : Payload;
    /// <summary>
    /// Reply is a free string, and nothing here limits it to a fixed set of values.
    /// </summary>
    public sealed record PermissionResolved(string ExternalPermissionId, string Reply) : Payload;
}
