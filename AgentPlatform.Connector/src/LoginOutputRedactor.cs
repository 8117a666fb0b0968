using System.Text.RegularExpressions;

namespace AgentPlatform.Connector;

/// <summary>
/// Strips secrets from a login command's output before it leaves the machine: bearer tokens,
/// key=value secrets, API keys and long token-like strings.
/// </summary>
public static partial class LoginOutputRedactor
{
    private const string Mask = "[redactado]";

    public static string Redact(string text)
    {
        if (string.IsNullOrEmpty(text)) return text;
        text = BearerRx().Replace(text, "$1 " + Mask);
        text = AssignmentRx().Replace(text, "$1$2" + Mask);
        text = ApiKeyRx().Replace(text, Mask);
        return TokenRx().Replace(text, m => m.Value.Contains("://") ? m.Value : Mask);
    }

    [GeneratedRegex(@"\b(Bearer|Basic)\s+[A-Za-z0-9\-._~+/=]+", RegexOptions.IgnoreCase)]
    private static partial Regex BearerRx();

    [GeneratedRegex(@"\b([A-Za-z_]*(?:token|secret|password|passwd|api[_-]?key|apikey)[A-Za-z_]*)(\s*[:=]\s*)[""']?[^\s""',;]+", RegexOptions.IgnoreCase)]
    private static partial Regex AssignmentRx();

    [GeneratedRegex(@"\b(?:sk|pk|rk|ghp|gho|xox[abp])[-_][A-Za-z0-9\-_]{16,}")]
    private static partial Regex ApiKeyRx();

    [GeneratedRegex(@"\S*[A-Za-z0-9_\-]{40,}\S*")]
    private static partial Regex TokenRx();
}
