/*
 * Telemetry: an event is spooled to disk, survives a restart and is uploaded once to a loopback
 * stand-in of the control plane; nothing is recorded without consent and withdrawing it deletes
 * what waits; events the server does not take yet wait for it; a refused batch is dropped or kept
 * by the kind of refusal; rows of another account never travel; a crash is kept once, without its
 * message.
 */
using System.Net;
using System.Text;
using LorvoLix.Core.Telemetry;

namespace LorvoLix.Core.Tests.Telemetry;

/// <summary>
/// One loopback server and one temporary directory are made per test. The server's reply comes from
/// the mutable fields _status and _answer. Consent and owner are read through lambdas, so a test
/// can change them after the service is built.
/// </summary>
public sealed class TelemetryServiceTests : IDisposable
{
    readonly string _dir = Directory.CreateTempSubdirectory("lorvolix-telemetry").FullName;
    readonly List<string> _bodies = new();
    readonly LoopbackServer _server;
    int _status = 200;
    string _answer = "{}";
    TelemetryConsent _consent = TelemetryConsent.Granted;
    string? _owner;

    public TelemetryServiceTests() => _server = new LoopbackServer(async context =>
    {
        using var reader = new StreamReader(context.Request.InputStream);
        var body = await reader.ReadToEndAsync();
        // Each request is recorded as "path authorization body". The lock guards the list against
        // handler threads, and the tests match on these strings by prefix and substring.
        lock (_bodies) _bodies.Add(context.Request.Url!.AbsolutePath + " " + context.Request.Headers["Authorization"] + " " + body);
        context.Response.StatusCode = _status;
        // Only a 503 carries Retry-After of 600 seconds. This is what keeps the second flush in
        // the refusal test from sending again.
        if (_status == 503) context.Response.AddHeader("Retry-After", "600");
        await context.Response.OutputStream.WriteAsync(Encoding.UTF8.GetBytes(_answer));
    });

    public void Dispose()
    {
        _server.Dispose();
        Directory.Delete(_dir, recursive: true);
    }

    readonly MemorySecrets _secrets = new();
    string SpoolPath => Path.Combine(_dir, "telemetry.json");

    /// <summary>
    /// Builds a token shaped like a three-part JWT whose middle is base64url of {"sub":"user-a"}
    /// for subject "user-a". Trimming '=' and swapping '+' and '/' for '-' and '_' turns plain
    /// base64 into base64url.
    /// </summary>
    static string Token(string subject) =>
        "h." + Convert.ToBase64String(Encoding.UTF8.GetBytes($"{{\"sub\":\"{subject}\"}}")).TrimEnd('=').Replace('+', '-').Replace('/', '_') + ".s";

    /// <summary>
    /// When routed is false the uploader is null, so that service can queue events but never send
    /// them. currentOwner reads _owner at each call.
    /// </summary>
    TelemetryService Service(TelemetryQueue queue, bool routed = true, string subject = "user-a") => new(
        () => _consent, _secrets, queue,
        routed ? new TelemetryUploader(_ => Task.FromResult(Token(subject)), _server.BaseUrl) : null,
        isDiagnosticMode: false, currentOwner: () => _owner);

    [Fact]
    public async Task AnEventIsSpooledSurvivesARestartAndIsUploadedOnce()
    {
        var before = new TelemetryQueue(SpoolPath);
        Service(before, routed: false).Capture("read_started", new() { ["kind"] = "region" });
        // The spool is written to disk here. The next queue, opened over the same path, then
        // stands in for the restarted app.
        before.FlushToDisk();

        var queue = new TelemetryQueue(SpoolPath);
        var service = Service(queue);
        await service.FlushAsync();
        // There are two flushes, yet only one body is sent, so the first flush must empty the
        // queue.
        await service.FlushAsync();
        queue.FlushToDisk();

        var sent = Assert.Single(_bodies);
        Assert.StartsWith("/api/telemetry Bearer h.", sent);
        Assert.Contains("\"name\":\"read_started\"", sent);
        Assert.Contains("\"installId\":\"" + service.InstallId + "\"", sent);
        Assert.Equal(0, queue.Count);
        // Once the queue is empty, the spool file is removed rather than left empty on disk.
        Assert.False(File.Exists(SpoolPath));
    }

    [Fact]
    public async Task WithoutConsentNothingIsRecordedAndWithdrawingItDeletesWhatWaits()
    {
        var queue = new TelemetryQueue(SpoolPath);
        var service = Service(queue, routed: false);
        service.Capture("app_launched");
        // InstallId is read while consent is still granted. The empty _secrets check below
        // requires that withdrawing consent leaves nothing in the secret store.
        _ = service.InstallId;

        _consent = TelemetryConsent.Declined;
        service.ApplyPreference();
        service.Capture("read_started");
        service.CaptureCrash(new InvalidOperationException(), TelemetryCrashKind.Crash);
        // A routed service flushes the same queue. With no body reaching the server, this shows
        // that nothing was left waiting.
        await Service(queue).FlushAsync();

        Assert.Equal(0, queue.Count);
        Assert.False(File.Exists(SpoolPath));
        Assert.Empty(_secrets.Values);
        Assert.Empty(_bodies);
    }

    [Fact]
    public async Task AnEventTheServerDoesNotTakeYetWaitsUntilItDoes()
    {
        var queue = new TelemetryQueue(SpoolPath);
        // The queue starts out knowing only app_launched as accepted. The server's answer then
        // lists both names, so one FlushAsync sends two batches: the first without
        // summary_requested, the second with it.
        queue.SetServerEventNames(["app_launched"]);
        var service = Service(queue);
        service.Capture("app_launched");
        service.Capture("summary_requested");
        _answer = "{\"acceptedEventNames\":[\"app_launched\",\"summary_requested\"]}";

        await service.FlushAsync();

        Assert.Equal(2, _bodies.Count);
        Assert.DoesNotContain("summary_requested", _bodies[0]);
        Assert.Contains("summary_requested", _bodies[1]);
        Assert.Equal(0, queue.Count);
    }

    /// <summary>
    /// Both cases send exactly one body. A 400 empties the queue, while a 503 keeps the event and
    /// its Retry-After holds back the second flush.
    /// </summary>
    [Theory]
    [InlineData(400, 0)]   // malformed for good: dropped, so later batches flow
    [InlineData(503, 1)]   // overloaded: kept, and the next flush stands down
    public async Task ARefusedBatchIsDroppedOrKeptByTheKindOfRefusal(int status, int kept)
    {
        var queue = new TelemetryQueue(SpoolPath);
        var service = Service(queue);
        service.Capture("read_started");
        _status = status;

        await service.FlushAsync();
        await service.FlushAsync();

        Assert.Equal(kept, queue.Count);
        Assert.Single(_bodies);
    }

    [Fact]
    public async Task RowsRecordedUnderAnotherAccountNeverTravel()
    {
        var queue = new TelemetryQueue(SpoolPath);
        var service = Service(queue, subject: "user-a");
        // The owner changes between captures. The token's subject is user-a, so only the row
        // captured under user-a is sent, and the queue ends at zero because the other row is
        // dropped as well.
        _owner = "user-b";
        service.Capture("read_started", new() { ["kind"] = "other-account" });
        _owner = "user-a";
        service.Capture("read_started", new() { ["kind"] = "this-account" });

        await service.FlushAsync();

        var sent = Assert.Single(_bodies);
        Assert.Contains("this-account", sent);
        Assert.DoesNotContain("other-account", sent);
        Assert.Equal(0, queue.Count);
    }

    [Fact]
    public void ACrashIsKeptOncePerSessionAndWithoutItsMessage()
    {
        var queue = new TelemetryQueue(SpoolPath);
        var service = Service(queue, routed: false);
        // Both exceptions are thrown from the same place, and a single crash is expected from the
        // two captures.
        for (var i = 0; i < 2; i++)
        {
            try { throw new InvalidOperationException("the text on the screen"); }
            catch (Exception error) { service.CaptureCrash(error, TelemetryCrashKind.Crash); }
        }

        // The crash is read through a new queue over the same path, so CaptureCrash must write it
        // to disk without a FlushToDisk call.
        var crash = Assert.Single(new TelemetryQueue(SpoolPath).Crashes);
        var wire = new TelemetryBatch(service.InstallId, "1.0", "Windows", TelemetryDevice.Current, [], [crash]).ToJson();
        // The serialized crash names this test method, which comes from the stack, but it does not
        // carry the exception's message.
        Assert.Contains(nameof(ACrashIsKeptOncePerSessionAndWithoutItsMessage), wire);
        Assert.DoesNotContain("the text on the screen", wire);
    }
}
