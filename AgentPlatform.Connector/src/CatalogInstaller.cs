using AgentPlatform.Agents.Acp;

namespace AgentPlatform.Connector;

/// <summary>
/// Gets a catalog agent onto this machine and answers with the command that starts it: agents
/// launched through a package runner (npx, uvx) need that runner's runtime; the others are binaries
/// from the agent registry.
/// </summary>
public sealed class CatalogInstaller(AcpBinaryInstaller binaries, PackageRunnerInstaller runtimes)
{
    public async Task<string> InstallAsync(AcpCatalogEntry entry, IProgress<AcpInstallProgress> progress, CancellationToken cancellationToken)
    {
        if (PackageRunnerInstaller.IsPackageRunner(entry.Command))
        {
            await runtimes.EnsureInstalledAsync(entry.Command, progress, cancellationToken);
            return entry.Command;
        }
        // Already installed (on PATH or in a known folder): nothing to download.
        if (AcpCatalog.IsOnPath(entry.Command))
            return entry.Command;
        var installed = await binaries.EnsureInstalledAsync(entry.Id, progress, cancellationToken);
        return installed ?? throw new InvalidOperationException($"No hay una descarga disponible para {entry.DisplayName}.");
    }
}
