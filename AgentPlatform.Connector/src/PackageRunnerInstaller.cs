using System.Formats.Tar;
using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using AgentPlatform.Agents.Acp;
using Microsoft.Extensions.Logging;

namespace AgentPlatform.Connector;

/// <summary>
/// The package runtimes (node for npx, uv for uvx) that catalog agents launched through a package
/// runner need, kept under <c>%LOCALAPPDATA%\AgentPlatform\runtime\{node,uv}</c> where
/// <see cref="AcpCatalog"/> looks for them.
/// </summary>
public sealed class PackageRunnerInstaller(HttpClient http, ILogger<PackageRunnerInstaller> logger)
{
    private const string NodeVersion = "22.12.0";
    private const string UvVersion = "0.5.11";

    public static string RuntimeRoot => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "AgentPlatform", "runtime");

    /// <summary>
    /// Only the file name without its extension is compared, so a full path such as
    /// C:\tools\npx.cmd counts as a runner.
    /// </summary>
    public static bool IsPackageRunner(string command) => Path.GetFileNameWithoutExtension(command) is "npx" or "uvx";

    /// <summary>Puts the runtimes already installed at the front of this process's PATH, so spawned agents find them.</summary>
    public static void RegisterInstalledRuntimes()
    {
        var path = Environment.GetEnvironmentVariable("PATH") ?? string.Empty;
        var entries = path.Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries).ToList();
        // Both each runtime folder and its bin subfolder are tried, since executables may sit at
        // either level. Only folders that exist and are not yet on PATH are added, so calling this
        // again changes nothing.
        var added = new[] { "node", "uv" }
            .SelectMany(runtime => new[] { Path.Combine(RuntimeRoot, runtime), Path.Combine(RuntimeRoot, runtime, "bin") })
            .Where(dir => Directory.Exists(dir) && !entries.Contains(dir))
            .ToList();
        if (added.Count > 0)
            Environment.SetEnvironmentVariable("PATH", string.Join(Path.PathSeparator, added.Concat(entries)));
    }

    /// <summary>Makes the runner (npx or uvx) available, downloading and verifying its runtime when it is missing.</summary>
    public async Task EnsureInstalledAsync(string runner, IProgress<AcpInstallProgress>? progress, CancellationToken cancellationToken)
    {
        // A runner already reachable on PATH needs no download.
        if (AcpCatalog.IsOnPath(runner)) return;
        var windows = OperatingSystem.IsWindows();
        var x64 = RuntimeInformation.OSArchitecture == Architecture.X64;
        var (runtime, archiveUrl, checksumsUrl) = Path.GetFileNameWithoutExtension(runner) == "npx"
            ? ("node", NodeArchive(windows, x64), $"https://nodejs.org/dist/v{NodeVersion}/SHASUMS256.txt")
            : ("uv", UvArchive(windows, x64), null);
        // uv's checksum is read from a file beside the archive, named as the archive plus
        // ".sha256".
        checksumsUrl ??= archiveUrl + ".sha256";
        var fileName = Path.GetFileName(new Uri(archiveUrl).AbsolutePath);

        logger.LogInformation("Instalando {Runtime} para {Runner} desde {Url}", runtime, runner, archiveUrl);
        progress?.Report(new AcpInstallProgress("downloading", null, $"Descargando {runtime}…"));
        var archive = await http.GetByteArrayAsync(archiveUrl, cancellationToken);
        progress?.Report(new AcpInstallProgress("verifying", 100, "Verificando integridad…", archive.Length, archive.Length));
        // Accepts lines of "hash  name" or "hash *name", or a line holding only a hash. If nothing
        // matches, published stays null, the comparison below fails and the install throws.
        var published = (await http.GetStringAsync(checksumsUrl, cancellationToken))
            .Split('\n').Select(l => l.Split(' ', StringSplitOptions.RemoveEmptyEntries))
            .FirstOrDefault(parts => parts.Length > 0 && (parts.Length == 1 || parts[^1].TrimStart('*') == fileName))?[0];
        if (!string.Equals(published, Convert.ToHexString(SHA256.HashData(archive)), StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException($"sha256 no coincide para {fileName}.");

        // Verification comes before anything is deleted, so a bad download leaves the existing
        // runtime folder untouched.
        progress?.Report(new AcpInstallProgress("extracting", 100, "Extrayendo…"));
        var target = Path.Combine(RuntimeRoot, runtime);
        // The old folder is removed so files from an earlier install do not mix with the new one.
        if (Directory.Exists(target)) Directory.Delete(target, recursive: true);
        Directory.CreateDirectory(target);
        using (var stream = new MemoryStream(archive))
        {
            if (fileName.EndsWith(".zip", StringComparison.OrdinalIgnoreCase))
                ZipFile.ExtractToDirectory(stream, target, overwriteFiles: true);
            else
                await TarFile.ExtractToDirectoryAsync(new GZipStream(stream, CompressionMode.Decompress), target, overwriteFiles: true, cancellationToken);
        }
        // The archives hold one top folder (node-v22-…/, uv-…/): its contents become the runtime root.
        if (Directory.GetFiles(target).Length == 0 && Directory.GetDirectories(target) is [var top])
        {
            foreach (var entry in Directory.EnumerateFileSystemEntries(top))
                Directory.Move(entry, Path.Combine(target, Path.GetFileName(entry)));
            Directory.Delete(top);
        }
        RegisterInstalledRuntimes();
        // A successful extraction does not prove the runner exists, so PATH is checked again.
        if (!AcpCatalog.IsOnPath(runner))
            throw new InvalidOperationException($"Se instaló {runtime} pero no se encontró {runner}.");
        progress?.Report(new AcpInstallProgress("done", 100, "Instalado y listo."));
    }

    private static string NodeArchive(bool windows, bool x64) =>
        $"https://nodejs.org/dist/v{NodeVersion}/node-v{NodeVersion}-{(windows ? "win" : OperatingSystem.IsMacOS() ? "darwin" : "linux")}-{(x64 ? "x64" : "arm64")}.{(windows ? "zip" : "tar.gz")}";

    private static string UvArchive(bool windows, bool x64) =>
        $"https://github.com/astral-sh/uv/releases/download/{UvVersion}/uv-{(x64 ? "x86_64" : "aarch64")}-" +
        (windows ? "pc-windows-msvc.zip" : OperatingSystem.IsMacOS() ? "apple-darwin.tar.gz" : "unknown-linux-gnu.tar.gz");
}
