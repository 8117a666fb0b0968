using System.Net.Http.Headers;
using System.Text;
using AgentPlatform.Agents.Abstractions;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace AgentPlatform.Agents.OpenCode;

public static class OpenCodeServiceCollectionExtensions
{
    /// <summary>
    /// Registra el adaptador de OpenCode: opciones de la sección <c>OpenCode</c>, el estado de conexión,
    /// el stream de eventos y el cliente HTTP con la contraseña del servidor. El adaptador se registra solo
    /// cuando se conoce dónde está el servidor (<c>OpenCode:BaseUrl</c> o <c>OpenCode:ServiceFile</c>).
    /// </summary>
    public static IServiceCollection AddOpenCodeAgent(this IServiceCollection services, IConfiguration configuration)
    {
        var section = configuration.GetSection(OpenCodeOptions.SectionName);
        services.Configure<OpenCodeOptions>(section);
        services.AddSingleton<OpenCodeConnectionState>();
        services.AddSingleton<OpenCodeServiceLocator>();
        services.AddSingleton<OpenCodeEventNormalizer>();
        services.AddSingleton<OpenCodeEventStream>();
        services.AddTransient<OpenCodeAuthHandler>();
        services.AddHttpClient(OpenCodeEventStream.HttpClientName, client => client.Timeout = Timeout.InfiniteTimeSpan)
            .AddHttpMessageHandler<OpenCodeAuthHandler>();

        if (!string.IsNullOrWhiteSpace(section["BaseUrl"]) || !string.IsNullOrWhiteSpace(section["ServiceFile"]))
        {
            services.AddSingleton<OpenCodeAgentAdapter>();
            services.AddSingleton<IAgentAdapter>(sp => sp.GetRequiredService<OpenCodeAgentAdapter>());
        }
        return services;
    }

    /// <summary>Adds HTTP Basic auth (user <c>opencode</c>) when the connection state holds a password.</summary>
    private sealed class OpenCodeAuthHandler(OpenCodeConnectionState state) : DelegatingHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            if (!string.IsNullOrEmpty(state.Password))
            {
                request.Headers.Authorization = new AuthenticationHeaderValue("Basic",
                    Convert.ToBase64String(Encoding.UTF8.GetBytes("opencode:" + state.Password)));
            }
            return base.SendAsync(request, cancellationToken);
        }
    }
}
