/*
 * Handles two cloud commands: an agent login request and an OpenHands configuration request. For
 * login, the payload's agent kind picks an adapter through Route. An ACP adapter is first checked
 * for existing authentication, then tried through a terminal auth method, a known login command or
 * a background login on the context, with a prompt sent to the cloud when none can run. Other
 * adapters use BeginLoginAsync. For OpenHands, the payload is validated and an adapter is built
 * and registered, then stored in _dynamicAdapters and persisted, with a command result reporting
 * the outcome.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using AgentPlatform.Agents.Abstractions;
using AgentPlatform.Agents.Acp;
using AgentPlatform.Contracts;
using Microsoft.Extensions.Logging;

namespace AgentPlatform.Connector;

public sealed partial class ConnectorRunner
{
    private async Task HandleAgentLoginAsync(CloudCommand command)
    {
        AgentAuthContext context = new AgentAuthContext { Runner = this };

        // A malformed payload is swallowed so payload stays null, and Route then receives a null
        // kind.
        AgentLoginCommandPayload? payload = null;
        try
        {
            payload = JsonSerializer.Deserialize<AgentLoginCommandPayload>(command.Payload, Json);
        }
        catch (JsonException)
        {
        }

        IAgentAdapter adapter;
        try
        {
            // When Route throws InvalidOperationException, the command is dropped with only a
            // warning and no status is sent back.
            adapter = Route(payload?.AgentKind);
        }
        catch (InvalidOperationException e)
        {
            logger.LogWarning("Login requested but no agent is available: {Message}", e.Message);
            return;
        }

        AgentLoginResult result;
        try
        {
            AcpAgentAdapter? acp = adapter as AcpAgentAdapter;
            // Set before branching so that context.StartLogin later sees the ACP adapter; for
            // other adapters it stays null.
            context.Adapter = acp;
            if (acp == null)
            {
                result = await adapter.BeginLoginAsync(_runToken);
            }
            else
            {
                try
                {
                    // An already authenticated agent is only restarted and its status reported,
                    // with no login begun. A failed check is logged at debug level and login
                    // continues.
                    AgentAuthStatus status = await acp.GetAuthStatusAsync(_runToken);
                    if (status.Authenticated)
                    {
                        // Status is reported for the adapter returned by the restart, not for the
                        // previous acp instance.
                        adapter = await RestartAdapterAsync(acp, _runToken);
                        await SendAuthStatusAsync(adapter, _runToken);
                        return;
                    }
                }
                catch (Exception t)
                {
                    logger.LogDebug("No se pudo verificar auth antes del login de {Kind}: {Message}", acp.Kind, t.Message);
                }

                // Advertised auth methods take priority over the known login command below.
                if (acp.AuthMethodIds.Count > 0)
                {
                    context.methodId = acp.PreferredAuthMethodId;
                    // The terminal command runs only if its executable is on PATH or exists as a
                    // file. Otherwise the user gets a "manual" prompt to run it. Either way the
                    // handler returns here, skipping the later fallbacks.
                    if (acp.TryGetTerminalAuth(context.methodId, out string fileName, out string[] arguments))
                    {
                        if (AcpCatalog.IsOnPath(fileName) || File.Exists(fileName))
                        {
                            await StartCapturedLoginAsync(acp, fileName, arguments, _runToken);
                        }
                        else
                        {
                            string message = $"Ejecutá `{fileName} {string.Join(' ', arguments)}` en una terminal y volvé a intentar.";
                            await SendAsync(ConnectorMessageTypes.AgentLoginPrompt, new AgentLoginPromptPayload(acp.Kind, null, null, message, "manual"), _runToken);
                        }

                        return;
                    }

                    if (acp.HasKnownLogin && TryBuildLoginLaunch(acp, out string methodLoginFile, out string[] methodLoginArguments))
                    {
                        await StartCapturedLoginAsync(acp, methodLoginFile, methodLoginArguments, _runToken);
                        return;
                    }

                    await SendAsync(ConnectorMessageTypes.AgentLoginPrompt, new AgentLoginPromptPayload(acp.Kind, null, null, "Solicitando autenticación con '" + context.methodId + "'. Si se abre un navegador, completá el inicio de sesión.", "waiting"), _runToken);
                    // Not awaited, so the handler returns right after the "waiting" prompt and
                    // faults inside StartLogin do not reach this method.
                    _ = Task.Run(context.StartLogin);
                    return;
                }

                if (acp.HasKnownLogin && TryBuildLoginLaunch(acp, out string loginFile, out string[] loginArguments))
                {
                    await StartCapturedLoginAsync(acp, loginFile, loginArguments, _runToken);
                    return;
                }

                // Reached only when the agent has no auth methods and no login could be launched.
                string prompt = acp.HasKnownLogin
                    ? "El agente está instalado, pero no se pudo iniciar su login (" + acp.LoginCommand + "). Iniciá sesión desde la aplicación de su proveedor y volvé a intentar."
                    : "Este agente no tiene un login automatizable desde la app. Iniciá sesión desde su propia aplicación y volvé a intentar.";
                await SendAsync(ConnectorMessageTypes.AgentLoginPrompt, new AgentLoginPromptPayload(acp.Kind, null, null, prompt, "manual"), _runToken);
                await SendAuthStatusAsync(adapter, _runToken);
                return;
            }
        }
        catch (Exception os)
        {
            // Any exception in the try, including one from the ACP branch's sends, becomes a
            // not-started result with the exception message.
            result = new AgentLoginResult(Started: false, os.Message);
        }

        // Only reached for non-ACP adapters or after a caught exception, because every ACP path
        // returns earlier.
        logger.LogInformation("Agent login for {Kind}: started={Started}", adapter.Kind, result.Started);
        await SendAuthStatusAsync(adapter, _runToken);
    }

    private async Task HandleConfigureOpenHandsAsync(CloudCommand command)
    {
        ConfigureOpenHandsCommandPayload? payload = null;
        try
        {
            payload = JsonSerializer.Deserialize<ConfigureOpenHandsCommandPayload>(command.Payload, Json);
        }
        catch (JsonException)
        {
        }

        string? baseUrl = payload?.BaseUrl?.Trim();
        // Only an absolute URI is required. A bare value such as "localhost" fails and the command
        // result is negative.
        if (payload == null || string.IsNullOrWhiteSpace(baseUrl) || !Uri.TryCreate(baseUrl, UriKind.Absolute, out _))
        {
            await TrySendCommandResultAsync(command.CommandId, false, "Indicá una URL válida de OpenHands (http/https).");
            return;
        }

        OpenHandsOptions options = new OpenHandsOptions
        {
            Id = "openhands"
        };
        options.DisplayName = (string.IsNullOrWhiteSpace(payload.DisplayName) ? "OpenHands (Cloud/REST)" : payload.DisplayName);
        options.BaseUrl = baseUrl;
        // Blank optional fields become null instead of empty strings, and non-blank ones are
        // trimmed. DisplayName is taken untrimmed.
        options.ApiKey = (string.IsNullOrWhiteSpace(payload.ApiKey) ? null : payload.ApiKey.Trim());
        options.ApiVersion = "v1";
        options.Repository = (string.IsNullOrWhiteSpace(payload.Repository) ? null : payload.Repository.Trim());
        // The adapter gets the runner's current directory list.
        options.Directories = _directories.Items;

        OpenHandsAdapter adapter = new OpenHandsAdapter(options, new OpenHandsRestClient(new HttpClient(), options), loggerFactory.CreateLogger<OpenHandsAdapter>());

        try
        {
            // If registration throws, the adapter is neither stored nor persisted, and the error
            // text with the URL is returned as the command result.
            await RegisterAgentAsync(adapter, _runToken, true, false);
        }
        catch (Exception n)
        {
            await TrySendCommandResultAsync(command.CommandId, false, "No se pudo conectar con OpenHands en " + baseUrl + ": " + n.Message);
            return;
        }

        // The fixed Id "openhands" means a new configuration replaces any earlier OpenHands
        // adapter under that key.
        _dynamicAdapters[options.Id] = adapter;
        PersistOpenHands(options);
        await TrySendCommandResultAsync(command.CommandId, true);
    }
}
