using System;
using System.Collections.Generic;
using System.Linq;
using AgentPlatform.Agents.Abstractions;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace AgentPlatform.Agents.Acp;

public static class AcpServiceCollectionExtensions
{
    /// <summary>
    /// Registra el adaptador genérico ACP. Agentes declarados en la sección
    /// <c>Acp:Agents</c> (cada uno con Id, DisplayName, Command y Args), más los
    /// del catálogo detectados en el PATH que no estén ya registrados.
    /// </summary>
    public static IServiceCollection AddAcpAgents(
        this IServiceCollection services,
        IConfiguration configuration,
        List<string>? sharedDirectories = null)
    {
        services.Configure<AcpOptions>(configuration.GetSection(AcpOptions.SectionName));
        services.AddSingleton<AcpEventNormalizer>();

        var section = configuration.GetSection(AcpOptions.SectionName);
        // Disabled ids are matched case-insensitively against both configured and detected agents;
        // blank entries are ignored.
        var disabled = new HashSet<string>(
            section.GetSection("DisabledAgents").GetChildren().Select(c => c.Value ?? string.Empty).Where(v => v.Length > 0),
            StringComparer.OrdinalIgnoreCase);

        // An explicit sharedDirectories argument wins entirely over the Connector:Directories
        // section, even when it is an empty list.
        var sharedDirs = sharedDirectories
            ?? configuration.GetSection("Connector:Directories").GetChildren()
                .Select(c => c.Value ?? string.Empty).Where(v => v.Length > 0).ToList();

        // Pre-resuelve las credenciales UNA vez para todos los agentes.
        var bundles = AcpEnvResolver.ReadSecretBundles(configuration);

        var registered = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // 1) Agentes declarados explícitamente en configuración.
        foreach (var entry in section.GetSection("Agents").GetChildren())
        {
            var agentDirs = entry.GetSection("Directories").GetChildren()
                .Select(c => c.Value ?? string.Empty).Where(v => v.Length > 0).ToList();

            // A missing Id falls back to the section key, so the key doubles as the id for short
            // entries.
            var entryId = entry["Id"] ?? entry.Key;
            if (disabled.Contains(entryId)) continue;

            var catalogEntry = AcpCatalog.All
                .FirstOrDefault(e => string.Equals(e.Id, entryId, StringComparison.OrdinalIgnoreCase));
            var options = new AcpAgentOptions
            {
                Id = entryId,
                DisplayName = entry["DisplayName"] ?? catalogEntry?.DisplayName ?? entry.Key,
                Command = entry["Command"] ?? string.Empty,
                Args = entry.GetSection("Args").GetChildren().Select(c => c.Value ?? string.Empty).ToArray(),
                Directories = agentDirs.Count > 0 ? agentDirs : sharedDirs,
                // Capas de entorno: secretos ← config.
                Env = AcpEnvResolver.MergeEnv(
                    AcpEnvResolver.ResolveBundle(bundles, entry["Id"] ?? entry.Key, entry["Command"] ?? string.Empty),
                    AcpEnvResolver.ReadEnv(entry)),
            };

            // Defaults seguros por agente conocido, aplicados encima del entorno configurado.
            foreach (var kv in AcpKnownEnv.For(options.Id))
                options.Env[kv.Key] = kv.Value;

            // Entries without a command are skipped and not marked registered, so auto-detection
            // can still add the catalogue agent with the same id.
            if (!string.IsNullOrWhiteSpace(options.Command))
            {
                registered.Add(options.Id);
                Register(services, options);
            }
        }

        // 2) Agentes del catálogo con autodetección en el PATH, en el orden del catálogo.
        if (!(bool.TryParse(section["AutoDetect"], out var autoDetect) && !autoDetect))
        {
            foreach (var entry in AcpCatalog.All)
            {
                // Configured agents take precedence: an id already registered in step 1 is never
                // added a second time from the catalogue.
                if (!entry.AutoDetect || disabled.Contains(entry.Id) || registered.Contains(entry.Id)) continue;
                if (!AcpCatalog.IsOnPath(entry.Command)) continue;

                Register(services, new AcpAgentOptions
                {
                    Id = entry.Id,
                    DisplayName = entry.DisplayName,
                    Command = entry.Command,
                    Args = entry.Args,
                    Directories = sharedDirs,
                    Env = MergeKnownEnv(entry.Id, AcpEnvResolver.ResolveBundle(bundles, entry.Id, entry.Command)),
                });
            }
        }

        return services;
    }

    /// <summary>Aplica los defaults seguros por agente sobre un entorno y lo devuelve.</summary>
    private static Dictionary<string, string> MergeKnownEnv(string id, Dictionary<string, string> env)
    {
        // Known defaults overwrite resolved secrets with the same key, matching the order used for
        // configured agents.
        foreach (var kv in AcpKnownEnv.For(id)) env[kv.Key] = kv.Value;
        return env;
    }

    private static void Register(IServiceCollection services, AcpAgentOptions options)
    {
        // Each call registers one more IAgentAdapter singleton, so every agent shows up when
        // resolving IEnumerable<IAgentAdapter>.
        services.AddSingleton<IAgentAdapter>(sp => new AcpAgentAdapter(
            options,
            sp.GetRequiredService<AcpEventNormalizer>(),
            sp.GetRequiredService<ILogger<AcpAgentAdapter>>()));
    }
}
