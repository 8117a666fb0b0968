namespace AgentPlatform.Connector;

/// <summary>
/// Content-based fallback for recognising the same user prompt recorded through
/// different write paths. The comparison is whitespace-normalized and aware of the
/// "📎 {name}" attachment lines written alongside the user text, so it compares
/// content rather than ids.
/// </summary>
public static class HistoryDedupe
{
    /// <summary>Trims and collapses every whitespace run to a single space.</summary>
    public static string NormalizeUserText(string? value)
        => string.IsNullOrWhiteSpace(value)
            ? string.Empty
            : string.Join(' ', value.Split(default(char[]?), StringSplitOptions.RemoveEmptyEntries));

    /// <summary>
    /// Removes "📎 {name}" attachment-indicator lines, i.e. lines beginning with
    /// U+1F4CE followed by the file name.
    /// </summary>
    public static string StripAttachmentLines(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return string.Empty;
        }

        var kept = new List<string>();
        foreach (var rawLine in value.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n'))
        {
            // Leading whitespace is ignored, so an indented attachment line is still removed.
            if (!rawLine.TrimStart().StartsWith("\U0001F4CE", StringComparison.Ordinal))
            {
                kept.Add(rawLine);
            }
        }

        // Line endings come back as "\n" only; callers compare after NormalizeUserText, so this
        // does not affect matching.
        return string.Join("\n", kept);
    }

    public static IReadOnlyList<string> AttachmentNames(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return Array.Empty<string>();
        }

        var names = new List<string>();
        // Duplicate names are dropped case-insensitively, keeping the first spelling seen.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var rawLine in value.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n'))
        {
            var line = rawLine.Trim();
            if (!line.StartsWith("📎", StringComparison.Ordinal))
            {
                continue;
            }

            // A bare "📎" line with no name yields an empty name and is not listed.
            var name = line["📎".Length..].Trim();
            if (name.Length > 0 && seen.Add(name))
            {
                names.Add(name);
            }
        }

        return names;
    }

    public static string MessageKey(string? value)
    {
        var names = AttachmentNames(value).OrderBy(name => name, StringComparer.OrdinalIgnoreCase);
        return TextKey(value) + "\0" + string.Join("\u0001", names);
    }

    public static string TextKey(string? value)
        => NormalizeUserText(StripAttachmentLines(value));

    /// <summary>
    /// An attachment-only message counts as content even though its text key is empty.
    /// </summary>
    public static bool HasContent(string? value)
        => TextKey(value).Length > 0 || AttachmentNames(value).Count > 0;

    /// <summary>
    /// Two user-message contents are the same recording when their message keys
    /// match, or when their normalized texts match and at least one side declares
    /// no attachments.
    /// </summary>
    public static bool SameUserMessage(string? first, string? second)
    {
        if (string.Equals(MessageKey(first), MessageKey(second), StringComparison.Ordinal))
        {
            return true;
        }

        // Tolerate a copy that lacks the attachment lines only when at least one
        // side is plain text with no declared attachments.
        var firstAttachments = AttachmentNames(first);
        var secondAttachments = AttachmentNames(second);
        // Two messages with the same text but different non-empty attachment sets are never equal.
        return (firstAttachments.Count == 0 || secondAttachments.Count == 0)
            && string.Equals(TextKey(first), TextKey(second), StringComparison.Ordinal);
    }

    /// <summary>
    /// Collapses double-recorded user turns. A synthetic ("user-") entry is dropped
    /// when a real user message with the same content exists no more than five
    /// minutes earlier (or any time later). Of two adjacent matching user entries,
    /// the later one is dropped unless the earlier one is synthetic and the later
    /// one real, in which case the real one replaces it.
    /// </summary>
    public static List<HistoryMessage> CollapseUserMessages(IReadOnlyList<HistoryMessage> merged)
    {
        var realUserMessages = merged
            .Where(m => m.Role == "user" && !IsSynthetic(m.ExternalId))
            .ToList();
        var result = new List<HistoryMessage>(merged.Count);
        foreach (var message in merged)
        {
            // A synthetic user row is dropped when a matching real row has CreatedAt no more than
            // five minutes before it; a real row at any later time also qualifies.
            if (message.Role == "user" && IsSynthetic(message.ExternalId)
                && realUserMessages.Any(real =>
                    SameUserMessage(real.Content, message.Content)
                    && real.CreatedAt >= message.CreatedAt - TimeSpan.FromMinutes(5)))
            {
                continue;
            }

            var previous = result.Count > 0 ? result[^1] : null;
            if (previous is not null
                && message.Role == "user"
                && previous.Role == "user"
                && HasContent(message.Content)
                && SameUserMessage(message.Content, previous.Content))
            {
                // Keeps the earlier row unless it is synthetic and the later one is real.
                if (!IsSynthetic(previous.ExternalId) || IsSynthetic(message.ExternalId))
                {
                    continue;
                }

                result[^1] = message;
                continue;
            }
            result.Add(message);
        }

        return result;
    }

    /// <summary>
    /// Merges a live CLI snapshot into the local history. Snapshot rows replace
    /// local rows with the same id; for user rows, local copies of the same content
    /// recorded within two minutes are removed and their author is carried over
    /// when the snapshot row has none.
    /// </summary>
    public static List<HistoryMessage> MergeSnapshot(
        IEnumerable<HistoryMessage> localMessages,
        IEnumerable<HistoryMessage> snapshotMessages)
    {
        // Throws on duplicate ExternalIds in localMessages, so local ids must be unique.
        var merged = localMessages.ToDictionary(message => message.ExternalId, StringComparer.Ordinal);
        // Rows the snapshot itself brought are real turns, never duplicates of a later one.
        var fromSnapshot = new HashSet<string>(StringComparer.Ordinal);
        foreach (var snapshot in snapshotMessages)
        {
            // Any role other than "user", compared case-insensitively, is stored as "assistant"
            // for the match below, but the snapshot row keeps its original Role.
            var role = string.Equals(snapshot.Role, "user", StringComparison.OrdinalIgnoreCase)
                ? "user"
                : "assistant";
            var existing = merged.TryGetValue(snapshot.ExternalId, out var current) ? current : null;
            var authorUserId = snapshot.AuthorUserId ?? existing?.AuthorUserId;
            var authorName = string.IsNullOrWhiteSpace(snapshot.AuthorName) ? existing?.AuthorName : snapshot.AuthorName;
            if (role == "user")
            {
                // The list is materialised before removing rows, because the dictionary cannot be
                // changed while it is enumerated.
                var duplicateRows = merged.Values
                    .Where(message => message.Role == "user"
                        && !string.Equals(message.ExternalId, snapshot.ExternalId, StringComparison.Ordinal)
                        && !fromSnapshot.Contains(message.ExternalId)
                        && SameUserMessage(message.Content, snapshot.Content)
                        && (message.CreatedAt - snapshot.CreatedAt).Duration() < TimeSpan.FromMinutes(2))
                    .ToList();
                foreach (var duplicate in duplicateRows)
                {
                    // An author already present on the snapshot or same-id row takes precedence; a
                    // duplicate fills it only when it is missing or blank.
                    authorUserId ??= duplicate.AuthorUserId;
                    authorName = string.IsNullOrWhiteSpace(authorName) ? duplicate.AuthorName : authorName;

                    // Keep the snapshot's single copy of this user turn.
                    merged.Remove(duplicate.ExternalId);
                }
            }

            fromSnapshot.Add(snapshot.ExternalId);
            merged[snapshot.ExternalId] = snapshot with {
                AuthorUserId = authorUserId,
                AuthorName = string.IsNullOrWhiteSpace(authorName) ? null : authorName,
            };
        }

        // Output order follows dictionary enumeration and is not sorted by time.
        return merged.Values.ToList();
    }

    /// <summary>
    /// A null id is treated as not synthetic.
    /// </summary>
    private static bool IsSynthetic(string? externalId)
        => externalId?.StartsWith("user-", StringComparison.Ordinal) is true;
}
