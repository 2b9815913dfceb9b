/*
 * The per-read diagnostics: a read that speaks ends in one read_completed event that says how it
 * went in tokens and buckets and carries none of its text; a read cut short by the next one ends
 * in read_cancelled with the reason.
 */
using LorvoLix.Core.Models;
using LorvoLix.Core.Settings;
using LorvoLix.Core.Telemetry;

namespace LorvoLix.Core.Tests.Telemetry;

public sealed class DiagnosticsTelemetryTests
{
    [Fact]
    public void AReadEndsInOneEventOfTokensAndBuckets()
    {
        var events = new List<(string Name, Dictionary<string, string> Properties)>();
        long now = 0;
        var recorder = new DiagnosticsTelemetryRecorder((name, properties) => events.Add((name, properties)), () => now);
        var settings = new AppSettings();

        recorder.Requested(DiagnosticsTelemetry.ReadContext.From("region", settings));
        recorder.NewReading();
        recorder.SpeechPlanned([
            new SpeechRun("שלום לכולם", new VoiceId("he"), 0, TextScript.Hebrew),
            new SpeechRun("hello there", new VoiceId("en"), 11, TextScript.Latin)]);
        now = 700;
        recorder.AudioStarted();
        recorder.Finished();
        recorder.Requested(DiagnosticsTelemetry.ReadContext.From("selection", settings));
        recorder.Requested(DiagnosticsTelemetry.ReadContext.From("region", settings));

        Assert.Equal(["read_completed", "read_cancelled"], events.Select(e => e.Name));
        var completed = events[0].Properties;
        Assert.Equal(("region", "2-3", "mixed", "2-3", "500-999"),
            (completed["kind"], completed["runs"], completed["scripts"], completed["voices"], completed["first_audio_ms"]));
        Assert.All(completed.Values, value => Assert.True(TelemetryContract.IsPayloadValue(value), value));
        Assert.Equal(("selection", "superseded"), (events[1].Properties["kind"], events[1].Properties["reason"]));
    }
}
