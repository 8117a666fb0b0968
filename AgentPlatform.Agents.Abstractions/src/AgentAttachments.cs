using AgentPlatform.Contracts;

namespace AgentPlatform.Agents.Abstractions;

/// <summary>Materializes attached <see cref="PromptFile"/>s for a runner: writes them to a per-session temporary
/// directory and returns the prompt text plus one reference line per file, using the agent's reference marker.
/// The agent then reads those absolute paths with its own tools.</summary>
public static class AgentAttachments
{
    /// <summary>The session's temporary attachments directory (created on demand; not auto-deleted).</summary>
    public static string SessionDirectory(string sessionId)
        => Path.Combine(Path.GetTempPath(), "AgentPlatform", "attachments", Sanitize(sessionId));

    /// <summary>Returns the text with the attachments appended as reference lines using
    /// <paramref name="referencePrefix"/> (e.g. "@" for Codex/Gemini, "#" for Copilot), plus the session
    /// directory written to (null when there were no files).</summary>
    public static (string Text, string? AttachmentDirectory) Prepare(
        string text, IReadOnlyList<PromptFile>? files, string sessionId, string referencePrefix = "@")
    {
        // With no files the text is returned unchanged and no directory is created, so callers get
        // null and have nothing to clean up.
        if (files is null || files.Count == 0)
        {
            return (text, null);
        }

        var directory = SessionDirectory(sessionId);
        // Created up front so the returned directory exists even though WriteFile also ensures it.
        Directory.CreateDirectory(directory);
        var references = new List<string>();
        foreach (var file in files)
        {
            var path = WriteFile(directory, file);
            references.Add(referencePrefix + path);
        }

        // A blank line separates the prompt from the references; each reference is the prefix
        // glued to the absolute path, e.g. "@/tmp/AgentPlatform/attachments/s1/3f2a9c1b-notes.md".
        return (text + "\n\n" + string.Join("\n", references), directory);
    }

    /// <summary>Writes one attachment to the directory with a unique name and returns its absolute path.</summary>
    public static string WriteFile(string directory, PromptFile file)
    {
        Directory.CreateDirectory(directory);
        // GetFileName drops any directory part of the supplied name, so a name with path segments
        // cannot write outside the session directory.
        var safe = Sanitize(Path.GetFileName(file.Name));
        if (string.IsNullOrWhiteSpace(safe))
        {
            safe = "archivo";
        }

        // An 8-hex-digit prefix from a new GUID keeps two attachments with the same name from
        // overwriting each other.
        var path = Path.Combine(directory, Guid.NewGuid().ToString("N")[..8] + "-" + safe);
        File.WriteAllBytes(path, file.Content);
        return path;
    }

    private static string Sanitize(string value)
    {
        // Null, empty or whitespace input yields an empty string, which callers replace or combine
        // as they see fit.
        if (string.IsNullOrWhiteSpace(value))
        {
            return string.Empty;
        }

        var invalid = Path.GetInvalidFileNameChars();
        return new string(value.Where(c => !invalid.Contains(c)).ToArray());
    }
}
