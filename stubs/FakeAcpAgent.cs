// Stand-in for an Agent Client Protocol (ACP) agent: JSON-RPC 2.0 over stdio, one compact JSON
// object per line. It answers initialize, session/new, session/prompt (streaming a thought and an
// echo of the prompt), session/cancel, session/set_config_option, session/set_mode and
// session/load (replaying the transcript it keeps under FAKE_STATE_DIR). Prompt directives:
// "read: <path>" runs a tool call, "write: <path> <text>" asks session/request_permission first,
// "slow: <ms> <text>" paces the reply, "fail: <text>" ends the turn as a provider refusal, "exit:"
// ends the agent process.
using System.Collections.Concurrent;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace AgentPlatform.Stubs;

public static class FakeAcpAgent
{
    private static readonly SemaphoreSlim WriteGate = new(1, 1);
    private static readonly ConcurrentDictionary<string, Session> Sessions = new();
    private static readonly ConcurrentDictionary<long, TaskCompletionSource<JsonElement?>> Pending = new();
    private static readonly string StateDir = Environment.GetEnvironmentVariable("FAKE_STATE_DIR")
        ?? Path.Combine(Path.GetTempPath(), "fake-acp");
    private static Stream _out = Stream.Null;
    private static long _nextId;
    private static int _sessionCount;

    private sealed class Session
    {
        public string Id = "";
        public string Cwd = "";
        public string Model = "fake/echo";
        public string Effort = "low";
        public string Mode = "build";
        public int Turn;
        public CancellationTokenSource? Running;
        public List<string[]> Transcript = [];
    }

    private sealed class RpcException(int code, string message) : Exception(message)
    {
        public int Code { get; } = code;
    }

    public static async Task<int> RunAsync(string[] args)
    {
        if (args.Contains("login")) return await LoginAsync();
        _out = Console.OpenStandardOutput();
        using var input = new StreamReader(Console.OpenStandardInput(), new UTF8Encoding(false));
        while (await input.ReadLineAsync() is { } line)
        {
            if (string.IsNullOrWhiteSpace(line)) continue;
            JsonElement msg;
            // A line that is not JSON is only logged to stderr and gets no reply, whereas JSON-RPC
            // 2.0 answers it with a -32700 parse error.
            try { msg = JsonDocument.Parse(line).RootElement.Clone(); }
            catch (JsonException) { Console.Error.WriteLine("fake-acp: not JSON: " + line); continue; }

            var hasId = msg.TryGetProperty("id", out var id);
            var method = msg.TryGetProperty("method", out var m) ? m.GetString() : null;
            var parameters = msg.TryGetProperty("params", out var p) ? p : default;
            if (method is not null && hasId)
                _ = AnswerAsync(id.Clone(), method, parameters);
            else if (method == "session/cancel")
                Find(Str(parameters, "sessionId"))?.Running?.Cancel();
            else if (hasId && id.ValueKind == JsonValueKind.Number && Pending.TryRemove(id.GetInt64(), out var waiter))
                waiter.TrySetResult(msg.TryGetProperty("result", out var r) ? r.Clone() : null);
        }
        return 0;
    }

    private static async Task AnswerAsync(JsonElement id, string method, JsonElement p)
    {
        try
        {
            var result = method switch
            {
                "initialize" => Initialize(),
                "authenticate" => new JsonObject(),
                "session/new" => NewSession(p),
                "session/prompt" => await PromptAsync(p),
                "session/set_config_option" => SetConfigOption(p),
                "session/set_mode" => SetMode(p),
                "session/load" => await LoadAsync(p),
                _ => throw new RpcException(-32601, "Method not found: " + method),
            };
            await WriteAsync(new JsonObject { ["jsonrpc"] = "2.0", ["id"] = JsonValue(id), ["result"] = result });
        }
        catch (Exception ex)
        {
            var code = ex is RpcException rpc ? rpc.Code : -32603;
            await WriteAsync(new JsonObject
            {
                ["jsonrpc"] = "2.0",
                ["id"] = JsonValue(id),
                ["error"] = new JsonObject { ["code"] = code, ["message"] = ex.Message },
            });
        }
    }

    private static JsonObject Initialize()
    {
        // With FAKE_REQUIRE_AUTH=1 and no login yet, it offers a terminal login: this same program with "login".
        var methods = new JsonArray();
        if (Environment.GetEnvironmentVariable("FAKE_REQUIRE_AUTH") == "1" && !File.Exists(LoginMarker))
            methods.Add(new JsonObject
            {
                ["id"] = "fake-login",
                ["name"] = "Fake login",
                ["_meta"] = new JsonObject
                {
                    ["terminal-auth"] = new JsonObject
                    {
                        ["command"] = Environment.ProcessPath,
                        ["args"] = new JsonArray(typeof(FakeAcpAgent).Assembly.Location, "acp", "login"),
                        ["label"] = "Fake login",
                    },
                },
            });
        return new JsonObject
        {
            ["protocolVersion"] = 1,
            ["agentInfo"] = new JsonObject { ["name"] = "fake-acp", ["version"] = "1.0.0" },
            ["agentCapabilities"] = new JsonObject { ["loadSession"] = true },
            ["authMethods"] = methods,
        };
    }

    private static string LoginMarker => Path.Combine(StateDir, "logged-in");

    /// <summary>A device login: prints where to sign in and the code, then records the login.</summary>
    private static async Task<int> LoginAsync()
    {
        var code = $"FAKE-{Random.Shared.Next(1000, 9999)}";
        Console.WriteLine($"To sign in, open https://auth.example.test/device and enter the code: {code}");
        await Task.Delay(500);
        Directory.CreateDirectory(StateDir);
        await File.WriteAllTextAsync(LoginMarker, code);
        Console.WriteLine("Successfully logged in.");
        return 0;
    }

    private static JsonObject NewSession(JsonElement p)
    {
        var session = new Session { Id = $"sess_{Environment.ProcessId}_{Interlocked.Increment(ref _sessionCount)}", Cwd = Str(p, "cwd") ?? "" };
        Sessions[session.Id] = session;
        Save(session);
        return new JsonObject { ["sessionId"] = session.Id, ["configOptions"] = ConfigOptions(session) };
    }

    private static JsonObject SetConfigOption(JsonElement p)
    {
        var session = Find(Str(p, "sessionId")) ?? throw new RpcException(-32002, "Resource not found");
        var value = Str(p, "value") ?? "";
        switch (Str(p, "configId"))
        {
            case "model": session.Model = value; break;
            case "effort": session.Effort = value; break;
            case "mode": session.Mode = value; break;
            default: throw new RpcException(-32602, "Unknown config option");
        }
        Save(session);
        return new JsonObject { ["configOptions"] = ConfigOptions(session) };
    }

    private static JsonObject SetMode(JsonElement p)
    {
        var session = Find(Str(p, "sessionId")) ?? throw new RpcException(-32002, "Resource not found");
        session.Mode = Str(p, "modeId") ?? session.Mode;
        Save(session);
        return new JsonObject();
    }

    private static async Task<JsonObject> LoadAsync(JsonElement p)
    {
        var id = Str(p, "sessionId") ?? "";
        var file = Path.Combine(StateDir, id + ".json");
        if (!File.Exists(file)) throw new RpcException(-32002, "Resource not found");
        var session = JsonSerializer.Deserialize<Saved>(await File.ReadAllTextAsync(file))!.ToSession();
        session.Cwd = Str(p, "cwd") ?? session.Cwd;
        Sessions[id] = session;
        foreach (var entry in session.Transcript)
        {
            var kind = entry[0] == "user" ? "user_message_chunk" : "agent_message_chunk";
            await UpdateAsync(id, new JsonObject { ["sessionUpdate"] = kind, ["content"] = Text(entry[1]) });
        }
        return new JsonObject { ["configOptions"] = ConfigOptions(session) };
    }

    private static async Task<JsonObject> PromptAsync(JsonElement p)
    {
        var session = Find(Str(p, "sessionId")) ?? throw new RpcException(-32002, "Resource not found");
        var texts = new List<string>();
        var resources = new List<(string Uri, int Bytes)>();
        foreach (var part in p.GetProperty("prompt").EnumerateArray())
        {
            if (Str(part, "type") == "text") texts.Add(Str(part, "text") ?? "");
            else if (part.TryGetProperty("resource", out var res))
                resources.Add((Str(res, "uri") ?? "", Str(res, "text") is { } t ? Encoding.UTF8.GetByteCount(t)
                    : Str(res, "blob") is { } b ? Convert.FromBase64String(b).Length : 0));
        }
        var text = string.Join("\n", texts).Trim();
        var id = session.Id;
        session.Turn++;
        using var cts = new CancellationTokenSource();
        session.Running = cts;
        session.Transcript.Add(["user", text]);
        var messageId = $"m{session.Turn}";
        if (text == "exit:") Environment.Exit(3);
        try
        {
            if (text.StartsWith("fail:", StringComparison.Ordinal))
            {
                await UpdateAsync(id, new JsonObject
                {
                    ["sessionUpdate"] = "agent_message_chunk",
                    ["content"] = Text(""),
                    ["messageId"] = messageId,
                    ["_meta"] = new JsonObject { ["executionLifecycle"] = new JsonObject { ["phase"] = "ended", ["outcome"] = "error" } },
                });
                return new JsonObject { ["stopReason"] = "refusal" };
            }

            (text, var delay) = FakeCodingClis.Pacing(text);

            var reply = "echo: " + text;
            if (text.StartsWith("read:", StringComparison.Ordinal))
                reply = await ReadToolAsync(id, session.Turn, text[5..].Trim());
            else if (text.StartsWith("write:", StringComparison.Ordinal))
                reply = await WriteToolAsync(session, text[6..].Trim(), cts.Token);
            if (session.Model == "fake/upper") reply = reply.ToUpperInvariant();

            var words = reply.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            await UpdateAsync(id, new JsonObject
            {
                ["sessionUpdate"] = "agent_thought_chunk",
                ["content"] = Text($"planning {words.Length} words ({session.Effort}, {session.Mode})"),
                ["messageId"] = messageId,
            });
            for (var i = 0; i < words.Length; i++)
            {
                if (delay > 0) await Task.Delay(delay, cts.Token);
                cts.Token.ThrowIfCancellationRequested();
                await UpdateAsync(id, new JsonObject
                {
                    ["sessionUpdate"] = "agent_message_chunk",
                    ["content"] = Text(i < words.Length - 1 ? words[i] + " " : words[i]),
                    ["messageId"] = messageId,
                });
            }
            foreach (var (uri, bytes) in resources)
            {
                var line = $" attachment {uri} {bytes} bytes";
                reply += line;
                await UpdateAsync(id, new JsonObject { ["sessionUpdate"] = "agent_message_chunk", ["content"] = Text(line), ["messageId"] = messageId });
            }
            await UpdateAsync(id, new JsonObject
            {
                ["sessionUpdate"] = "usage_update",
                ["used"] = words.Length,
                ["size"] = 100000,
                ["cost"] = new JsonObject { ["amount"] = words.Length * 0.001m, ["currency"] = "USD" },
            });
            if (session.Turn == 1)
                await UpdateAsync(id, new JsonObject
                {
                    ["sessionUpdate"] = "session_info_update",
                    ["title"] = string.Join(' ', text.Split(' ', StringSplitOptions.RemoveEmptyEntries).Take(5)),
                });
            session.Transcript.Add(["assistant", reply]);
            return new JsonObject { ["stopReason"] = "end_turn" };
        }
        catch (OperationCanceledException)
        {
            return new JsonObject { ["stopReason"] = "cancelled" };
        }
        finally
        {
            session.Running = null;
            Save(session);
        }
    }

    private static async Task<string> ReadToolAsync(string sessionId, int turn, string path)
    {
        var callId = $"read_{turn}";
        await UpdateAsync(sessionId, new JsonObject
        {
            ["sessionUpdate"] = "tool_call",
            ["toolCallId"] = callId,
            ["title"] = "Read " + path,
            ["kind"] = "read",
            ["status"] = "pending",
            ["rawInput"] = new JsonObject { ["path"] = path },
        });
        if (!File.Exists(path))
        {
            await UpdateAsync(sessionId, new JsonObject
            {
                ["sessionUpdate"] = "tool_call_update",
                ["toolCallId"] = callId,
                ["status"] = "failed",
                ["rawOutput"] = new JsonObject { ["error"] = "not found: " + path },
            });
            return "could not read " + path;
        }
        var lines = File.ReadAllLines(path);
        var summary = $"{lines.Length} lines; first: {lines.FirstOrDefault()}";
        await UpdateAsync(sessionId, new JsonObject
        {
            ["sessionUpdate"] = "tool_call_update",
            ["toolCallId"] = callId,
            ["status"] = "completed",
            ["content"] = new JsonArray(new JsonObject { ["type"] = "content", ["content"] = Text(summary) }),
            ["rawOutput"] = new JsonObject { ["lines"] = lines.Length },
        });
        return "read " + summary;
    }

    private static async Task<string> WriteToolAsync(Session session, string directive, CancellationToken cancel)
    {
        var split = directive.Split(' ', 2);
        var path = split[0];
        var content = split.Length > 1 ? split[1] : "";
        var callId = $"write_{session.Turn}";
        await UpdateAsync(session.Id, new JsonObject
        {
            ["sessionUpdate"] = "tool_call",
            ["toolCallId"] = callId,
            ["title"] = "Write " + path,
            ["kind"] = "edit",
            ["status"] = "pending",
            ["rawInput"] = new JsonObject { ["path"] = path, ["content"] = content },
        });

        var requestId = Interlocked.Increment(ref _nextId);
        var answer = new TaskCompletionSource<JsonElement?>(TaskCreationOptions.RunContinuationsAsynchronously);
        Pending[requestId] = answer;
        await WriteAsync(new JsonObject
        {
            ["jsonrpc"] = "2.0",
            ["id"] = requestId,
            ["method"] = "session/request_permission",
            ["params"] = new JsonObject
            {
                ["sessionId"] = session.Id,
                ["toolCall"] = new JsonObject { ["toolCallId"] = callId, ["title"] = "Write " + path, ["kind"] = "edit" },
                ["options"] = new JsonArray(
                    new JsonObject { ["optionId"] = "a1", ["name"] = "Allow once", ["kind"] = "allow_once" },
                    new JsonObject { ["optionId"] = "a2", ["name"] = "Always", ["kind"] = "allow_always" },
                    new JsonObject { ["optionId"] = "r1", ["name"] = "Reject", ["kind"] = "reject_once" }),
            },
        });
        JsonElement? result;
        try { result = await answer.Task.WaitAsync(cancel); }
        finally { Pending.TryRemove(requestId, out _); }

        var outcome = result is { } r && r.TryGetProperty("outcome", out var o) ? o : default;
        var selected = outcome.ValueKind == JsonValueKind.Object ? Str(outcome, "optionId") : null;
        string? refusal = selected is "a1" or "a2"
            ? session.Mode == "plan" ? "plan mode does not write files" : null
            : "permission rejected";
        if (refusal is null) await File.WriteAllTextAsync(path, content, cancel);
        await UpdateAsync(session.Id, refusal is null
            ? new JsonObject
            {
                ["sessionUpdate"] = "tool_call_update",
                ["toolCallId"] = callId,
                ["status"] = "completed",
                ["content"] = new JsonArray(new JsonObject { ["type"] = "content", ["content"] = Text("wrote " + path) }),
            }
            : new JsonObject
            {
                ["sessionUpdate"] = "tool_call_update",
                ["toolCallId"] = callId,
                ["status"] = "failed",
                ["rawOutput"] = new JsonObject { ["error"] = refusal },
            });
        return refusal is null ? "wrote " + path : refusal;
    }

    private static JsonArray ConfigOptions(Session s) =>
    [
        Option("model", "model", s.Model, "fake/echo", "fake/upper"),
        Option("effort", "thought_level", s.Effort, "low", "high"),
        Option("mode", "mode", s.Mode, "build", "plan"),
    ];

    private static JsonObject Option(string id, string category, string current, params string[] values) => new()
    {
        ["id"] = id,
        ["category"] = category,
        ["currentValue"] = current,
        ["options"] = new JsonArray(values.Select(v => (JsonNode)new JsonObject { ["value"] = v, ["name"] = v }).ToArray()),
    };

    private static JsonObject Text(string text) => new() { ["type"] = "text", ["text"] = text };

    private static Task UpdateAsync(string sessionId, JsonObject update) => WriteAsync(new JsonObject
    {
        ["jsonrpc"] = "2.0",
        ["method"] = "session/update",
        ["params"] = new JsonObject { ["sessionId"] = sessionId, ["update"] = update },
    });

    private static async Task WriteAsync(JsonObject message)
    {
        var bytes = Encoding.UTF8.GetBytes(message.ToJsonString() + "\n");
        await WriteGate.WaitAsync();
        try
        {
            await _out.WriteAsync(bytes);
            await _out.FlushAsync();
        }
        finally { WriteGate.Release(); }
    }

    private static Session? Find(string? id) => id is not null && Sessions.TryGetValue(id, out var s) ? s : null;

    private static string? Str(JsonElement e, string name) =>
        e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

    private static JsonNode? JsonValue(JsonElement e) => JsonNode.Parse(e.GetRawText());

    private sealed record Saved(string Id, string Cwd, string Model, string Effort, string Mode, int Turn, List<string[]> Transcript)
    {
        public Session ToSession() => new() { Id = Id, Cwd = Cwd, Model = Model, Effort = Effort, Mode = Mode, Turn = Turn, Transcript = Transcript };
    }

    private static void Save(Session s)
    {
        Directory.CreateDirectory(StateDir);
        File.WriteAllText(Path.Combine(StateDir, s.Id + ".json"),
            JsonSerializer.Serialize(new Saved(s.Id, s.Cwd, s.Model, s.Effort, s.Mode, s.Turn, s.Transcript)));
    }
}
