/*
 * Defines the contract an agent integration implements so callers can probe it, check and start
 * login, list and create sessions, send prompts, switch models and modes, interrupt work, stream
 * events, and answer pending permission and form requests. Every asynchronous method takes a
 * CancellationToken, and every member except HasActiveShells has no body, so each implementation
 * must supply it.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using AgentPlatform.Contracts;

namespace AgentPlatform.Agents.Abstractions;

public interface IAgentAdapter
{
    string Kind { get; }
    AgentCapabilities Capabilities { get; }
    Task<AgentHandshake> ProbeAsync(CancellationToken cancellationToken);
    Task<AgentAuthStatus> GetAuthStatusAsync(CancellationToken cancellationToken);
    Task<AgentLoginResult> BeginLoginAsync(CancellationToken cancellationToken);
    Task<IReadOnlyList<ProjectRef>> ListProjectsAsync(CancellationToken cancellationToken);
    Task<IReadOnlyList<SessionRef>> ListSessionsAsync(SessionQuery query, CancellationToken cancellationToken);
    Task<SessionRef> CreateSessionAsync(CreateSessionRequest request, CancellationToken cancellationToken);
    Task SendPromptAsync(string sessionId, PromptInput prompt, CancellationToken cancellationToken);
    Task SetModelAsync(string sessionId, string providerId, string modelId, string? variant, CancellationToken cancellationToken);
    Task<IReadOnlyList<AgentMode>> ListModesAsync(CancellationToken cancellationToken);
    Task SetModeAsync(string sessionId, string modeId, CancellationToken cancellationToken);
    Task<IReadOnlyList<ModelInfo>> ListModelsAsync(CancellationToken cancellationToken);
    Task InterruptAsync(string sessionId, CancellationToken cancellationToken);
    /// <summary>
    /// Returns an asynchronous sequence, so events arrive as the consumer enumerates it rather than
    /// as one completed list.
    /// </summary>
    IAsyncEnumerable<AgentEvent> StreamEventsAsync(EventStreamOptions options, CancellationToken cancellationToken);
    Task<IReadOnlyList<string>> ListActiveSessionIdsAsync(CancellationToken cancellationToken);
    Task<SessionSnapshot> GetSnapshotAsync(string sessionId, CancellationToken cancellationToken);
    /// <summary>
    /// Unlike GetSnapshotAsync, this takes an optional project directory; both return the same
    /// SessionSnapshot shape.
    /// </summary>
    Task<SessionSnapshot> LoadSessionAsync(string sessionId, string? projectDirectory, CancellationToken cancellationToken);
    Task<IReadOnlyList<AgentPermissionRequest>> ListPendingPermissionsAsync(string sessionId, string? directory, CancellationToken cancellationToken);
    Task ReplyPermissionAsync(string sessionId, string permissionId, AgentPermissionDecision decision, string? directory, CancellationToken cancellationToken);
    Task<IReadOnlyList<AgentFormRequest>> ListPendingFormsAsync(CancellationToken cancellationToken);
    /// <summary>
    /// The form answer is passed as one JSON string rather than as a typed object.
    /// </summary>
    Task ReplyFormAsync(string sessionId, string formId, string answerJson, string? directory, CancellationToken cancellationToken);
    Task<IReadOnlyList<AgentPermissionPolicy>> GetPermissionPolicyAsync(string? directory, CancellationToken cancellationToken);
    /// <summary>
    /// This default implementation returns false, so an adapter that does not override it reports
    /// no active shells for any session.
    /// </summary>
    bool HasActiveShells(string sessionId) => false;
}
