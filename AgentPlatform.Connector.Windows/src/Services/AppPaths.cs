using System.Diagnostics;
using Microsoft.Extensions.Configuration;

namespace AgentPlatform.Connector.Windows.Services;

/// <summary>The files and folders of the connector that the front end shows and opens.</summary>
public static class AppPaths
{
    /// <summary>connector.settings.json beside the executable: the file the connector persists agents, folders and secrets to.</summary>
    public static string ConfigFile => Path.Combine(AppContext.BaseDirectory, "connector.settings.json");

    public static string LogsDirectory => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "AgentPlatform", "logs");

    /// <summary>Where the machine credential is stored: Connector:CredentialFile when set, else the default file.</summary>
    public static string CredentialFile
    {
        get
        {
            var configured = new ConfigurationBuilder()
                .AddJsonFile(Path.Combine(AppContext.BaseDirectory, "appsettings.json"), optional: true)
                .AddJsonFile(ConfigFile, optional: true)
                .Build()["Connector:CredentialFile"];
            return !string.IsNullOrWhiteSpace(configured)
                ? Environment.ExpandEnvironmentVariables(configured)
                : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "AgentPlatform", "connector-credential.bin");
        }
    }

    public static void OpenFolder(string path)
    {
        Directory.CreateDirectory(path);
        Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
    }
}
