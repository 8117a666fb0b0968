namespace AgentPlatform.Connector;

/// <summary>The connector's per-user state folder (<c>%APPDATA%\AgentPlatform</c>) and the files kept in it.</summary>
public static class LocalStateStore
{
    public static string Directory => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "AgentPlatform");

    /// <summary>Log of captured agent logins (redacted lines only).</summary>
    public static string AgentAuthLogPath => Path.Combine(Directory, "agent-auth.log");

    /// <summary>Creates the folder; outside Windows it is made readable by its owner only.</summary>
    public static void EnsureSecureDirectory()
    {
        System.IO.Directory.CreateDirectory(Directory);
        if (!OperatingSystem.IsWindows())
            File.SetUnixFileMode(Directory, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
    }
}
