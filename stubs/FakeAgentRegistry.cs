// Stand-in for the agent registry and its downloads: GET /registry/v1/latest/registry.json lists
// every <id>.tar.gz (or .zip) in --dir as agent <id>, with its sha256 and the command <id>, and
// GET /files/<name> serves the archive (--delay ms between 4 KB chunks, to watch or cancel a
// download). The connector reaches it through its "acp-registry" HTTP client.
// Options: --port (default 5190), --dir (default the current folder), --delay.
using System.Security.Cryptography;

namespace AgentPlatform.Stubs;

public static class FakeAgentRegistry
{
    public static WebApplication Build(string[] args)
    {
        string Arg(string name, string fallback) =>
            Array.IndexOf(args, name) is var i and >= 0 && i + 1 < args.Length ? args[i + 1] : fallback;
        var dir = Path.GetFullPath(Arg("--dir", "."));
        var delay = int.Parse(Arg("--delay", "0"));
        var builder = WebApplication.CreateSlimBuilder();
        builder.WebHost.UseUrls($"http://127.0.0.1:{Arg("--port", "5190")}");
        var app = builder.Build();

        app.MapGet("/registry/v1/latest/registry.json", (HttpRequest request) => Results.Json(new
        {
            agents = Directory.EnumerateFiles(dir).Where(f => f.EndsWith(".tar.gz") || f.EndsWith(".zip")).Select(file =>
            {
                var name = Path.GetFileName(file);
                var id = name.EndsWith(".tar.gz") ? name[..^7] : name[..^4];
                var binary = new
                {
                    archive = $"{request.Scheme}://{request.Host}/files/{name}",
                    sha256 = Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(file))).ToLowerInvariant(),
                    cmd = id,
                };
                return new { id, distribution = new { binary = new Dictionary<string, object> { ["windows-x86_64"] = binary } } };
            }),
        }));
        app.MapGet("/files/{name}", async (string name, HttpContext context) =>
        {
            var file = Path.Combine(dir, Path.GetFileName(name));
            if (!File.Exists(file)) { context.Response.StatusCode = 404; return; }
            var bytes = await File.ReadAllBytesAsync(file);
            context.Response.ContentLength = bytes.Length;
            for (var offset = 0; offset < bytes.Length; offset += 4096)
            {
                await context.Response.Body.WriteAsync(bytes.AsMemory(offset, Math.Min(4096, bytes.Length - offset)), context.RequestAborted);
                await context.Response.Body.FlushAsync(context.RequestAborted);
                if (delay > 0) await Task.Delay(delay, context.RequestAborted);
            }
        });
        return app;
    }

}
