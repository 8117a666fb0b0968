using System.Formats.Tar;
using System.IO.Compression;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using AgentPlatform.Contracts;
using AgentPlatform.Stubs;

namespace AgentPlatform.Tests.Connector;

[Collection("connector")]
public class AgentJobTests
{
    /// <summary>connector.settings.json as the connector last wrote it (it may be rewriting it right now).</summary>
    private static JsonNode Settings()
    {
        // Up to 20 failed reads are retried 50 ms apart. On the 21st failure the exception filter
        // is false, so the error propagates.
        for (var attempt = 0; ; attempt++)
        {
            try { return JsonNode.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "connector.settings.json")))!; }
            catch (Exception) when (attempt < 20) { Thread.Sleep(50); }
        }
    }

    /// <summary>
    /// Builds a predicate matching payloads whose "kind" string equals the given agent id. A
    /// payload without "kind" does not match.
    /// </summary>
    private static Func<JsonElement, bool> Kind(string kind) => p => p.TryGetProperty("kind", out var k) && k.GetString() == kind;

    /// <summary>
    /// Waiting for fake-acp to be detected means each test starts only after the default agent has
    /// been registered.
    /// </summary>
    private static async Task<ConnectorHarness> PairedAsync(params string[] args)
    {
        var h = await ConnectorHarness.StartAsync();
        await h.StartConnectorAsync(args);
        await h.PairAsync();
        await h.WaitForAsync("agent.detected", Kind("fake-acp"));
        return h;
    }

    [Fact]
    public async Task DetectAgents_RegistersTheAgentWithItsAuthModelsAndProjects()
    {
        await using var h = await PairedAsync();
        var before = await h.LastSeqAsync();

        // The first detection came from pairing, so the waits below pass "before" and only the
        // re-detection counts.
        await h.DispatchAsync("command.detectAgents", new DetectAgentsCommandPayload(["fake-acp"]));

        await h.WaitForAsync("agent.detected", Kind("fake-acp"), before);
        Assert.True((await h.WaitForAsync("agent.authstatus", Kind("fake-acp"), before)).Payload.GetProperty("authenticated").GetBoolean());
        await h.WaitForAsync("models.detected", p => p.GetProperty("agentKind").GetString() == "fake-acp", before);
        // The first detected project must be the harness directory itself, compared by canonical
        // path.
        var (_, projects) = await h.WaitForAsync("project.detected", p => p.GetProperty("agentKind").GetString() == "fake-acp", before);
        Assert.Equal(h.Dir, projects.GetProperty("projects")[0].GetProperty("canonicalPath").GetString());
    }

    [Theory]
    [InlineData("acp", "Acp", "Agents")]
    [InlineData("cli", "Connector", "CliAgents")]
    public async Task AddAgent_RegistersAndPersistsItAndItComesBackOnTheNextStart(string type, string section, string list)
    {
        // The override turns off the local confirmation that AddAgent_NeedsTheLocalConfirmation
        // depends on. It is passed again on restart.
        await using var h = await PairedAsync("--Connector:RequireLocalApprovalForCustomCommands=false");
        // An "acp" agent runs the stub dll with "acp" and must end up under Acp:Agents. A "cli"
        // agent runs echo with the prompt placeholder and must end up under Connector:CliAgents.
        var payload = type == "acp"
            ? new AgentAddCommandPayload("mi-agente", "dotnet", "Mi agente", [EventLog.StubDll, "acp"], "acp", new Dictionary<string, string> { ["FAKE_API_KEY"] = "x" })
            : new AgentAddCommandPayload("mi-agente", "echo", "Mi agente", ["{prompt}"], "cli");

        var commandId = await h.DispatchAsync("command.addAgent", payload);

        Assert.True((await h.WaitAsync("command.result", commandId)).Payload.GetProperty("success").GetBoolean());
        await h.WaitForAsync("agent.detected", Kind("mi-agente"));
        Assert.Contains(Settings()[section]![list]!.AsArray(), a => a!["Id"]!.GetValue<string>() == "mi-agente");
        await h.StopConnectorAsync();
        var before = await h.LastSeqAsync();
        await h.StartConnectorAsync("--Connector:RequireLocalApprovalForCustomCommands=false");
        // "before" was taken after the stop, so this detection comes from the restarted connector
        // loading its settings.
        await h.WaitForAsync("agent.detected", Kind("mi-agente"), before);
    }

    [Fact]
    public async Task AddAgent_NeedsTheLocalConfirmation()
    {
        await using var h = await PairedAsync();

        // Without the override the command is refused, and the exact refusal text is checked.
        var commandId = await h.DispatchAsync("command.addAgent", new AgentAddCommandPayload("mi-agente", "echo", null, null, "cli"));

        var result = (await h.WaitAsync("command.result", commandId)).Payload;
        Assert.False(result.GetProperty("success").GetBoolean());
        Assert.Equal("La adición del agente fue rechazada en el equipo.", result.GetProperty("error").GetString());
    }

    [Fact]
    public async Task RemoveAgent_StopsItAndItStaysGoneAfterRestart()
    {
        await using var h = await PairedAsync();

        var commandId = await h.DispatchAsync("command.removeAgent", new RemoveAgentCommandPayload("fake-acp"));

        Assert.True((await h.WaitAsync("command.result", commandId)).Payload.GetProperty("success").GetBoolean());
        // A removed agent is reported as disconnected and recorded in Acp:DisabledAgents rather
        // than deleted from the file.
        Assert.Equal("disconnected", (await h.WaitForAsync("agent.state.changed", Kind("fake-acp"))).Payload.GetProperty("status").GetString());
        Assert.Contains(Settings()["Acp"]!["DisabledAgents"]!.AsArray(), k => k!.GetValue<string>() == "fake-acp");
        await h.StopConnectorAsync();
        var before = await h.LastSeqAsync();
        await h.StartConnectorAsync();
        // The first inventory after the restart must not list the removed kind.
        var (_, inventory) = await h.WaitAsync("agent.inventory", after: before);
        Assert.DoesNotContain("fake-acp", inventory.GetProperty("kinds").EnumerateArray().Select(k => k.GetString()));
    }

    [Fact]
    public async Task AgentLogin_ForwardsTheUrlAndCodeOfTheLoginCommandThenReportsReady()
    {
        await using var h = await ConnectorHarness.StartAsync();
        await h.StartConnectorAsync("--Acp:Agents:1:Id=fake-login", "--Acp:Agents:1:Command=dotnet", "--Acp:Agents:1:Args:0=" + EventLog.StubDll,
            "--Acp:Agents:1:Args:1=acp", "--Acp:Agents:1:Env:FAKE_REQUIRE_AUTH=1", "--Acp:Agents:1:Env:FAKE_STATE_DIR=" + Path.Combine(h.Dir, "login"));
        await h.PairAsync();
        Assert.Equal("login_required", (await h.WaitForAsync("agent.authstatus", Kind("fake-login"))).Payload.GetProperty("state").GetString());
        var before = await h.LastSeqAsync();

        await h.DispatchAsync("command.agentLogin", new AgentLoginCommandPayload("fake-login"));

        var (_, prompt) = await h.WaitAsync("agent.loginPrompt", after: before);
        Assert.Equal("https://auth.example.test/device", prompt.GetProperty("url").GetString());
        Assert.Matches("^FAKE-[0-9]{4}$", prompt.GetProperty("code").GetString());
        Assert.Equal("open_url", prompt.GetProperty("status").GetString());
        // Both conditions must hold on the same payload: it is the fake-login agent and it is now
        // authenticated.
        await h.WaitForAsync("agent.authstatus", p => Kind("fake-login")(p) && p.GetProperty("authenticated").GetBoolean(), before);
    }

    [Fact]
    public async Task MeasureAndTest_ReportAMeasurementFromARealTurn()
    {
        await using var h = await PairedAsync();

        await h.DispatchAsync("command.measureAgent", new MeasureAgentCommandPayload("fake-acp"));
        // Keeping seq lets the second wait skip this measurement. A real turn can be slow, hence
        // the 30 s timeout.
        var (seq, measured) = await h.WaitAsync("agent.measurement", timeoutMs: 30000);
        Assert.Equal(("funciona", "echo: Responde únicamente: ok"), (measured.GetProperty("status").GetString(), measured.GetProperty("reply").GetString()));

        await h.DispatchAsync("command.testAgent", new TestAgentCommandPayload("fake-acp", "fail: sin saldo"));
        var (_, tested) = await h.WaitAsync("agent.measurement", after: seq, timeoutMs: 30000);
        Assert.False(tested.GetProperty("ok").GetBoolean());
        Assert.Equal("sin_creditos", tested.GetProperty("status").GetString());
    }

    [Fact]
    public async Task ProviderAndLicense_RebuildTheAgentWithTheirEnvironmentAndArguments()
    {
        await using var h = await PairedAsync();

        // The key is stored as a secret bundle under the agent's id, not in the agent entry.
        var provider = await h.DispatchAsync("command.setAgentProvider", new SetAgentProviderCommandPayload("fake-acp", "sk-1", "http://127.0.0.1:9/v1", "m1"));
        Assert.True((await h.WaitAsync("command.result", provider)).Payload.GetProperty("success").GetBoolean());
        Assert.Equal("sk-1", Settings()["Connector"]!["SecretBundles"]!["fake-acp"]!["OPENAI_API_KEY"]!.GetValue<string>());
        var before = await h.LastSeqAsync();

        var license = await h.DispatchAsync("command.acceptAgentLicense", new AcceptAgentLicenseCommandPayload("fake-acp"));

        Assert.True((await h.WaitAsync("command.result", license)).Payload.GetProperty("success").GetBoolean());
        await h.WaitForAsync("agent.detected", Kind("fake-acp"), before);
        var args = Settings()["Acp"]!["Agents"]!.AsArray().Single(a => a!["Id"]!.GetValue<string>() == "fake-acp")!["Args"]!.AsArray();
        // The license flag is inserted between the dll and the "acp" subcommand. The stub program
        // strips it before reading its first argument.
        Assert.Equal([EventLog.StubDll, "--accept-license", "acp"], args.Select(a => a!.GetValue<string>()));
    }

    [Fact]
    public async Task ConfigureOpenHands_RegistersTheAdapterAtOnce()
    {
        var server = FakeOpenHandsServer.Build(["--port", "0"]);
        await server.StartAsync();
        await using var h = await PairedAsync();

        var commandId = await h.DispatchAsync("command.configureOpenHands", new ConfigureOpenHandsCommandPayload(server.Urls.First(), "clave"));

        Assert.True((await h.WaitAsync("command.result", commandId)).Payload.GetProperty("success").GetBoolean());
        await h.WaitForAsync("agent.detected", Kind("openhands"));
        Assert.Equal(server.Urls.First(), Settings()["OpenHands"]!["BaseUrl"]!.GetValue<string>());
        await server.DisposeAsync();
    }

    [Fact]
    public async Task OpenCodeSession_GetsItsEventsAfterTheConnectorRestarts()
    {
        var server = FakeOpenCodeServer.Build(["--port", "0"]);
        await server.StartAsync();
        await using var h = await ConnectorHarness.StartAsync();
        await h.UseDeviceAsync();
        await h.StartConnectorAsync("--OpenCode:BaseUrl=" + server.Urls.First());
        await h.PairAsync();
        var id = Guid.NewGuid();
        var created = await h.DispatchAsync("command.createSession", new CreateSessionCommandPayload(id, "opencode", null, h.Dir, "prueba"));
        Assert.True((await h.WaitAsync("command.result", created)).Payload.GetProperty("success").GetBoolean());
        // The external id is taken from the upsert whose cloudSessionId matches the id the test
        // chose.
        var externalId = (await h.WaitForAsync("session.upserted", p => p.GetProperty("cloudSessionId").GetString() == id.ToString())).Payload.GetProperty("externalId").GetString();
        Func<JsonElement, bool> ofSession = p => p.GetProperty("sessionId").GetString() == externalId;
        await h.StopConnectorAsync();
        var stopped = await h.LastSeqAsync();
        await h.StartConnectorAsync("--OpenCode:BaseUrl=" + server.Urls.First());
        // The new hello's seq is the lower bound, so only events from the restarted connector
        // count.
        var before = (await h.WaitAsync("connector.hello", after: stopped)).Seq;

        await h.DispatchAsync("command.sendPrompt", new SendPromptCommandPayload(id, externalId!, "hola", null, "opencode", h.Dir));

        await h.WaitForAsync("session.event", p => ofSession(p) && p.GetProperty("kind").GetInt32() == (int)AgentEventKind.MessageDelta, before);
        await h.WaitForAsync("session.completed", ofSession, before);
        await server.DisposeAsync();
    }

    [Fact]
    public async Task AddProject_CreatesPersistsAndDetectsTheFolder()
    {
        await using var h = await PairedAsync();
        var folder = Path.Combine(h.Dir, "nuevo");

        var missing = await h.DispatchAsync("command.addProject", new AddProjectCommandPayload(folder));
        // The first try has no Create flag, so the missing folder is reported with its path in the
        // message.
        Assert.Equal("La carpeta no existe: " + folder, (await h.WaitAsync("command.result", missing)).Payload.GetProperty("error").GetString());
        var before = await h.LastSeqAsync();
        var created = await h.DispatchAsync("command.addProject", new AddProjectCommandPayload(folder, Create: true));

        Assert.True((await h.WaitAsync("command.result", created)).Payload.GetProperty("success").GetBoolean());
        Assert.True(Directory.Exists(folder));
        Assert.Contains(Settings()["Connector"]!["Directories"]!.AsArray(), d => d!.GetValue<string>() == folder);
        await h.WaitForAsync("project.detected", p => p.GetProperty("projects").EnumerateArray().Any(x => x.GetProperty("canonicalPath").GetString() == folder), before);
    }

    /// <summary>A tar.gz holding one executable, named after the agent, that starts the stand-in ACP agent.</summary>
    private static void WriteAgentArchive(string dir, string id)
    {
        // The script forwards all of its arguments to the stub dll. Its 40,000-character comment
        // line, stored uncompressed, makes the archive at least that large.
        var script = Encoding.UTF8.GetBytes($"#!/bin/sh\n# {new string('x', 40000)}\nexec dotnet \"{EventLog.StubDll}\" \"$@\"\n");
        using var file = File.Create(Path.Combine(dir, id + ".tar.gz"));
        using var gzip = new GZipStream(file, CompressionLevel.NoCompression);
        using var tar = new TarWriter(gzip);
        // The entry has owner read, write and execute bits, so the extracted file can be run as
        // the agent.
        tar.WriteEntry(new PaxTarEntry(TarEntryType.RegularFile, id)
        {
            Mode = UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute,
            DataStream = new MemoryStream(script),
        });
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public async Task InstallingACatalogAgent_ReportsProgressAndRegistersIt_UnlessCancelled(bool cancel)
    {
        var files = Directory.CreateTempSubdirectory("registry").FullName;
        WriteAgentArchive(files, "mux");
        // The "--delay" argument is 200 only when the test is going to cancel.
        var registry = FakeAgentRegistry.Build(["--port", "0", "--dir", files, "--delay", cancel ? "200" : "0"]);
        await registry.StartAsync();
        await using var h = await ConnectorHarness.StartAsync();
        await h.StartConnectorAsync("--Acp:RegistryUrl=" + registry.Urls.First() + "/registry/v1/latest/registry.json");
        await h.PairAsync();

        await h.DispatchAsync("command.detectAgents", new DetectAgentsCommandPayload(["mux"]));

        await h.WaitForAsync("agent.installProgress", p => p.GetProperty("phase").GetString() == "downloading");
        if (cancel)
        {
            await h.DispatchAsync("command.cancelAgentInstall", new CancelAgentInstallCommandPayload("mux"));
            await h.WaitForAsync("agent.installProgress", p => p.GetProperty("phase").GetString() == "cancelled");
            var settings = Path.Combine(AppContext.BaseDirectory, "connector.settings.json");
            // The settings file may not exist yet; either way it must not mention mux after the
            // cancel.
            Assert.DoesNotContain("mux", File.Exists(settings) ? File.ReadAllText(settings) : "");
            // Searches every agent.detected message the cloud received, not only those after a
            // seq.
            Assert.DoesNotContain((await h.Cloud.GetFromJsonAsync<JsonElement>("/test/messages?type=agent.detected")).EnumerateArray(), m => Kind("mux")(m.GetProperty("payload")));
        }
        else
        {
            // The longer timeout covers download, extraction and the agent's first start.
            await h.WaitForAsync("agent.installProgress", p => p.GetProperty("phase").GetString() == "ready", timeoutMs: 30000);
            await h.WaitForAsync("agent.detected", Kind("mux"));
            Assert.Contains(Settings()["Acp"]!["Agents"]!.AsArray(), a => a!["Id"]!.GetValue<string>() == "mux");
        }
        await registry.DisposeAsync();
        Directory.Delete(files, true);
    }
}
