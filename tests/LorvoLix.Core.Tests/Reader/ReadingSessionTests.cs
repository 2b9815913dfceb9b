/*
 * Reading aloud through the session the app builds: a captured region is recognized by Tesseract,
 * spoken, and followed on screen word by word until the speech ends; a stop takes everything down
 * and outdates the stopped speech; text read while a capture is still recognized takes over with
 * its controls; a blank capture ends in the no-text message; a document is read
 * section by section; and each failure is described to the user by its kind. The session speaks
 * through the engines and the router as the app joins them, reading with a paid voice from the
 * cloud proxy on loopback. The screen, the overlay, the sound device and the audio warm-up are the
 * platform's and are stood in for here.
 */
using System.Text.Json;
using LorvoLix.Core.Abstractions;
using LorvoLix.Core.Documents;
using LorvoLix.Core.Localization;
using LorvoLix.Core.Models;
using LorvoLix.Core.Reader;
using LorvoLix.Core.Settings;
using LorvoLix.Core.Telemetry;
using LorvoLix.Core.Tests.Ocr;
using LorvoLix.Core.Tests.Tts;
using LorvoLix.Core.Tts;
using LorvoLix.Core.Tts.Cloud;

namespace LorvoLix.Core.Tests.Reader;

[Collection("Tesseract")]
public sealed class ReadingSessionTests : IDisposable
{
    static readonly TimeSpan Patience = TimeSpan.FromMinutes(3);

    readonly Screen _screen = new();
    readonly Overlay _overlay = new();
    readonly Warmup _warmup = new();
    readonly List<OcrMeasurement> _measured = [];
    readonly UiQueue _ui = new();
    readonly ProxyStandIn _proxy;
    /// <summary>While set, the proxy holds back the end of each text's audio until released.</summary>
    TaskCompletionSource? _held;
    RoutingTtsEngine _router = null!;
    RecognizedText? _recognized;

    public ReadingSessionTests() => _proxy = new ProxyStandIn(async (context, _) =>
    {
        if (context.Request.Url!.AbsolutePath != "/tts") { ProxyStandIn.Status(context, 404); return; }
        context.Response.SendChunked = true;
        await context.Response.OutputStream.WriteAsync(Mp3.Silence(1.5));
        await context.Response.OutputStream.FlushAsync();
        if (_held is { } held) await held.Task;
        await context.Response.OutputStream.WriteAsync(Mp3.Silence(0.5));
    });

    public void Dispose()
    {
        _held?.TrySetResult();
        _proxy.Dispose();
    }

    /// <summary>The session as the app joins it: a measured Tesseract recognizer, live settings that
    /// choose the medium cloud voice, and the app's engines behind the router, built on a "UI thread"
    /// whose posts wait in a queue until the test runs them.</summary>
    async Task<ReadingSession> Session()
    {
        var tesseract = await TextRecognitionTests.Tesseract();
        var recognizer = new MeasuredTextRecognizer(new Keeping(tesseract, text => _recognized = text), m => { lock (_measured) _measured.Add(m); });
        AppSettings settings = null!;
        // The online voice is not chosen here; it is given the proxy's address so it reaches nothing else.
        (_router, _) = RoutingTtsEngineTests.Router(TtsEngineKind.CloudMedium,
            new ProxyTtsClient(_ => Task.FromResult("t"), _proxy.Address), _proxy.Address, s => settings = s);
        var previous = SynchronizationContext.Current;
        SynchronizationContext.SetSynchronizationContext(_ui);
        try
        {
            return new ReadingSession(_screen, recognizer, new NoTranslator(), _router, _overlay,
                new NoVoices(), _warmup, () => settings);
        }
        finally
        {
            SynchronizationContext.SetSynchronizationContext(previous);
        }
    }

    /// <summary>The texts the proxy was asked to read, in the order asked.</summary>
    string[] Said()
    {
        lock (_proxy.Requests)
            return _proxy.Requests.Where(r => r.Path == "/tts")
                .Select(r => JsonDocument.Parse(r.Body).RootElement.GetProperty("text").GetString()!).ToArray();
    }

    [Fact]
    public async Task ACapturedRegionIsRecognizedSpokenAndFollowedOnScreen()
    {
        var session = await Session();
        _screen.Next = TextRecognitionTests.Capture(TextRecognitionTests.TwoLines());
        string? shown = null;
        var finished = 0;
        session.OnReadingText = text => shown ??= text;
        session.OnReadFinished = () => finished++;

        _ui.Do(() => session.ReadRegion(new RectD(100, 50, 300, 100), displayId: 1));

        Assert.True(await _ui.Until(() => finished > 0));
        Assert.Equal(TextRecognitionTests.TwoLinesText, shown);
        Assert.Equal(["שלום עולם", "Hello world"], Said());
        Assert.Equal([1], _overlay.Presented);
        Assert.Equal(OcrMeasurement.Result.Ok, Assert.Single(_measured).Outcome);
        // Every word the voice reached was drawn where it was recognized, in reading order.
        Assert.Equal(_recognized!.Words.Select(w => (w.Bounds.X, w.Bounds.Width)),
            _overlay.Moves.Select(m => (m.Word.X, m.Word.Width)).Distinct());
        Assert.All(_overlay.Moves, m => Assert.NotEmpty(m.Sentence));
        Assert.Equal(1, finished);
        Assert.False(session.IsReading);
        Assert.True(_overlay.Dismissed > 0);
        Assert.False(_warmup.Running);
    }

    [Fact]
    public async Task AStopTakesTheReadDownAndOutdatesItsSpeech()
    {
        var session = await Session();
        _screen.Next = TextRecognitionTests.Capture(TextRecognitionTests.TwoLines());
        _held = new(TaskCreationOptions.RunContinuationsAsynchronously);
        var (stopped, finished) = (0, 0);
        session.OnReadStopped = () => stopped++;
        session.OnReadFinished = () => finished++;
        _ui.Do(() => session.ReadFullScreen(displayId: 1));
        Assert.True(await _ui.Until(() => _overlay.Moves.Count > 0));
        Assert.True(_router.IsSpeaking);
        Assert.True(_warmup.Running);

        var moves = 0;
        _ui.Do(() => { session.Stop(); moves = _overlay.Moves.Count; });
        // The rest of the audio arrives after the stop: nothing of it is followed or ends the read.
        _held.TrySetResult();
        Assert.False(await _ui.Until(() => finished > 0 || _overlay.Moves.Count > moves, TimeSpan.FromSeconds(1)));

        Assert.Equal(1, stopped);
        Assert.False(session.IsReading);
        Assert.False(_router.IsSpeaking);
        Assert.False(_warmup.Running);
        Assert.True(_overlay.Dismissed > 0);
        Assert.Equal(0, finished);
    }

    [Fact]
    public async Task ABlankCaptureEndsInTheNoTextMessage()
    {
        var session = await Session();
        _screen.Next = TextRecognitionTests.Capture(TextRecognitionTests.Blank());
        (ReadEndReason, string)? failed = null;
        ReadEndReason? reason = null;
        session.OnReadFailed = r => reason = r;
        session.OnError = message => failed = (reason!.Value, message);

        _ui.Do(() => session.ReadFullScreen(displayId: 1));

        Assert.True(await _ui.Until(() => failed is not null));
        Assert.Equal((ReadEndReason.NoText, Loc.L("No readable text was found.")), failed);
        Assert.Empty(Said());
        Assert.False(session.IsReading);
        Assert.Equal(OcrMeasurement.Result.Empty, Assert.Single(_measured).Outcome);
    }

    [Fact]
    public async Task ADocumentIsReadSectionBySection()
    {
        var session = await Session();
        var book = new ImportedDocument("Book", ["One.", "Two.", "Three."]);
        var sections = new List<(int, int)>();
        var saved = new List<(int, int)>();
        var (read, finished) = (0, 0);
        session.OnDocumentSection = (current, total) => sections.Add((current, total));
        session.OnDocumentProgress = (section, offset) => saved.Add((section, offset));
        session.OnDocumentFinished = () => finished++;
        session.OnReadFinished = () => read++;

        _ui.Do(() => session.ReadDocument(book, continuous: true));
        Assert.True(await _ui.Until(() => read == 1));

        Assert.Equal(book.Sections, Said());
        Assert.Equal([(1, 3), (2, 3), (3, 3)], sections);
        Assert.Equal([(1, 0), (2, 0)], saved);
        Assert.Equal(1, finished);
        Assert.False(session.IsReading);

        // One section only: its end saves the start of the next as the place to come back to.
        saved.Clear();
        _ui.Do(() => session.ReadDocument(book, continuous: false, startIndex: 1));
        Assert.True(await _ui.Until(() => read == 2));
        Assert.Equal("Two.", Said()[^1]);
        Assert.Equal([(2, 0)], saved);
        Assert.Equal(1, finished);
        Assert.False(session.IsReading);
    }

    [Fact]
    public async Task TextReadWhileACaptureIsRecognizedIsReadWithItsControls()
    {
        var session = await Session();
        _screen.Next = TextRecognitionTests.Capture(TextRecognitionTests.TwoLines());
        var finished = 0;
        session.OnReadFinished = () => finished++;

        _ui.Do(() => { session.ReadFullScreen(displayId: 1); session.ReadText("Good morning", [], displayId: null); });

        Assert.True(session.IsReading);
        Assert.False(session.IsPreparing);
        Assert.True(await _ui.Until(() => finished > 0));
        Assert.Equal(["Good morning"], Said());
    }

    public static TheoryData<Exception, string> Failures => new()
    {
        { OcrException.NoText, "No readable text was found." },
        { OcrException.HebrewUnavailable, "Hebrew text recognition is not available right now. Reinstalling LorvoLix restores it." },
        { new OcrException("no tesseract", OcrFailure.EngineUnavailable), "Hebrew text recognition is not available right now. Reinstalling LorvoLix restores it." },
        { new OcrException("tesseract: exit 1", OcrFailure.Failed), "Text recognition failed. Try again, and if it keeps happening, reinstall LorvoLix." },
        { new TranslateException("offline", TranslateFailure.Network), "The text could not be translated. Check your connection and try again." },
        { new TranslateException("rejected", TranslateFailure.Service), "The translation service did not answer properly. Try again in a moment." },
    };

    [Theory]
    [MemberData(nameof(Failures))]
    public void EachFailureIsDescribedByItsKind(Exception error, string message) =>
        Assert.Equal(Loc.L(message), ReadingSession.Describe(error));

    /// <summary>The UI thread's queue: what the session or the engine posts waits here until the test
    /// runs it, and runs with this queue as the thread's context, as on the app's window thread.</summary>
    internal sealed class UiQueue : SynchronizationContext
    {
        readonly System.Collections.Concurrent.ConcurrentQueue<(SendOrPostCallback, object?)> _posted = new();

        public override void Post(SendOrPostCallback d, object? state) => _posted.Enqueue((d, state));

        public void Run()
        {
            var previous = Current;
            SetSynchronizationContext(this);
            try
            {
                while (_posted.TryDequeue(out var item)) item.Item1(item.Item2);
            }
            finally
            {
                SetSynchronizationContext(previous);
            }
        }

        /// <summary>Does what the user does, on the UI thread after what is already posted there.</summary>
        public void Do(Action action)
        {
            Post(_ => action(), null);
            Run();
        }

        /// <summary>Runs what is posted until the condition holds, or the time is up; says whether it held.</summary>
        public async Task<bool> Until(Func<bool> done, TimeSpan? patience = null)
        {
            var deadline = DateTime.UtcNow + (patience ?? Patience);
            while (!done() && DateTime.UtcNow < deadline)
            {
                Run();
                await Task.Delay(20);
            }
            Run();
            return done();
        }
    }

    internal sealed class Screen : IScreenCapturer
    {
        public CaptureResult? Next { get; set; }
        public Task<CaptureResult> CaptureDisplayAsync(int displayId, CancellationToken ct = default) => Task.FromResult(Next!);
        public Task<CaptureResult> CaptureRegionAsync(RectD screenRect, int displayId, CancellationToken ct = default) => Task.FromResult(Next!);
    }

    internal sealed class Overlay : IHighlightOverlay
    {
        public List<int> Presented { get; } = [];
        public List<(RectD Word, IReadOnlyList<RectD> Sentence)> Moves { get; } = [];
        public int Dismissed { get; private set; }
        public void Present(int displayId) => Presented.Add(displayId);
        public void MoveHighlight(RectD word, IReadOnlyList<RectD> sentenceLines, string colorHex) => Moves.Add((word, sentenceLines));
        public void ClearHighlight() { }
        public void Dismiss() => Dismissed++;
    }

    internal sealed class Warmup : IAudioWarmup
    {
        public bool Running { get; private set; }
        public void Start() => Running = true;
        public void Stop() => Running = false;
    }

    sealed class Keeping(ITextRecognizer inner, Action<RecognizedText> keep) : ITextRecognizer
    {
        public string EngineName => inner.EngineName;
        public async Task<RecognizedText> RecognizeAsync(CaptureResult capture, CancellationToken ct = default)
        {
            var text = await inner.RecognizeAsync(capture, ct);
            keep(text);
            return text;
        }
    }

    internal sealed class NoTranslator : ITextTranslator
    {
        public Task<string> TranslateAsync(string text, string targetLanguage, CancellationToken ct = default) =>
            throw new TranslateException("not in this test", TranslateFailure.Service);
    }

    internal sealed class NoVoices : IVoiceCatalog
    {
        public IReadOnlyList<VoiceInfo> AllVoices() => [];
        public IReadOnlyList<VoiceInfo> VoicesForLanguage(string languagePrefix) => [];
        public VoiceId? DefaultVoiceId(string languagePrefix) => null;
    }
}
