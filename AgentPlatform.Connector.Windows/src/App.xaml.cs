using System.Windows;
using AgentPlatform.Connector.Identity;
using AgentPlatform.Connector.Windows.Services;
using AgentPlatform.Connector.Windows.ViewModels;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace AgentPlatform.Connector.Windows;

/// <summary>Runs the connector's host, as its Main builds it, behind the main window.</summary>
public partial class App : Application
{
    private IHost? _host;

    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        var builder = AgentPlatform.Connector.Program.CreateBuilder(e.Args);
        builder.Logging.AddFile(Path.Combine(AppPaths.LogsDirectory, "connector-{Date}.log"));
        _host = builder.Build();

        var services = _host.Services;
        var viewModel = new MainViewModel(
            services.GetRequiredService<ConnectorStatus>(),
            services.GetRequiredService<ConnectorRunner>(),
            services.GetRequiredService<IOptions<ConnectorOptions>>().Value,
            services.GetRequiredService<MachineIdentityStore>());
        MainWindow = new MainWindow { DataContext = viewModel };
        MainWindow.Show();
        await _host.StartAsync();
    }

    protected override void OnExit(ExitEventArgs e)
    {
        // Stopped off the UI thread, since status changes marshal back to it synchronously.
        if (_host is { } host)
            Task.Run(async () => { await host.StopAsync(); host.Dispose(); }).Wait(TimeSpan.FromSeconds(10));
        base.OnExit(e);
    }
}
