/*
 * Immutable outcome of a preflight check: Blocked builds failures with Ok false and a status and
 * detail, while Ready is the shared success value.
 */
namespace AgentPlatform.Agents.Abstractions;

public sealed record AgentPreflightResult(
    bool Ok,
    string Status,
    string? Detail,
    string? Reply = null)
{
    public static AgentPreflightResult Blocked(string status, string detail, string? reply = null) =>
        new(Ok: false, Status: status, Detail: detail, Reply: reply);
    /// <summary>
    /// Single shared instance whose Ok is true, status is "ready", and Detail and Reply are null.
    /// </summary>
    public static readonly AgentPreflightResult Ready = new(Ok: true, Status: "ready", Detail: null);
}
