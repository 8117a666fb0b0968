// Stand-in for an OpenHands server's V1 REST API, on 127.0.0.1: app conversations are created
// with their first message and take further ones through send-message; every message runs a turn
// that appends events (status running, for "run: <command>" an action and its real /bin/sh output,
// the agent's "echo: <text>" reply, status finished; "fail: <text>" gives an error event and the
// status error) to the history that events/search returns, oldest first.
// Options: --port (default 3000), --api-key (then the Bearer token is required).
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Text.Json.Nodes;

namespace AgentPlatform.Stubs;

public sealed class FakeOpenHandsServer
{
    private readonly ConcurrentDictionary<string, List<JsonObject>> _conversations = new();
    private int _counter;

    public static WebApplication Build(string[] args)
    {
        string Arg(string name, string fallback) =>
            Array.IndexOf(args, name) is var i and >= 0 && i + 1 < args.Length ? args[i + 1] : fallback;
        var apiKey = Arg("--api-key", "");
        var builder = WebApplication.CreateSlimBuilder();
        builder.WebHost.UseUrls($"http://127.0.0.1:{Arg("--port", "3000")}");
        var app = builder.Build();
        var server = new FakeOpenHandsServer();
        if (apiKey.Length > 0)
        {
            app.Use(async (context, next) =>
            {
                if (context.Request.Headers.Authorization != "Bearer " + apiKey) { context.Response.StatusCode = 401; return; }
                await next();
            });
        }

        app.MapGet("/api/v1/app-conversations/search", () => Results.Json(new { items = server._conversations.Keys.Select(id => new { id }) }));
        app.MapPost("/api/v1/app-conversations", (JsonObject body) =>
        {
            var id = "conv_" + Interlocked.Increment(ref server._counter);
            server._conversations[id] = [];
            server.StartTurn(id, Text(body["initial_message"]));
            return Results.Json(new { id = "st_" + id, status = "READY", app_conversation_id = id });
        });
        app.MapGet("/api/v1/app-conversations/start-tasks", (string ids) => Results.Json(
            ids.Split(',').Select(task => new { id = task, status = "READY", app_conversation_id = task.Replace("st_", "") })));
        app.MapPost("/api/v1/app-conversations/{id}/send-message", (string id, JsonObject body) =>
        {
            if (!server._conversations.ContainsKey(id)) return Results.NotFound();
            server.StartTurn(id, Text(body));
            return Results.Ok(new { success = true });
        });
        // This returns all of a conversation's events in one response and ignores any paging or
        // filter parameters, whereas a real server returns events in pages.
        app.MapGet("/api/v1/conversation/{id}/events/search", (string id) =>
        {
            if (!server._conversations.TryGetValue(id, out var events)) return Results.NotFound();
            lock (events) return Results.Text(new JsonObject { ["items"] = new JsonArray(events.Select(e => e.DeepClone()).ToArray()) }.ToJsonString(), "application/json");
        });
        return app;
    }


    private static string Text(JsonNode? message) =>
        string.Join("\n", message?["content"]?.AsArray().Select(c => c?["text"]?.GetValue<string>()) ?? []).Trim();

    private void StartTurn(string conversationId, string text) => _ = Task.Run(async () =>
    {
        var events = _conversations[conversationId];
        void Add(JsonObject e)
        {
            e["id"] = "ev_" + Interlocked.Increment(ref _counter).ToString("D6");
            lock (events) events.Add(e);
        }
        JsonObject State(string value) => new() { ["kind"] = "ConversationStateUpdateEvent", ["key"] = "execution_status", ["value"] = value };

        Add(State("running"));
        await Task.Delay(100);
        if (text.StartsWith("fail:", StringComparison.Ordinal))
        {
            Add(new JsonObject { ["kind"] = "AgentErrorEvent", ["error"] = text[5..].Trim() });
            Add(State("error"));
            return;
        }
        if (text.StartsWith("run:", StringComparison.Ordinal))
        {
            var command = text[4..].Trim();
            var callId = "call_" + _counter;
            Add(new JsonObject { ["kind"] = "ActionEvent", ["tool_name"] = "execute_bash", ["tool_call_id"] = callId, ["action"] = new JsonObject { ["command"] = command } });
            // The command runs directly on this machine in the server's own working directory,
            // whereas OpenHands runs agent commands inside its sandbox runtime.
            using var process = Process.Start(new ProcessStartInfo("/bin/sh", ["-c", command]) { RedirectStandardOutput = true })!;
            var output = await process.StandardOutput.ReadToEndAsync();
            await process.WaitForExitAsync();
            Add(new JsonObject { ["kind"] = "ObservationEvent", ["tool_name"] = "execute_bash", ["tool_call_id"] = callId, ["observation"] = new JsonObject { ["content"] = output } });
        }
        Add(new JsonObject
        {
            ["kind"] = "MessageEvent", ["source"] = "agent",
            ["llm_message"] = new JsonObject { ["content"] = new JsonArray(new JsonObject { ["type"] = "text", ["text"] = "echo: " + text }) },
        });
        Add(State("finished"));
    });
}
