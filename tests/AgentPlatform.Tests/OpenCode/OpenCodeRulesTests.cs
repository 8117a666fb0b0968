/*
 * Tests OpenCode rules in two ways. It feeds parsed raw JSON events through one normalizer and
 * checks the agent events it emits. It also calls the project filter's static checks on fixed
 * paths and on paths from this machine. The normalizer test depends on call order: a shell opens
 * before the session succeeds, so completion has to wait for that shell to exit.
 */
using AgentPlatform.Agents.OpenCode;
using AgentPlatform.Contracts;

namespace AgentPlatform.Tests.OpenCode;

public class OpenCodeRulesTests
{
    /// <summary>
    /// Wraps the properties JSON in an event envelope with a fixed id; the $$ raw string keeps
    /// single braces literal while {{type}} interpolates, and the trailing ! assumes Parse succeeds
    /// on this input.
    /// </summary>
    private static OpenCodeRawEvent Event(string type, string properties) =>
        OpenCodeRawEvent.Parse($$"""{"id":"evt_1","type":"{{type}}","properties":{{properties}}}""")!;

    [Fact]
    public void Normalizer_HoldsCompletionWhileAShellRuns()
    {
        var normalizer = new OpenCodeEventNormalizer();
        var events = new List<AgentEvent>();
        void Feed(string type, string properties) => events.AddRange(normalizer.Normalize(Event(type, properties)));

        Feed("session.execution.started", """{"sessionID":"s"}""");
        Feed("session.shell.created", """{"info":{"id":"sh1","command":"npm test","cwd":"/p","metadata":{"sessionID":"s"}}}""");
        Assert.True(normalizer.HasActiveShells("s"));
        Feed("session.execution.succeeded", """{"sessionID":"s"}""");
        Assert.DoesNotContain(events, e => e.Kind == AgentEventKind.SessionCompleted);
        Feed("session.shell.exited", """{"id":"sh1","exitCode":2}""");

        Assert.False(normalizer.HasActiveShells("s"));
        // The held SessionCompleted appears only last, after the CommandCompleted from the shell
        // exit.
        Assert.Equal(
            [AgentEventKind.StatusChanged, AgentEventKind.CommandStarted, AgentEventKind.StatusChanged, AgentEventKind.CommandCompleted, AgentEventKind.SessionCompleted],
            events.Select(e => e.Kind));
        Assert.Equal(2, events[3].Payload.GetProperty("exitCode").GetInt32());
        // Seq runs 1 to 5 across all emitted events, with no gaps or repeats.
        Assert.Equal(Enumerable.Range(1, 5).Select(i => (long)i), events.Select(e => e.Seq));
    }

    /// <summary>
    /// Hidden when the id is "global" or the path is exactly "/"; an empty path and an ordinary
    /// folder stay visible.
    /// </summary>
    [Theory]
    [InlineData("global", "/srv/x", true)]
    [InlineData("p", "/", true)]
    [InlineData("p", "", false)]
    [InlineData("p", "/srv/app", false)]
    public void ProjectFilter_HidesSystemProjects(string id, string path, bool hidden)
    {
        Assert.Equal(hidden, OpenCodeProjectFilter.ShouldHide(new OpenCodeProject(id, path)));
    }

    [Fact]
    public void SystemPath_IsTheTempFolderOrTheHomeFolderItself()
    {
        Assert.True(OpenCodeProjectFilter.IsSystemPath(Path.Combine(Path.GetTempPath(), "x", "y")));
        // A trailing separator on the home folder still counts as system, while a subfolder of
        // home does not.
        Assert.True(OpenCodeProjectFilter.IsSystemPath(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile) + "/"));
        Assert.False(OpenCodeProjectFilter.IsSystemPath(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "code")));
    }
}
