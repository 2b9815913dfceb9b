/*
 * Takes each background exception together with its source tag and fans it out to three injected
 * callbacks, with RepeatedErrorNotice deciding whether the user notice is due this time.
 */
using LorvoLix.Core.Localization;

namespace LorvoLix.App;

// The app's guard-rail for exceptions raised away from every user action: a
// threadpool continuation, a timer callback, a window's layout pass. Each error
// costs one log line, one report, and at most one gentle notice per repeated
// error, and the session stays up.
internal sealed class CarryOnErrorHandler
{
    private readonly Action<string> _log;
    private readonly Action<Exception> _report;
    private readonly Action _notify;
    private readonly RepeatedErrorNotice _repeats = new();

    public CarryOnErrorHandler(
        Action<string> log,
        Action<Exception> report,
        Action notify)
    {
        // All three callbacks are required, and a null one fails construction with
        // ArgumentNullException, so Handle can call them without checks.
        _log = log ?? throw new ArgumentNullException(nameof(log));
        _report = report ?? throw new ArgumentNullException(nameof(report));
        _notify = notify ?? throw new ArgumentNullException(nameof(notify));
    }

    public void Handle(string source, Exception error)
    {
        // A null error is ignored, with nothing logged, reported or shown.
        if (error is null) return;
        // Each step is independently contained: losing the log to one I/O failure
        // must not cost the report or the notice behind it.
        try { _log($"{source} {error}"); } catch { }
        try { _report(error); } catch { }
        // Only the notice is filtered for repeats; the log line and the report are produced for
        // every error.
        try { if (_repeats.ShouldShow(error)) _notify(); } catch { }
    }

    public static string NoticeText =>
        // One line, no tech words.
        Loc.L("Something went wrong. Please try again.");
}
