/*
 * Checking for updates: the scheduler's tick runs the checker over the signed feed, offers a newer
 * build and not an older one, refuses a feed the shipped key did not sign, and names why a signed
 * manifest is still unusable.
 */
using System.Text;
using LorvoLix.Core.Updates;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using Org.BouncyCastle.Security;

namespace LorvoLix.Core.Tests.Updates;

public sealed class UpdateCheckTests
{
    static readonly AppVersion Running = new(1, 5, 0, 0);
    /// <summary>
    /// A fresh Ed25519 key pair is made for each test run, so no feed in these tests carries the
    /// shipped signature.
    /// </summary>
    static readonly Ed25519PrivateKeyParameters Key = new(new SecureRandom());
    /// <summary>
    /// The tests hand these encoded public-key bytes to the checker and to Verify as the trusted
    /// key.
    /// </summary>
    static readonly byte[] PublicKey = Key.GeneratePublicKey().GetEncoded();

    /// <summary>
    /// This is 64 hex characters, the length of a SHA-256 digest written in hex; the "sha" case
    /// swaps in "abc" to get BadChecksum.
    /// </summary>
    const string Sha = "9f86d081884c7d659a2feaa0c55ad015a3bf4f1b2b0b822cd15d6c15b0f00a08";

    static byte[] Json(string version = "2.0.0", string url = "https://www.updates.example/windows/LorvoLix.zip",
        string sha256 = Sha, long size = 1234, string extra = "") =>
        Encoding.UTF8.GetBytes($$"""{"version":"{{version}}","build":7,"url":"{{url}}","sha256":"{{sha256}}","size":{{size}}{{extra}}}""");

    /// <summary>
    /// The signature covers these exact bytes, so any byte changed after signing no longer matches
    /// it.
    /// </summary>
    static byte[] Sign(byte[] message)
    {
        var signer = new Ed25519Signer();
        signer.Init(true, Key);
        signer.BlockUpdate(message, 0, message.Length);
        return signer.GenerateSignature();
    }

    /// <summary>
    /// A null document stands for an unreachable feed, and the checker then reports Unavailable;
    /// Fetches counts the calls, so a test can show that a throttled check never fetched.
    /// </summary>
    sealed class Feed(UpdateFeedDocument? document) : IUpdateFeedSource
    {
        public int Fetches;
        public Task<UpdateFeedDocument?> FetchAsync(CancellationToken cancellationToken)
        {
            Fetches++;
            return Task.FromResult(document);
        }
    }

    /// <summary>
    /// The scheduler's last delegate records the manifest it is handed, so the result shows whether
    /// the tick offered an update as well as what the check returned.
    /// </summary>
    static async Task<(UpdateCheckOutcome? Outcome, UpdateManifest? Offered)> TickAsync(UpdateChecker checker)
    {
        UpdateManifest? offered = null;
        var scheduler = new UpdateScheduler((last, force) => checker.CheckAsync(last, force), () => null, _ => { },
            () => true, () => false, m => { offered = m; return Task.CompletedTask; });
        return (await scheduler.TickAsync(), offered);
    }

    [Theory]
    [InlineData("2.0.0", true)]
    [InlineData("1.4.9", false)]
    public async Task ANewerSignedBuildIsOfferedAndAnOlderOneIsNot(string published, bool offered)
    {
        var json = Json(published);
        var checker = new UpdateChecker(new Feed(new UpdateFeedDocument(json, Sign(json))), PublicKey, Running);

        var (outcome, manifest) = await TickAsync(checker);

        Assert.Equal(offered ? UpdateCheckOutcome.UpdateAvailable : UpdateCheckOutcome.UpToDate, outcome);
        Assert.Equal(offered, manifest is not null);
        if (manifest is not null) Assert.Equal(new AppVersion(2, 0, 0, 7), manifest.Version);
    }

    [Fact]
    public async Task AFeedTheShippedKeyDidNotSignIsRefused()
    {
        var json = Json();
        // The feed is signed with the test key but checked against UpdateSigningKey.Bytes, so the
        // signature fails: the outcome is Failed and no update is given.
        var result = await new UpdateChecker(new Feed(new UpdateFeedDocument(json, Sign(json))), UpdateSigningKey.Bytes, Running)
            .CheckAsync(null, force: true);

        Assert.Equal(UpdateCheckOutcome.Failed, result.Outcome);
        Assert.Equal(UpdateManifestRejection.BadSignature, result.Rejection);
        Assert.Null(result.Update);
    }

    [Theory]
    [InlineData("tampered", UpdateManifestRejection.BadSignature)]
    [InlineData("no key", UpdateManifestRejection.NoSigningKey)]
    [InlineData("http", UpdateManifestRejection.InsecureUrl)]
    [InlineData("host", UpdateManifestRejection.UnexpectedHost)]
    [InlineData("sha", UpdateManifestRejection.BadChecksum)]
    [InlineData("size", UpdateManifestRejection.BadSize)]
    [InlineData("four parts", UpdateManifestRejection.BadVersion)]
    public void ASignedManifestIsRefusedForWhatItSays(string fault, UpdateManifestRejection expected)
    {
        // Each case changes one field and is signed afterwards, so the signature is good and only
        // the content can be refused.
        var json = fault switch
        {
            "http" => Json(url: "http://www.updates.example/windows/LorvoLix.zip"),
            "host" => Json(url: "https://mirror.example/LorvoLix.zip"),
            "sha" => Json(sha256: "abc"),
            "size" => Json(size: 0),
            "four parts" => Json(version: "2.0.0.1"),
            _ => Json(),
        };
        var signature = Sign(json);
        // The default manifest was signed, then swapped for one with another size, so the bytes no
        // longer match the signature.
        if (fault == "tampered") json = Json(size: 4321);

        // An empty key array gives NoSigningKey rather than BadSignature.
        var manifest = UpdateManifest.Verify(json, signature, fault == "no key" ? [] : PublicKey, out var rejection);

        Assert.Null(manifest);
        Assert.Equal(expected, rejection);
    }

    [Fact]
    public async Task ARecentCheckIsNotRepeatedUnlessAskedAndAnUnreachableFeedIsNotRecorded()
    {
        // A fixed clock makes "an hour ago" exact for the throttle.
        var now = new DateTimeOffset(2030, 1, 1, 12, 0, 0, TimeSpan.Zero);
        var feed = new Feed(null);
        var checker = new UpdateChecker(feed, PublicKey, Running, () => now);

        // The last check was an hour ago and this one is not forced, so it is Throttled without a
        // fetch; the forced call is the one fetch counted.
        var skipped = await checker.CheckAsync(now.AddHours(-1), force: false);
        var asked = await checker.CheckAsync(now.AddHours(-1), force: true);

        Assert.Equal(UpdateCheckOutcome.Throttled, skipped.Outcome);
        Assert.Equal(1, feed.Fetches);
        Assert.Equal(UpdateCheckOutcome.Unavailable, asked.Outcome);
        // The unreachable feed leaves CheckedAt null, so a failed attempt does not count as a
        // recent check.
        Assert.Null(asked.CheckedAt);
    }

    [Fact]
    public async Task ABuildForANewerWindowsIsNotOffered()
    {
        // The build needs 10.0.22000 while the machine reports 10.0.19045, so it is refused with
        // OsTooOld.
        var json = Json(extra: ",\"minimumOs\":\"10.0.22000\"");
        var checker = new UpdateChecker(new Feed(new UpdateFeedDocument(json, Sign(json))), PublicKey, Running,
            osVersion: new Version(10, 0, 19045));

        var result = await checker.CheckAsync(null, force: true);

        Assert.Equal(UpdateManifestRejection.OsTooOld, result.Rejection);
        Assert.Null(result.Update);
    }
}
