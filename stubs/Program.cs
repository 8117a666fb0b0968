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
    "opencode" => await FakeOpenCodeServer.RunAsync(rest),
    "cloud" => await FakeCloud.RunAsync(rest),
    "openhands" => await FakeOpenHandsServer.RunAsync(rest),
    "claude" => await FakeCodingClis.ClaudeAsync(rest),
    "codex" => await FakeCodingClis.CodexAsync(rest),
    "grok" => await FakeCodingClis.GrokAsync(rest),
    "registry" => await FakeAgentRegistry.RunAsync(rest),
    _ => Usage(),
};

static int Usage()
{
    Console.Error.WriteLine("usage: AgentPlatform.Stubs <acp|opencode|cloud|openhands|claude|codex|grok|registry> [args]");
    return 2;
}
