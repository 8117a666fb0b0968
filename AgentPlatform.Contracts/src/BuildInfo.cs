using System.Reflection;

namespace AgentPlatform.Contracts;

/// <summary>
/// In-process build fingerprint for stale-host detection. Computed from the newest write time
/// of the executing assembly + the host's and wwwroot's key files, so it is deterministic for a
/// given set of binaries and changes exactly when publish rewrites any of them.
/// </summary>
public static class BuildInfo
{
    /// <summary>
    /// Computed once per process, so it reflects the files as they were at startup.
    /// </summary>
    public static string Version { get; } = Compute();

    private static string Compute()
    {
        try
        {
            var dir = AppContext.BaseDirectory;
            var stamps = new[]
            {
                Assembly.GetExecutingAssembly().Location,
                Path.Combine(dir, "AgentPlatform.Api.dll"),
                Path.Combine(dir, "AgentPlatform.Web.dll"),
                Path.Combine(dir, "wwwroot", "app.css"),
                Path.Combine(dir, "wwwroot", "vendor", "signalr.min.js"),
            };
            // Missing files are skipped; with none present the result stays at MinValue and the
            // assembly version is used instead.
            var latest = stamps.Where(p => !string.IsNullOrWhiteSpace(p) && File.Exists(p))
                .Select(File.GetLastWriteTimeUtc).DefaultIfEmpty(DateTime.MinValue).Max();
            // A second-resolution UTC stamp, for example 20240105093000, which gives a sortable
            // string.
            if (latest > DateTime.MinValue) return latest.ToString("yyyyMMddHHmmss");
        }
        catch
        {
            // fall through: an assembly version is better than throwing on the status path
        }

        return Assembly.GetExecutingAssembly().GetName().Version?.ToString() ?? "0";
    }
}
