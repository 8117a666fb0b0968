using System.Diagnostics;

namespace AgentPlatform.Agents.Abstractions;

/// <summary>Opens an OS terminal window running an interactive login command so the human can authenticate a CLI
/// agent without leaving ConnectorCode. Platform-aware: Windows (cmd start), macOS (Terminal via osascript),
/// Linux (first available terminal emulator). Non-blocking.</summary>
public static class AgentLoginLauncher
{
    public static bool TryLaunch(string command)
    {
        if (string.IsNullOrWhiteSpace(command))
        {
            return false;
        }

        try
        {
            if (OperatingSystem.IsWindows())
            {
                // The first quoted argument to start is the window title; without it start would
                // treat the quoted command as the title.
                var cmdLine = "/c start \"ConnectorCode - Sign in\" cmd /k \"" + command + "\"";
                return Process.Start(new ProcessStartInfo { FileName = "cmd.exe", Arguments = cmdLine, UseShellExecute = true, CreateNoWindow = true }) is not null;
            }

            if (OperatingSystem.IsMacOS())
            {
                // Backslashes are doubled before quotes are escaped, otherwise the backslashes
                // added for quotes would themselves be doubled.
                var escaped = command.Replace("\\", "\\\\").Replace("\"", "\\\"");
                var script = "tell application \"Terminal\" to do script \"" + escaped + "\"";
                // ArgumentList passes the script as a single argument, so its spaces and quotes
                // need no shell quoting.
                var osascript = new ProcessStartInfo("osascript") { UseShellExecute = false };
                osascript.ArgumentList.Add("-e");
                osascript.ArgumentList.Add(script);
                return Process.Start(osascript) is not null;
            }

            // Linux: try the common terminal emulators in order.
            var terminals = new[] { "x-terminal-emulator", "gnome-terminal", "konsole", "xterm" };
            foreach (var terminal in terminals)
            {
                try
                {
                    // gnome-terminal takes the command after "--" while the others take "-e";
                    // "exec bash" keeps the window open after the login command ends.
                    var args = terminal == "gnome-terminal"
                        ? "-- bash -lc \"" + command + "; exec bash\""
                        : "-e bash -lc \"" + command + "; exec bash\"";
                    // A missing emulator throws here and is caught below, moving on to the next
                    // one in the list.
                    if (Process.Start(new ProcessStartInfo(terminal, args) { UseShellExecute = false }) is not null)
                    {
                        return true;
                    }
                }
                catch
                {
                    // try the next emulator
                }
            }
        }
        catch
        {
            // nothing we can do — caller falls back to showing the command
        }

        // Reached when the command is blank, every launch failed, or a process could not be
        // started.
        return false;
    }
}
