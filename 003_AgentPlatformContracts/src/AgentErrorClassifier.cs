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
        if (m.Contains("401") || m.Contains("403") || m.Contains("authentication") || m.Contains("unauthorized") ||
            m.Contains("invalid api key") || m.Contains("not logged in") || m.Contains("credentials"))
            return AgentErrorKind.Authentication;
        if (m.Contains("insufficient") || m.Contains("out of tokens") || m.Contains("quota") || m.Contains("billing") || m.Contains("payment"))
            return AgentErrorKind.OutOfTokens;
        if (m.Contains("429") || m.Contains("rate limit") || m.Contains("too many requests")) return AgentErrorKind.RateLimit;
        // Overloaded is checked before the 500-range codes, so "503 overloaded" maps to
        // ServerOverloaded.
        if (m.Contains("overloaded") || m.Contains("503") || m.Contains("529")) return AgentErrorKind.ServerOverloaded;
        if (m.Contains("500") || m.Contains("502") || m.Contains("internal server error")) return AgentErrorKind.InternalServerError;
        return AgentErrorKind.Unknown;
    }

    /// <summary>
    /// Which kinds are worth trying a DIFFERENT account over: the account-bound limits
    /// (rate limit, out of tokens). Everything else is retried or surfaced as is.
    /// </summary>
    public static bool IsRotatable(AgentErrorKind kind) =>
        kind is AgentErrorKind.RateLimit or AgentErrorKind.OutOfTokens;
}
