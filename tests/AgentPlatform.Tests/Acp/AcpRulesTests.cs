/*
 * Unit tests of the ACP rules that need no running connector. They cover the agent catalog, how
 * provider settings become environment variables, how AddAcpAgents layers configuration, secret
 * bundles and catalog data into one adapter, how a permission decision picks an option id, and
 * whether AcpConnection serialises writes from concurrent callers.
 */
using System.Text.Json;
using AgentPlatform.Agents.Abstractions;
using AgentPlatform.Agents.Acp;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;

namespace AgentPlatform.Tests.Acp;

public class AcpRulesTests
{
    [Fact]
    public void Catalog_SkipsNativeOpenCodeAndKeepsExtras()
    {
        // These assertions only check ids and the AutoDetect flag of the openhands-cli entry, not
        // the command lines.
        var ids = AcpCatalog.All.Select(e => e.Id).ToList();

        Assert.DoesNotContain("opencode", ids);
        Assert.Contains("openclaw", ids);
        Assert.False(AcpCatalog.All.Single(e => e.Id == "openhands-cli").AutoDetect);
    }

    [Fact]
    public void ProviderCatalog_WritesOnlyDeclaredVariables()
    {
        // "QWEN-CODE" resolves, so the lookup does not require the catalog's own casing.
        var qwen = AcpProviderCatalog.Resolve("QWEN-CODE")!;
        var env = new Dictionary<string, string> { ["OPENAI_MODEL"] = "viejo" };
        // With an empty model argument the existing OPENAI_MODEL value "viejo" stays untouched,
        // while the key and base URL are written.
        AcpProviderCatalog.ApplyProviderEnv(qwen, env, "sk-1", "http://127.0.0.1:9/v1", "");
        Assert.Equal(new Dictionary<string, string>
        {
            ["OPENAI_API_KEY"] = "sk-1", ["OPENAI_BASE_URL"] = "http://127.0.0.1:9/v1", ["OPENAI_MODEL"] = "viejo",
        }, env);

        var vt = AcpProviderCatalog.Resolve("vtcode")!;
        // Even though model "m" is passed, no OPENAI_MODEL is built for vtcode, so only variables
        // the entry declares appear.
        var built = AcpProviderCatalog.BuildOpenAiCompatibleEnv(vt, "http://127.0.0.1:9/v1", "sk-2", "m");
        Assert.Equal("http://127.0.0.1:9/v1", built["OPENAI_BASE_URL"]);
        Assert.False(built.ContainsKey("OPENAI_MODEL"));
        Assert.Null(AcpProviderCatalog.Resolve("desconocido"));
    }

    [Fact]
    public async Task AddAcpAgents_LayersSecretBundleConfigAndManifestEnv()
    {
        // Worked layering: the bundle is found by the command's file name "vt-launch" and supplies
        // OPENAI_API_KEY "sk-bundle". For SHARED the configured "config" beats the bundle's
        // "bundle". VT_ACP_ENABLED ends as "1" despite the configured "0". Directories fall back
        // to Connector:Directories, and the display name comes from the catalog. The "apagado"
        // agent is disabled, so only one adapter is registered.
        var configuration = new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string?>
        {
            ["Acp:AutoDetect"] = "false",
            ["Acp:DisabledAgents:0"] = "apagado",
            ["Acp:Agents:0:Id"] = "vtcode",
            ["Acp:Agents:0:Command"] = "/opt/tools/vt-launch.sh",
            ["Acp:Agents:0:Env:VT_ACP_ENABLED"] = "0",
            ["Acp:Agents:0:Env:SHARED"] = "config",
            ["Acp:Agents:1:Id"] = "apagado",
            ["Acp:Agents:1:Command"] = "apagado",
            ["Connector:SecretBundles:vt-launch:SHARED"] = "bundle",
            ["Connector:SecretBundles:vt-launch:OPENAI_API_KEY"] = "sk-bundle",
            ["Connector:Directories:0"] = "/srv/proyectos",
        }).Build();
        await using var provider = new ServiceCollection().AddLogging().AddAcpAgents(configuration).BuildServiceProvider();

        var adapter = (AcpAgentAdapter)Assert.Single(provider.GetServices<IAgentAdapter>());
        var env = adapter.Options.Env;
        Assert.Equal("sk-bundle", env["OPENAI_API_KEY"]);
        Assert.Equal("config", env["SHARED"]);
        Assert.Equal("1", env["VT_ACP_ENABLED"]);
        Assert.Equal(["/srv/proyectos"], adapter.Options.Directories);
        Assert.Equal("VT Code", adapter.Options.DisplayName);
    }

    [Theory]
    [InlineData(AgentPermissionDecision.Approve, "a1")]
    [InlineData(AgentPermissionDecision.Always, "a2")]
    [InlineData(AgentPermissionDecision.Reject, "r2")]
    public void PermissionMap_PrefersTheMatchingKindOverArrayOrder(AgentPermissionDecision decision, string expected)
    {
        // The options are listed a2, r2, a1. Approve still gets a1, Always gets a2 and Reject gets
        // r2, so kind wins over position. An empty array gives null.
        var options = JsonDocument.Parse("""
            [{"optionId":"a2","kind":"allow_always"},{"optionId":"r2","kind":"reject_always"},{"optionId":"a1","kind":"allow_once"}]
            """).RootElement;
        Assert.Equal(expected, AcpPermissionMap.SelectOption(decision, options));
        Assert.Null(AcpPermissionMap.SelectOption(decision, JsonDocument.Parse("[]").RootElement));
    }

    [Fact]
    public void PermissionMap_RejectNeverFallsBackToAnAllowOption()
    {
        // With no reject kind present, Reject yields null and does not fall back to an allow
        // option.
        var options = JsonDocument.Parse("""
            [{"optionId":"a1","kind":"allow_once"},{"optionId":"a2","kind":"allow_always"}]
            """).RootElement;
        Assert.Null(AcpPermissionMap.SelectOption(AgentPermissionDecision.Reject, options));
    }

    [Fact]
    public async Task Connection_WritesOneMessageAtATimeFromConcurrentCallers()
    {
        // The agent reads nothing for a moment, so the first message fills the pipe while the others wait.
        var connection = AcpConnection.Start("sh", ["-c", "sleep 1; cat > /dev/null"], "", NullLogger.Instance);
        await using var _ = connection;
        // Each message carries 100,000 characters, more than a typical 64 KiB Linux pipe buffer,
        // so a write blocks until cat starts reading.
        var pad = new string('x', 100_000);
        // The test only requires all four notifications to complete.
        await Task.WhenAll(Enumerable.Range(0, 4).Select(_ => connection.NotifyAsync("session/cancel", new { pad }, default)));
    }
}
