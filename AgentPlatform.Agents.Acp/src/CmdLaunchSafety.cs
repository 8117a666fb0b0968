using System;
using System.Collections.Generic;

namespace AgentPlatform.Agents.Acp;

/// <summary>
/// Validación de los argumentos que se pasan a un lanzador <c>.cmd</c>/<c>.bat</c>.
///
/// Windows enruta los <c>.cmd</c> por <c>cmd.exe /c</c>, y ahí <c>&amp; | &lt; &gt; ^ "</c>
/// son metacaracteres que cmd.exe interpreta antes de llegar al CLI. Un valor con
/// esos caracteres sería un vector de command-injection. Mejor rechazarlo que
/// escaparlo imperfectamente.
///
/// Es puro (sin E/S) para poder testearlo de forma determinista.
/// </summary>
public static class CmdLaunchSafety
{
    /// <summary>
    /// Besides the cmd.exe operators, this also rejects '!' (delayed expansion), parentheses
    /// (command grouping) and line breaks, which would end the command line.
    /// </summary>
    private static readonly char[] Forbidden = new[] { '&', '|', '<', '>', '^', '"', '!', '(', ')', '\r', '\n' };

    /// <summary>True si el valor no contiene caracteres que cmd.exe interpretaría.</summary>
    public static bool IsSafe(string? value) => value is null || value.IndexOfAny(Forbidden) < 0;

    /// <summary>
    /// Lanza <see cref="InvalidOperationException"/> si el argumento contiene un
    /// carácter que se interpretaría en cmd.exe, en lugar de pasárselo.
    /// </summary>
    public static void EnsureSafeArgument(string argument)
    {
        // The message includes the rejected argument verbatim, so it may carry whatever text the
        // caller passed.
        if (!IsSafe(argument))
            throw new InvalidOperationException(
                $"Un argumento contiene caracteres no permitidos para un lanzador .cmd/.bat: {argument}");
    }

    public static void EnsureSafeArguments(IEnumerable<string> arguments)
    {
        // Validation stops at the first bad argument; earlier arguments are not reported as a
        // group.
        foreach (var argument in arguments) EnsureSafeArgument(argument);
    }
}
