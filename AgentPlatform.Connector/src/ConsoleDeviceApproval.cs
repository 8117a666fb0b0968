using AgentPlatform.Connector.Identity;

namespace AgentPlatform.Connector;

/// <summary>
/// Approves or rejects a newly authorized E2EE device by asking the operator at the local console.
/// Redirected I/O cannot prove a human is present, so the device is rejected in that case.
/// </summary>
public sealed class ConsoleDeviceApproval : IDeviceApproval
{
    /// <summary>
    /// Returns false without prompting when either stream is redirected; a cancelled token throws
    /// before anything is printed.
    /// </summary>
    public Task<bool> ApproveAsync(
        DeviceApprovalRequest request,
        CancellationToken cancellationToken = default)
    {
        if (Console.IsInputRedirected || Console.IsOutputRedirected) return Task.FromResult(false);

        cancellationToken.ThrowIfCancellationRequested();

        Console.WriteLine();
        Console.WriteLine("=== Nuevo dispositivo E2EE ===");
        Console.WriteLine("La cuenta autorizó un dispositivo que este Connector no conocía.");
        Console.WriteLine($"Dispositivo: {request.Name ?? "(sin nombre)"} ({request.DeviceId})");
        if (!string.IsNullOrWhiteSpace(request.Fingerprint)) Console.WriteLine($"Huella: {request.Fingerprint}");
        Console.Write("¿Autorizar el cifrado para este dispositivo? Escribe 'si': ");

        // ReadLine returns null at end of input, which counts as a rejection.
        var answer = Console.ReadLine()?.Trim();
        // Only "si", "sí" or "yes", case-insensitive after trimming, approve; any other answer,
        // including empty, rejects.
        var approved = string.Equals(answer, "si", StringComparison.OrdinalIgnoreCase)
            || string.Equals(answer, "sí", StringComparison.OrdinalIgnoreCase)
            || string.Equals(answer, "yes", StringComparison.OrdinalIgnoreCase);
        Console.WriteLine(approved ? "Dispositivo autorizado." : "Dispositivo rechazado.");
        return Task.FromResult(approved);
    }
}
