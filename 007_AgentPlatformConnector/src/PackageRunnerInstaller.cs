using Microsoft.Extensions.Logging;

namespace AgentPlatform.Connector;

/// <summary>
/// The package runtimes (node for npx, uv for uvx) that catalog agents launched through a package
/// runner need, kept under <c>%LOCALAPPDATA%\AgentPlatform\runtime\{node,uv}</c> where
/// <see cref="AgentPlatform.Agents.Acp.AcpCatalog"/> looks for them.
/// </summary>
public sealed class PackageRunnerInstaller(HttpClient http, ILogger<PackageRunnerInstaller> logger)
{
    private readonly HttpClient _http = http;
    private readonly ILogger<PackageRunnerInstaller> _logger = logger;

    public static string RuntimeRoot => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "AgentPlatform", "runtime");

    /// <summary>Puts the runtimes already installed at the front of this process's PATH, so spawned agents find them.</summary>
    public static void RegisterInstalledRuntimes()
    {
        var path = Environment.GetEnvironmentVariable("PATH") ?? string.Empty;
        var entries = path.Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries).ToList();
        var added = new[] { "node", "uv" }
            .SelectMany(runtime => new[] { Path.Combine(RuntimeRoot, runtime), Path.Combine(RuntimeRoot, runtime, "bin") })
            .Where(dir => Directory.Exists(dir) && !entries.Contains(dir))
            .ToList();
        if (added.Count > 0)
            Environment.SetEnvironmentVariable("PATH", string.Join(Path.PathSeparator, added.Concat(entries)));
    }
}
