using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace AgentPlatform.Connector;

public sealed class Worker : BackgroundService
{
    private readonly ConnectorRunner _runner;
    private readonly ILogger<Worker> _logger;
    public Worker(ConnectorRunner runner, ILogger<Worker> logger) { _runner = runner; _logger = logger; }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // Supervisor: si el ciclo principal se cae por una excepción no esperada, se
        // reintenta a los 5 s en lugar de dejar al Worker sin ejecutar el ciclo.
        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                await _runner.RunAsync(stoppingToken);
                // A normal return from RunAsync ends the service; only exceptions trigger a
                // restart.
                break; // el ciclo terminó por sí mismo: no reintentar
            }
            catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
            {
                _logger.LogInformation("Connector stopping...");
                break;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Connector error; restarting in 5s...");
                // The delay uses the stopping token so a shutdown during the 5 s wait exits at
                // once instead of restarting.
                try { await Task.Delay(TimeSpan.FromSeconds(5), stoppingToken); }
                catch (OperationCanceledException) { break; }
            }
        }
    }
}
