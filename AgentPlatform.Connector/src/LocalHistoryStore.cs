using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Data.Sqlite;

namespace AgentPlatform.Connector;

/// <summary>
/// Local connector history: keeps the connector's own per-session copy of the conversation
/// so users can review past conversations. Messages are kept indefinitely, tool records
/// for the current day only.
/// </summary>
public sealed class LocalHistoryStore
{
    private readonly string _path;
    private readonly bool _encrypt;

    public LocalHistoryStore(string? path = null)
    {
        _path = path ?? DefaultPath();
        // The history holds raw conversation content. At rest it is encrypted under the
        // Windows DPAPI (per user), the one key the connector has without any user prompt.
        _encrypt = OperatingSystem.IsWindows();
        // SQLite will not create missing folders, so the directory must exist before the first
        // Open in Initialize.
        Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
        Initialize();
    }

    public static string DefaultPath()
    {
        var local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        return Path.Combine(local, "AgentPlatform", "connector-history.db");
    }

    private SqliteConnection Open()
    {
        // Each operation opens its own connection and disposes it when the method ends. No
        // connection is kept between calls.
        var connection = new SqliteConnection($"Data Source={_path};Pooling=False");
        connection.Open();
        return connection;
    }

    private void Initialize()
    {
        using var connection = Open();
        using var cmd = connection.CreateCommand();
        // author_user_id / author_name: who sent the message at the source, kept verbatim
        // from the relayed message, or null. Optional, so older rows stay readable.
        cmd.CommandText = """
            CREATE TABLE IF NOT EXISTS messages (
                session_id TEXT NOT NULL,
                external_id TEXT NOT NULL,
                role TEXT NOT NULL,
                content TEXT,
                order_index INTEGER NOT NULL,
                created_at TEXT NOT NULL,
                author_user_id TEXT,
                author_name TEXT,
                PRIMARY KEY (session_id, external_id)
            );
            CREATE TABLE IF NOT EXISTS tools (
                session_id TEXT NOT NULL,
                call_id TEXT NOT NULL,
                tool_name TEXT NOT NULL,
                input_summary TEXT,
                status TEXT NOT NULL,
                exit_code INTEGER,
                affected_paths TEXT,
                error_summary TEXT,
                started_at TEXT NOT NULL,
                completed_at TEXT,
                PRIMARY KEY (session_id, call_id)
            );
            CREATE TABLE IF NOT EXISTS sessions (
                session_id TEXT NOT NULL PRIMARY KEY,
                title TEXT NOT NULL
            );
            """;
        // CREATE TABLE IF NOT EXISTS leaves existing tables unchanged, so columns added later
        // still need EnsureColumn.
        cmd.ExecuteNonQuery();

        // Existing databases predate the optional author columns; add them once.
        EnsureColumn(connection, "messages", "author_user_id", "TEXT");
        EnsureColumn(connection, "messages", "author_name", "TEXT");
    }

    /// <summary>Adds a column to a pre-existing table when it isn't there yet.</summary>
    private static void EnsureColumn(SqliteConnection connection, string table, string column, string type)
    {
        using (var probe = connection.CreateCommand())
        {
            probe.CommandText = $"PRAGMA table_info({table});";
            using var reader = probe.ExecuteReader();
            while (reader.Read())
            {
                // Column 1 of table_info is the column name. The comparison ignores case, matching
                // SQLite's case-insensitive identifiers.
                if (string.Equals(reader.GetString(1), column, StringComparison.OrdinalIgnoreCase))
                {
                    return;
                }
            }
        }

        using var alter = connection.CreateCommand();
        // ALTER TABLE adds a nullable column without a default, so existing rows read back NULL
        // authors.
        alter.CommandText = $"ALTER TABLE {table} ADD COLUMN {column} {type};";
        alter.ExecuteNonQuery();
    }

    // --- Encryption at rest (Windows DPAPI; plaintext elsewhere) ---

    private string? Enc(string? value)
    {
        // NULL stays NULL even on Windows, so nullable columns never hold an encrypted empty
        // marker.
        if (value is null || !_encrypt)
        {
            return value;                                // non-Windows: plaintext
        }

        return "dpapi:" + Convert.ToBase64String(
            ProtectedData.Protect(System.Text.Encoding.UTF8.GetBytes(value), null, DataProtectionScope.CurrentUser));
    }

    private string? Dec(string? value)
    {
        // Only values carrying the "dpapi:" prefix are decrypted. Plaintext written on other
        // platforms, or before encryption, is returned as it is.
        if (value is null || !value.StartsWith("dpapi:", StringComparison.Ordinal))
        {
            return value;                                // NULL, or a legacy plaintext row
        }

        try
        {
            var bytes = ProtectedData.Unprotect(Convert.FromBase64String(value["dpapi:".Length..]), null, DataProtectionScope.CurrentUser);
            return System.Text.Encoding.UTF8.GetString(bytes);
        }
        catch
        {
            // Not this user's content — protected for another OS user, no prompt shown.
            return "[contenido cifrado ilegible]";
        }
    }

    /// <summary>
    /// Adds a relayed user message to the local history (idempotent on externalId). The author
    /// is the sender's platform identity when the platform relayed one, or null otherwise.
    /// </summary>
    public void AddMessage(string sessionId, string externalId, string role, string? content, DateTimeOffset? createdAt = null, Guid? authorUserId = null, string? authorName = null)
    {
        using var connection = Open();
        using var cmd = connection.CreateCommand();
        cmd.CommandText = """
            INSERT OR IGNORE INTO messages (session_id, external_id, role, content, order_index, created_at, author_user_id, author_name)
            VALUES ($s, $e, $r, $c, (SELECT COALESCE(MAX(order_index), -1) + 1 FROM messages WHERE session_id = $s), $t, $a, $n);
            """;
        cmd.Parameters.AddWithValue("$s", sessionId);
        cmd.Parameters.AddWithValue("$e", externalId);
        cmd.Parameters.AddWithValue("$r", role);
        // Content is encrypted before binding. Queries therefore cannot filter or compare on it
        // directly.
        cmd.Parameters.AddWithValue("$c", Enc(content) ?? (object)DBNull.Value);
        cmd.Parameters.AddWithValue("$t", (createdAt ?? DateTimeOffset.UtcNow).ToString("O"));
        // The "D" format is hyphenated, which Guid.TryParse in GetSession reads back.
        cmd.Parameters.AddWithValue("$a", authorUserId?.ToString("D") ?? (object)DBNull.Value);
        cmd.Parameters.AddWithValue("$n", authorName ?? (object)DBNull.Value);
        cmd.ExecuteNonQuery();
    }

    /// <summary>Removes one message from the local history by its schema id.</summary>
    public void RemoveMessage(string sessionId, string externalId)
    {
        using var connection = Open();
        using var cmd = connection.CreateCommand();
        // Deleting an id that is not present is a no-op. Remaining order_index values are not
        // renumbered.
        cmd.CommandText = "DELETE FROM messages WHERE session_id = $s AND external_id = $e;";
        cmd.Parameters.AddWithValue("$s", sessionId);
        cmd.Parameters.AddWithValue("$e", externalId);
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Removes the session's synthetic relayed copies (ids starting "user-") of the given
    /// message text. Comparison is done by HistoryDedupe.
    /// </summary>
    public void RemoveSyntheticUserEchoes(string sessionId, string text)
    {
        // Text without content returns before the database is opened, so nothing is deleted.
        if (!HistoryDedupe.HasContent(text))
        {
            return;
        }

        using var connection = Open();
        // Ids are collected first and deleted only after the reader is disposed, so no rows are
        // deleted while the query is still reading.
        var stale = new List<string>();
        using (var cmd = connection.CreateCommand())
        {
            // Content may be encrypted, so it cannot be matched in SQL. Candidates are decrypted
            // and compared in memory instead.
            cmd.CommandText = "SELECT external_id, content FROM messages WHERE session_id = $s AND role = 'user' AND external_id LIKE 'user-%';";
            cmd.Parameters.AddWithValue("$s", sessionId);
            using var reader = cmd.ExecuteReader();
            while (reader.Read())
            {
                var content = reader.IsDBNull(1) ? null : reader.GetString(1);
                if (HistoryDedupe.SameUserMessage(Dec(content), text))
                {
                    stale.Add(reader.GetString(0));
                }
            }
        }

        foreach (var id in stale)
        {
            using var cmd = connection.CreateCommand();
            cmd.CommandText = "DELETE FROM messages WHERE session_id = $s AND external_id = $e;";
            cmd.Parameters.AddWithValue("$s", sessionId);
            cmd.Parameters.AddWithValue("$e", id);
            cmd.ExecuteNonQuery();
        }
    }

    /// <summary>Inserts or updates a message by its schema id.</summary>
    public void UpsertMessage(string sessionId, string externalId, string role, string? content, int orderIndex, DateTimeOffset createdAt, Guid? authorUserId = null, string? authorName = null)
    {
        using var connection = Open();
        using var cmd = connection.CreateCommand();
        // The author never changes once set (a user message's sender, or null for the
        // assistant's own messages): COALESCE keeps the first value winning.
        cmd.CommandText = """
            INSERT INTO messages (session_id, external_id, role, content, order_index, created_at, author_user_id, author_name)
            VALUES ($s, $e, $r, $c, $o, $t, $a, $n)
            ON CONFLICT(session_id, external_id) DO UPDATE SET
                role = excluded.role,
                content = excluded.content,
                order_index = excluded.order_index,
                created_at = excluded.created_at,
                author_user_id = COALESCE(messages.author_user_id, excluded.author_user_id),
                author_name = COALESCE(messages.author_name, excluded.author_name);
            """;
        cmd.Parameters.AddWithValue("$s", sessionId);
        cmd.Parameters.AddWithValue("$e", externalId);
        cmd.Parameters.AddWithValue("$r", role);
        cmd.Parameters.AddWithValue("$c", Enc(content) ?? (object)DBNull.Value);
        // order_index is taken as given here, not computed as in AddMessage. The caller decides
        // the ordering, and duplicate indexes are possible.
        cmd.Parameters.AddWithValue("$o", orderIndex);
        cmd.Parameters.AddWithValue("$t", createdAt.ToString("O"));
        cmd.Parameters.AddWithValue("$a", authorUserId?.ToString("D") ?? (object)DBNull.Value);
        cmd.Parameters.AddWithValue("$n", authorName ?? (object)DBNull.Value);
        cmd.ExecuteNonQuery();
    }

    /// <summary>Start of the current local day, in UTC ISO format — tool records before it are purged.</summary>
    private static string StartOfTodayUtc()
    {
        var now = DateTimeOffset.Now;
        // The local midnight is built with the offset in force at midnight and then converted to
        // UTC. At local 02:00 with offset +02:00, the start of the day is 22:00 UTC on the previous
        // day.
        var start = new DateTimeOffset(now.Date, TimeZoneInfo.Local.GetUtcOffset(now.Date));
        // Both this cutoff and started_at are UTC round-trip ("O") strings, so SQLite's text
        // comparison gives chronological order. Mixing offsets or formats would break the purge
        // and the read filter.
        return start.ToUniversalTime().ToString("O");
    }

    /// <summary>Intermediate tool records are kept only for the current day.</summary>
    private static void PurgeOldTools(SqliteConnection connection, string sessionId)
    {
        using var cmd = connection.CreateCommand();
        cmd.CommandText = "DELETE FROM tools WHERE session_id = $s AND started_at < $cutoff;";
        cmd.Parameters.AddWithValue("$s", sessionId);
        cmd.Parameters.AddWithValue("$cutoff", StartOfTodayUtc());
        cmd.ExecuteNonQuery();
    }

    public void UpsertTool(string sessionId, string callId, string toolName, string? input, string status, int? exitCode = null, IReadOnlyList<string>? affectedPaths = null, string? error = null, DateTimeOffset? completedAt = null)
    {
        using var connection = Open();
        // Purging happens on every write, but only for this session. Other sessions keep their old
        // tool rows until they are written or read.
        PurgeOldTools(connection, sessionId);

        using var cmd = connection.CreateCommand();
        // A completed call drops its error: it was a failed attempt that the agent
        // retried successfully, so the recovery outlives the last attempt's error message.
        cmd.CommandText = """
            INSERT INTO tools (session_id, call_id, tool_name, input_summary, status, exit_code, affected_paths, error_summary, started_at, completed_at)
            VALUES ($s, $c, $n, $i, $st, $x, $p, $err, $t, $done)
            ON CONFLICT(session_id, call_id) DO UPDATE SET
                tool_name = excluded.tool_name,
                input_summary = COALESCE(excluded.input_summary, tools.input_summary),
                status = excluded.status,
                exit_code = COALESCE(excluded.exit_code, tools.exit_code),
                affected_paths = COALESCE(excluded.affected_paths, tools.affected_paths),
                error_summary = CASE WHEN excluded.status = 'Completed' THEN NULL ELSE COALESCE(excluded.error_summary, tools.error_summary) END,
                completed_at = COALESCE(excluded.completed_at, tools.completed_at);
            """;
        cmd.Parameters.AddWithValue("$s", sessionId);
        cmd.Parameters.AddWithValue("$c", callId);
        cmd.Parameters.AddWithValue("$n", toolName);
        cmd.Parameters.AddWithValue("$i", Enc(input) ?? (object)DBNull.Value);
        cmd.Parameters.AddWithValue("$st", status);
        cmd.Parameters.AddWithValue("$x", exitCode is null ? (object)DBNull.Value : exitCode);
        // An empty or missing list is stored as NULL, so it never overwrites paths recorded
        // earlier.
        cmd.Parameters.AddWithValue("$p", Enc(affectedPaths is null || affectedPaths.Count == 0 ? null : JsonSerializer.Serialize(affectedPaths)) ?? (object)DBNull.Value);
        cmd.Parameters.AddWithValue("$err", Enc(error) ?? (object)DBNull.Value);
        // started_at is set on every call, but the update clause never changes it, so the time of
        // the first insert is kept.
        cmd.Parameters.AddWithValue("$t", DateTimeOffset.UtcNow.ToString("O"));
        cmd.Parameters.AddWithValue("$done", completedAt is null ? (object)DBNull.Value : completedAt.Value.ToString("O"));
        cmd.ExecuteNonQuery();
    }

    /// <summary>Stores the title an agent generated for a conversation.</summary>
    public void SetTitle(string sessionId, string title)
    {
        using var connection = Open();
        using var cmd = connection.CreateCommand();
        cmd.CommandText = "INSERT INTO sessions (session_id, title) VALUES ($s, $t) ON CONFLICT(session_id) DO UPDATE SET title = excluded.title;";
        cmd.Parameters.AddWithValue("$s", sessionId);
        cmd.Parameters.AddWithValue("$t", Enc(title));
        cmd.ExecuteNonQuery();
    }

    /// <summary>All retained history for a conversation: messages (indefinitely) and tools (current day only).</summary>
    public (IReadOnlyList<HistoryMessage> Messages, IReadOnlyList<HistoryTool> RecentTools) GetSession(string sessionId)
    {
        using var connection = Open();

        var messages = new List<HistoryMessage>();
        using (var cmd = connection.CreateCommand())
        {
            cmd.CommandText = "SELECT external_id, role, content, order_index, created_at, author_user_id, author_name FROM messages WHERE session_id = $s ORDER BY order_index;";
            cmd.Parameters.AddWithValue("$s", sessionId);
            using var reader = cmd.ExecuteReader();
            while (reader.Read())
            {
                // An unparsable created_at falls back to the current time, so a bad row is still
                // returned instead of failing the read.
                var created = DateTimeOffset.TryParse(
                    reader.GetString(4),
                    System.Globalization.CultureInfo.InvariantCulture,
                    System.Globalization.DateTimeStyles.RoundtripKind, out var parsed)
                    ? parsed
                    : DateTimeOffset.UtcNow;
                // Author columns are nullable, and the GUID too if it is unreadable.
                var authorUserId = !reader.IsDBNull(5) && Guid.TryParse(reader.GetString(5), out var authorId)
                    ? authorId
                    : (Guid?)null;
                messages.Add(new HistoryMessage(
                    reader.GetString(0),
                    reader.GetString(1),
                    Dec(reader.IsDBNull(2) ? null : reader.GetString(2)),
                    reader.GetInt32(3),
                    created,
                    authorUserId,
                    reader.IsDBNull(6) ? null : reader.GetString(6)));
            }
        }

        // The purge runs after messages are read and before tools are read. The cutoff filter
        // below also hides earlier rows the purge did not reach.
        PurgeOldTools(connection, sessionId);

        var tools = new List<HistoryTool>();
        using (var cmd = connection.CreateCommand())
        {
            // The cutoff is recomputed here, so a read crossing midnight can only exclude more
            // rows, never include older ones.
            cmd.CommandText = "SELECT call_id, tool_name, input_summary, status, exit_code, affected_paths, error_summary FROM tools WHERE session_id = $s AND started_at >= $cutoff ORDER BY started_at;";
            cmd.Parameters.AddWithValue("$s", sessionId);
            cmd.Parameters.AddWithValue("$cutoff", StartOfTodayUtc());
            using var reader = cmd.ExecuteReader();
            while (reader.Read())
            {
                tools.Add(new HistoryTool(
                    reader.GetString(0),
                    reader.GetString(1),
                    Dec(reader.IsDBNull(2) ? null : reader.GetString(2)),
                    reader.GetString(3),
                    reader.IsDBNull(4) ? null : reader.GetInt32(4),
                    Dec(reader.IsDBNull(5) ? null : reader.GetString(5)),
                    Dec(reader.IsDBNull(6) ? null : reader.GetString(6))));
            }
        }

        return (messages, tools);
    }
}

/// <summary>
/// Content is already decrypted, or the unreadable placeholder. OrderIndex is the sort key used by
/// GetSession.
/// </summary>
public sealed record HistoryMessage(string ExternalId, string Role, string? Content, int OrderIndex, DateTimeOffset CreatedAt, Guid? AuthorUserId = null, string? AuthorName = null);

/// <summary>
/// One tool row of the current day, decrypted. AffectedPathsJson is the stored JSON array of paths.
/// </summary>
public sealed record HistoryTool(string CallId, string ToolName, string? InputSummary, string Status, int? ExitCode, string? AffectedPathsJson, string? ErrorSummary);
