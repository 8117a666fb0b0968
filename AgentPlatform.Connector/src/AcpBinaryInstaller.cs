using System.Formats.Tar;
using System.IO.Compression;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Extensions.Logging;

namespace AgentPlatform.Connector;

/// <summary>Instala bajo demanda los agentes ACP que vienen como binario según el registro,
/// en lugar de empaquetarlos (descarga + extracción en %LOCALAPPDATA%\AgentPlatform\agents\{id}).</summary>
public sealed class AcpBinaryInstaller
{
    private readonly HttpClient _http;
    private readonly ILogger<AcpBinaryInstaller> _logger;
    private const string RegistryUrl = "https://cdn.agentclientprotocol.com/registry/v1/latest/registry.json";
    private readonly string _registryUrl;

    /// <param name="registryUrl">Dirección completa del registry.json (Acp:RegistryUrl); sin ella, la del CDN.</param>
    public AcpBinaryInstaller(HttpClient http, ILogger<AcpBinaryInstaller> logger, string? registryUrl = null)
    {
        _http = http;
        _logger = logger;
        _registryUrl = string.IsNullOrWhiteSpace(registryUrl) ? RegistryUrl : registryUrl;
    }

    /// <summary>Normaliza el campo `cmd` del registro (que viene con slashes) a una ruta
    /// relativa válida en el sistema de ficheros local (combinándola con InstallRoot\{id}).</summary>
    private static string NormalizeRelative(string cmd)
    {
        // Quitar los "./" del inicio y normalizar separadores a los de este sistema operativo.
        return (cmd ?? string.Empty).Replace('\\', '/').TrimStart('.', '/').Replace('/', Path.DirectorySeparatorChar);
    }

    /// <summary>
    /// Web defaults give case-insensitive camelCase matching, so "agents", "id", "archive",
    /// "sha256" and "cmd" bind to these records.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    /// <summary>Binarios conocidos que se resuelven directamente, sin consultar el registro:
    /// el `cline.exe` standalone del paquete `@cline/cli-windows-x64`, el runtime nativo
    /// win32-x64 de GitHub Copilot desde registry.npmjs.org y la release de zeroclaw.</summary>
    private static readonly Dictionary<string, BinaryDistribution> KnownNpmBinaries =
        new(StringComparer.OrdinalIgnoreCase)
        {
            ["cline"] = new(
                Archive: "https://registry.npmjs.org/@cline/cli-windows-x64/-/cli-windows-x64-3.0.73.tgz",
                Sha256: "bca9c4be2dcacae2886b27a2426dbed324ca1f54644ead519e00a680c3575234",
                Cmd: "package/bin/cline.exe"),
            ["github-copilot-cli"] = new(
                Archive: "https://registry.npmjs.org/@github/copilot-win32-x64/-/copilot-win32-x64-1.0.100.tgz",
                Sha256: "cdf528b7b63436e5fd0c5c9186b1d946d30938640aaea43e14d476e40562ef8d",
                Cmd: "package/copilot.exe"),
            ["zeroclaw"] = new(
                Archive: "https://github.com/zeroclaw-labs/zeroclaw/releases/download/v0.8.6/zeroclaw-x86_64-pc-windows-msvc.zip",
                Sha256: "e9671686c9704c8e65427dbd8e4b48ab8aaba598123f6ebfe10db7e23a06d421",
                Cmd: "zeroclaw.exe"),
        };

    private sealed record Registry(List<RegistryAgent> Agents);
    private sealed record RegistryAgent(string Id, Distribution Distribution);
    private sealed record Distribution(BinarySet Binary);
    private sealed record BinarySet
    {
        /// <summary>
        /// The key contains a hyphen, so it needs an explicit name; camelCase mapping alone would
        /// not match it.
        /// </summary>
        [JsonPropertyName("windows-x86_64")]
        public BinaryDistribution? WindowsX64 { get; init; }

        /// <summary>
        /// Only the "windows-x86_64" key maps to a property; every other platform key returns null.
        /// </summary>
        public BinaryDistribution? GetValueOrDefault(string key) =>
            string.Equals(key, "windows-x86_64", StringComparison.OrdinalIgnoreCase) ? WindowsX64 : null;
    }

    private sealed record BinaryDistribution(string Archive, string Sha256, string Cmd);

    /// <summary>Raíz de instalación de los agentes binarios (p. ej.
    /// `%LOCALAPPDATA%\AgentPlatform\agents`).</summary>
    public static string InstallRoot => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "AgentPlatform", "agents");

    /// <summary>Asegura que el agente `id` está instalado. Devuelve la ruta del ejecutable ACP
    /// listo para arrancar como proceso, o `null` si este agente no es binario en Windows o no
    /// se encontró el ejecutable tras instalarlo.</summary>
    public async Task<string?> EnsureInstalledAsync(
        string id, IProgress<AcpInstallProgress>? progress, CancellationToken cancellationToken)
    {
        BinaryDistribution? binary = await GetWindowsBinaryAsync(id, cancellationToken);
        if (binary is null)
        {
            _logger.LogInformation("No hay binario Windows en el registro para {Id}", id);
            return null;
        }

        string directory = Path.Combine(InstallRoot, id);
        // The path is computed before download so the existing-install check and the final
        // existence check use the same location.
        string executable = Path.Combine(directory, NormalizeRelative(binary.Cmd));

        // An existing executable short-circuits the install with no version or hash check, so
        // changing a known URL does not replace an already installed copy.
        if (File.Exists(executable))
        {
            return executable;
        }

        // Archivo temporal único por instalación (GUID corto): dos instalaciones concurrentes
        // del mismo agente compartirían la misma ruta si fuera basada solo en el id del agente.
        string archivePath = Path.Combine(Path.GetTempPath(),
            $"ap-install-{id}-{Guid.NewGuid().ToString("N")[..8]}" + "-"
            + Path.GetFileName(new Uri(binary.Archive).AbsolutePath));
        _logger.LogInformation("Instalando {Id} desde {Url}", id, binary.Archive);
        progress?.Report(new AcpInstallProgress("downloading", 0, "Iniciando descarga…"));

        // ResponseHeadersRead returns once headers arrive, letting the body be streamed to disk
        // with progress instead of buffered whole.
        using (HttpResponseMessage response = await _http.GetAsync(
                   binary.Archive, HttpCompletionOption.ResponseHeadersRead, cancellationToken))
        {
            response.EnsureSuccessStatusCode();
            long? total = response.Content.Headers.ContentLength;
            await using Stream stream = await response.Content.ReadAsStreamAsync(cancellationToken);
            await using FileStream file = File.Create(archivePath);
            byte[] buffer = new byte[81920];
            long read = 0;
            int lastPercent = -1;
            int count;
            while ((count = await stream.ReadAsync(buffer, cancellationToken)) > 0)
            {
                await file.WriteAsync(buffer.AsMemory(0, count), cancellationToken);
                read += count;
                // Con total conocido, solo reportar cuando cambia el % entero.
                if (total is > 0)
                {
                    // Integer division truncates: 40 MB read of 80 MB gives 50; percent reaches
                    // 100 only on the last chunk when Content-Length is exact.
                    int percent = (int)(read * 100 / total.Value);
                    // Reporting only when the whole percent changes caps updates at about 101 per
                    // download instead of one per 80 KB buffer.
                    if (percent != lastPercent)
                    {
                        lastPercent = percent;
                        progress?.Report(new AcpInstallProgress("downloading", percent,
                            $"Descargando… {read / 1024 / 1024} de {total.Value / 1024 / 1024} MB",
                            read, total));
                    }
                }
                else
                {
                    progress?.Report(new AcpInstallProgress("downloading", null,
                        $"Descargando… {read / 1024 / 1024} MB", read, total));
                }
            }
        }

        progress?.Report(new AcpInstallProgress("verifying", 100, "Verificando integridad…"));

        // The empty-hash check runs after the download, so the file is fetched and then deleted;
        // an entry with no sha256 always ends in an exception, never an install.
        if (string.IsNullOrWhiteSpace(binary.Sha256))
        {
            try { File.Delete(archivePath); } catch { }
            // No aceptar binarios sin verificar integridad.
            throw new InvalidOperationException(
                $"El registro no publicó sha256 para '{id}'. Instalación rechazada por seguridad.");
        }

        byte[] hash;
        await using (FileStream hashStream = File.OpenRead(archivePath))
        {
            hash = await SHA256.HashDataAsync(hashStream, cancellationToken);
        }
        string actual = Convert.ToHexString(hash).ToLowerInvariant();
        // Both sides are lower-cased, so the catalogue may publish the hash in upper or lower case
        // hex.
        if (!string.Equals(actual, binary.Sha256.ToLowerInvariant(), StringComparison.Ordinal))
        {
            try { File.Delete(archivePath); } catch { }
            throw new InvalidOperationException($"sha256 no coincide para '{id}'.");
        }

        // The old install directory is wiped only after the checksum passes, so a failed or
        // tampered download never removes a working copy.
        if (Directory.Exists(directory))
        {
            Directory.Delete(directory, recursive: true);
        }

        progress?.Report(new AcpInstallProgress("extracting", 100, "Extrayendo…"));
        Directory.CreateDirectory(directory);
        string lower = Path.GetFileName(archivePath).ToLowerInvariant();
        // The archive type is chosen by the file-name suffix taken from the URL path; any other
        // suffix is treated as the executable itself and copied to the Cmd path.
        if (lower.EndsWith(".zip"))
        {
            ZipFile.ExtractToDirectory(archivePath, directory, overwriteFiles: true);
        }
        else if (lower.EndsWith(".tar.gz") || lower.EndsWith(".tgz"))
        {
            ExtractTarGz(archivePath, directory);
        }
        else
        {
            Directory.CreateDirectory(Path.GetDirectoryName(executable)!);
            File.Copy(archivePath, executable, overwrite: true);
        }

        // Deletion failures of the temp file are swallowed so they cannot fail an otherwise
        // complete install.
        try { File.Delete(archivePath); } catch { }

        // A successful extraction whose layout does not contain Cmd yields null rather than an
        // exception.
        if (!File.Exists(executable))
        {
            _logger.LogWarning("Se instaló {Id} pero no se encontró el ejecutable {Exe}", id, executable);
            return null;
        }

        _logger.LogInformation("Agente {Id} instalado en {Exe}", id, executable);
        progress?.Report(new AcpInstallProgress("done", 100, "Instalado y listo."));
        return executable;
    }

    /// <summary>Primero consulta <see cref="KnownNpmBinaries"/>; si el agente no está ahí,
    /// busca en el registro del CDN de ACP su distribución `windows-x86_64`.</summary>
    private async Task<BinaryDistribution?> GetWindowsBinaryAsync(string id, CancellationToken cancellationToken)
    {
        // Built-in entries take priority, so these ids never hit the catalogue even if it lists
        // them.
        if (KnownNpmBinaries.TryGetValue(id, out BinaryDistribution? known))
        {
            return known;
        }

        using HttpResponseMessage response = await _http.GetAsync(_registryUrl, cancellationToken);
        response.EnsureSuccessStatusCode();
        await using Stream stream = await response.Content.ReadAsStreamAsync(cancellationToken);
        Registry? registry = await JsonSerializer.DeserializeAsync<Registry>(stream, Json, cancellationToken);
        RegistryAgent? agent = registry?.Agents?.FirstOrDefault(a =>
            string.Equals(a.Id, id, StringComparison.OrdinalIgnoreCase));
        // Any missing level (no agent, no distribution, no Windows build) collapses to null, which
        // the caller treats as "not a binary agent".
        return agent?.Distribution?.Binary?.GetValueOrDefault("windows-x86_64");
    }

    /// <summary>Extracción de .tar.gz con System.Formats.Tar (sin tar.exe del sistema).
    /// Las entradas sin datos (simbólicos, hardlinks…) y las que quedan fuera del destino se ignoran.</summary>
    private static void ExtractTarGz(string archivePath, string directory)
    {
        using FileStream fs = File.OpenRead(archivePath);
        using GZipStream gz = new(fs, CompressionMode.Decompress);
        using TarReader reader = new(gz, leaveOpen: false);
        TarEntry? entry;
        // copyData: false streams each entry's data straight from the gzip stream, so it must be
        // consumed before the next GetNextEntry call; nothing is buffered in memory.
        while ((entry = reader.GetNextEntry(copyData: false)) is not null)
        {
            // Rooted or ".."-bearing entry names resolve outside the destination; those entries
            // are skipped without raising an error, so a crafted archive cannot write elsewhere.
            string target = Path.GetFullPath(Path.Combine(directory, entry.Name));
            if (!target.StartsWith(Path.TrimEndingDirectorySeparator(Path.GetFullPath(directory)) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            if (entry.EntryType == TarEntryType.Directory)
            {
                Directory.CreateDirectory(target);
            }
            else if (entry.DataStream is not null)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                entry.ExtractToFile(target, overwrite: true);
            }
        }
    }
}

/// <summary>Progreso de la instalación bajo demanda de un agente ACP de binario. `Percent`
/// null = progreso indeterminado (sin Content-Length en la respuesta).</summary>
/// <param name="Percent">Null = indeterminado</param>
public readonly record struct AcpInstallProgress(
    string Phase,
    int? Percent,
    string Message,
    long? DownloadedBytes = null,
    long? TotalBytes = null);
