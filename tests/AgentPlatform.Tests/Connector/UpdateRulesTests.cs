/*
 * Unit checks for the connector's update rules, each case passing plain strings or a small
 * temporary file to a static helper and comparing its answer with the expected one. They cover
 * when a published version counts as newer, which download URLs count as trusted for a given cloud
 * address, and when a downloaded file passes the integrity check.
 */
using AgentPlatform.Connector;

namespace AgentPlatform.Tests.Connector;

public class UpdateRulesTests
{
    /// <summary>
    /// Expected cases: a higher numeric version is newer, a "v" prefix or a prerelease of the same
    /// version is not, two different non-numeric tags count as newer, tags that differ only in
    /// letter case do not, and an empty candidate never does.
    /// </summary>
    [Theory]
    [InlineData("1.2.0", "1.1.9", true)]
    [InlineData("v1.2", "1.2.0", false)]
    [InlineData("1.2.0-beta.1", "1.2.0", false)]
    [InlineData("platform-abc", "platform-def", true)]
    [InlineData("platform-abc", "PLATFORM-ABC", false)]
    [InlineData("", "1.0.0", false)]
    public void VersionPolicy_IsNewer(string candidate, string current, bool newer) =>
        Assert.Equal(newer, ConnectorVersionPolicy.IsNewer(candidate, current));

    /// <summary>
    /// Only an https URL on the cloud's host is trusted, or a loopback IP when the cloud itself is
    /// localhost. Plain http, embedded credentials, a loopback URL for a remote cloud and a
    /// relative path are all refused.
    /// </summary>
    [Theory]
    [InlineData("https://cloud.example/dl/setup.exe", "https://cloud.example", true)]
    [InlineData("http://127.0.0.1:5180/dl", "http://localhost:5180", true)]
    [InlineData("http://127.0.0.1:5180/dl", "https://cloud.example", false)]
    [InlineData("http://cloud.example/dl", "http://cloud.example", false)]
    [InlineData("https://user:pw@cloud.example/dl", "https://cloud.example", false)]
    [InlineData("/downloads/connector", "https://cloud.example", false)]
    public void TrustedDownloadUrl(string url, string cloud, bool trusted) =>
        Assert.Equal(trusted, UpdateIntegrity.IsTrustedDownloadUrl(url, cloud));

    /// <summary>
    /// The file is hashed before the try block so that every check compares against its real
    /// digest.
    /// </summary>
    [Fact]
    public void VerifyFile_NeedsThePublishedHashToMatch()
    {
        var file = Path.GetTempFileName();
        File.WriteAllText(file, "instalador");
        var sha = UpdateIntegrity.ComputeSha256(file);
        try
        {
            // A "sha256:" prefix and lowercase hex are both accepted.
            Assert.True(UpdateIntegrity.VerifyFile(file, "sha256:" + sha.ToLowerInvariant(), requireSignature: false).IsValid);
            // A 64-character hash that is not the file's own digest is refused.
            Assert.False(UpdateIntegrity.VerifyFile(file, new string('0', 64), requireSignature: false).IsValid);
            // An empty expected hash yields an error that asks for a valid SHA-256.
            Assert.Contains("SHA-256 válido", UpdateIntegrity.VerifyFile(file, "", requireSignature: false).Error);
            // A path that does not exist fails, even with a correct hash.
            Assert.False(UpdateIntegrity.VerifyFile(file + ".nada", sha, requireSignature: false).IsValid);
            // With requireSignature set, the unsigned temporary file fails even though its hash
            // matches.
            Assert.False(UpdateIntegrity.VerifyFile(file, sha, requireSignature: true).IsValid);
        }
        finally
        {
            // The temporary file is deleted even when an assertion throws.
            File.Delete(file);
        }
    }
}
