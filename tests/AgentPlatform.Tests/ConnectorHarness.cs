using System.Net.Http.Json;
using System.Runtime.CompilerServices;
using System.Text.Json;
using AgentPlatform.Contracts;
using AgentPlatform.Crypto;
using AgentPlatform.Stubs;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

namespace AgentPlatform.Tests;

internal static class TestEnvironment
{
    /// <summary>The connector keeps its files under the user's folders: point HOME at a temporary one for the whole run.</summary>
    [ModuleInitializer]
    internal static void UseTemporaryHome()
    {
        // HOME must not lie under the temp folder, which the OpenCode project filter treats as a
        // system folder, wherever the checkout is: both get their own folders beside the tests.
        var home = Path.Combine(AppContext.BaseDirectory, "test-home");
        if (Directory.Exists(home)) Directory.Delete(home, true);
        var temp = Directory.CreateDirectory(Path.Combine(AppContext.BaseDirectory, "test-tmp")).FullName;
        Environment.SetEnvironmentVariable("TMPDIR", temp);
        Directory.CreateDirectory(Path.Combine(home, ".config"));
        Directory.CreateDirectory(Path.Combine(home, ".local", "share"));
        Environment.SetEnvironmentVariable("HOME", home);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", null);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", null);
        // The stand-in claude, codex and grok go on PATH through their launchers.
        var root = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(root, "AgentPlatform.sln"))) root = Path.GetDirectoryName(root)!;
        Environment.SetEnvironmentVariable("AGENTPLATFORM_STUBS_DLL", EventLog.StubDll);
        Environment.SetEnvironmentVariable("PATH", Path.Combine(root, "stubs", "launchers") + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
    }
}

[CollectionDefinition("connector", DisableParallelization = true)]
public sealed class ConnectorCollection;

/// <summary>The stand-in cloud and the connector host as Main builds it, driven as the cloud would.</summary>
public sealed class ConnectorHarness : IAsyncDisposable
{
    private readonly WebApplication _cloud;
    public HttpClient Cloud { get; }
    public string Dir { get; } = Directory.CreateTempSubdirectory("connector-test").FullName;
    public IHost? Host { get; private set; }

    private ConnectorHarness(WebApplication cloud)
    {
        _cloud = cloud;
        Cloud = new HttpClient { BaseAddress = new Uri(cloud.Urls.First()) };
    }

    public static async Task<ConnectorHarness> StartAsync()
    {
        // Each connector starts as on a new machine: no pinned devices and no session keys.
        var state = Directory.CreateDirectory(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "AgentPlatform")).FullName;
        foreach (var file in new[] { "e2ee-device-pins.json", "e2ee-session-keys.bin" })
            File.Delete(Path.Combine(state, file));
        ForgetSettings();
        var cloud = FakeCloud.Build(["--port", "0"]);
        await cloud.StartAsync();
        return new ConnectorHarness(cloud);
    }

    public T Service<T>() where T : notnull => Host!.Services.GetRequiredService<T>();

    public Task StartConnectorAsync(params string[] args) => StartConnectorAsync(_ => { }, args);

    public async Task StartConnectorAsync(Action<IServiceCollection> services, params string[] args)
    {
        string[] defaults =
        [
            "--Connector:CloudUrl=" + Cloud.BaseAddress!.ToString().TrimEnd('/'),
            "--Connector:CredentialFile=" + Path.Combine(Dir, "credential.bin"),
            "--Connector:Directories:0=" + Dir,
            "--Acp:AutoDetect=false",
            // A high index, so that agents the connector persists (from index 0) are not overlaid.
            "--Acp:Agents:9:Id=fake-acp",
            "--Acp:Agents:9:Command=dotnet",
            "--Acp:Agents:9:Args:0=" + EventLog.StubDll,
            "--Acp:Agents:9:Args:1=acp",
            "--Acp:Agents:9:Env:FAKE_API_KEY=test",
            "--Acp:Agents:9:Env:FAKE_STATE_DIR=" + Path.Combine(Dir, "acp"),
            "--Logging:LogLevel:Default=Warning",
        ];
        var builder = AgentPlatform.Connector.Program.CreateBuilder([.. defaults, .. args]);
        services(builder.Services);
        Host = builder.Build();
        await Host.StartAsync();
    }

    public async Task StopConnectorAsync()
    {
        if (Host is null) return;
        await Host.StopAsync();
        Host.Dispose();
        Host = null;
    }

    /// <summary>The code of the newest pending pairing, waiting until the connector asked for one.</summary>
    public async Task<string> PendingCodeAsync(int known = 0)
    {
        for (var i = 0; i < 200; i++)
        {
            var pairings = await Cloud.GetFromJsonAsync<JsonElement>("/test/pairings");
            var pending = pairings.EnumerateArray().Where(p => p.GetProperty("status").GetString() == "pending").ToList();
            if (pairings.GetArrayLength() > known && pending.Count > 0)
                return pending[^1].GetProperty("code").GetString()!;
            await Task.Delay(50);
        }
        throw new TimeoutException("the connector asked for no pairing code");
    }

    public async Task<int> PairingCountAsync() => (await Cloud.GetFromJsonAsync<JsonElement>("/test/pairings")).GetArrayLength();

    public async Task PairAsync()
    {
        var code = await PendingCodeAsync();
        (await Cloud.PostAsync($"/test/pairing/{code}/approve", null)).EnsureSuccessStatusCode();
        await WaitAsync("connector.hello");
    }

    /// <summary>The first message of that type after the given sequence number (for command.result, answering commandId).</summary>
    public async Task<(long Seq, JsonElement Payload)> WaitAsync(string type, string? commandId = null, long after = 0, int timeoutMs = 20000)
    {
        var query = $"/test/wait?type={Uri.EscapeDataString(type)}&after={after}&timeoutMs={timeoutMs}" + (commandId is null ? "" : "&commandId=" + commandId);
        var response = await Cloud.GetAsync(query);
        Assert.True(response.IsSuccessStatusCode, $"no {type} arrived");
        var message = await response.Content.ReadFromJsonAsync<JsonElement>();
        return (message.GetProperty("seq").GetInt64(), message.GetProperty("payload"));
    }

    public async Task<long> LastSeqAsync()
    {
        var all = await Cloud.GetFromJsonAsync<JsonElement>("/test/messages");
        return all.GetArrayLength() == 0 ? 0 : all[all.GetArrayLength() - 1].GetProperty("seq").GetInt64();
    }

    public async Task<string> DispatchAsync(string type, object payload)
    {
        var response = await Cloud.PostAsJsonAsync("/test/dispatch", new { type, payload });
        response.EnsureSuccessStatusCode();
        return (await response.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("commandId").GetString()!;
    }

    /// <summary>The first message of that type after the sequence number that matches.</summary>
    public async Task<(long Seq, JsonElement Payload)> WaitForAsync(string type, Func<JsonElement, bool> match, long after = 0, int timeoutMs = 20000)
    {
        var until = DateTime.UtcNow.AddMilliseconds(timeoutMs);
        while (DateTime.UtcNow < until)
        {
            var messages = await Cloud.GetFromJsonAsync<JsonElement>($"/test/messages?type={Uri.EscapeDataString(type)}&after={after}");
            foreach (var m in messages.EnumerateArray())
                if (match(m.GetProperty("payload"))) return (m.GetProperty("seq").GetInt64(), m.GetProperty("payload"));
            await Task.Delay(50);
        }
        throw new TimeoutException($"no matching {type}");
    }

    /// <summary>Waits until the condition holds, failing the test when it does not within the time.</summary>
    public static async Task UntilAsync(Func<Task<bool>> done, int timeoutMs = 20000)
    {
        var until = DateTime.UtcNow.AddMilliseconds(timeoutMs);
        while (!await done())
        {
            if (DateTime.UtcNow > until) throw new TimeoutException("the condition never held");
            await Task.Delay(25);
        }
    }

    public static Task UntilAsync(Func<bool> done, int timeoutMs = 20000) => UntilAsync(() => Task.FromResult(done()), timeoutMs);

    // ---- a user's device, as the mobile app holds it ----

    public DeviceKeyMaterial Device { get; } = E2eeDeviceKeys.Create("telefono");

    /// <summary>Lists the device in the next welcome, so the connector wraps session keys for it.</summary>
    public async Task UseDeviceAsync() =>
        (await Cloud.PostAsJsonAsync("/test/welcome", new
        {
            e2eeDevices = new[] { new E2eeDevicePublicKey(Device.DeviceId, Device.KeyAgreementPublicKey, Device.SigningPublicKey, "Teléfono") },
        })).EnsureSuccessStatusCode();

    /// <summary>The session key the connector published for the device.</summary>
    public async Task<byte[]> SessionKeyAsync(string externalId)
    {
        var (_, payload) = await WaitForAsync("connector.e2eeSessionKey", p => p.GetProperty("external_id").GetString() == externalId);
        var wrapped = payload.GetProperty("key").Deserialize<WrappedSessionKey>(E2eeJson.Options)!;
        return E2eeSessionKeys.Unwrap(wrapped, Device.KeyAgreementPrivateKey);
    }

    /// <summary>The payload of an agent event, decrypted with the session key when it travelled encrypted.</summary>
    public static JsonElement Open(JsonElement agentEvent, byte[] key) =>
        agentEvent.TryGetProperty("envelope", out var envelope) && envelope.ValueKind == JsonValueKind.Object
            ? JsonDocument.Parse(E2eeMessages.DecryptString(envelope.Deserialize<EncryptedEnvelope>(E2eeJson.Options)!, key)).RootElement
            : agentEvent.GetProperty("payload");

    /// <summary>The files the connector writes beside its executable, and the agents it installed.</summary>
    private static void ForgetSettings()
    {
        foreach (var file in new[] { "connector.settings.json", "connector.settings.json.bak", "connector.loginstate.json" })
            File.Delete(Path.Combine(AppContext.BaseDirectory, file));
        var agents = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "AgentPlatform", "agents");
        if (Directory.Exists(agents)) Directory.Delete(agents, true);
    }

    public async ValueTask DisposeAsync()
    {
        await StopConnectorAsync();
        ForgetSettings();
        Cloud.Dispose();
        await _cloud.DisposeAsync();
        try { Directory.Delete(Dir, true); } catch (IOException) { }
    }
}
