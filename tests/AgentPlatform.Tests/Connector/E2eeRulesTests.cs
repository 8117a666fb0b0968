/*
 * Checks three end-to-end encryption rules through their public results. The replay cache keeps
 * only recently marked keys up to its capacity. The device pin store trusts the first device it
 * sees, persists that pin to a JSON file, and consults an approval callback for anything new or
 * changed. The send policy decides when a message that has no key is dropped.
 */
using AgentPlatform.Connector;
using AgentPlatform.Connector.Identity;
using AgentPlatform.Contracts;

namespace AgentPlatform.Tests.Connector;

public class E2eeRulesTests
{
    [Fact]
    public void ReplayCache_RemembersTheNewestKeysUpToItsCapacity()
    {
        // With capacity 2 and distinct keys 1, 2 and 3 marked in that order, key 1 is the oldest
        // and falls out once key 3 arrives, while key 2 stays.
        var cache = new E2eeReplayCache(capacity: 2);
        cache.Mark(E2eeReplayCache.Key("s", "d", "1"));
        cache.Mark(E2eeReplayCache.Key("s", "d", "2"));
        cache.Mark(E2eeReplayCache.Key("s", "d", "2"));
        cache.Mark(E2eeReplayCache.Key("s", "d", "3"));

        Assert.False(cache.Contains(E2eeReplayCache.Key("s", "d", "1")));
        Assert.True(cache.Contains(E2eeReplayCache.Key("s", "d", "2")));
        // The key is built from all three parts, so the same last part under a different middle
        // part is a different entry and was never marked.
        Assert.False(cache.Contains(E2eeReplayCache.Key("s", "otro", "3")));
    }

    [Fact]
    public async Task PinStore_TrustsTheFirstDeviceThenAsksForNewOnesAndForChangedKeys()
    {
        var path = Path.Combine(Directory.CreateTempSubdirectory("pins").FullName, "pins.json");
        var pins = new E2eeDevicePinStore(path);
        var refuse = new RecordingDeviceApproval(false);
        var phone = new E2eeDevicePublicKey("phone", "ka-1", "sig-1");

        // The first device is accepted even though the callback refuses. A fresh store over the
        // same path also accepts it, which shows the pin was written to the file.
        Assert.True(await pins.IsApprovedAsync(phone, requireApproval: true, refuse));
        Assert.True(await new E2eeDevicePinStore(path).IsApprovedAsync(phone, requireApproval: true, refuse));
        // A second device id and a changed key-agreement key on the pinned device both go to the
        // callback, which refuses them.
        Assert.False(await pins.IsApprovedAsync(new E2eeDevicePublicKey("tablet", "ka-2"), requireApproval: true, refuse));
        Assert.False(await pins.IsApprovedAsync(phone with { KeyAgreementPublicKey = "ka-otra" }, requireApproval: true, refuse));
        // With a null callback a changed signing key is refused without asking anyone, which is
        // why Asked holds only the two earlier device ids.
        Assert.False(await pins.IsApprovedAsync(phone with { SigningPublicKey = "sig-otra" }, requireApproval: true, null));
        Assert.Equal(["tablet", "phone"], refuse.Asked);
        // With requireApproval false, the unpinned device passes and no callback is needed.
        Assert.True(await pins.IsApprovedAsync(new E2eeDevicePublicKey("tablet", "ka-2"), requireApproval: false, null));
    }

    /// <summary>
    /// Only the first row drops: enabled, failing closed and no key. A present key, fail-open or
    /// disabled encryption all let the message go.
    /// </summary>
    [Theory]
    [InlineData(true, true, false, true)]
    [InlineData(true, true, true, false)]
    [InlineData(true, false, false, false)]
    [InlineData(false, true, false, false)]
    public void SendPolicy_DropsOnlyWhenFailingClosedWithoutAKey(bool enabled, bool failClosed, bool hasKey, bool drop) =>
        Assert.Equal(drop, E2eeSendPolicy.DropWhenKeyMissing(enabled, failClosed, hasKey));
}
