using System.Diagnostics;

namespace AgentPlatform.Connector;

/// <summary>
/// Prepares the environment of an agent process: under a restricting sandbox only the variables a
/// process needs to start are inherited; then the agent's secret bundle is added (secrets stay local).
/// </summary>
public static class ProcessEnvironment
{
    private static readonly string[] Baseline =
    [
        "PATH", "HOME", "USER", "USERNAME", "USERPROFILE", "LANG", "LC_ALL", "TERM", "TMPDIR", "TEMP", "TMP",
        "SystemRoot", "SystemDrive", "ComSpec", "PATHEXT", "APPDATA", "LOCALAPPDATA", "ProgramData", "ProgramFiles",
        "DOTNET_ROOT", "XDG_CONFIG_HOME", "XDG_DATA_HOME",
    ];

    public static void Apply(ProcessStartInfo psi, SandboxGuard? sandbox, IReadOnlyDictionary<string, string>? secrets)
    {
        if (sandbox is { IsRestricting: true })
        {
            var keep = psi.Environment
                .Where(kv => Baseline.Contains(kv.Key, StringComparer.OrdinalIgnoreCase))
                .ToList();
            psi.Environment.Clear();
            foreach (var kv in keep) psi.Environment[kv.Key] = kv.Value;
        }
        foreach (var kv in secrets ?? new Dictionary<string, string>())
            psi.Environment[kv.Key] = kv.Value;
    }
}
