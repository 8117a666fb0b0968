namespace AgentPlatform.Connector;

public static class Program
{
    public static async Task Main(string[] args) => await CreateBuilder(args).Build().RunAsync();

    /// <summary>
    /// The connector's host: appsettings.json and connector.settings.json beside the executable (the
    /// file the runner persists agents, directories and secrets to), the connector services and the
    /// worker that runs them.
    /// </summary>
    public static HostApplicationBuilder CreateBuilder(string[] args)
    {
        var builder = Host.CreateApplicationBuilder(new HostApplicationBuilderSettings
        {
            Args = args,
            ContentRootPath = AppContext.BaseDirectory,
        });
        builder.Configuration.AddJsonFile(Path.Combine(AppContext.BaseDirectory, "connector.settings.json"), optional: true, reloadOnChange: true);
        builder.Configuration.AddCommandLine(args);
        builder.Services.AddConnectorCore(builder.Configuration);
        builder.Services.AddHostedService<Worker>();
        return builder;
    }
}
