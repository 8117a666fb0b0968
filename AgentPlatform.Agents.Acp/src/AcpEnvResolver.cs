/*
 * Builds the environment variables given to an agent process from configuration. ReadSecretBundles
 * reads each Connector:SecretBundles child into a map from bundle name to variables, and ReadEnv
 * reads the Env children of one section. ResolveBundle picks one bundle by id, then by command,
 * then by the command's file name, and MergeEnv lays that bundle over a base environment. Every
 * dictionary built here compares keys without regard to case.
 */
using Microsoft.Extensions.Configuration;

namespace AgentPlatform.Agents.Acp;

/// <summary>
/// Resuelve credenciales de ACP: VARIABLES de entorno inyectadas al spawn, leídas
/// del <b>conector</b> (<c>Connector:SecretBundles:&lt;id&gt;:&lt;VAR&gt;</c>).
/// </summary>
internal static class AcpEnvResolver
{
    /// <summary>Lee todos los bundles de secrets del conector.</summary>
    public static Dictionary<string, Dictionary<string, string>> ReadSecretBundles(IConfiguration configuration)
    {
        // Case-insensitive keys let bundle lookups by id, command or file name match regardless of
        // case.
        var map = new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);
        foreach (var section in configuration.GetSection("Connector:SecretBundles").GetChildren())
        {
            var inner = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var child in section.GetChildren())
            {
                // Children whose Value is null, such as nested sections, are skipped, so only flat
                // key/value entries become variables.
                if (!string.IsNullOrWhiteSpace(child.Key) && child.Value is not null)
                {
                    inner[child.Key] = child.Value;
                }
            }
            // Empty bundles are left out, so ResolveBundle cannot match them and moves on to the
            // next candidate key.
            if (inner.Count > 0 && !string.IsNullOrWhiteSpace(section.Key))
            {
                map[section.Key] = inner;
            }
        }
        return map;
    }

    /// <summary>Lee el entorno de una sección <c>.../&lt;carpeta&gt;:Env</c>.</summary>
    public static Dictionary<string, string> ReadEnv(IConfiguration child)
    {
        var env = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var kv in child.GetSection("Env").GetChildren())
        {
            if (!string.IsNullOrWhiteSpace(kv.Key) && kv.Value is not null)
            {
                env[kv.Key] = kv.Value;
            }
        }
        return env;
    }

    /// <summary>Entorno del bundle del conector por id, luego por comando.</summary>
    public static Dictionary<string, string> ResolveBundle(
        Dictionary<string, Dictionary<string, string>> bundles, string? id, string command)
    {
        if (!string.IsNullOrWhiteSpace(id)
            && bundles.TryGetValue(id, out var byId))
        {
            // Returns a copy, so MergeEnv or the caller can change it without altering the shared
            // bundle map.
            return new Dictionary<string, string>(byId, StringComparer.OrdinalIgnoreCase);
        }

        if (!string.IsNullOrWhiteSpace(command) && bundles.TryGetValue(command, out var byCommand))
        {
            return new Dictionary<string, string>(byCommand, StringComparer.OrdinalIgnoreCase);
        }

        // For example, command C:\tools\agent.cmd is tried as the full string first and then as
        // "agent".
        var name = Path.GetFileNameWithoutExtension(command);
        if (!string.IsNullOrWhiteSpace(name) && bundles.TryGetValue(name, out var byName))
        {
            return new Dictionary<string, string>(byName, StringComparer.OrdinalIgnoreCase);
        }
        // With no match, the result is an empty map rather than null.
        return new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>Mezcla el entorno del conector sobre el base (conector gana).</summary>
    public static Dictionary<string, string> MergeEnv(
        Dictionary<string, string> baseEnv, Dictionary<string, string> overlay)
    {
        // Overlay values win on duplicate keys; baseEnv is changed in place and returned as the
        // same object.
        foreach (var kv in overlay)
        {
            baseEnv[kv.Key] = kv.Value;
        }
        return baseEnv;
    }
}
