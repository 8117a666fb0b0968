/*
 * Unit tests for pure mapping rules, with no process started. Each native stream parser turns one
 * output line into typed signals, and the OpenHands mapper turns a page of v1 events into an
 * ordered signal list. SandboxGuard clamps working directories to its allowed roots, and
 * ProcessEnvironment prepares a child process's variables. ProcessStartInfo serves only as a
 * holder for the environment being edited.
 */
using System.Diagnostics;
using AgentPlatform.Connector;

namespace AgentPlatform.Tests.Connector;

public class NativeRulesTests
{
    [Fact]
    public void ClaudeParser_MapsInitResultAndErrors()
    {
        // The init line yields exactly one Session signal carrying session_id; the pattern yields
        // null for any other kind, so the equality would fail.
        Assert.Equal("s1", Assert.Single(ClaudeStreamParser.ParseLine("""{"type":"system","subtype":"init","session_id":"s1"}""")) is { Kind: ClaudeSignalKind.Session } s ? s.SessionId : null);
        // A successful result maps to Usage, with tokens read as longs and total_cost_usd as the
        // decimal 0.5.
        var ok = Assert.Single(ClaudeStreamParser.ParseLine("""{"type":"result","subtype":"success","is_error":false,"total_cost_usd":0.5,"usage":{"input_tokens":3,"output_tokens":4}}"""));
        Assert.Equal((ClaudeSignalKind.Usage, 3L, 4L, 0.5m), (ok.Kind, ok.InputTokens, ok.OutputTokens, ok.CostUsd));
        // A result with subtype error_max_turns maps to Error even though is_error is absent.
        Assert.Equal(ClaudeSignalKind.Error, Assert.Single(ClaudeStreamParser.ParseLine("""{"type":"result","subtype":"error_max_turns","result":"x"}""")).Kind);
        // The text parts of a tool_result are joined in order and the image part skipped, giving
        // ab for call t1.
        var tool = Assert.Single(ClaudeStreamParser.ParseLine("""{"type":"user","message":{"content":[{"type":"tool_result","tool_use_id":"t1","content":[{"type":"text","text":"a"},{"type":"image"},{"type":"text","text":"b"}]}]}}"""));
        Assert.Equal((ClaudeSignalKind.ToolResult, "t1", "ab"), (tool.Kind, tool.ToolCallId, tool.Text));
    }

    [Fact]
    public void CodexParser_MapsCommandsAndUsage()
    {
        // For a command_execution item, the command string is passed through as InputJson exactly
        // as given.
        var started = Assert.Single(CodexStreamParser.ParseLine("""{"type":"item.started","item":{"id":"i1","type":"command_execution","command":"ls"}}"""));
        Assert.Equal((CodexSignalKind.ToolStarted, "i1", "ls"), (started.Kind, started.ToolCallId, started.InputJson));
        // Completion reads exit_code, here 2, into ExitCode.
        var done = Assert.Single(CodexStreamParser.ParseLine("""{"type":"item.completed","item":{"id":"i1","type":"command_execution","aggregated_output":"x","exit_code":2}}"""));
        Assert.Equal((CodexSignalKind.ToolCompleted, 2), (done.Kind, done.ExitCode));
        // turn.completed without a usage object still yields a Usage signal, with zero input
        // tokens.
        var usage = Assert.Single(CodexStreamParser.ParseLine("""{"type":"turn.completed"}"""));
        Assert.Equal((CodexSignalKind.Usage, 0L), (usage.Kind, usage.InputTokens));
    }

    [Theory]
    [InlineData("in_progress", GrokSignalKind.ToolProgress)]
    [InlineData("completed", GrokSignalKind.ToolCompleted)]
    public void GrokParser_EndsAToolOnlyWhenItSettles(string status, GrokSignalKind kind)
    {
        // Triple-dollar interpolation keeps the JSON braces literal while inserting the status.
        // Only completed ends the tool, and in_progress stays a progress update.
        var signal = GrokNdjsonParser.ParseLine($$$"""{"type":"tool_call_update","toolCallId":"c1","status":"{{{status}}}","content":[{"type":"content","content":{"type":"text","text":"out"}}]}""");
        Assert.Equal(kind, signal!.Kind);
        Assert.Equal("c1", signal.ToolCallId);
    }

    [Fact]
    public void OpenHandsMapper_ReadsV1Events()
    {
        // The user's own message yields no signal. The agent's content array is read as text, the
        // action object is serialized back as InputJson, the observation content becomes the
        // result text, and the execution_status update becomes a Status.
        var signals = OpenHandsEventMapper.ParseEvents("""
            {"items":[
              {"id":"1","kind":"MessageEvent","source":"user","llm_message":{"content":"yo"}},
              {"id":"2","kind":"MessageEvent","source":"agent","llm_message":{"content":[{"type":"text","text":"hola"}]}},
              {"id":"3","kind":"ActionEvent","tool_name":"execute_bash","tool_call_id":"c1","action":{"command":"ls"}},
              {"id":"4","kind":"ObservationEvent","tool_name":"execute_bash","tool_call_id":"c1","observation":{"content":"a.txt"}},
              {"id":"5","kind":"ConversationStateUpdateEvent","key":"execution_status","value":"finished"}]}
            """);
        Assert.Equal([OpenHandsSignalKind.Text, OpenHandsSignalKind.ToolStarted, OpenHandsSignalKind.ToolCompleted, OpenHandsSignalKind.Status],
            signals.Select(s => s.Kind));
        Assert.Equal(("hola", """{"command":"ls"}""", "a.txt", "finished"), (signals[0].Text, signals[1].InputJson, signals[2].Text, signals[3].Status));
    }

    [Fact]
    public void SandboxGuard_ConfinesTheWorkdirToItsRoots()
    {
        var root = Path.Combine(Path.GetTempPath(), "sandbox-root");
        // The root is given with a trailing slash, while results compare against it without one,
        // so the guard returns the root in its normalized form.
        var guard = new SandboxGuard(new SandboxOptions { Enabled = true, AllowedRoots = [root + "/"] });

        Assert.True(guard.IsRestricting);
        Assert.Equal(Path.Combine(root, "app"), guard.ResolveWorkdir(Path.Combine(root, "app")));
        Assert.Equal(root, guard.ResolveWorkdir("/etc"));
        // root-vecino shares the root's text prefix but is a sibling directory, so it is clamped
        // to the root just like /etc and like a missing workdir.
        Assert.Equal(root, guard.ResolveWorkdir(root + "-vecino"));
        Assert.Equal(root, guard.ResolveWorkdir(null));
        // Enabled without roots does not restrict, and default options pass any path through
        // unchanged.
        Assert.False(new SandboxGuard(new SandboxOptions { Enabled = true }).IsRestricting);
        Assert.Equal("/etc", new SandboxGuard(new SandboxOptions()).ResolveWorkdir("/etc"));
    }

    [Fact]
    public void ProcessEnvironment_StripsTheHostUnderARestrictingSandboxAndAddsSecrets()
    {
        var psi = new ProcessStartInfo("x");
        psi.Environment["HOST_SECRET"] = "no";
        psi.Environment["PATH"] = "/bin";
        var secrets = new Dictionary<string, string> { ["API_KEY"] = "k" };

        // Under a restricting guard the host variable is removed, PATH is kept and the secret is
        // added.
        ProcessEnvironment.Apply(psi, new SandboxGuard(new SandboxOptions { Enabled = true, AllowedRoots = ["/srv"] }), secrets);

        Assert.False(psi.Environment.ContainsKey("HOST_SECRET"));
        Assert.Equal("/bin", psi.Environment["PATH"]);
        Assert.Equal("k", psi.Environment["API_KEY"]);
        var open = new ProcessStartInfo("x");
        open.Environment["HOST_SECRET"] = "si";
        // With no guard the host variable survives alongside the secrets.
        ProcessEnvironment.Apply(open, null, secrets);
        Assert.Equal("si", open.Environment["HOST_SECRET"]);
    }
}
