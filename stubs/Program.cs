// Stand-ins for the programs and servers outside this repository that the connector talks to.
// The first argument names the stand-in; the rest are handed to it.
using AgentPlatform.Stubs;

// An agent whose licence was accepted is started with --accept-license before its subcommand.
args = args.Where(a => a != "--accept-license").ToArray();
var name = args.Length > 0 ? args[0] : string.Empty;
var rest = args.Skip(1).ToArray();
return name switch
{
    "acp" => await FakeAcpAgent.RunAsync(rest),
    "opencode" => await ServeAsync(FakeOpenCodeServer.Build(rest), "OpenCode server"),
    "cloud" => await ServeAsync(FakeCloud.Build(rest), "cloud"),
    "openhands" => await ServeAsync(FakeOpenHandsServer.Build(rest), "OpenHands server"),
    "claude" => await FakeCodingClis.ClaudeAsync(rest),
    "codex" => await FakeCodingClis.CodexAsync(rest),
    "grok" => await FakeCodingClis.GrokAsync(rest),
    "registry" => await ServeAsync(FakeAgentRegistry.Build(rest), "agent registry"),
    _ => Usage(),
};

static async Task<int> ServeAsync(WebApplication app, string what)
{
    await app.StartAsync();
    app.Logger.LogInformation("Stand-in {What} on {Url}", what, app.Urls.First());
    await app.WaitForShutdownAsync();
    return 0;
}

static int Usage()
{
    Console.Error.WriteLine("usage: AgentPlatform.Stubs <acp|opencode|cloud|openhands|claude|codex|grok|registry> [args]");
    return 2;
}
