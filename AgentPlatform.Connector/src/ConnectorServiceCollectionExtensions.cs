/*
 * Builds the connector's dependency-injection setup from configuration. The sandbox guard, the
 * directory list and the bound connector options are created once, during registration, and every
 * agent adapter factory captures those same instances. Agent adapters are added as separate
 * IAgentAdapter singletons: one for each configured CLI agent, one for each native CLI found on
 * PATH, and one for OpenHands when a base URL is set. After that come HTTP clients, installers,
 * identity and E2EE stores, and the connector runner. The container creates those only when they
 * are first requested.
 */
using System;
using System.Linq;
using System.Net.Http;
using AgentPlatform.Agents.Acp;
using AgentPlatform.Agents.Abstractions;
using AgentPlatform.Agents.OpenCode;
using AgentPlatform.Connector.Cloud;
using AgentPlatform.Connector.Identity;
using AgentPlatform.Crypto;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace AgentPlatform.Connector;

public static class ConnectorServiceCollectionExtensions
{
    public static IServiceCollection AddConnectorCore(this IServiceCollection services, IConfiguration configuration)
    {
        services.AddOpenCodeAgent(configuration);
        // The guard is built at once, not resolved from the container, so the registered instance
        // and the one passed to each adapter below are the same object. A missing section falls
        // back to default options.
        var sandboxGuard = new SandboxGuard(
            configuration.GetSection("Connector:Sandbox").Get<SandboxOptions>() ?? new SandboxOptions());
        services.AddSingleton(sandboxGuard);
        var connectorOptions = configuration.GetSection(ConnectorOptions.SectionName).Get<ConnectorOptions>() ?? new ConnectorOptions();
        var connectorDirects = new ConnectorDirectories(connectorOptions.Directories);
        services.AddSingleton(connectorDirects);
        services.AddAcpAgents(configuration, connectorDirects.Items);
        // Each child section becomes its own adapter. The id falls back to the section key, so a
        // child named "aider" with no Id gets the id "aider". Children whose id or command is
        // blank are skipped without a message.
        foreach (var child in configuration.GetSection("Connector:CliAgents").GetChildren())
        {
            var id = child["Id"] ?? child.Key;
            var command = child["Command"] ?? string.Empty;
            if (string.IsNullOrWhiteSpace(id) || string.IsNullOrWhiteSpace(command))
                continue;
            var cliOptions = new CliAgentOptions
            {
                Id = id,
                DisplayName = child["DisplayName"] ?? id,
                Command = command,
                Args = child.GetSection("Args").GetChildren().Select(c => c.Value ?? string.Empty)
                    .Where(v => v.Length > 0).ToArray(),
                Directories = connectorDirects.Items,
            };
            // Each loop pass declares a new cliOptions, so every factory captures its own options.
            // Consumers of IEnumerable<IAgentAdapter> receive all of these adapters, but a single
            // IAgentAdapter resolution returns the last one registered.
            services.AddSingleton<IAgentAdapter>(sp => new CliAgentAdapter(
                cliOptions, sp.GetRequiredService<ILogger<CliAgentAdapter>>(),
                sandboxGuard, connectorOptions.ResolveForCommand(command)));
        }
        // First-class native CLI adapters registered only when the binary is on PATH.
        if (AcpCatalog.IsOnPath("claude"))
        {
            // PATH is checked only while this method runs, so a claude binary installed afterward
            // is not seen until registration happens again.
            var claudeOptions = new ClaudeNativeOptions
            {
                Id = "claude",
                DisplayName = "Claude Code",
                Directories = connectorDirects.Items,
                PermissionMode = connectorOptions.Claude.PermissionMode,
            };
            services.AddSingleton<IAgentAdapter>(sp => new ClaudeNativeAdapter(
                claudeOptions,
                sp.GetRequiredService<ILogger<ClaudeNativeAdapter>>(),
                sandboxGuard,
                connectorOptions.ResolveForCommand("claude")));
        }

        // Codex gets the sandbox mode and model from the bound options, alongside the shared
        // guard.
        if (AcpCatalog.IsOnPath("codex"))
        {
            var codexOptions = new CodexNativeOptions
            {
                Id = "codex",
                DisplayName = "OpenAI Codex",
                Directories = connectorDirects.Items,
                SandboxMode = connectorOptions.Codex.SandboxMode,
                Model = connectorOptions.Codex.Model,
            };
            services.AddSingleton<IAgentAdapter>(sp => new CodexNativeAdapter(
                codexOptions,
                sp.GetRequiredService<ILogger<CodexNativeAdapter>>(),
                sandboxGuard,
                connectorOptions.ResolveForCommand("codex")));
        }

        // Grok combines a permission mode and a model, the settings the Claude and Codex adapters
        // use one each.
        if (AcpCatalog.IsOnPath("grok"))
        {
            var grokOptions = new GrokNativeOptions
            {
                Id = "grok",
                DisplayName = "Grok Build",
                Directories = connectorDirects.Items,
                PermissionMode = connectorOptions.Grok.PermissionMode,
                Model = connectorOptions.Grok.Model,
            };
            services.AddSingleton<IAgentAdapter>(sp => new GrokNativeAdapter(
                grokOptions,
                sp.GetRequiredService<ILogger<GrokNativeAdapter>>(),
                sandboxGuard,
                connectorOptions.ResolveForCommand("grok")));
        }
        // The OpenHands REST adapter is registered only when a direct base URL is configured.
        var openHandsBaseUrl = configuration.GetValue<string?>("OpenHands:BaseUrl");
        // A whitespace-only URL counts as unset, so no OpenHands services are registered.
        if (!string.IsNullOrWhiteSpace(openHandsBaseUrl))
        {
            // The whole section is bound, but Directories is then overwritten with the connector's
            // list, whatever the configuration says.
            var openHandsOptions = configuration.GetSection("OpenHands").Get<OpenHandsOptions>() ?? new OpenHandsOptions();
            openHandsOptions.Directories = connectorDirects.Items;
            if (string.IsNullOrWhiteSpace(openHandsOptions.DisplayName))
                openHandsOptions.DisplayName = "OpenHands (Cloud/REST)";
            services.AddHttpClient("openhands");
            // The REST client is a singleton, so it keeps the single HttpClient it got from the
            // named factory for as long as the container lives.
            services.AddSingleton(sp => new OpenHandsRestClient(
                sp.GetRequiredService<IHttpClientFactory>().CreateClient("openhands"),
                openHandsOptions));
            services.AddSingleton<IAgentAdapter>(sp => new OpenHandsAdapter(
                openHandsOptions,
                sp.GetRequiredService<OpenHandsRestClient>(),
                sp.GetRequiredService<ILogger<OpenHandsAdapter>>()));
        }
        services.Configure<ConnectorOptions>(configuration.GetSection(ConnectorOptions.SectionName));
        services.Configure<E2eeOptions>(configuration.GetSection(E2eeOptions.SectionName));
        services.AddHttpClient(PairingClient.HttpClientName);
        // ACP registry and binary acquisition share one named HTTP client with a
        // generous timeout for large downloads.
        services.AddHttpClient("acp-registry", client => client.Timeout = TimeSpan.FromMinutes(10));
        // The registry URL may be null, and it is passed through unchanged.
        services.AddSingleton(sp => new AcpBinaryInstaller(
            sp.GetRequiredService<IHttpClientFactory>().CreateClient("acp-registry"),
            sp.GetRequiredService<ILogger<AcpBinaryInstaller>>(),
            configuration.GetValue<string?>("Acp:RegistryUrl")));
        // This shares the "acp-registry" client and its ten-minute timeout.
        services.AddSingleton(sp => new PackageRunnerInstaller(
            sp.GetRequiredService<IHttpClientFactory>().CreateClient("acp-registry"),
            sp.GetRequiredService<ILogger<PackageRunnerInstaller>>()));
        // The singletons from here on are built lazily by the container from their constructor
        // dependencies, so their order in this list does not affect when they are resolved.
        services.AddSingleton<MachineIdentityStore>();
        services.AddSingleton<ICommandApproval, ConsoleCommandApproval>();
        services.AddSingleton<IDeviceApproval, ConsoleDeviceApproval>();
        services.AddSingleton<E2eeDevicePinStore>();
        services.AddSingleton<E2eeDeviceStore>();
        services.AddSingleton<E2eeSessionKeyManager>();
        services.AddSingleton<PairingClient>();
        services.AddSingleton<CloudConnection>();
        services.AddSingleton<ConnectorStatus>();
        services.AddSingleton<LocalHistoryStore>();
        services.AddSingleton<ConnectorRunner>();
        return services;
    }
}
