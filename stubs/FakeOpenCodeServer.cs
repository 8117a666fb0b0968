// Stand-in for a local OpenCode server: the REST endpoints under /api that the OpenCode adapter
// calls and the /api/event stream it listens to, on 127.0.0.1. A prompt is echoed back as text
// deltas and ends with usage and a succeeded execution. Prompt directives: "write: <path> <text>"
// (a write tool that asks permission first), "ask: <question> | a, b" (a form), "slow: <ms> <text>"
// (paced deltas, to interrupt), "fail: <text>" (a failed step), "shell: <command>" (runs the command
// in a shell of the session that outlives the turn). Options: --port (default 4096),
// --password (HTTP Basic auth, user "opencode"), --service-file (writes {url,password} there).
using System.Collections.Concurrent;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Channels;

namespace AgentPlatform.Stubs;

public sealed class FakeOpenCodeServer
{
    private readonly ConcurrentDictionary<string, Session> _sessions = new();
    private readonly ConcurrentDictionary<string, string> _projects = new();
    private readonly ConcurrentDictionary<string, Pending> _permissions = new();
    private readonly ConcurrentDictionary<string, Pending> _forms = new();
    private readonly ConcurrentDictionary<Channel<string>, string> _subscribers = new();
    private int _counter;

    private sealed class Session
    {
        public required string Id;
        public required string Directory;
        public required string ProjectId;
        public string Title = "";
        public long Created = Now();
        public long Updated = Now();
        public CancellationTokenSource? Running;
        public long Input, Output;
        public decimal Cost;
        public readonly List<JsonObject> Messages = [];
    }

    private sealed record Pending(string SessionId, JsonObject Body, TaskCompletionSource<JsonNode?> Answer);

    public static WebApplication Build(string[] args)
    {
        string Arg(string name, string fallback) =>
            Array.IndexOf(args, name) is var i and >= 0 && i + 1 < args.Length ? args[i + 1] : fallback;
        var password = Arg("--password", "");
        var serviceFile = Arg("--service-file", "");
        var builder = WebApplication.CreateSlimBuilder();
        builder.WebHost.UseUrls($"http://127.0.0.1:{Arg("--port", "4096")}");
        var app = builder.Build();
        var server = new FakeOpenCodeServer();

        if (password.Length > 0)
        {
            var expected = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes("opencode:" + password));
            app.Use(async (context, next) =>
            {
                if (context.Request.Headers.Authorization != expected) { context.Response.StatusCode = 401; return; }
                await next();
            });
        }
        if (serviceFile.Length > 0)
        {
            app.Lifetime.ApplicationStarted.Register(() => File.WriteAllText(serviceFile,
                new JsonObject { ["url"] = app.Urls.First(), ["password"] = password }.ToJsonString()));
        }
        server.Map(app);
        return app;
    }


    private void Map(WebApplication app)
    {
        // The version is a fixed string here, whereas a real server reports the version it is
        // actually running.
        app.MapGet("/api/health", () => Results.Json(new { healthy = true, version = "2.0.0-fake" }));
        app.MapGet("/api/event", StreamAsync);
        app.MapGet("/api/project", () => Results.Json(
            new[] { new { id = "global", worktree = "/" } }.Concat(_projects.Select(p => new { id = p.Value, worktree = p.Key }))));
        // This lists one provider with two fixed models, whereas a real server lists the providers
        // it is configured with and the models each one offers.
        app.MapGet("/api/provider", () => Results.Json(new
        {
            all = new[]
            {
                new
                {
                    id = "fake",
                    name = "Fake",
                    models = new Dictionary<string, object>
                    {
                        ["echo"] = new { id = "echo", name = "Echo", limit = new { context = 100000 } },
                        ["upper"] = new { id = "upper", name = "Upper", limit = new { context = 100000 } },
                    },
                },
            },
            connected = new[] { "fake" },
        }));
        app.MapGet("/api/agent", () => Results.Json(new[]
        {
            new { name = "build", mode = "primary" }, new { name = "plan", mode = "primary" }, new { name = "general", mode = "subagent" },
        }));
        app.MapGet("/api/session", () => Results.Json(_sessions.Values.Select(ToJson)));
        app.MapPost("/api/session", (HttpRequest request, JsonObject? body) =>
        {
            var directory = request.Headers["x-opencode-directory"].ToString();
            var project = _projects.GetOrAdd(directory, _ => "prj_" + Interlocked.Increment(ref _counter));
            var session = new Session { Id = "ses_" + Interlocked.Increment(ref _counter), Directory = directory, ProjectId = project };
            session.Title = body?["title"]?.GetValue<string>() ?? "";
            _sessions[session.Id] = session;
            Publish(session, "session.created", new JsonObject { ["sessionID"] = session.Id, ["title"] = session.Title, ["projectID"] = project });
            return Results.Json(ToJson(session));
        });
        app.MapGet("/api/session/status", () => Results.Json(_sessions.Values.ToDictionary(
            s => s.Id, s => new { type = s.Running is null ? "idle" : "busy" })));
        app.MapGet("/api/session/{id}", (string id) => Find(id) is { } s ? Results.Json(ToJson(s)) : Results.NotFound());
        app.MapGet("/api/session/{id}/message", (string id) =>
        {
            if (Find(id) is not { } s) return Results.NotFound();
            lock (s.Messages) return Results.Text(new JsonArray(s.Messages.Select(m => m.DeepClone()).ToArray()).ToJsonString(), "application/json");
        });
        app.MapPost("/api/session/{id}/prompt_async", (string id, JsonObject body) =>
        {
            if (Find(id) is not { } s) return Results.NotFound();
            var cts = new CancellationTokenSource();
            s.Running = cts;
            _ = Task.Run(() => TurnAsync(s, body, cts));
            return Results.NoContent();
        });
        app.MapPost("/api/session/{id}/abort", (string id) =>
        {
            if (Find(id) is not { } s) return Results.NotFound();
            s.Running?.Cancel();
            return Results.Json(true);
        });
        app.MapGet("/api/permission", () => Results.Json(_permissions.Values.Select(p => p.Body)));
        app.MapPost("/api/permission/{id}/reply", (string id, JsonObject body) => Answer(_permissions, id, body["reply"]));
        app.MapGet("/api/form", () => Results.Json(_forms.Values.Select(p => p.Body)));
        app.MapPost("/api/form/{id}/reply", (string id, JsonObject body) => Answer(_forms, id, body["answers"]));
    }

    private static IResult Answer(ConcurrentDictionary<string, Pending> pending, string id, JsonNode? answer)
    {
        if (!pending.TryRemove(id, out var item)) return Results.NotFound();
        item.Answer.TrySetResult(answer?.DeepClone());
        return Results.Json(true);
    }

    private async Task StreamAsync(HttpContext context, IHostApplicationLifetime lifetime)
    {
        // Open streams end when the server stops, as a real server closes them on shutdown.
        using var stopping = CancellationTokenSource.CreateLinkedTokenSource(context.RequestAborted, lifetime.ApplicationStopping);
        var aborted = stopping.Token;
        context.Response.ContentType = "text/event-stream";
        var channel = Channel.CreateUnbounded<string>();
        _subscribers[channel] = context.Request.Headers["x-opencode-directory"].ToString();
        try
        {
            await context.Response.WriteAsync(": connected\n\n", aborted);
            await context.Response.Body.FlushAsync(aborted);
            while (!aborted.IsCancellationRequested)
            {
                using var heartbeat = CancellationTokenSource.CreateLinkedTokenSource(aborted);
                heartbeat.CancelAfter(TimeSpan.FromSeconds(10));
                string frame;
                try { frame = await channel.Reader.ReadAsync(heartbeat.Token); }
                catch (OperationCanceledException) when (!aborted.IsCancellationRequested) { frame = ": ping\n\n"; }
                await context.Response.WriteAsync(frame, aborted);
                await context.Response.Body.FlushAsync(aborted);
            }
        }
        catch (OperationCanceledException) { }
        finally { _subscribers.TryRemove(channel, out _); }
    }

    private void Publish(Session session, string type, JsonObject properties)
    {
        var frame = "data: " + new JsonObject
        {
            ["id"] = "evt_" + Interlocked.Increment(ref _counter),
            ["type"] = type,
            ["properties"] = properties,
        }.ToJsonString() + "\n\n";
        foreach (var (channel, directory) in _subscribers)
        {
            if (directory.Length == 0 || directory == session.Directory) channel.Writer.TryWrite(frame);
        }
    }

    private async Task TurnAsync(Session s, JsonObject body, CancellationTokenSource cts)
    {
        var text = string.Join("\n", body["parts"]!.AsArray().Where(p => p?["type"]?.GetValue<string>() == "text")
            .Select(p => p!["text"]!.GetValue<string>())).Trim();
        var files = body["parts"]!.AsArray().Where(p => p?["type"]?.GetValue<string>() == "file").ToList();
        var upper = body["model"]?["modelID"]?.GetValue<string>() == "upper";
        var plan = body["agent"]?.GetValue<string>() == "plan";
        var inbox = "inb_" + Interlocked.Increment(ref _counter);
        AddMessage(s, inbox, "user", text);
        Publish(s, "session.inbox.enqueued", new JsonObject
        {
            ["sessionID"] = s.Id, ["inboxID"] = inbox,
            ["item"] = new JsonObject { ["type"] = "user", ["payload"] = new JsonObject { ["text"] = text } },
        });
        Publish(s, "session.execution.started", new JsonObject { ["sessionID"] = s.Id });
        var assistant = "msg_" + Interlocked.Increment(ref _counter);
        try
        {
            if (text.StartsWith("fail:", StringComparison.Ordinal))
            {
                var error = text[5..].Trim();
                Publish(s, "session.step.failed", new JsonObject { ["sessionID"] = s.Id, ["error"] = new JsonObject { ["message"] = error } });
                Publish(s, "session.execution.failed", new JsonObject { ["sessionID"] = s.Id, ["error"] = error });
                return;
            }
            (text, var delay) = FakeCodingClis.Pacing(text);
            var reply = "echo: " + text;
            if (text.StartsWith("shell:", StringComparison.Ordinal))
                StartShell(s, text[6..].Trim());
            else if (text.StartsWith("write:", StringComparison.Ordinal))
                reply = await WriteToolAsync(s, text[6..].Trim(), plan, cts.Token);
            else if (text.StartsWith("ask:", StringComparison.Ordinal))
                reply = await AskAsync(s, text[4..].Trim(), cts.Token);
            reply += string.Concat(files.Select(f => $" attachment {f!["filename"]}"));
            if (upper) reply = reply.ToUpperInvariant();

            var words = reply.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            Publish(s, "session.reasoning.delta", new JsonObject { ["sessionID"] = s.Id, ["assistantMessageID"] = assistant, ["delta"] = $"planning {words.Length} words" });
            for (var i = 0; i < words.Length; i++)
            {
                if (delay > 0) await Task.Delay(delay, cts.Token);
                cts.Token.ThrowIfCancellationRequested();
                Publish(s, "session.text.delta", new JsonObject
                {
                    ["sessionID"] = s.Id, ["assistantMessageID"] = assistant, ["delta"] = i < words.Length - 1 ? words[i] + " " : words[i],
                });
            }
            Publish(s, "session.text.ended", new JsonObject { ["sessionID"] = s.Id, ["assistantMessageID"] = assistant, ["text"] = reply });
            AddMessage(s, assistant, "assistant", reply);
            (s.Input, s.Output, s.Cost) = (s.Input + text.Split(' ').Length, s.Output + words.Length, s.Cost + words.Length * 0.001m);
            Publish(s, "session.usage.updated", new JsonObject
            {
                ["sessionID"] = s.Id,
                ["tokens"] = new JsonObject { ["input"] = text.Split(' ').Length, ["output"] = words.Length, ["reasoning"] = 0 },
                ["cost"] = words.Length * 0.001m,
            });
            // The title here is the first five words of the prompt, whereas a real server has a
            // model write the session title.
            if (string.IsNullOrWhiteSpace(s.Title))
            {
                s.Title = string.Join(' ', text.Split(' ', StringSplitOptions.RemoveEmptyEntries).Take(5));
                Publish(s, "session.renamed", new JsonObject { ["sessionID"] = s.Id, ["title"] = s.Title });
            }
            Publish(s, "session.execution.succeeded", new JsonObject { ["sessionID"] = s.Id });
        }
        catch (OperationCanceledException)
        {
            Publish(s, "session.execution.interrupted", new JsonObject { ["sessionID"] = s.Id });
        }
        finally
        {
            s.Updated = Now();
            s.Running = null;
            foreach (var (id, p) in _permissions) if (p.SessionId == s.Id) _permissions.TryRemove(id, out _);
            foreach (var (id, p) in _forms) if (p.SessionId == s.Id) _forms.TryRemove(id, out _);
        }
    }

    private async Task<string> WriteToolAsync(Session s, string directive, bool plan, CancellationToken cancel)
    {
        var split = directive.Split(' ', 2);
        var (path, content) = (split[0], split.Length > 1 ? split[1] : "");
        var toolId = "tool_" + Interlocked.Increment(ref _counter);
        Publish(s, "session.tool.input.started", new JsonObject { ["sessionID"] = s.Id, ["id"] = toolId, ["name"] = "write" });
        Publish(s, "session.tool.called", new JsonObject
        {
            ["sessionID"] = s.Id, ["id"] = toolId, ["input"] = new JsonObject { ["path"] = path, ["content"] = content },
        });
        var permissionId = "per_" + Interlocked.Increment(ref _counter);
        var asked = new JsonObject
        {
            ["sessionID"] = s.Id, ["id"] = permissionId, ["action"] = "edit", ["resources"] = new JsonArray(path),
            ["source"] = new JsonObject { ["id"] = toolId }, ["message"] = "Write " + path, ["time"] = new JsonObject { ["created"] = Now() },
        };
        var pending = new Pending(s.Id, asked, new TaskCompletionSource<JsonNode?>(TaskCreationOptions.RunContinuationsAsynchronously));
        _permissions[permissionId] = pending;
        Publish(s, "permission.asked", (JsonObject)asked.DeepClone());
        var reply = (await pending.Answer.Task.WaitAsync(cancel))?.GetValue<string>() ?? "reject";
        Publish(s, "permission.replied", new JsonObject { ["sessionID"] = s.Id, ["requestID"] = permissionId, ["reply"] = reply });
        var refusal = reply is "once" or "always" ? plan ? "plan mode does not write files" : null : "permission rejected";
        if (refusal is not null)
        {
            Publish(s, "session.tool.failed", new JsonObject { ["sessionID"] = s.Id, ["id"] = toolId, ["error"] = refusal });
            return refusal;
        }
        await File.WriteAllTextAsync(path, content, cancel);
        var done = $"wrote {Encoding.UTF8.GetByteCount(content)} bytes";
        Publish(s, "session.tool.success", new JsonObject
        {
            ["sessionID"] = s.Id, ["id"] = toolId,
            ["content"] = new JsonArray(new JsonObject { ["type"] = "text", ["text"] = done }),
            ["metadata"] = new JsonObject { ["exit"] = 0 },
        });
        return done;
    }

    private void StartShell(Session s, string command)
    {
        var shellId = "shl_" + Interlocked.Increment(ref _counter);
        var process = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("/bin/sh", ["-c", command]) { WorkingDirectory = s.Directory })!;
        Publish(s, "session.shell.created", new JsonObject
        {
            ["sessionID"] = s.Id, ["info"] = new JsonObject { ["id"] = shellId, ["command"] = command, ["cwd"] = s.Directory },
        });
        _ = process.WaitForExitAsync().ContinueWith(_ => Publish(s, "session.shell.exited", new JsonObject
        {
            ["sessionID"] = s.Id, ["info"] = new JsonObject { ["id"] = shellId, ["exitCode"] = process.ExitCode },
        }));
    }

    private async Task<string> AskAsync(Session s, string directive, CancellationToken cancel)
    {
        var split = directive.Split('|', 2);
        var options = split.Length > 1 ? split[1].Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries) : [];
        var formId = "frm_" + Interlocked.Increment(ref _counter);
        var form = new JsonObject
        {
            ["id"] = formId, ["sessionID"] = s.Id, ["title"] = split[0].Trim(),
            ["fields"] = new JsonArray(new JsonObject
            {
                ["key"] = "q1", ["type"] = "select", ["title"] = split[0].Trim(), ["required"] = true,
                ["options"] = new JsonArray(options.Select(o => (JsonNode)new JsonObject { ["value"] = o, ["label"] = o }).ToArray()),
            }),
        };
        var pending = new Pending(s.Id, form, new TaskCompletionSource<JsonNode?>(TaskCreationOptions.RunContinuationsAsynchronously));
        _forms[formId] = pending;
        Publish(s, "form.created", new JsonObject { ["form"] = form.DeepClone() });
        var answer = await pending.Answer.Task.WaitAsync(cancel);
        return "answer: " + answer?.ToJsonString();
    }

    private static void AddMessage(Session s, string id, string role, string text)
    {
        lock (s.Messages)
        {
            s.Messages.Add(new JsonObject
            {
                ["info"] = new JsonObject { ["id"] = id, ["role"] = role, ["time"] = new JsonObject { ["created"] = Now() } },
                ["parts"] = new JsonArray(new JsonObject { ["type"] = "text", ["text"] = text }),
            });
        }
    }

    private Session? Find(string id) => _sessions.TryGetValue(id, out var s) ? s : null;

    private static object ToJson(Session s) => new
    {
        id = s.Id, title = s.Title, projectID = s.ProjectId, directory = s.Directory, time = new { created = s.Created, updated = s.Updated },
        tokens = new { input = s.Input, output = s.Output, reasoning = 0 }, cost = s.Cost,
    };

    private static long Now() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
}
