// Stand-ins for the coding-agent command-line programs the connector drives natively: "claude"
// (stream-json on stdin and stdout, permission requests answered through stdin), "codex"
// ("exec --json": the prompt on stdin, JSONL events out) and "grok" ("-p <prompt> --output-format
// streaming-json"). The launchers in stubs/launchers put them on PATH under those names. Each
// echoes the prompt, keeps its transcript under FAKE_STATE_DIR so a resumed session knows its
// earlier turns, and understands "read: <path>" (a tool call), "slow: <ms> <text>" (paced output)
// and "fail: <text>" (an error); claude also asks permission before "write: <path> <text>", and
// codex runs "run: <command>" with /bin/sh.
using System.Diagnostics;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace AgentPlatform.Stubs;

public static class FakeCodingClis
{
    private static readonly string StateDir = Environment.GetEnvironmentVariable("FAKE_STATE_DIR")
        ?? Path.Combine(Path.GetTempPath(), "fake-clis");

    private static string? Option(string[] args, string name) =>
        Array.IndexOf(args, name) is var i and >= 0 && i + 1 < args.Length ? args[i + 1] : null;

    private static void Emit(JsonObject line)
    {
        Console.Out.Write(line.ToJsonString() + "\n");
        Console.Out.Flush();
    }

    private static List<string> LoadTurns(string id)
    {
        var file = Path.Combine(StateDir, id + ".json");
        return File.Exists(file) ? JsonSerializer.Deserialize<List<string>>(File.ReadAllText(file)) ?? [] : [];
    }

    private static void SaveTurns(string id, List<string> turns)
    {
        Directory.CreateDirectory(StateDir);
        File.WriteAllText(Path.Combine(StateDir, id + ".json"), JsonSerializer.Serialize(turns));
    }

    /// <summary>"echo: text", prefixed on a resumed session with the turn number and the previous prompt.</summary>
    private static string Reply(List<string> turns, string text) =>
        (turns.Count > 0 ? $"turn {turns.Count + 1}; previous: {turns[^1]}; " : "") + "echo: " + text;

    /// <summary>"slow: &lt;ms&gt; &lt;text&gt;" gives the text and the pause between its pieces; other text is not paced.</summary>
    internal static (string Text, int Delay) Pacing(string text)
    {
        if (!text.StartsWith("slow:", StringComparison.Ordinal)) return (text, 0);
        var rest = text[5..].Trim().Split(' ', 2);
        return (rest.Length > 1 ? rest[1] : "", int.Parse(rest[0]));
    }

    private static string ReadSummary(string path) =>
        File.Exists(path) ? $"{File.ReadAllLines(path).Length} lines; first: {File.ReadLines(path).FirstOrDefault()}" : "not found: " + path;

    // ------------------------------------------------------------------ claude

    public static async Task<int> ClaudeAsync(string[] args)
    {
        if (args.Contains("--version")) { Console.WriteLine("0.0.0-fake (Claude Code)"); return 0; }
        var input = Console.In;
        var first = JsonNode.Parse(await input.ReadLineAsync() ?? "{}");
        var content = first?["message"]?["content"]?.AsArray() ?? [];
        var text = string.Join("\n", content.Where(c => c?["type"]?.GetValue<string>() == "text").Select(c => c!["text"]!.GetValue<string>())).Trim();
        var images = content.Count(c => c?["type"]?.GetValue<string>() == "image");
        var id = Option(args, "--resume") ?? Guid.NewGuid().ToString();
        var turns = LoadTurns(id);
        Emit(new JsonObject { ["type"] = "system", ["subtype"] = "init", ["session_id"] = id, ["model"] = Option(args, "--model") ?? "fake", ["cwd"] = Environment.CurrentDirectory });

        if (text.StartsWith("fail:", StringComparison.Ordinal))
        {
            Emit(Result(id, "error_during_execution", true, text[5..].Trim(), 0, 0));
            return 1;
        }
        var (prompt, delay) = Pacing(text);
        var reply = Reply(turns, prompt.Split('\n')[0]);
        var toolNumber = 0;
        if (prompt.StartsWith("read:", StringComparison.Ordinal))
        {
            var path = prompt[5..].Trim();
            var toolId = $"toolu_{++toolNumber}";
            Emit(Assistant(new JsonObject { ["type"] = "tool_use", ["id"] = toolId, ["name"] = "Read", ["input"] = new JsonObject { ["file_path"] = path } }));
            Emit(ToolResult(toolId, ReadSummary(path), !File.Exists(path)));
        }
        else if (prompt.StartsWith("write:", StringComparison.Ordinal))
        {
            var split = prompt[6..].Trim().Split(' ', 2);
            var toolInput = new JsonObject { ["file_path"] = split[0], ["content"] = split.Length > 1 ? split[1] : "" };
            var toolId = $"toolu_{++toolNumber}";
            Emit(Assistant(new JsonObject { ["type"] = "tool_use", ["id"] = toolId, ["name"] = "Write", ["input"] = toolInput.DeepClone() }));
            var mode = Option(args, "--permission-mode");
            JsonNode? decision = new JsonObject { ["behavior"] = "allow", ["updatedInput"] = toolInput.DeepClone() };
            if (mode is not ("acceptEdits" or "bypassPermissions"))
            {
                Emit(new JsonObject
                {
                    ["type"] = "control_request", ["request_id"] = "req_1",
                    ["request"] = new JsonObject { ["subtype"] = "can_use_tool", ["tool_name"] = "Write", ["input"] = toolInput.DeepClone() },
                });
                decision = null;
                while (decision is null && await input.ReadLineAsync() is { } line)
                {
                    var answer = JsonNode.Parse(line);
                    if (answer?["type"]?.GetValue<string>() == "control_response" && answer["response"]?["request_id"]?.GetValue<string>() == "req_1")
                        decision = answer["response"]!["response"];
                }
            }
            if (decision?["behavior"]?.GetValue<string>() == "allow")
            {
                var written = decision["updatedInput"]?["content"]?.GetValue<string>() ?? "";
                await File.WriteAllTextAsync(split[0], written);
                reply = $"wrote {Encoding.UTF8.GetByteCount(written)} bytes";
                Emit(ToolResult(toolId, reply, false));
            }
            else
            {
                reply = decision?["message"]?.GetValue<string>() ?? "denied";
                Emit(ToolResult(toolId, reply, true));
            }
        }
        if (images > 0) reply += $" ({images} images)";

        var words = reply.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        Emit(Assistant(new JsonObject { ["type"] = "thinking", ["thinking"] = $"{words.Length} words" }));
        foreach (var word in words)
        {
            if (delay > 0) await Task.Delay(delay);
            Emit(Assistant(new JsonObject { ["type"] = "text", ["text"] = word + " " }));
        }
        turns.Add(prompt);
        SaveTurns(id, turns);
        Emit(Result(id, "success", false, reply, prompt.Split(' ').Length, words.Length));
        // The connector closes stdin once it has read the result.
        while (await input.ReadLineAsync() is not null) { }
        return 0;
    }

    private static JsonObject Assistant(JsonObject block) => new()
    {
        ["type"] = "assistant", ["message"] = new JsonObject { ["role"] = "assistant", ["content"] = new JsonArray(block) },
    };

    private static JsonObject ToolResult(string toolId, string text, bool error) => new()
    {
        ["type"] = "user",
        ["message"] = new JsonObject
        {
            ["role"] = "user",
            ["content"] = new JsonArray(new JsonObject { ["type"] = "tool_result", ["tool_use_id"] = toolId, ["content"] = text, ["is_error"] = error }),
        },
    };

    private static JsonObject Result(string id, string subtype, bool error, string result, int input, int output) => new()
    {
        ["type"] = "result", ["subtype"] = subtype, ["is_error"] = error, ["result"] = result, ["session_id"] = id,
        ["total_cost_usd"] = output * 0.000001m,
        ["usage"] = new JsonObject { ["input_tokens"] = input, ["output_tokens"] = output, ["cache_read_input_tokens"] = 0, ["cache_creation_input_tokens"] = 0 },
    };

    // ------------------------------------------------------------------ codex

    public static async Task<int> CodexAsync(string[] args)
    {
        if (args.Contains("--version")) { Console.WriteLine("codex-cli 0.0.0-fake"); return 0; }
        var exec = Array.IndexOf(args, "exec");
        if (exec < 0) { Console.Error.WriteLine("usage: codex exec [resume <id>] --json"); return 2; }
        var resumed = exec + 2 < args.Length && args[exec + 1] == "resume" ? args[exec + 2] : null;
        var text = (await Console.In.ReadToEndAsync()).Trim();
        var id = resumed ?? Guid.NewGuid().ToString();
        var turns = LoadTurns(id);
        Emit(new JsonObject { ["type"] = "thread.started", ["thread_id"] = id });
        Emit(new JsonObject { ["type"] = "turn.started" });
        if (text.StartsWith("fail:", StringComparison.Ordinal))
        {
            Emit(new JsonObject { ["type"] = "error", ["message"] = text[5..].Trim() });
            return 1;
        }
        var (prompt, delay) = Pacing(text);
        if (prompt.StartsWith("run:", StringComparison.Ordinal))
        {
            var command = prompt[4..].Trim();
            Emit(new JsonObject { ["type"] = "item.started", ["item"] = new JsonObject { ["id"] = "item_1", ["type"] = "command_execution", ["command"] = command, ["status"] = "in_progress" } });
            var psi = new ProcessStartInfo("/bin/sh", ["-c", command]) { RedirectStandardOutput = true, RedirectStandardError = true };
            using var process = Process.Start(psi)!;
            var output = await process.StandardOutput.ReadToEndAsync() + await process.StandardError.ReadToEndAsync();
            await process.WaitForExitAsync();
            Emit(new JsonObject
            {
                ["type"] = "item.completed",
                ["item"] = new JsonObject { ["id"] = "item_1", ["type"] = "command_execution", ["command"] = command, ["aggregated_output"] = output, ["exit_code"] = process.ExitCode, ["status"] = "completed" },
            });
        }
        if (delay > 0) await Task.Delay(delay);
        Emit(new JsonObject { ["type"] = "item.completed", ["item"] = new JsonObject { ["id"] = "item_2", ["type"] = "reasoning", ["text"] = "thinking about it" } });
        var reply = Reply(turns, prompt) + (Option(args, "-m") is { } model ? $" model={model}" : "");
        Emit(new JsonObject { ["type"] = "item.completed", ["item"] = new JsonObject { ["id"] = "item_3", ["type"] = "agent_message", ["text"] = reply } });
        turns.Add(prompt);
        SaveTurns(id, turns);
        Emit(new JsonObject
        {
            ["type"] = "turn.completed",
            ["usage"] = new JsonObject { ["input_tokens"] = prompt.Split(' ').Length, ["cached_input_tokens"] = 0, ["output_tokens"] = reply.Split(' ').Length },
        });
        return 0;
    }

    // ------------------------------------------------------------------ grok

    public static async Task<int> GrokAsync(string[] args)
    {
        if (args.Contains("--version")) { Console.WriteLine("grok 0.0.0-fake"); return 0; }
        var text = Option(args, "-p")?.Trim() ?? "";
        var id = Option(args, "-r") ?? Guid.NewGuid().ToString();
        var turns = LoadTurns(id);
        if (text.StartsWith("fail:", StringComparison.Ordinal))
        {
            Emit(new JsonObject { ["type"] = "error", ["message"] = text[5..].Trim() });
            return 1;
        }
        var (prompt, delay) = Pacing(text);
        Emit(new JsonObject { ["type"] = "thought", ["data"] = "thinking about it" });
        if (prompt.StartsWith("read:", StringComparison.Ordinal))
        {
            var path = prompt[5..].Trim();
            Emit(new JsonObject { ["type"] = "tool_call", ["toolCallId"] = "call_1", ["toolName"] = "read_file", ["rawInput"] = new JsonObject { ["path"] = path }, ["status"] = "pending" });
            Emit(new JsonObject { ["type"] = "tool_call_update", ["toolCallId"] = "call_1", ["status"] = "in_progress" });
            Emit(new JsonObject { ["type"] = "tool_call_update", ["toolCallId"] = "call_1", ["status"] = "completed", ["rawOutput"] = ReadSummary(path) });
        }
        var reply = Reply(turns, prompt) + (Option(args, "-m") is { } model ? $" model={model}" : "");
        var words = reply.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        foreach (var word in words)
        {
            if (delay > 0) await Task.Delay(delay);
            Emit(new JsonObject { ["type"] = "text", ["data"] = word + " " });
        }
        turns.Add(prompt);
        SaveTurns(id, turns);
        Emit(new JsonObject
        {
            ["type"] = "usage",
            ["usage"] = new JsonObject { ["input_tokens"] = prompt.Split(' ').Length, ["output_tokens"] = words.Length, ["cache_read_input_tokens"] = 0, ["cache_creation_input_tokens"] = 0, ["reasoning_tokens"] = 0 },
        });
        Emit(new JsonObject { ["type"] = "end", ["sessionId"] = id, ["stopReason"] = "end_turn" });
        return 0;
    }
}
