/*
 * Reading aloud through the session the app builds: a captured region is recognized by Tesseract,
 * spoken, and followed on screen word by word until the speech ends; a stop takes everything down
 * and outdates the stopped speech; a blank capture ends in the no-text message; a document is read
 * section by section; and each failure is described to the user by its kind. The screen, the
 * overlay and the audio warm-up are the platform's and are stood in for here, as is the speech
 * engine, a script the test drives word by word.
 */
using LorvoLix.Core.Abstractions;
using LorvoLix.Core.Documents;
using LorvoLix.Core.Localization;
using LorvoLix.Core.Models;
using LorvoLix.Core.Reader;
using LorvoLix.Core.Settings;
using LorvoLix.Core.Telemetry;
using LorvoLix.Core.Tests.Ocr;

namespace LorvoLix.Core.Tests.Reader;

[Collection("Tesseract")]
public sealed class ReadingSessionTests
{
    static readonly TimeSpan Patience = TimeSpan.FromMinutes(3);

    readonly Screen _screen = new();
    readonly Overlay _overlay = new();
    readonly Warmup _warmup = new();
    readonly ScriptedEngine _engine = new();
    readonly List<OcrMeasurement> _measured = [];
    readonly UiQueue _ui = new();
    RecognizedText? _recognized;

    /// <summary>The session as the app joins it: a measured Tesseract recognizer and live settings,
    /// built on a "UI thread" whose posts wait in a queue until the test runs them.</summary>
    async Task<ReadingSession> Session()
    {
        var tesseract = await TextRecognitionTests.Tesseract();
        var recognizer = new MeasuredTextRecognizer(new Keeping(tesseract, text => _recognized = text), m => { lock (_measured) _measured.Add(m); });
        var settings = new AppSettings();
        var previous = SynchronizationContext.Current;
        SynchronizationContext.SetSynchronizationContext(_ui);
        try
        {
            return new ReadingSession(_screen, recognizer, new NoTranslator(), _engine, _overlay,
                new NoVoices(), _warmup, () => settings);
        }
        finally
        {
            SynchronizationContext.SetSynchronizationContext(previous);
        }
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

        session.ReadRegion(new RectD(100, 50, 300, 100), displayId: 1);
        var runs = await _ui.Until(_engine.Spoken.Task);

        Assert.Equal(TextRecognitionTests.TwoLinesText, shown);
        Assert.Equal(TextRecognitionTests.TwoLinesText, string.Concat(runs.Select(r => r.Text)));
        Assert.Equal([1], _overlay.Presented);
        Assert.Equal(OcrMeasurement.Result.Ok, Assert.Single(_measured).Outcome);

        // The engine reaches "Hello": the overlay draws it where it was recognized.
        _engine.Say(new TextRange(10, 5));
        _ui.Run();
        var hello = _recognized!.Words[2].Bounds;
        var (word, sentence) = Assert.Single(_overlay.Moves);
        Assert.Equal((hello.X, hello.Width), (word.X, word.Width));
        Assert.InRange(word.MidY, hello.Y, hello.Bottom);
        Assert.NotEmpty(sentence);

        _engine.Finish();
        _ui.Run();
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
        var (stopped, finished) = (0, 0);
        session.OnReadStopped = () => stopped++;
        session.OnReadFinished = () => finished++;
        session.ReadFullScreen(displayId: 1);
        await _ui.Until(_engine.Spoken.Task);
        Assert.True(_warmup.Running);
        // The engine reports a word and its end, and the stop comes before the UI thread gets to them.
        _engine.Say(new TextRange(0, 4));
        _engine.Finish();

        session.Stop();
        _ui.Run();

        Assert.Equal(1, stopped);
        Assert.False(session.IsReading);
        Assert.False(_engine.IsSpeaking);
        Assert.False(_warmup.Running);
        Assert.True(_overlay.Dismissed > 0);
        // What the stopped speech reported is dropped.
        Assert.Empty(_overlay.Moves);
        Assert.Equal(0, finished);
    }

    [Fact]
    public async Task ABlankCaptureEndsInTheNoTextMessage()
    {
        var session = await Session();
        _screen.Next = TextRecognitionTests.Capture(TextRecognitionTests.Blank());
        var failed = new TaskCompletionSource<(ReadEndReason, string)>();
        ReadEndReason? reason = null;
        session.OnReadFailed = r => reason = r;
        session.OnError = message => failed.TrySetResult((reason!.Value, message));

        session.ReadFullScreen(displayId: 1);

        var (why, message) = await _ui.Until(failed.Task);
        Assert.Equal(ReadEndReason.NoText, why);
        Assert.Equal(Loc.L("No readable text was found."), message);
        Assert.False(_engine.Spoken.Task.IsCompleted);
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
        var finished = 0;
        session.OnDocumentSection = (current, total) => sections.Add((current, total));
        session.OnDocumentProgress = (section, offset) => saved.Add((section, offset));
        session.OnDocumentFinished = () => finished++;

        session.ReadDocument(book, continuous: true);
        for (var i = 0; i < 3; i++)
        {
            _ui.Run();
            Assert.Equal(book.Sections[i], _engine.Text);
            _engine.Finish();
        }
        _ui.Run();

        Assert.Equal([(1, 3), (2, 3), (3, 3)], sections);
        Assert.Equal([(1, 0), (2, 0)], saved);
        Assert.Equal(1, finished);
        Assert.False(session.IsReading);

        // One section only: its end saves the start of the next as the place to come back to.
        saved.Clear();
        session.ReadDocument(book, continuous: false, startIndex: 1);
        _ui.Run();
        Assert.Equal("Two.", _engine.Text);
        _engine.Finish();
        _ui.Run();
        Assert.Equal([(2, 0)], saved);
        Assert.Equal(1, finished);
        Assert.False(session.IsReading);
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

    /// <summary>The UI thread's queue: what the session posts waits here until the test runs it.</summary>
    sealed class UiQueue : SynchronizationContext
    {
        readonly System.Collections.Concurrent.ConcurrentQueue<(SendOrPostCallback, object?)> _posted = new();

        public override void Post(SendOrPostCallback d, object? state) => _posted.Enqueue((d, state));

        public void Run()
        {
            while (_posted.TryDequeue(out var item)) item.Item1(item.Item2);
        }

        /// <summary>Runs what is posted until the task completes.</summary>
        public async Task<T> Until<T>(Task<T> task)
        {
            var deadline = DateTime.UtcNow + Patience;
            while (!task.IsCompleted && DateTime.UtcNow < deadline)
            {
                Run();
                await Task.Delay(20);
            }
            Run();
            return await task.WaitAsync(TimeSpan.Zero);
        }
    }

    /// <summary>A speech engine the test drives: it records what it is asked to say and reports
    /// words and the end when told to.</summary>
    sealed class ScriptedEngine : ITtsEngine
    {
        public TaskCompletionSource<IReadOnlyList<SpeechRun>> Spoken { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);
        public string Text { get; private set; } = "";
        public Action<TextRange, double>? OnWordBoundary { get; set; }
        public Action? OnFinish { get; set; }
        public Action<string>? OnError { get; set; }
        public Action? OnSpeechStarted { get; set; }
        public bool IsSpeaking { get; private set; }
        public bool IsPaused => false;

        public void Speak(IReadOnlyList<SpeechRun> runs, float rate)
        {
            IsSpeaking = true;
            Text = string.Concat(runs.Select(r => r.Text));
            OnSpeechStarted?.Invoke();
            Spoken.TrySetResult(runs);
        }

        public void Say(TextRange word) => OnWordBoundary?.Invoke(word, 0);

        public void Finish()
        {
            IsSpeaking = false;
            OnFinish?.Invoke();
        }

        public void Pause() { }
        public void Resume() { }
        public void Stop() => IsSpeaking = false;
        public bool Seek(int globalOffset) => false;
    }

    sealed class Screen : IScreenCapturer
    {
        public CaptureResult? Next { get; set; }
        public Task<CaptureResult> CaptureDisplayAsync(int displayId, CancellationToken ct = default) => Task.FromResult(Next!);
        public Task<CaptureResult> CaptureRegionAsync(RectD screenRect, int displayId, CancellationToken ct = default) => Task.FromResult(Next!);
    }

    sealed class Overlay : IHighlightOverlay
    {
        public List<int> Presented { get; } = [];
        public List<(RectD Word, IReadOnlyList<RectD> Sentence)> Moves { get; } = [];
        public int Dismissed { get; private set; }
        public void Present(int displayId) => Presented.Add(displayId);
        public void MoveHighlight(RectD word, IReadOnlyList<RectD> sentenceLines, string colorHex) => Moves.Add((word, sentenceLines));
        public void ClearHighlight() { }
        public void Dismiss() => Dismissed++;
    }

    sealed class Warmup : IAudioWarmup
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

    sealed class NoTranslator : ITextTranslator
    {
        public Task<string> TranslateAsync(string text, string targetLanguage, CancellationToken ct = default) =>
            throw new TranslateException("not in this test", TranslateFailure.Service);
    }

    sealed class NoVoices : IVoiceCatalog
    {
        public IReadOnlyList<VoiceInfo> AllVoices() => [];
        public IReadOnlyList<VoiceInfo> VoicesForLanguage(string languagePrefix) => [];
        public VoiceId? DefaultVoiceId(string languagePrefix) => null;
    }
}
