namespace AgentPlatform.Contracts;

/// <summary>Maps agent stderr/exception text onto a canonical error kind.</summary>
public static class AgentErrorClassifier
{
    public static AgentErrorKind Classify(string? message)
    {
        if (string.IsNullOrWhiteSpace(message)) return AgentErrorKind.Unknown;
        var m = message.ToLowerInvariant();
        // Checks run in order and the first match wins, so "403 quota exceeded" is classified as
        // Authentication and not OutOfTokens.
        if (Code(m, "401") || Code(m, "403") || m.Contains("authentication") || m.Contains("unauthorized") ||
            m.Contains("invalid api key") || m.Contains("not logged in") || m.Contains("credentials"))
            return AgentErrorKind.Authentication;
        if (m.Contains("insufficient") || m.Contains("out of tokens") || m.Contains("quota") || m.Contains("billing") || m.Contains("payment"))
            return AgentErrorKind.OutOfTokens;
        if (Code(m, "429") || m.Contains("rate limit") || m.Contains("too many requests")) return AgentErrorKind.RateLimit;
        // Overloaded is checked before the 500-range codes, so "503 overloaded" maps to
        // ServerOverloaded.
        if (m.Contains("overloaded") || Code(m, "503") || Code(m, "529")) return AgentErrorKind.ServerOverloaded;
        if (Code(m, "500") || Code(m, "502") || m.Contains("internal server error")) return AgentErrorKind.InternalServerError;
        return AgentErrorKind.Unknown;
    }

    // A status code counts only as a number of its own, not as digits inside a longer one.
    private static bool Code(string m, string code) =>
        System.Text.RegularExpressions.Regex.IsMatch(m, $@"(?<!\d){code}(?!\d)");

    /// <summary>
    /// Which kinds are worth trying a DIFFERENT account over: the account-bound limits
    /// (rate limit, out of tokens). Everything else is retried or surfaced as is.
    /// </summary>
    public static bool IsRotatable(AgentErrorKind kind) =>
        kind is AgentErrorKind.RateLimit or AgentErrorKind.OutOfTokens;
}
