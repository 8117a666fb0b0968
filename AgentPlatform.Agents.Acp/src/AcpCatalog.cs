using System.Text.Json;
using System.Text.Json.Serialization;

namespace AgentPlatform.Agents.Acp;

/// <summary>An installable ACP agent definition.</summary>
public sealed record AcpCatalogEntry(
    string Id,
    string DisplayName,
    string Command,
    string[] Args,
    bool AutoDetect);

/// <summary>
/// The known catalog of ACP-speaking agents. The list is read from the embedded
/// <c>acp-registry.json</c> resource; the entries below augment it with agents
/// the registry does not contain.
/// </summary>
public static class AcpCatalog
{
    /// <summary>
    /// Built on first read of All, then reused for the life of the process; a registry change needs
    /// a restart to show.
    /// </summary>
    private static readonly Lazy<IReadOnlyList<AcpCatalogEntry>> CatalogLazy = new(Load);

    /// <summary>
    /// Web defaults match property names case-insensitively and in camel case, so "id" and
    /// "autoDetect" bind to the record.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions =
        new(JsonSerializerDefaults.Web);

    /// <summary>
    /// Catalog entries that live outside the registry. Each is added only when no
    /// registry entry shares its id (compared case-insensitively).
    /// </summary>
    private static readonly AcpCatalogEntry[] Extras =
    [
        new("openclaw", "OpenClaw", "openclaw", ["acp"], true),
        new("iflow", "iFlow CLI", "iflow", ["--experimental-acp"], true),
        new("kiro", "Kiro CLI", "kiro-cli-chat", ["acp"], true),
        new("mux", "Mux", "mux", ["acp"], true),
        new("zeroclaw", "ZeroClaw", "zeroclaw", ["acp"], true),
        // OpenHands runs inside WSL and is not auto-detected.
        new("openhands-cli", "OpenHands CLI (WSL)", "wsl",
            ["bash", "-lc", "openhands acp"], false),
    ];

    public static IReadOnlyList<AcpCatalogEntry> All => CatalogLazy.Value;

    private static IReadOnlyList<AcpCatalogEntry> Load()
    {
        List<AcpCatalogEntry> entries = [];
        try
        {
            using Stream? stream = typeof(AcpCatalog).Assembly
                .GetManifestResourceStream("acp-registry.json");
            if (stream is not null)
            {
                using StreamReader reader = new(stream);
                // A JSON null array yields null here, and the loop below treats that as empty.
                List<RegistryEntry>? registry = JsonSerializer.Deserialize<List<RegistryEntry>>(
                    reader.ReadToEnd(), JsonOptions);
                foreach (RegistryEntry entry in registry ?? [])
                {
                    // Skip anything malformed, and the native opencode binary.
                    if (string.IsNullOrWhiteSpace(entry.Id)
                        || string.IsNullOrWhiteSpace(entry.Command)
                        || string.Equals(entry.Id, "opencode", StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }
                    // A blank display name falls back to the id; missing args become an empty
                    // array so callers never see null.
                    entries.Add(new AcpCatalogEntry(
                        entry.Id,
                        string.IsNullOrWhiteSpace(entry.Name) ? entry.Id : entry.Name,
                        entry.Command,
                        entry.Args ?? [],
                        entry.AutoDetect));
                }
            }
        }
        catch
        {
            // A missing or corrupt registry just leaves the extras.
        }

        // The set is seeded with the registry ids, so a registry entry always beats an extra with
        // the same id, in any letter case.
        HashSet<string> have = entries.Select(e => e.Id).ToHashSet(StringComparer.OrdinalIgnoreCase);
        foreach (AcpCatalogEntry extra in Extras)
        {
            // Add returns false for a duplicate, which also keeps two extras with one id from both
            // landing.
            if (have.Add(extra.Id))
            {
                entries.Add(extra);
            }
        }
        // Registry entries keep their file order and come first, followed by the extras in
        // declared order.
        return entries;
    }

    /// <summary>
    /// True when <paramref name="command"/> is found in one of the search directories
    /// (with the Windows executable extensions tried too), or is an existing path
    /// when rooted.
    /// </summary>
    public static bool IsOnPath(string? command)
    {
        if (string.IsNullOrWhiteSpace(command))
        {
            return false;
        }
        // A rooted command is checked as given, with no extensions tried, even on Windows.
        if (Path.IsPathRooted(command))
        {
            return File.Exists(command);
        }

        // The bare name is tried first, so "agent" beats "agent.exe" in the same directory.
        string[] names = OperatingSystem.IsWindows()
            ? [command, command + ".exe", command + ".cmd", command + ".bat"]
            : [command];
        // Directories are scanned in order and the first hit wins; PATH entries therefore outrank
        // the bundled runtime and agent folders.
        foreach (string directory in SearchDirectories())
        {
            foreach (string name in names)
            {
                try
                {
                    if (File.Exists(Path.Combine(directory, name)))
                    {
                        return true;
                    }
                }
                catch
                {
                    // characters invalid in a path
                }
            }
        }
        return false;
    }

    /// <summary>
    /// The known runtime + agent install directories: the <c>%PATH%</c> entries,
    /// <c>~/.grok/bin</c>, the embedded node/uv runtime dirs, and each agent
    /// directory under the platform's tool root.
    /// </summary>
    private static IEnumerable<string> SearchDirectories()
    {
        string path = Environment.GetEnvironmentVariable("PATH") ?? string.Empty;
        // Empty segments such as a trailing separator are dropped here; whitespace-only ones are
        // caught by the trim below.
        foreach (string entry in path.Split(
            Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries))
        {
            string directory = entry.Trim();
            if (directory.Length > 0)
            {
                yield return directory;
            }
        }

        string? profile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        if (!string.IsNullOrWhiteSpace(profile))
        {
            yield return Path.Combine(profile, ".grok", "bin");
        }

        // Embedded runtimes (node, uv), each probed at its runtime root.
        string? localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        if (!string.IsNullOrWhiteSpace(localAppData))
        {
            // Runtime roots are yielded only when they exist, unlike the profile directory, which
            // is yielded unchecked.
            foreach (string runtime in new[] { "node", "uv" })
            {
                string runtimeRoot = Path.Combine(localAppData, "AgentPlatform", "runtime", runtime);
                if (Directory.Exists(runtimeRoot))
                {
                    yield return runtimeRoot;
                }
            }
        }

        string? toolRoot = string.IsNullOrWhiteSpace(localAppData)
            ? null
            : Path.Combine(localAppData, "AgentPlatform", "agents");
        if (toolRoot is not null && Directory.Exists(toolRoot))
        {
            IEnumerable<string> agentDirs;
            // Only creating the enumerator is guarded; an error raised while walking it still
            // escapes to the caller.
            try
            {
                agentDirs = Directory.EnumerateDirectories(toolRoot);
            }
            catch
            {
                agentDirs = [];
            }
            foreach (string agentDir in agentDirs)
            {
                yield return agentDir;
            }
        }
    }

    /// <summary>
    /// Resolves <paramref name="command"/> to an executable that <c>Process.Start</c>
    /// can launch with <c>UseShellExecute = false</c> — which resolves neither PATH nor
    /// PATHEXT. The known runtime/agent directories are probed for <c>{command}{ext}</c>
    /// (exe first). Rooted paths pass through untouched; names that already carry an
    /// extension are looked up as they are.
    /// </summary>
    public static string ResolveExecutable(string? command)
    {
        // A null or blank command is returned as it came, so callers must check before launching.
        if (string.IsNullOrWhiteSpace(command) || Path.IsPathRooted(command))
        {
            return command!;
        }

        // Materialised once because both branches walk it, and SearchDirectories reads the
        // environment and disk each time it is enumerated.
        List<string> directories = [.. SearchDirectories()];

        // A name such as "tool.cmd" is not given another extension; if no directory holds it, the
        // bare name comes back.
        if (Path.HasExtension(command))
        {
            foreach (string directory in directories)
            {
                string? candidate = SafeCombine(directory.Trim(), command);
                if (candidate is not null && File.Exists(candidate))
                {
                    return candidate;
                }
            }
            return command;
        }

        // Off Windows a single empty suffix is tried, so "agent" probes "dir/agent" only. On
        // Windows "agent" probes agent.exe, then .cmd, then .bat in each directory before the next
        // one.
        string[] extensions = OperatingSystem.IsWindows()
            ? [".exe", ".cmd", ".bat"]
            : [string.Empty];
        foreach (string directory in directories)
        {
            foreach (string extension in extensions)
            {
                string? candidate = SafeCombine(directory.Trim(), command + extension);
                if (candidate is not null && File.Exists(candidate))
                {
                    return candidate;
                }
            }
        }
        // With nothing found the bare name is returned, and Process.Start then falls back to its
        // own lookup rules.
        return command;
    }

    private static string? SafeCombine(string directory, string file)
    {
        try { return Path.Combine(directory, file); }
        catch { return null; } // characters invalid in a path
    }

    /// <summary>One entry of the registry JSON.</summary>
    private sealed record RegistryEntry(
        string Id,
        string? Name,
        string? Command,
        string[]? Args,
        bool AutoDetect);
}
