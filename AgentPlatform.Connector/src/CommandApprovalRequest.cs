/*
 * Holds what an approver is shown for a requested command, and builds display strings for the
 * command line and the sorted environment variable names.
 */
namespace AgentPlatform.Connector;

public sealed record CommandApprovalRequest(
    string AgentKind,
    string Command,
    IReadOnlyList<string> Args,
    IReadOnlyDictionary<string, string> Environment,
    string? AccountEmail,
    string MachineName)
{
    public string CommandLine => Args.Count == 0
        ? Command
        : $"{Command} {string.Join(' ', Args.Select(QuoteIfNeeded))}";

    public string EnvironmentKeys =>
        Environment?.Count > 0
            ? string.Join(", ", Environment.Keys.OrderBy(k => k, StringComparer.OrdinalIgnoreCase))
            : string.Empty;

    private static string QuoteIfNeeded(string value)
    {
        // Only a space triggers quoting, so the argument a b becomes "a b" and every other
        // argument is left as it is.
        return value.Contains(' ') ? $"\"{value}\"" : value;
    }
}
