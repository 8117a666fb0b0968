/*
 * End-to-end encryption tests on the shared SessionJobFixture, whose base class supplies
 * CreateAsync, PromptAsync and the event helpers. Seal encrypts text for a session under a context
 * tied to the session, the message id and the test device, and optionally signs it.
 * SendSealedAsync dispatches it with an empty plain prompt and returns the command result.
 * RecordingDeviceApproval replaces the connector's device approval in E2eeDeviceTests, which start
 * their own harness to check which new devices are asked about and which receive session keys.
 */
using System.Net.Http.Json;
using System.Text.Json;
using AgentPlatform.Agents.Abstractions;
using AgentPlatform.Connector.Identity;
using AgentPlatform.Contracts;
using AgentPlatform.Crypto;
using Microsoft.Extensions.DependencyInjection;

namespace AgentPlatform.Tests.Connector;

[Collection("connector")]
public sealed class E2eeJobTests(SessionJobFixture fixture) : SessionTestsBase(fixture), IClassFixture<SessionJobFixture>
{
    private EncryptedEnvelope Seal(Session s, byte[] key, string text, string messageId, bool sign = true)
    {
        // The session id is written in "D" format, and the content type is "user-message".
        var envelope = E2eeMessages.EncryptString(key, new EnvelopeContext(s.Id.ToString("D"), messageId, H.Device.DeviceId, 1, 1, "user-message"), text);
        return sign ? E2eeMessages.SignEnvelope(H.Device, envelope) : envelope;
    }

    private async Task<JsonElement> SendSealedAsync(Session s, EncryptedEnvelope envelope)
    {
        // The plain prompt is empty, so any text the agent sees must come from the envelope.
        var commandId = await H.DispatchAsync("command.sendPrompt", new SendPromptCommandPayload(s.Id, s.ExternalId, "", null, "fake-acp", s.Directory, envelope));
        return (await H.WaitAsync("command.result", commandId)).Payload;
    }

    [Fact]
    public async Task EncryptedPrompt_ReachesTheAgentAsPlainText_OnceAndOnlyWhenSigned()
    {
        var s = await CreateAsync();
        var messageId = Guid.NewGuid().ToString();

        // An unsigned envelope is refused even though its key is correct.
        Assert.False((await SendSealedAsync(s, Seal(s, s.Key, "sin firma", Guid.NewGuid().ToString(), sign: false))).GetProperty("success").GetBoolean());
        Assert.True((await SendSealedAsync(s, Seal(s, s.Key, "secreto", messageId))).GetProperty("success").GetBoolean());
        await CompletedAsync(s);
        Assert.Equal("echo: secreto", await RepliedAsync(s));

        // The replay reuses the accepted message id, and it is dropped without any command result
        // within 1500 ms.
        var replay = await H.DispatchAsync("command.sendPrompt", new SendPromptCommandPayload(s.Id, s.ExternalId, "", null, "fake-acp", s.Directory, Seal(s, s.Key, "secreto", messageId)));
        Assert.False((await H.Cloud.GetAsync($"/test/wait?type=command.result&commandId={replay}&timeoutMs=1500")).IsSuccessStatusCode);
    }

    [Fact]
    public async Task EncryptedFormAnswer_ReachesTheAgentAsPlainText()
    {
        var s = await CreateAsync("opencode");
        await PromptAsync(s, "ask: ¿Color? | rojo, azul", kind: "opencode");
        var formId = (await EventAsync(s, AgentEventKind.FormRequested)).GetProperty("formId").GetString()!;
        // Unlike the prompt test, this answer is encrypted but not signed, and it is still
        // accepted.
        var answer = E2eeMessages.EncryptString(s.Key, new EnvelopeContext(s.Id.ToString("D"), formId, H.Device.DeviceId, 1, 1, "form-answer"), """{"q1":"rojo"}""");

        await H.DispatchAsync("command.replyForm", new ReplyFormCommandPayload(s.Id, s.ExternalId, formId, "", s.Directory, "opencode", answer));

        await CompletedAsync(s);
        Assert.Contains("\"q1\":\"rojo\"", await RepliedAsync(s));
    }

    [Fact]
    public async Task SessionKey_IsPublishedAgainOnEnsureAndOnTheWelcome()
    {
        var s = await CreateAsync();
        var before = await H.LastSeqAsync();

        var commandId = await H.DispatchAsync("command.ensureE2eeSessionKey", new E2eeEnsureSessionKeyPayload(s.Id, s.ExternalId));
        Assert.True((await H.WaitAsync("command.result", commandId)).Payload.GetProperty("success").GetBoolean());
        var (seq, ensured) = await H.WaitForAsync("connector.e2eeSessionKey", p => p.GetProperty("external_id").GetString() == s.ExternalId, before);
        // Unwrapping the published key with the test device's private key must yield the session
        // key.
        Assert.Equal(s.Key, E2eeSessionKeys.Unwrap(ensured.GetProperty("key").Deserialize<WrappedSessionKey>(E2eeJson.Options)!, H.Device.KeyAgreementPrivateKey));

        (await H.Cloud.PostAsync("/test/kick", null)).EnsureSuccessStatusCode();
        // The kick causes a new hello, after which the key for this session is published again.
        var (welcomed, _) = await H.WaitAsync("connector.hello", after: seq);
        await H.WaitForAsync("connector.e2eeSessionKey", p => p.GetProperty("external_id").GetString() == s.ExternalId, welcomed);
    }

    [Fact]
    public async Task MigrateLegacy_EncryptsAndSignsEveryRow()
    {
        var s = await CreateAsync();
        var rows = new[] { new LegacyMessagePayload(Guid.NewGuid(), "User", "antes", 0), new LegacyMessagePayload(Guid.NewGuid(), "Assistant", "respuesta", 1) };
        var tool = new LegacyToolPayload(Guid.NewGuid(), "c1", "bash", "ls", null, "[]", 2, 2);
        var (_, device) = await H.WaitAsync("connector.e2eeDevice");
        // The connector's own signing key comes from its connector.e2eeDevice message and is used
        // below to verify every envelope.
        var connector = new DevicePublicIdentity(device.GetProperty("device_id").GetString()!, device.GetProperty("signing_public_key").GetString()!, "");

        var commandId = await H.DispatchAsync("command.migrateLegacy", new MigrateLegacyCommandPayload(s.Id, s.ExternalId, rows, [tool]));

        Assert.True((await H.WaitAsync("command.result", commandId)).Payload.GetProperty("success").GetBoolean());
        var (_, migrated) = await H.WaitForAsync("connector.e2eeMigrated", p => p.GetProperty("sessionId").GetString() == s.Id.ToString());
        var envelopes = migrated.GetProperty("messages").EnumerateArray().Concat(migrated.GetProperty("tools").EnumerateArray())
            .Select(m => m.GetProperty("envelope").Deserialize<EncryptedEnvelope>(E2eeJson.Options)!).ToList();
        Assert.All(envelopes, e => Assert.True(E2eeMessages.VerifyEnvelope(e, connector)));
        // Messages come first, then tools, each keeping its input order.
        Assert.Equal(["user-message", "assistant-message", "history-tool"], envelopes.Select(e => e.ContentType));
        Assert.Equal("antes", E2eeMessages.DecryptString(envelopes[0], s.Key));
        // The tool envelope decrypts to JSON whose "input" is the command text "ls".
        Assert.Equal("ls", JsonDocument.Parse(E2eeMessages.DecryptString(envelopes[2], s.Key)).RootElement.GetProperty("input").GetString());
    }

    [Fact]
    public async Task EventsOfASessionWithoutKey_AreDroppedWhenFailingClosed()
    {
        // Going straight to the adapter skips the createSession command, so this session never
        // gets a key.
        var adapter = H.Service<IEnumerable<IAgentAdapter>>().Single(a => a.Kind == "fake-acp");
        var keyless = await adapter.CreateSessionAsync(new CreateSessionRequest(H.Dir, H.Dir, "sin clave"), default);
        await adapter.SendPromptAsync(keyless.ExternalId, new PromptInput("nadie me lee"), default);
        var s = await CreateAsync();
        await PromptAsync(s, "con clave");

        await CompletedAsync(s);
        var events = await H.Cloud.GetFromJsonAsync<JsonElement>("/test/messages?type=session.event");
        // None of the keyless session's events reach the cloud.
        Assert.DoesNotContain(events.EnumerateArray(), m => m.GetProperty("payload").GetProperty("sessionId").GetString() == keyless.ExternalId);
        // The keyed session's events arrive, which shows the event path was working while the
        // other events were dropped.
        Assert.NotEmpty(await EventsAsync(s));
    }
}

/// <summary>A device approval that answers as told and remembers what it was asked.</summary>
public sealed class RecordingDeviceApproval(bool answer) : IDeviceApproval
{
    /// <summary>
    /// Device ids in the order approval was requested.
    /// </summary>
    public List<string> Asked { get; } = [];

    public Task<bool> ApproveAsync(DeviceApprovalRequest request, CancellationToken cancellationToken = default)
    {
        Asked.Add(request.DeviceId);
        return Task.FromResult(answer);
    }
}

[Collection("connector")]
public class E2eeDeviceTests
{
    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public async Task NewDevice_IsPutToTheLocalApproval_AndGetsKeysOnlyWhenApproved(bool approve)
    {
        await using var h = await ConnectorHarness.StartAsync();
        await h.UseDeviceAsync();
        var approval = new RecordingDeviceApproval(approve);
        // The recorder replaces the registered IDeviceApproval, and approval is switched on.
        await h.StartConnectorAsync(services => services.AddSingleton<IDeviceApproval>(approval), "--E2EE:RequireDeviceApproval=true");
        await h.PairAsync();
        var sessionId = Guid.NewGuid();
        var created = await h.DispatchAsync("command.createSession", new CreateSessionCommandPayload(sessionId, "fake-acp", null, h.Dir, null));
        await h.WaitAsync("command.result", created);
        var tablet = E2eeDeviceKeys.Create("tableta");

        // The list holds the test device and a new tablet, but only the tablet should be put to
        // approval.
        await h.DispatchAsync("command.e2eeDevices", new E2eeDevicesPayload([
            new E2eeDevicePublicKey(h.Device.DeviceId, h.Device.KeyAgreementPublicKey, h.Device.SigningPublicKey),
            new E2eeDevicePublicKey(tablet.DeviceId, tablet.KeyAgreementPublicKey, tablet.SigningPublicKey, "Tableta")]));

        // Waits for the key sent to the test device for this session after the create result.
        var (seq, _) = await h.WaitForAsync("connector.e2eeSessionKey", p => p.GetProperty("key").GetProperty("recipientDeviceId").GetString() == h.Device.DeviceId
            && p.GetProperty("session_id").GetString() == sessionId.ToString(), after: (await h.WaitAsync("command.result", created)).Seq);
        // The pause leaves time for any key meant for the tablet, and the seq-5 lower bound also
        // covers keys sent just before.
        await Task.Delay(300);
        var keys = await h.Cloud.GetFromJsonAsync<JsonElement>($"/test/messages?type=connector.e2eeSessionKey&after={seq - 5}");
        Assert.Equal(approve, keys.EnumerateArray().Any(m => m.GetProperty("payload").GetProperty("key").GetProperty("recipientDeviceId").GetString() == tablet.DeviceId));
        Assert.Equal([tablet.DeviceId], approval.Asked);
    }

    [Fact]
    public async Task FirstStart_PinsOnlyTheFirstListedDevice()
    {
        await using var h = await ConnectorHarness.StartAsync();
        // The tablet is listed second in the welcome.
        var tablet = E2eeDeviceKeys.Create("tableta");
        (await h.Cloud.PostAsJsonAsync("/test/welcome", new
        {
            e2eeDevices = new[]
            {
                new E2eeDevicePublicKey(h.Device.DeviceId, h.Device.KeyAgreementPublicKey, h.Device.SigningPublicKey, "Teléfono"),
                new E2eeDevicePublicKey(tablet.DeviceId, tablet.KeyAgreementPublicKey, tablet.SigningPublicKey, "Tableta"),
            },
        })).EnsureSuccessStatusCode();
        var approval = new RecordingDeviceApproval(false);
        await h.StartConnectorAsync(services => services.AddSingleton<IDeviceApproval>(approval), "--E2EE:RequireDeviceApproval=true");
        await h.PairAsync();

        // Waits up to 10 s for the first approval request.
        Assert.True(SpinWait.SpinUntil(() => approval.Asked.Count > 0, 10_000));
        // The first listed device is pinned without being asked, so only the tablet appears here.
        Assert.Equal([tablet.DeviceId], approval.Asked);
    }
}
