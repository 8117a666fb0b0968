/*
 * Checks how ConnectorOptions.ResolveForCommand finds a secret bundle. It tries the command itself
 * first, then the command's file name, and returns an empty result when neither matches.
 */
using AgentPlatform.Connector;

namespace AgentPlatform.Tests.Connector;

public class AgentRulesTests
{
    [Fact]
    public void SecretBundles_AreFoundByCommandThenByItsFileName()
    {
        var options = new ConnectorOptions
        {
            SecretBundles = new(StringComparer.Ordinal)
            {
                ["claude"] = new() { ["ANTHROPIC_API_KEY"] = "a" },
                ["/opt/bin/custom-agent"] = new() { ["TOKEN"] = "exacto" },
                ["Custom-Agent"] = new() { ["TOKEN"] = "por-nombre" },
            },
        };

        // The dictionary uses ordinal keys, yet "CLAUDE" finds "claude", so the resolver itself
        // ignores case.
        Assert.Equal("a", options.ResolveForCommand("CLAUDE")["ANTHROPIC_API_KEY"]);
        // Surrounding spaces are trimmed before the exact-path match.
        Assert.Equal("exacto", options.ResolveForCommand(" /opt/bin/custom-agent ")["TOKEN"]);
        // No exact match exists, so "custom-agent.sh" falls back to its file name without
        // extension and matches "Custom-Agent".
        Assert.Equal("por-nombre", options.ResolveForCommand("/usr/local/bin/custom-agent.sh")["TOKEN"]);
        Assert.Empty(options.ResolveForCommand("codex"));
        Assert.Empty(options.ResolveForCommand(""));
    }
}
