using System.Diagnostics;
using System.Text;
using Microsoft.Extensions.Logging;

namespace AgentPlatform.Agents.Abstractions;

/// <summary>Shared hygiene for spawned CLI processes: UTF-8 stdout/stderr/stdin (the agents emit Spanish/Unicode;
/// decoding in the system code page, e.g. cp1252, turns "ó" into mojibake like "Ã³"), and draining stderr
/// so a chatty agent can't fill the pipe buffer and block while we're reading stdout.</summary>
public static class CliProcess
{
    /// <summary>Forces UTF-8 encoding for the redirected stdout/stderr (and stdin when provided).</summary>
    public static ProcessStartInfo WithUtf8(this ProcessStartInfo psi)
    {
        // No byte order mark, so nothing extra is written ahead of the first stdin line.
        var utf8 = new UTF8Encoding(encoderShouldEmitUTF8Identifier: false);
        psi.StandardOutputEncoding = utf8;
        psi.StandardErrorEncoding = utf8;
        // StandardInputEncoding is set only when stdin is redirected.
        if (psi.RedirectStandardInput)
        {
            psi.StandardInputEncoding = utf8;
        }

        return psi;
    }

    /// <summary>Fire-and-forget continuous drain of stderr (debug-logged) so it never blocks the process.</summary>
    public static void DrainStderr(Process process, ILogger? logger = null)
    {
        // The task is not awaited; it ends when the process closes stderr, and any read failure is
        // swallowed.
        _ = Task.Run(async () =>
        {
            try
            {
                var stderr = await process.StandardError.ReadToEndAsync().ConfigureAwait(false);
                if (!string.IsNullOrWhiteSpace(stderr))
                {
                    // Only the length is logged, not the stderr content.
                    logger?.LogDebug("CLI stderr ({Length} chars)", stderr.Length);
                }
            }
            catch
            {
                // draining is best-effort
            }
        });
    }
}
