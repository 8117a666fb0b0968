/*
 * Asks the person at the console, in Spanish, whether a cloud-requested custom command may run. It
 * shows the account, agent, command line and environment variable names, then reads one line.
 */
namespace AgentPlatform.Connector;

/// <summary>
/// Interactive approval prompt.
/// </summary>
public sealed class ConsoleCommandApproval : ICommandApproval
{
    public Task<bool> ApproveAsync(CommandApprovalRequest request, CancellationToken cancellationToken = default)
    {
        // With redirected input or output there is no one to answer, so the request is refused
        // without prompting instead of blocking.
        if (Console.IsInputRedirected || Console.IsOutputRedirected)
            return Task.FromResult(false);

        // Cancellation is checked only here. Once ReadLine is waiting, the token has no effect.
        cancellationToken.ThrowIfCancellationRequested();

        Console.WriteLine();
        Console.WriteLine("=== Confirmación local requerida ===");
        Console.WriteLine("La nube pidió ejecutar un comando personalizado en este equipo.");
        if (!string.IsNullOrWhiteSpace(request.AccountEmail))
            Console.WriteLine("Cuenta: " + request.AccountEmail);
        Console.WriteLine("Agente: " + request.AgentKind);
        Console.WriteLine("Comando: " + request.CommandLine);
        if (!string.IsNullOrWhiteSpace(request.EnvironmentKeys))
            Console.WriteLine("Variables de entorno: " + request.EnvironmentKeys);
        Console.Write("¿Ejecutarlo? Escribe 'si' para aceptar: ");

        var line = Console.ReadLine();
        // ReadLine returns null at end of input, which counts as a refusal. Only si, sí or yes are
        // accepted, ignoring case and surrounding whitespace.
        bool approved = string.Equals(line?.Trim(), "si", StringComparison.OrdinalIgnoreCase) ||
                        string.Equals(line?.Trim(), "sí", StringComparison.OrdinalIgnoreCase) ||
                        string.Equals(line?.Trim(), "yes", StringComparison.OrdinalIgnoreCase);

        Console.WriteLine(approved ? "Comando aprobado." : "Comando rechazado.");
        return Task.FromResult(approved);
    }
}
