/*
 * Hides an OpenCode project when its id is global, ignoring case, or when its path is a system
 * location. A path counts as one when it is a drive or filesystem root, exactly the user profile
 * folder, or the temp folder or anything inside it. Both sides are normalized the same way and
 * compared case-insensitively on every platform.
 */
namespace AgentPlatform.Agents.OpenCode;

// Decides which OpenCode projects are system projects rather than real user workspaces.
public static class OpenCodeProjectFilter
{
    public static bool ShouldHide(OpenCodeProject project)
    {
        if (string.Equals(project.Id, "global", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }
        return IsSystemPath(project.Path);
    }

    public static bool IsSystemPath(string? path)
    {
        if (string.IsNullOrWhiteSpace(path)) return false;

        var normalized = Normalize(path);
        if (IsRoot(normalized)) return true;

        var profile = Normalize(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile));
        // Only an exact match counts, so folders inside the profile stay visible.
        if (profile.Length > 0 && string.Equals(normalized, profile, StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        var temp = Normalize(Path.GetTempPath());
        if (temp.Length > 0 && IsUnderOrEqual(normalized, temp))
        {
            return true;
        }

        return false;
    }

    private static bool IsRoot(string normalized)
    {
        // Normalizing strips trailing separators, so / becomes empty and C:\ becomes C:, and both
        // count as roots.
        return normalized.Length == 0 || (normalized.Length == 2 && normalized[1] == ':');
    }

    private static bool IsUnderOrEqual(string path, string parent)
    {
        if (string.Equals(path, parent, StringComparison.OrdinalIgnoreCase)) return true;
        // The separator suffix keeps a sibling such as /tmpfoo from matching /tmp.
        return path.StartsWith(parent + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
    }

    private static string Normalize(string path)
    {
        var separator = Path.DirectorySeparatorChar;
        // On Windows, " C:/Users/x/ " becomes C:\Users\x; on Linux, backslashes turn into slashes.
        return path.Trim().Replace('\\', separator).Replace('/', separator).TrimEnd(separator);
    }
}
