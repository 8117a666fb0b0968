/*
 * Checks how a session's local history and an agent's snapshot are merged, and how repeated user
 * turns are collapsed. MergeSnapshot replaces a local synthetic-id user turn with the matching
 * snapshot turn and carries the local author over to it. CollapseUserMessages removes synthetic
 * echoes of real turns and adjacent repeats.
 */
using AgentPlatform.Connector;

namespace AgentPlatform.Tests.Connector;

public class HistoryRulesTests
{
    /// <summary>
    /// A fixed instant, so that the minute and second offsets below are exact.
    /// </summary>
    private static readonly DateTimeOffset T = new(2026, 12, 1, 10, 0, 0, TimeSpan.Zero);

    [Fact]
    public void MergeSnapshot_ReplacesTheLocalCopyOfAUserTurnAndKeepsItsAuthor()
    {
        var author = Guid.NewGuid();
        // The synthetic user-c1 turn has an attachment line after its text, m-old has the same
        // text but lies ten minutes earlier, and a1 is an assistant turn the snapshot will
        // overwrite.
        var local = new[]
        {
            new HistoryMessage("user-c1", "user", "hola\n\n📎 a.txt", 0, T, author, "Ana"),
            new HistoryMessage("m-old", "user", "hola", 1, T.AddMinutes(-10)),
            new HistoryMessage("a1", "assistant", "viejo", 2, T),
        };
        var other = Guid.NewGuid();
        // The snapshot holds the same user text twice, 30 and 90 seconds after the local turn, and
        // only the second copy already has its own author.
        var snapshot = new[]
        {
            new HistoryMessage("u1", "user", "hola", 0, T.AddSeconds(30)), new HistoryMessage("a1", "assistant", "nuevo", 1, T),
            new HistoryMessage("u2", "user", "hola", 2, T.AddSeconds(90), other, "Luis"),
        };

        var merged = HistoryDedupe.MergeSnapshot(local, snapshot).ToDictionary(m => m.ExternalId);

        // user-c1 is gone and m-old survives, so only the synthetic-id turn is replaced, and a1
        // appears once.
        Assert.Equal(["a1", "m-old", "u1", "u2"], merged.Keys.Order());
        // u1 inherits the author and name of the replaced local turn, while u2 keeps the author it
        // came with.
        Assert.Equal((author, "Ana"), (merged["u1"].AuthorUserId, merged["u1"].AuthorName));
        Assert.Equal((other, "Luis"), (merged["u2"].AuthorUserId, merged["u2"].AuthorName));
        Assert.Equal("nuevo", merged["a1"].Content);
    }

    [Fact]
    public void CollapseUserMessages_DropsSyntheticEchoesAndAdjacentRepeats()
    {
        var merged = new[]
        {
            new HistoryMessage("user-c1", "user", "hola", 0, T),
            new HistoryMessage("u1", "user", "hola", 1, T.AddMinutes(1)),
            new HistoryMessage("u2", "user", " hola ", 2, T.AddMinutes(2)),
            new HistoryMessage("a1", "assistant", "eco", 3, T.AddMinutes(3)),
            new HistoryMessage("user-c2", "user", "otra", 4, T.AddMinutes(4)),
            new HistoryMessage("u3", "user", "hola", 5, T.AddMinutes(20)),
        };

        var collapsed = HistoryDedupe.CollapseUserMessages(merged);

        // user-c1 drops in favour of u1, and u2 drops as a repeat of u1 once its spaces are
        // trimmed. user-c2 stays because no real turn repeats it, and u3 stays after the assistant
        // reply and later turns.
        Assert.Equal(["u1", "a1", "user-c2", "u3"], collapsed.Select(m => m.ExternalId));
    }
}
