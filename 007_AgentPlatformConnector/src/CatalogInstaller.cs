using AgentPlatform.Agents.Acp;

namespace AgentPlatform.Connector;

/// <summary>Gets a catalog agent onto this machine and answers with the command that starts it.</summary>
public sealed class CatalogInstaller(AcpBinaryInstaller binaries)
{
    public async Task<string> InstallAsync(AcpCatalogEntry entry, IProgress<string> progress, CancellationToken cancellationToken)
    {
        // Already installed (on PATH or in a known folder): nothing to download.
        if (AcpCatalog.IsOnPath(entry.Command))
            return entry.Command;
        var installed = await binaries.EnsureInstalledAsync(entry.Id,
            new Progress<AcpInstallProgress>(p => progress.Report(p.Message)), cancellationToken);
        return installed ?? throw new InvalidOperationException($"No hay una descarga disponible para {entry.DisplayName}.");
    }
}
