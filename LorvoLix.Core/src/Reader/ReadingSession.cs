/*
 * Runs one reading at a time through capture, recognition, optional translation and nikud, then
 * speech, while following each spoken word on the reading card and on screen. Every entry point
 * cancels the previous read's token, stops the engine and dismisses the overlay before it sets up
 * new state. Slow steps run on Task.Run and come back through Fire, where FireForRead and FailRead
 * drop the results of superseded reads. Engine callbacks pass through FireForSpeech, which drops
 * any that StopEngine has since outdated. Document reads move section by section through a cursor
 * and an optional provider that may deliver a section's text later, and growing reads keep
 * speaking as text is appended.
 */
using LorvoLix.Core.Abstractions;
using LorvoLix.Core.Highlight;
using LorvoLix.Core.Localization;
using LorvoLix.Core.Documents;
using LorvoLix.Core.Models;
using LorvoLix.Core.Nikud;
using LorvoLix.Core.Settings;
using LorvoLix.Core.Telemetry;
using LorvoLix.Core.Tts;

namespace LorvoLix.Core.Reader;

/// <summary>
/// The reader as a pipeline every entry point shares: Capture → OCR → Translate →
/// Speak, with the Screen highlight following the spoken word. Entry points differ
/// only in how the capture step starts; everything after it is identical.
/// </summary>
public sealed class ReadingSession
{
    /// <summary>
    /// Where the active read stands between sentences, when the source can grow.
    /// Null outside a Growing read: a keyboard read is text already whole, so
    /// the engine finishing really does mean the read is over.
    /// </summary>
    private sealed class GrowingRead
    {
        /// <summary>
        /// The letters already queued to the engine.
        /// </summary>
        public int SpokenEnd;

        /// <summary>
        /// The engine has run out of what was there.
        /// </summary>
        public bool IsWaiting;

        /// <summary>
        /// The user paused a read that had run ahead of its source.
        /// Held apart from the engine's own pause.
        /// </summary>
        public bool IsPausedWhileWaiting;

        /// <summary>
        /// Cleared when the source declares itself finished, which is what
        /// turns a caught-up read into a finished one.
        /// </summary>
        public bool IsOpen = true;
    }

    /// <summary>
    /// State held while a document section's text is still missing from the provider. It exists
    /// between the request in SpeakCurrentSection and the arrival of the text, or a failed arrival,
    /// and TogglePause reads it to decide what resuming means.
    /// </summary>
    private sealed class SectionWait
    {
        /// <summary>
        /// The user paused during the wait; IsPaused reports it even though the engine is idle.
        /// </summary>
        public bool Paused;
        /// <summary>
        /// Set when the text arrived while Paused was true, so unpausing speaks the section from
        /// this offset instead of waiting again.
        /// </summary>
        public int? ReadyOffset;
        /// <summary>
        /// Set when the provider gave up and delivered null; unpausing asks the provider again for
        /// the same section from this offset.
        /// </summary>
        public int? RetryOffset;
    }

    /// <summary>
    /// How many characters into a sentence still count as "just started" for SkipBackward. With
    /// sentence starts [0, 20, 45], a location of 47 (2 in) goes back to 20, while 48 (3 in) goes
    /// back to 45.
    /// </summary>
    private const int SkipBackwardGracePeriod = 2;

    private readonly IScreenCapturer _capturer;
    private readonly ITextRecognizer _recognizer;
    private readonly ITextTranslator _translator;
    private readonly ITtsEngine _engine;
    private readonly IHighlightOverlay _overlay;
    private readonly IVoiceCatalog _voiceCatalog;
    private readonly IAudioWarmup _audioWarmup;
    /// <summary>
    /// Called each time a value is needed, so most steps see current settings; ReadRegionTranslated
    /// copies what it needs before its first await instead.
    /// </summary>
    private readonly Func<AppSettings> _settings;
    /// <summary>
    /// Every user-facing callback is posted here by Fire, which keeps the reading state changes on
    /// one thread.
    /// </summary>
    private readonly SynchronizationContext? _ui;
    /// <summary>
    /// The token of the read whose background work is in flight. Cancelling it marks that read as
    /// superseded, so FireForRead and FailRead drop whatever it later produces. Reads with no
    /// background work leave it null.
    /// </summary>
    private CancellationTokenSource? _readingCts;
    /// <summary>
    /// Offset into _currentText.Text of the last announced word or seek target. Skips, progress,
    /// respeaking for speed and saved document places all start from it.
    /// </summary>
    private int _currentLocation;
    /// <summary>
    /// Set when the speed changed while paused and the engine could not take it live; TogglePause
    /// then speaks again instead of resuming.
    /// </summary>
    private bool _respeakOnResume;
    private bool _isTranslatedRead;
    private VoiceId? _translatedVoice;
    /// <summary>
    /// True from a cloud speak request until its audio starts, so HandleSpeechStarted knows to
    /// clear the "Generating speech…" status.
    /// </summary>
    private bool _awaitingSpeechStart;
    private bool _isReading;
    private GrowingRead? _growing;
    private DocumentReadingCursor? _document;
    private bool _documentContinuous;
    private IDocumentSectionProvider? _documentSections;
    /// <summary>
    /// Bumped by each section request and by ForgetDocumentSections; a provider callback carrying
    /// an older number belongs to a request no longer wanted and is ignored.
    /// </summary>
    private int _sectionRequest;
    private SectionWait? _sectionWait;
    /// <summary>
    /// Bumped by StopEngine only; FireForSpeech compares against it to drop engine callbacks from
    /// speech that was stopped. It is separate from the public SpeechGeneration.
    /// </summary>
    private int _speechGeneration;
    /// <summary>
    /// Screen layout cache for _currentText, keyed by reference in _screenLayoutText and rebuilt
    /// when the text object is replaced.
    /// </summary>
    private ScreenHighlightLayout? _screenLayout;
    private RecognizedText? _screenLayoutText;
    /// <summary>
    /// The sentence whose rectangles are in _screenSentenceRects, so those are only recomputed when
    /// the spoken word enters another sentence.
    /// </summary>
    private TextRange? _screenSentence;
    /// <summary>
    /// The last word the engine announced in this reading; lets selection boxes that arrive late
    /// draw the highlight right away.
    /// </summary>
    private TextRange? _lastWordRange;
    /// <summary>
    /// Selection boxes waiting to be matched to the text, held while the read is still preparing.
    /// </summary>
    private (IReadOnlyList<WalkedWord> Words, int DisplayId)? _pendingSelectionBoxes;
    private int? _selectionDisplayId;
    /// <summary>
    /// Maps a word's start offset in the current text to the offset it was walked at, so
    /// OnSelectionWordSpoken can report in the caller's terms.
    /// </summary>
    private IReadOnlyDictionary<int, int>? _selectionWalkedAt;
    private RecognizedText _currentText = RecognizedText.Empty;
    /// <summary>
    /// Ascending offsets, always starting with 0 for non-empty text; the skip loops rely on that
    /// order.
    /// </summary>
    private IReadOnlyList<int> _sentenceStarts = [];
    private IReadOnlyList<RectD> _screenSentenceRects = [];

    public ReadingSession(
        IScreenCapturer capturer,
        ITextRecognizer recognizer,
        ITextTranslator translator,
        ITtsEngine engine,
        IHighlightOverlay overlay,
        IVoiceCatalog voiceCatalog,
        IAudioWarmup audioWarmup,
        Func<AppSettings> settings)
    {
        _capturer = capturer;
        _recognizer = recognizer;
        _translator = translator;
        _engine = engine;
        _overlay = overlay;
        _voiceCatalog = voiceCatalog;
        _audioWarmup = audioWarmup;
        _settings = settings;
        // Whatever context is current when the session is built is where Fire posts; built on a
        // thread with no context, callbacks run inline on the calling thread.
        _ui = SynchronizationContext.Current;
        // Assigns the engine's callbacks, replacing any that were set on that engine before.
        WireEngine();
    }

    /// <summary>A failure surfaced for the user to act on.</summary>
    public Action<string>? OnError { get; set; }

    /// <summary>
    /// The session changed such that any reader view should refresh: the Reading
    /// was stopped, paused, finished, started, or its underlying state changed.
    /// Not a per-word signal.
    /// </summary>
    public Action? OnStateChanged { get; set; }

    /// <summary>Cleared when reading ends, whether it finished, stopped, or failed.</summary>
    public Action<string?>? OnStatus { get; set; }

    /// <summary>Drives the reading text card: the text of the current Reading, or null
    /// when there is none to show (stopped, or failed).</summary>
    public Action<string?>? OnReadingText { get; set; }

    public Action<TextRange>? OnWordRange { get; set; }

    public Action<TextRange, TextRange?>? OnWordAndSentence { get; set; }

    /// <summary>
    /// A new Reading has begun, fired before any of its content is
    /// announced. Listeners clear what belongs to one reading at a time.
    /// </summary>
    public Action? OnNewReading { get; set; }

    /// <summary>
    /// An active read's text grew from behind while the engine was speaking
    /// (Growing text).
    /// </summary>
    public Action<string>? OnReadingTextGrew { get; set; }

    /// <summary>
    /// The current Reading was begun as a card read.
    /// </summary>
    public bool IsCardRead { get; private set; }

    /// <summary>
    /// The source and the translation appeared, fired before the translation is
    /// spoken so the reading card can show both the moment a translated read
    /// starts. The argument order is (original, translation).
    /// </summary>
    public Action<string, string>? OnTranslationReady { get; set; }

    /// <summary>
    /// A word of a selection was spoken, given by the offset it was walked at.
    /// </summary>
    public Action<int>? OnSelectionWordSpoken { get; set; }

    /// <summary>
    /// The engine is about to be asked to speak, with the whole of what it will
    /// be asked to say.
    /// </summary>
    public Action<IReadOnlyList<SpeechRun>>? OnSpeechPlanned { get; set; }

    /// <summary>
    /// The speech reached the user, not the request for it: sound is out of the
    /// device and the reading is being listened to.
    /// </summary>
    public Action? OnAudioStarted { get; set; }

    /// <summary>The reading completed on its own. Stops are not this, and neither
    /// are failures.</summary>
    public Action? OnReadFinished { get; set; }

    /// <summary>
    /// The reading ended because capture, recognition, translation or the engine
    /// failed. Reports the stage so the report can say where.
    /// </summary>
    public Action<ReadEndReason>? OnReadFailed { get; set; }

    /// <summary>The reading was stopped.</summary>
    public Action? OnReadStopped { get; set; }

    /// <summary>
    /// Nikud for reads whose text it would vocalize. Null disables the path entirely.
    /// </summary>
    public NikudService? Nikud { get; set; }

    /// <summary>
    /// Incremented by Stop and by every BeginSpeaking, including one that speaks nothing, so a
    /// listener can tell one speak request from the next.
    /// </summary>
    public int SpeechGeneration { get; private set; }

    /// <summary>True while something is being read.</summary>
    public bool IsReading
    {
        get => _isReading;
        // Ending a read always ends its preparing phase, so IsPreparing can never outlive
        // IsReading.
        private set
        {
            _isReading = value;
            if (!value) IsPreparing = false;
        }
    }

    /// <summary>
    /// Three different pauses count: the engine's, a growing read paused while waiting for text,
    /// and a document read paused while waiting for a section. TogglePause handles each one in its
    /// own branch.
    /// </summary>
    public bool IsPaused => _engine.IsPaused
        || (_growing?.IsPausedWhileWaiting ?? false)
        || (_sectionWait?.Paused ?? false);

    /// <summary>
    /// Whether the active read is a growing read.
    /// </summary>
    public bool IsGrowingRead => _growing is not null;

    /// <summary>
    /// Whether a document opened for reading is being read.
    /// </summary>
    public bool IsDocumentRead => _document is not null;

    /// <summary>
    /// Which section of the opened document is being read, or null when nothing
    /// from one is.
    /// </summary>
    public int? DocumentSectionIndex => _document?.Index;

    /// <summary>
    /// What was heard so far, for saving a place to come back to: the section
    /// and the character offset within it.
    /// </summary>
    public Action<int, int>? OnDocumentProgress { get; set; }

    /// <summary>The document was read to its end.</summary>
    public Action? OnDocumentFinished { get; set; }

    /// <summary>
    /// The section being read has moved: its position among them, and how many
    /// there are.
    /// </summary>
    public Action<int, int>? OnDocumentSection { get; set; }

    /// <summary>
    /// True while capture, recognition, translation or nikud runs in the background; most controls
    /// do nothing while it holds, because there is no text to act on yet.
    /// </summary>
    public bool IsPreparing { get; private set; }

    /// <summary>
    /// True only for an engine that implements INetworkWaitProbe and reports it will wait on the
    /// network; any other engine counts as local.
    /// </summary>
    private bool UsingCloudEngine =>
        (_engine as INetworkWaitProbe)?.WillWaitForNetwork ?? false;

    /// <summary>
    /// The first matching arm wins, so order matters: a TaskCanceledException caused by a timeout
    /// is caught before the general OperationCanceledException it derives from, and the specific
    /// OcrException kinds come before the catch-all OcrException. Anything unmatched shows the
    /// exception's own message.
    /// </summary>
    public static string Describe(Exception error) => error switch
    {
        TaskCanceledException t when t.InnerException is TimeoutException =>
            Loc.L("That took too long and was stopped. Try a smaller area."),
        OperationCanceledException =>
            Loc.L("The reading was stopped."),
        OcrException { Kind: OcrFailure.NoText } =>
            Loc.L("No readable text was found."),
        OcrException { Kind: OcrFailure.Unavailable or OcrFailure.RecognitionFailed } =>
            Loc.L("Hebrew text recognition is not available right now. Reinstalling LorvoLix restores it."),
        OcrException =>
            Loc.L("Text recognition failed. Try again, and if it keeps happening, reinstall LorvoLix."),
        TranslateException { Kind: TranslateFailure.NoTranslation } =>
            Loc.L("The text could not be translated. Check your connection and try again."),
        TranslateException =>
            Loc.L("The translation service did not answer properly. Try again in a moment."),
        HttpRequestException =>
            Loc.L("Could not reach the network. Check your connection and try again."),
        _ => error.Message,
    };

    /// <summary>The reader UI stops reading.</summary>
    public void Stop()
    {
        // Listeners hear of the stop before the state is cleared, and the document place is saved
        // while _document still points at it.
        OnReadStopped?.Invoke();
        FlushDocumentProgress();
        _document = null;
        _growing = null;
        ForgetDocumentSections();
        // Marks any in-flight background read as superseded, so its result or failure is dropped
        // when it arrives.
        _readingCts?.Cancel();
        _readingCts = null;
        _respeakOnResume = false;
        SpeechGeneration++;

        // Also outdates every engine callback still queued, so a late finish cannot end or advance
        // a read that has already stopped.
        StopEngine();
        _overlay.Dismiss();
        _audioWarmup.Stop();
        IsReading = false;
        _awaitingSpeechStart = false;
        // These are posted, so with a UI context they run after Stop returns.
        Fire(() => OnStatus?.Invoke(null));
        Fire(() => OnReadingText?.Invoke(null));
        Fire(() => OnStateChanged?.Invoke());
    }

    /// <summary>
    /// Moves the point to read from: back to that letter, whatever is being read
    /// now, starting the reading again if it had ended.
    /// </summary>
    public void Jump(int characterOffset)
    {
        // After a read ends, _currentText still holds its text, which is what lets Jump start the
        // last reading again from any letter.
        if (IsPreparing) return;
        if (_currentText.IsEmpty) return;

        if (!IsReading)
        {
            // A read that had ended becomes active again before seeking, so the finish that
            // follows is handled as a normal end.
            IsReading = true;
            _audioWarmup.Start();
            Fire(() => OnStateChanged?.Invoke());
        }

        SeekOrRespeak(characterOffset);
    }

    public void TogglePause()
    {
        if (!IsReading || IsPreparing) return;

        // A read that ran its source out is not the engine's to pause or resume.
        if (_growing is { IsWaiting: true } growing)
        {
            // Toggles the wait-pause. Unpausing first speaks anything appended during the pause;
            // if nothing arrived and the source closed meanwhile, the read ends here, since
            // EndGrowingRead skipped that step while the read was paused.
            growing.IsPausedWhileWaiting = !growing.IsPausedWhileWaiting;
            if (!growing.IsPausedWhileWaiting && !SpeakRestOfGrowingRead() && !growing.IsOpen)
                HandleFinish();
            Fire(() => OnStateChanged?.Invoke());
            return;
        }

        if (_sectionWait is { } wait)
        {
            // Unpausing with text already delivered speaks it, and unpausing after a failed
            // delivery asks the provider again. If neither is set, the section is still on its way
            // and only the pause flag changes.
            wait.Paused = !wait.Paused;
            if (!wait.Paused && wait.ReadyOffset is { } ready)
            {
                _sectionWait = null;
                SpeakRecognizedSection(ready);
            }
            else if (!wait.Paused && wait.RetryOffset is { } retry)
            {
                _sectionWait = null;
                SpeakCurrentSection(retry);
            }

            Fire(() => OnStateChanged?.Invoke());
            return;
        }

        if (_engine.IsPaused)
        {
            // A rate change asked for while paused is applied by speaking again
            // from the current position, where that is allowed.
            if (_respeakOnResume && MayRespeakForSpeed(_settings().TtsEngine))
                BeginSpeaking(_currentLocation);
            else
            {
                // The pending speed change is dropped here because the engine or the cost rules do
                // not allow respeaking; plain resume keeps the old rate.
                _respeakOnResume = false;
                _engine.Resume();
            }
        }
        else
        {
            // Only the engine's own pause is set here; the wait pauses above never reach the
            // engine.
            _engine.Pause();
        }

        Fire(() => OnStateChanged?.Invoke());
    }

    /// <summary>
    /// The reader's speed control moved: the engine takes the new rate while it
    /// speaks where it can; otherwise the reading is spoken again from its
    /// position, or on resume when paused.
    /// </summary>
    public void ApplyLiveSpeed()
    {
        if (!IsReading || IsPreparing) return;

        var settings = _settings();
        // An engine that can change rate mid-speech takes the new rate directly and nothing is
        // restarted.
        if (_engine is ILiveSpeedEngine live
            && live.TryApplyLiveSpeed(settings.SpeechRateFor(settings.TtsEngine)))
        {
            return;
        }

        // Another engine playing than the one selected, or a metered one, keeps its current rate
        // until the next read.
        if (!MayRespeakForSpeed(settings.TtsEngine)) return;

        if (_engine.IsPaused)
        {
            // Deferred: TogglePause respeaks from the current position when the user resumes.
            _respeakOnResume = true;
            return;
        }

        // Restarts at the last announced word, so the listener hears the current word again at the
        // new rate.
        BeginSpeaking(_currentLocation);
        Fire(() => OnStateChanged?.Invoke());
    }

    /// <summary>
    /// Where the current reading is within its text, from 0 at the start to 1 at
    /// the end, or null when nothing is being read. A continuous document read
    /// counts its sections too.
    /// </summary>
    public double? ProgressFraction
    {
        get
        {
            if (!IsReading || IsPreparing) return null;
            var total = _currentText.Text.Length;
            if (total <= 0) return null;

            // Clamped because _currentLocation can point past the text after a seek or growth.
            var within = Math.Clamp((double)_currentLocation / total, 0, 1);
            // Continuous reads count finished sections too: with 5 sections, index 2 and half of
            // it read, this gives (2 + 0.5) / 5 = 0.5.
            if (_document is { } document && _documentContinuous && document.Sections.Count > 1)
                return (document.Index + within) / document.Sections.Count;
            return within;
        }
    }

    /// <summary>
    /// The engine playing now, or null when nothing is being spoken.
    /// </summary>
    public TtsEngineKind? PlayingEngineKind =>
        IsReading && !IsPreparing
            ? (_engine as RoutingTtsEngine)?.ActiveEngineKind ?? _settings().TtsEngine
            : null;

    /// <summary>
    /// Speaking again for a speed change is only for the engine that is playing
    /// now, and never for a metered one.
    /// </summary>
    private bool MayRespeakForSpeed(TtsEngineKind selected)
    {
        // A routing engine may be playing a different kind than the one selected; respeaking would
        // then change which engine plays, so it is refused.
        if (PlayingEngineKind is { } playing && playing != selected)
            return false;
        // Restarting a metered engine would pay for the same text twice.
        return !IsMetered(selected);
    }

    /// <summary>
    /// Cloud speech: restarting it restarts a meter.
    /// </summary>
    private static bool IsMetered(TtsEngineKind kind) =>
        kind is TtsEngineKind.Cloud or TtsEngineKind.CloudHebrewMax;

    /// <summary>Replays the current Reading from its start.</summary>
    public void Replay()
    {
        if (!IsReading || IsPreparing) return;
        SeekOrRespeak(0);
    }

    /// <summary>
    /// Skips to the start of the next sentence, if there is one.
    /// </summary>
    public void SkipForward()
    {
        if (!IsReading || IsPreparing) return;

        // Takes the first start strictly after the current location; in the last sentence none
        // exists and nothing happens.
        int? target = null;
        foreach (var start in _sentenceStarts)
            if (start > _currentLocation) { target = start; break; }

        if (target is { } where) SeekOrRespeak(where);
    }

    /// <summary>
    /// Skips back to the start of the current sentence; or, when only just into it
    /// (within the first couple of characters), to the start of the previous one.
    /// Already at the very first sentence, just begins it over.
    /// </summary>
    public void SkipBackward()
    {
        if (!IsReading || IsPreparing) return;

        // Finds the last sentence start at or before the current location, defaulting to 0.
        var currentStart = 0;
        foreach (var start in _sentenceStarts)
        {
            if (start > _currentLocation) break;
            currentStart = start;
        }

        int target;
        if (_currentLocation - currentStart > SkipBackwardGracePeriod)
        {
            target = currentStart;
        }
        else
        {
            // Takes the start just before currentStart. In the first sentence no start is smaller,
            // so the target stays 0 and the first sentence begins over.
            var previousStart = 0;
            foreach (var start in _sentenceStarts)
            {
                if (start >= currentStart) break;
                previousStart = start;
            }
            target = previousStart;
        }

        SeekOrRespeak(target);
    }

    private void SeekOrRespeak(int offset)
    {
        // Set before seeking so skips and progress see the new place even before the engine
        // reports a word.
        _currentLocation = offset;
        // The engine may refuse to seek within what it already has; then speech restarts from the
        // offset, which also covers a read whose engine had finished.
        if (!_engine.Seek(offset))
            BeginSpeaking(offset);
        Fire(() => OnStateChanged?.Invoke());
    }

    // ---- growing reads ----

    /// <summary>
    /// Begins a read whose source may still grow (Growing text).
    /// </summary>
    public void BeginGrowingRead(string text)
    {
        // Blank text starts nothing and leaves the current read untouched.
        if (string.IsNullOrWhiteSpace(text)) return;

        // The routing engine is told this reading can grow; NewReading clears _growing, so the new
        // GrowingRead is set after it.
        NewReading(inCard: true, growing: true);
        ClearDocument();

        _readingCts?.Cancel();
        _readingCts = null;

        StopEngine();
        _overlay.Dismiss();
        _audioWarmup.Start();

        // A fresh object per read, so the posted action below can tell whether this read is still
        // the active growing read.
        var growing = new GrowingRead();
        _growing = growing;
        IsReading = true;
        IsPreparing = false;
        _isTranslatedRead = false;
        _currentText = new RecognizedText(text, []);
        _sentenceStarts = SentenceStarts(text);
        _currentLocation = 0;

        Fire(() =>
        {
            // Another read began between posting and running; starting this one now would speak
            // over it.
            if (!ReferenceEquals(_growing, growing)) return;
            OnReadingText?.Invoke(text);
            OnStatus?.Invoke(null);
            // BeginSpeaking queues the whole current text and moves SpokenEnd to its end.
            BeginSpeaking(0);
            OnStateChanged?.Invoke();
        });
    }

    /// <summary>
    /// More text arrived for the growing read; a read that was waiting for it
    /// goes on speaking.
    /// </summary>
    public void AppendToGrowingRead(string more)
    {
        // Captured once so the checks and the speaking below act on the same read.
        var read = _growing;
        if (read is null || !IsReading || string.IsNullOrEmpty(more)) return;

        // Appended text carries no word boxes, so the text is rebuilt without words and its
        // sentence starts recomputed.
        var grown = _currentText.Text + more;
        _currentText = new RecognizedText(grown, []);
        _sentenceStarts = SentenceStarts(grown);
        // Called directly rather than through Fire, on the caller's thread.
        OnReadingTextGrew?.Invoke(grown);

        // While the engine is still speaking, the new text is only stored; HandleFinish picks it
        // up when the queued part runs out. A paused wait keeps it until TogglePause unpauses.
        if (!read.IsWaiting || read.IsPausedWhileWaiting) return;

        SpeakRestOfGrowingRead();
        OnStateChanged?.Invoke();
    }

    /// <summary>
    /// The source declared itself finished; a read that already caught up ends.
    /// </summary>
    public void EndGrowingRead()
    {
        // Nothing to end outside a growing read.
        var read = _growing;
        if (read is null) return;

        // If the engine is still speaking, its finish reaches HandleFinish, which sees the read
        // closed and ends it there.
        read.IsOpen = false;
        if (read.IsWaiting && !read.IsPausedWhileWaiting)
            HandleFinish();
    }

    /// <summary>
    /// Returns whether there was anything to resume into.
    /// </summary>
    private bool SpeakRestOfGrowingRead()
    {
        var read = _growing;
        if (read is null) return false;

        var text = _currentText.Text;
        // Everything up to the end is already queued, so there is nothing to resume into.
        if (read.SpokenEnd >= text.Length) return false;
        if (string.IsNullOrWhiteSpace(text[read.SpokenEnd..]))
        {
            // Only blanks are left: nothing worth speaking.
            read.SpokenEnd = text.Length;
            return false;
        }

        // Example: 30 characters were queued and the text grew to 55; speech starts at 30, and
        // BeginSpeaking sets SpokenEnd to 55.
        BeginSpeaking(read.SpokenEnd);
        return true;
    }

    // ---- entry points ----

    public void ReadFullScreen(int displayId) =>
        BeginRead(ct => _capturer.CaptureDisplayAsync(displayId, ct));

    /// <summary>
    /// Both screen entry points share BeginRead and differ only in which capture call starts it.
    /// </summary>
    public void ReadRegion(RectD screenRect, int displayId) =>
        BeginRead(ct => _capturer.CaptureRegionAsync(screenRect, displayId, ct));

    /// <summary>
    /// Run the full pipeline from a freshly-captured region: OCR → translate →
    /// speak, with the captured text translated in memory and never written anywhere.
    /// </summary>
    public void ReadRegionTranslated(RectD screenRect, int displayId)
    {
        // Settled before any await below: a setting changed mid read cannot
        // reach the work already in flight.
        var targetLanguage = _settings().TranslateTargetLanguage;
        // The voice is chosen once from the target language, so the translated speech keeps it for
        // the whole read.
        _translatedVoice = VoiceForLanguage(targetLanguage);

        ClearDocument();

        // The previous read's token is cancelled so its late results are dropped; a new token
        // guards this one.
        _readingCts?.Cancel();
        var cts = new CancellationTokenSource();
        _readingCts = cts;

        StopEngine();
        _overlay.Dismiss();
        _audioWarmup.Start();
        IsReading = true;
        IsPreparing = true;
        Fire(() => OnStatus?.Invoke(Loc.L("Recognizing…")));

        Fire(() => OnStateChanged?.Invoke());

        _ = Task.Run(async () =>
        {
            // Moved forward before each step, so a failure is reported against the step that was
            // running.
            var stage = ReadEndReason.CaptureError;
            try
            {
                var capture = await _capturer
                    .CaptureRegionAsync(screenRect, displayId, cts.Token)
                    .ConfigureAwait(false);

                // Checked after each await so a superseded read stops before the next costly step,
                // even if the callee did not stop itself.
                cts.Token.ThrowIfCancellationRequested();

                stage = ReadEndReason.OcrError;
                var recognized = await _recognizer.RecognizeAsync(capture, cts.Token).ConfigureAwait(false);
                cts.Token.ThrowIfCancellationRequested();

                stage = ReadEndReason.TranslateError;
                Fire(() => OnStatus?.Invoke(Loc.L("Translating…")));
                var translated = await _translator.TranslateAsync(
                    recognized.Text, targetLanguage, cts.Token).ConfigureAwait(false);
                cts.Token.ThrowIfCancellationRequested();

                // The translation is what is vocalized, when Nikud would vocalize it.
                var speakable = translated;
                // Nikud runs on the translation, since that is what will be spoken.
                if (Nikud is { } nikud && nikud.ShouldVocalize(translated))
                {
                    Fire(() => OnStatus?.Invoke(Loc.L("Adding nikud…")));
                    // No token is passed here, so cancellation is only noticed after vocalizing
                    // completes.
                    speakable = await nikud.VocalizeAsync(translated).ConfigureAwait(false);
                    cts.Token.ThrowIfCancellationRequested();
                }

                // Speaking starts on the UI thread, and only if this read was not superseded
                // meanwhile.
                FireForRead(cts, () =>
                {
                    // The arguments go as (translation to speak, original text).
                    StartSpeakingTranslated(speakable, recognized.Text);
                });
            }
            catch (OperationCanceledException)
            {
                // Stop or a new read already handled its own UI.
            }
            catch (Exception error)
            {
                // Reports the stage that was running, unless the read was superseded.
                FailRead(cts, error, stage);
            }
        });
    }

    /// <summary>
    /// Start speaking already-resolved text: no capture, no OCR, no translation.
    /// New Reading.
    /// </summary>
    public void ReadText(string text) => ReadText(text, [], null);

    /// <summary>
    /// Read Card Text: the keyboard read of the reading card's own text.
    /// </summary>
    public void ReadCardText(string text) =>
        ReadText(text, [], null, inCard: true);

    /// <summary>
    /// Reads text whose words, when a display is given, carry their screen boxes
    /// so the overlay can follow the speech on screen.
    /// </summary>
    public void ReadText(
        string text,
        IReadOnlyList<Word> words,
        int? displayId) =>
        ReadText(text, words, displayId, inCard: false);

    private void ReadText(
        string text,
        IReadOnlyList<Word> words,
        int? displayId,
        bool inCard)
    {
        // The read uses trimmed text; whitespace-only input starts nothing and leaves any current
        // read as it is.
        var trimmed = text.Trim();
        if (trimmed.Length == 0) return;
        // The new reading begins before the nikud branch, so both paths share one ReadingId.
        NewReading(inCard);

        // Card reads skip nikud; other text that Nikud would vocalize takes the background path
        // instead.
        if (!inCard && Nikud is { } nikud && nikud.ShouldVocalize(trimmed))
        {
            BeginNikudTextRead(trimmed, nikud);
            return;
        }

        ClearDocument();

        _readingCts?.Cancel();
        // A plain text read has no background work, so no token is kept.
        _readingCts = null;

        StopEngine();
        _overlay.Dismiss();
        _audioWarmup.Start();
        IsReading = true;
        IsPreparing = false;

        // Word boxes only matter when there is a display to show them on; their offsets are moved
        // onto the trimmed text.
        var located = displayId is null ? [] : ShiftWords(words, text, trimmed);

        _isTranslatedRead = false;
        _currentText = new RecognizedText(trimmed, located);
        _sentenceStarts = SentenceStarts(trimmed);
        _currentLocation = 0;
        Trace?.Invoke(
            $"text read: {located.Length} word boxes" +
            (located.Length > 0 ? $", overlay on display {displayId}" : ""));

        // Posted so the card text, the overlay and the start of speech happen together on the UI
        // thread.
        Fire(() =>
        {
            OnReadingText?.Invoke(trimmed);
            OnStatus?.Invoke(null);
            // The overlay is shown only when at least one word kept its box.
            if (located.Length > 0 && displayId is { } shown)
                _overlay.Present(shown);
            BeginSpeaking(0);
            OnStateChanged?.Invoke();
        });
    }

    /// <summary>
    /// Shift each word's <see cref="Word.Range"/> so its offsets line up with
    /// <paramref name="trimmed"/> rather than the untrimmed text the words were found
    /// in, since the read text has its surrounding whitespace trimmed. Words outside the
    /// trimmed text (offsets falling before zero or past its end) are dropped.
    /// </summary>
    private static Word[] ShiftWords(IReadOnlyList<Word> words, string original, string trimmed)
    {
        // Counts leading whitespace only; trailing whitespace is handled by the range check below.
        // Example: "  שלום" gives a lead of 2, so a word at 2 moves to 0, and a word reaching past
        // the trimmed end is dropped.
        var lead = original.Length - original.TrimStart().Length;
        return words
            .Select(w => w with
            {
                Range = new TextRange(w.Range.Location - lead, w.Range.Length),
            })
            .Where(w => w.Range.Location >= 0 && w.Range.End <= trimmed.Length)
            .ToArray();
    }

    /// <summary>
    /// A text read that Nikud vocalizes first, then speaks.
    /// </summary>
    private void BeginNikudTextRead(string text, NikudService nikud)
    {
        // Same setup as BeginRead, but the only slow step is vocalizing.
        ClearDocument();

        _readingCts?.Cancel();
        var cts = new CancellationTokenSource();
        _readingCts = cts;

        StopEngine();
        _overlay.Dismiss();
        _audioWarmup.Start();
        IsReading = true;
        // Controls stay idle until the vocalized text arrives in PresentTextRead.
        IsPreparing = true;
        _isTranslatedRead = false;
        Fire(() => OnStatus?.Invoke(Loc.L("Adding nikud…")));
        Fire(() => OnStateChanged?.Invoke());

        _ = Task.Run(async () =>
        {
            try
            {
                var vocalized = await nikud.VocalizeAsync(text).ConfigureAwait(false);
                cts.Token.ThrowIfCancellationRequested();
                FireForRead(cts, () => PresentTextRead(vocalized));
            }
            catch (OperationCanceledException)
            {
                // Stop or a new read already handled its own UI.
            }
            catch (Exception error)
            {
                // A vocalizing failure is reported as a speech error.
                FailRead(cts, error, ReadEndReason.SpeechError);
            }
        });
    }

    private void PresentTextRead(string text)
    {
        // A Stop that came in while vocalizing ran leaves IsReading false, and the result is
        // discarded.
        if (!IsReading) return;

        IsPreparing = false;
        _currentText = new RecognizedText(text, []);
        _sentenceStarts = SentenceStarts(text);
        _currentLocation = 0;
        // Selection boxes that arrived while preparing are matched now, against the vocalized
        // text.
        ApplySelectionBoxes();
        OnReadingText?.Invoke(text);
        OnStatus?.Invoke(null);
        BeginSpeaking(0);
        OnStateChanged?.Invoke();
    }

    // ---- documents ----

    public void ReadDocument(
        ImportedDocument document,
        bool continuous,
        int startIndex = 0,
        int startOffset = 0,
        IDocumentSectionProvider? sections = null)
    {
        // An empty document starts nothing and leaves any current read as it is.
        if (document.IsEmpty) return;

        NewReading();
        // Saves the place in any document that was open, before the cursor is replaced below.
        FlushDocumentProgress();

        _readingCts?.Cancel();
        // Document sections come from the cursor or the provider, so no background token is kept.
        _readingCts = null;

        StopEngine();
        _overlay.Dismiss();
        _audioWarmup.Start();
        IsReading = true;

        // Continuous reads move on to the next section when one ends; otherwise reading stops
        // after one section.
        _documentContinuous = continuous;
        _document = DocumentReadingCursor.Start(document, startIndex);
        _documentSections = sections;
        _isTranslatedRead = false;
        SpeakCurrentSection(startOffset);
    }

    public bool GoToDocumentSection(int index, int offset)
    {
        // Refused with no document open or while preparing; the caller learns this from the return
        // value.
        if (_document is not { } document || IsPreparing)
            return false;

        // The place in the section being left is saved before the cursor moves.
        FlushDocumentProgress();
        StopEngine();
        _document = document.MovedTo(index);
        if (!IsReading)
        {
            IsReading = true;
            _audioWarmup.Start();
        }

        SpeakCurrentSection(offset);
        return true;
    }

    public void FlushDocumentProgress()
    {
        // Reports the section index and _currentLocation; without an open document there is no
        // place to save.
        if (_document is not { } document) return;
        OnDocumentProgress?.Invoke(document.Index, _currentLocation);
    }

    /// <summary>
    /// Speaks the section the cursor is on, first asking the section provider for
    /// its text when there is one; a page still being recognized is waited for.
    /// </summary>
    private void SpeakCurrentSection(int offset)
    {
        if (_document is not { } document) return;

        // Any earlier section wait is replaced by this request.
        IsPreparing = false;
        // Callbacks from earlier requests are recognized by their older number and ignored.
        _sectionRequest++;
        _sectionWait = null;

        if (_documentSections is { } sections)
        {
            var request = _sectionRequest;
            var index = document.Index;
            // The provider returns the text now, or null and calls back later with the text, or
            // with null if it gave up.
            var ready = sections.TextOfSection(index, text =>
            {
                // Ignored when a newer request was made, the document was closed, or the cursor
                // moved to another section.
                if (request != _sectionRequest || _document is not { } current || current.Index != index)
                    return;

                if (text is null)
                {
                    // The provider gave up. The wait starts paused with a retry offset, so the
                    // next play press asks for the section again.
                    _sectionWait = new SectionWait { Paused = true, RetryOffset = offset };
                    OnStatus?.Invoke(Loc.L("Couldn't recognize this page in time. Press Read Aloud to try again, or go to the next page."));
                    OnStateChanged?.Invoke();
                    return;
                }

                // The delivered text is stored in the cursor, so moving back to this section later
                // need not wait for it.
                _document = current.WithSection(index, text);
                if (_sectionWait is { Paused: true } wait)
                {
                    // The user paused during the wait, so speech waits for their unpause in
                    // TogglePause.
                    wait.ReadyOffset = offset;
                    OnStatus?.Invoke(null);
                    return;
                }

                _sectionWait = null;
                SpeakRecognizedSection(offset);
            });

            if (ready is null)
            {
                // The engine is stopped and the text emptied, so nothing of the previous section
                // keeps playing or highlighting while the page is recognized.
                StopEngine();
                _currentText = RecognizedText.Empty;
                _currentLocation = offset;
                // An unpaused wait; a pause pressed now is held in it until the text arrives.
                _sectionWait = new SectionWait();
                var (waitCurrent, waitTotal) = document.Progress;
                Fire(() =>
                {
                    OnDocumentSection?.Invoke(waitCurrent, waitTotal);
                    OnStatus?.Invoke(Loc.L("Recognizing the page…"));
                    OnStateChanged?.Invoke();
                });
                return;
            }

            // The provider holds newer text than the cursor does, so it is stored first;
            // SpeakRecognizedSection also moves past a section that turned out blank.
            if (ready != document.CurrentSection)
            {
                _document = document.WithSection(index, ready);
                SpeakRecognizedSection(offset);
                return;
            }
        }

        SpeakSection(offset);
    }

    /// <summary>
    /// Speaks a recognized section, or moves past it when it holds no text.
    /// </summary>
    private void SpeakRecognizedSection(int offset)
    {
        if (_document is not { } document) return;

        if (!string.IsNullOrWhiteSpace(document.CurrentSection))
        {
            SpeakSection(offset);
            return;
        }

        // A blank section ends like spoken speech, so HandleFinish advances to the next section or
        // ends the document.
        HandleFinish();
    }

    /// <summary>
    /// Reads the section the cursor is now on.
    /// </summary>
    private void SpeakSection(int offset)
    {
        if (_document is not { } document)
            return;

        _sectionWait = null;
        var section = document.CurrentSection;
        _currentText = new RecognizedText(section, []);
        _sentenceStarts = SentenceStarts(section);
        // Keeps the offset inside the section: with 100 characters, a saved offset of 250 becomes
        // 99. An empty section gives 0, and BeginSpeaking then speaks nothing.
        _currentLocation = Math.Clamp(offset, 0, Math.Max(0, section.Length - 1));
        var (current, total) = document.Progress;
        // Posted together so the card, the speech and the section indicator change at once.
        Fire(() =>
        {
            OnReadingText?.Invoke(section);
            BeginSpeaking(_currentLocation);
            OnDocumentSection?.Invoke(current, total);
            OnStateChanged?.Invoke();
        });
    }

    private bool AdvanceDocumentIfPossible()
    {
        if (_document is not { } document) return false;

        // The cursor decides from the speech that ended whether the document is done.
        var outcome = document.EndOfSpeech();
        if (outcome.Finished)
        {
            _document = null;
            OnDocumentFinished?.Invoke();
            return false;
        }

        // A one-section read saves where that section ended and stops there.
        if (!_documentContinuous)
        {
            OnDocumentProgress?.Invoke(outcome.SectionIndex, outcome.CharacterOffset);
            _document = null;
            return false;
        }

        // No further section exists, so the document counts as read to its end.
        if (!document.TryAdvance(out var next))
        {
            _document = null;
            OnDocumentFinished?.Invoke();
            return false;
        }

        _document = next;
        // The saved place becomes the start of the new section, so coming back resumes there.
        OnDocumentProgress?.Invoke(next.Index, 0);
        // Returns true so HandleFinish leaves the read running.
        SpeakCurrentSection(0);
        return true;
    }

    public string? OpenDocumentTitle => _document?.Title;

    private void ClearDocument()
    {
        // Called by every entry point except ReadDocument, so switching from a document to another
        // read still saves the document's place first.
        FlushDocumentProgress();
        _document = null;
        _growing = null;
        ForgetDocumentSections();
    }

    private void ForgetDocumentSections()
    {
        _documentSections = null;
        _sectionWait = null;
        // Bumped so a provider callback still pending for the old document is ignored.
        _sectionRequest++;
    }

    // ---- worker: capture, recognize, speak ----

    private void BeginRead(Func<CancellationToken, Task<CaptureResult>> capture)
    {
        // Any open document's place is saved and any growing read is dropped before the capture
        // starts.
        ClearDocument();

        _readingCts?.Cancel();
        var cts = new CancellationTokenSource();
        _readingCts = cts;

        StopEngine();
        _overlay.Dismiss();
        _audioWarmup.Start();
        IsReading = true;
        // Controls stay idle until StartSpeaking or a failure ends the preparing phase.
        IsPreparing = true;
        Fire(() => OnStatus?.Invoke(Loc.L("Recognizing…")));
        Fire(() => OnStateChanged?.Invoke());

        _ = Task.Run(async () =>
        {
            var stage = ReadEndReason.CaptureError;
            try
            {
                // The capture delegate decides full screen or region; what follows is the same for
                // both.
                var result = await capture(cts.Token).ConfigureAwait(false);
                cts.Token.ThrowIfCancellationRequested();

                stage = ReadEndReason.OcrError;
                var recognized = await _recognizer.RecognizeAsync(result, cts.Token).ConfigureAwait(false);
                cts.Token.ThrowIfCancellationRequested();

                if (Nikud is { } nikud && nikud.ShouldVocalize(recognized.Text))
                {
                    Fire(() => OnStatus?.Invoke(Loc.L("Adding nikud…")));
                    var vocalized = await nikud.VocalizeAsync(recognized.Text).ConfigureAwait(false);
                    cts.Token.ThrowIfCancellationRequested();

                    // The recognized words only carry over when the vocalized
                    // text differs from them by the points alone.
                    FireForRead(cts, () =>
                    {
                        // Vocalizing changed nothing, so the recognized words and their boxes
                        // apply as they are.
                        if (string.Equals(vocalized, recognized.Text, StringComparison.Ordinal))
                        {
                            StartSpeaking(recognized, result.DisplayId);
                            return;
                        }

                        // Carry gives null when the vocalized text cannot be aligned with the
                        // recognized words.
                        if (NikudAlignment.Carry(recognized, vocalized) is { } carried)
                        {
                            StartSpeaking(carried, result.DisplayId);
                            return;
                        }

                        Trace?.Invoke("nikud changed more than the points; reading without word boxes");
                        // Without alignment the vocalized text is read with no screen boxes.
                        PresentVocalizedOcrRead(vocalized);
                    });
                }
                else
                {
                    FireForRead(cts, () => StartSpeaking(recognized, result.DisplayId));
                }
            }
            catch (OperationCanceledException)
            {
                // Stop or a new read already handled its own UI.
            }
            catch (Exception error)
            {
                FailRead(cts, error, stage);
            }
        });
    }

    private void StartSpeaking(RecognizedText recognized, int displayId)
    {
        // A Stop or a failure that came in first leaves IsReading false, and the recognized text
        // is not spoken.
        if (!IsReading) return;

        // The reading begins here, when its text is known, so boxes attached under the previous
        // ReadingId are ignored.
        NewReading();
        IsPreparing = false;
        _isTranslatedRead = false;
        _currentText = recognized;
        _sentenceStarts = SentenceStarts(recognized.Text);
        _currentLocation = 0;
        OnReadingText?.Invoke(recognized.Text);
        Trace?.Invoke($"overlay on display {displayId}; {recognized.Words.Count} word boxes");
        // The overlay appears on the display the capture came from, with the recognized word
        // boxes.
        _overlay.Present(displayId);
        BeginSpeaking(0);
        OnStateChanged?.Invoke();
    }

    private void PresentVocalizedOcrRead(string text)
    {
        if (!IsReading) return;

        NewReading();
        IsPreparing = false;
        _isTranslatedRead = false;
        // No word boxes fit this text, so the screen overlay is taken down.
        _overlay.Dismiss();
        _currentText = new RecognizedText(text, []);
        _sentenceStarts = SentenceStarts(text);
        _currentLocation = 0;
        OnReadingText?.Invoke(text);
        BeginSpeaking(0);
        OnStateChanged?.Invoke();
    }

    private void StartSpeakingTranslated(string translated, string original)
    {
        if (!IsReading) return;

        // A translated read counts as a card read.
        NewReading(inCard: true);
        // Fired before OnReadingText, so the card can show both texts before speech starts.
        OnTranslationReady?.Invoke(original, translated);
        IsPreparing = false;
        _isTranslatedRead = true;
        _currentText = new RecognizedText(translated, []);
        _sentenceStarts = SentenceStarts(translated);
        _currentLocation = 0;
        OnReadingText?.Invoke(translated);
        // Translated text has no screen positions, so the screen overlay comes down.
        _overlay.Dismiss();
        BeginSpeaking(0);
        OnStateChanged?.Invoke();
    }

    private void BeginSpeaking(int offset)
    {
        // Counted even when nothing is spoken below.
        SpeechGeneration++;
        var text = _currentText.Text;
        // An offset outside the text speaks nothing and leaves the engine as it is; for an empty
        // section this includes offset 0.
        if (offset < 0 || offset >= text.Length)
        {
            OnStatus?.Invoke(null);
            _awaitingSpeechStart = false;
            return;
        }

        _currentLocation = offset;
        _respeakOnResume = false;
        if (_growing is { } growing)
        {
            // Everything up to the current end is queued, so only text appended later is left for
            // SpeakRestOfGrowingRead.
            growing.SpokenEnd = text.Length;
            growing.IsWaiting = false;
            growing.IsPausedWhileWaiting = false;
        }

        // A cloud engine may take a while before sound, so a status shows until
        // HandleSpeechStarted clears it.
        if (UsingCloudEngine)
        {
            _awaitingSpeechStart = true;
            OnStatus?.Invoke(Loc.L("Generating speech…"));
        }
        else
        {
            _awaitingSpeechStart = false;
            OnStatus?.Invoke(null);
        }

        var rest = text[offset..];
        var settings = _settings();
        List<SpeechRun> runs;
        if (_isTranslatedRead)
        {
            // A translated read is spoken in one run with the voice picked for the target
            // language.
            runs = [new SpeechRun(rest, _translatedVoice, offset, TextScripts.Dominant(rest))];
        }
        else if (settings.BilingualEnabled)
        {
            // Segments are found in the rest of the text with offsets relative to it, so each is
            // shifted to full-text offsets: from offset 120, a segment at 5 becomes 125, matching
            // _sentenceStarts and the word boxes.
            runs = ScriptSegmenter.Segment(rest, settings.HebrewVoice, settings.EnglishVoice)
                .Select(r => r with { GlobalOffset = r.GlobalOffset + offset })
                .ToList();
        }
        else
        {
            // With no single voice set, the English voice is used.
            runs = [new SpeechRun(rest, settings.SingleVoice ?? settings.EnglishVoice, offset, TextScripts.Dominant(rest))];
        }

        var rate = settings.SpeechRateFor(settings.TtsEngine);
        Trace?.Invoke(
            $"speaking {runs.Count} run(s) from offset {offset}, rate {rate:0.00}, " +
            $"engine {settings.TtsEngine}");
        // Stopping here also outdates callbacks from the speech being replaced, so its late finish
        // cannot end this new speech.
        StopEngine();
        // Listeners see exactly the runs the engine is about to receive.
        OnSpeechPlanned?.Invoke(runs);
        _engine.Speak(runs, rate);
    }

    private string Excerpt(TextRange range)
    {
        var text = _currentText.Text;
        // Used only for trace lines; an offset outside the text gives a marker instead of
        // throwing.
        if (range.Location < 0 || range.Location >= text.Length)
            return "<out of range>";
        var length = Math.Min(range.Length, text.Length - range.Location);
        return text.Substring(range.Location, Math.Max(0, length));
    }

    /// <summary>
    /// The offsets at which sentences begin: after a line break, or after
    /// sentence-ending punctuation followed by whitespace or the end of text.
    /// </summary>
    public static IReadOnlyList<int> SentenceStarts(string text)
    {
        // Empty text has no sentences, not even one at 0.
        if (text.Length == 0) return [];

        // A sorted set keeps the starts ascending and merges the same start found twice.
        var starts = new SortedSet<int> { 0 };
        for (var i = 0; i < text.Length; i++)
        {
            var c = text[i];
            var isTerminator = c is '!' or '.' or '?' or '׃' or '؟' or '…';
            // A terminator counts only before whitespace or at the end, so "3.5" stays one
            // sentence.
            if (c == '\n' || (isTerminator && (i + 1 >= text.Length || char.IsWhiteSpace(text[i + 1]))))
            {
                // Skips the whitespace after the break so the start lands on text. Example: "Hi.
                // Bye!\nOk" gives [0, 4, 9]; both the '!' and the line break point at 9, and the
                // set keeps one.
                var next = i + 1;
                while (next < text.Length && char.IsWhiteSpace(text[next]))
                    next++;
                // A break at the very end adds no start.
                if (next < text.Length)
                    starts.Add(next);
            }
        }

        return starts.ToList();
    }

    private VoiceId? VoiceForLanguage(string language)
    {
        // Only the first two letters are used, lowercased: "en-US" becomes "en".
        var code = (language.Length >= 2 ? language[..2] : language).ToLowerInvariant();
        var settings = _settings();
        return code switch
        {
            "he" => settings.HebrewVoice ?? _voiceCatalog.DefaultVoiceId("he"),
            "en" => settings.EnglishVoice ?? _voiceCatalog.DefaultVoiceId("en"),
            _ => _voiceCatalog.DefaultVoiceId(code),
        };
    }

    // ---- engine wiring ----

    private void WireEngine()
    {
        // The word boundary's second argument is ignored; only its range is used.
        _engine.OnWordBoundary = (range, _) => FireForSpeech(() => HighlightWord(range));
        _engine.OnFinish = () => FireForSpeech(HandleFinish);
        _engine.OnError = message => FireForSpeech(() =>
        {
            Trace?.Invoke("ENGINE ERROR: " + message);
            HandleEngineError(message);
        });
        // Every callback passes through FireForSpeech, so it runs on the UI thread and only if its
        // speech is still current.
        _engine.OnSpeechStarted = () => FireForSpeech(HandleSpeechStarted);
    }

    private void StopEngine()
    {
        _engine.Stop();
        // Outdates every engine callback issued before this point.
        _speechGeneration++;
    }

    /// <summary>
    /// Engine callbacks from speech that has since been stopped are dropped.
    /// </summary>
    private void FireForSpeech(Action action)
    {
        // The generation is read when the engine raises the callback and compared when it runs on
        // the UI thread, so a stop in between drops it.
        var generation = _speechGeneration;
        Fire(() =>
        {
            if (generation != _speechGeneration)
            {
                Trace?.Invoke("a callback from stopped speech arrived late and was dropped");
                return;
            }
            action();
        });
    }

    /// <summary>Diagnostic lines about the reading. Null leaves the session silent.</summary>
    public Action<string>? Trace { get; set; }

    /// <summary>
    /// The reading this session is in now: it goes up by one for every
    /// reading begun, so anything that was asked within one reading can tell
    /// what it was asked about from what one beginning later left behind.
    /// </summary>
    public int ReadingId { get; private set; }

    private void NewReading(bool inCard = false, bool growing = false)
    {
        // Boxes sent with an older id are refused by AttachSelectionBoxes.
        ReadingId++;
        IsCardRead = inCard;
        // A growing read is always set up after this call.
        _growing = null;
        (_engine as RoutingTtsEngine)?.BeginReading(growing);
        // Cleared so a late selection set does not draw a word from the previous reading.
        _lastWordRange = null;

        // Anything handed over with the last reading's words is of no use to the
        // next one: the boxes belong to the old text, which is gone.
        _pendingSelectionBoxes = null;
        _selectionDisplayId = null;
        _selectionWalkedAt = null;

        OnNewReading?.Invoke();
    }

    /// <summary>
    /// Screen boxes for the words of the current selection read. Boxes meant for
    /// another reading are ignored; while the read is still preparing they wait.
    /// </summary>
    public void AttachSelectionBoxes(
        IReadOnlyList<WalkedWord> words,
        int displayId,
        int? readingId = null)
    {
        // Boxes addressed to an earlier reading are dropped.
        if (readingId is { } forReading && forReading != ReadingId)
            return;
        // Only for plain reads: documents and translations have text that does not match a
        // selection. When nothing is reading, the boxes are dropped.
        if (IsReading && _document is null && !_isTranslatedRead)
        {
            _pendingSelectionBoxes = (words, displayId);
            // While preparing they wait for PresentTextRead, which applies them to the final text.
            if (!IsPreparing) ApplySelectionBoxes();
        }
    }

    private void ApplySelectionBoxes()
    {
        if (_pendingSelectionBoxes is not { } pending)
            return;
        _pendingSelectionBoxes = null;
        var (words, displayId) = pending;

        // The walked words are matched against the text as it is now, which may differ from what
        // was walked.
        var plan = SelectionHighlightPlan.Arrange(_currentText.Text, words);
        var located = plan.Words;
        var withBounds = located.Count(w => !w.Bounds.IsEmpty);
        Trace?.Invoke(
            $"selection boxes: {withBounds} of {located.Count} words, overlay on display {displayId}");
        // With no box and no overlay shown yet, the read goes on without screen highlight and the
        // text is left as it is.
        if (withBounds == 0 && _selectionDisplayId is null)
            return;

        // A new text object, so ScreenShapes rebuilds its layout for these words.
        _currentText = new RecognizedText(_currentText.Text, located);
        _selectionWalkedAt = plan.WalkedAt;

        // The overlay is presented once per display, not on every set.
        if (withBounds > 0 && _selectionDisplayId != displayId)
        {
            _overlay.Present(displayId);
            _selectionDisplayId = displayId;
        }

        // A late set redraws against the last word it announced, or none.
        if (_lastWordRange is { } last)
            DrawScreenHighlight(
                last,
                HighlightMotion.SentenceContaining(_sentenceStarts, _currentText.Text, last.Location));
    }

    /// <summary>
    /// A word is spoken now.
    /// </summary>
    private void HighlightWord(TextRange range)
    {
        // Skips, progress and respeaking all start from this word.
        _currentLocation = range.Location;
        _lastWordRange = range;
        var sentence = HighlightMotion.SentenceContaining(_sentenceStarts, _currentText.Text, range.Location);
        OnWordRange?.Invoke(range);
        OnWordAndSentence?.Invoke(range, sentence);
        DrawScreenHighlight(range, sentence);
        // Only a selection read has this map; it turns the spoken word's start into the offset the
        // caller walked it at.
        if (_selectionWalkedAt is { } walked &&
            _currentText.WordBestOverlapping(range) is { } spoken &&
            walked.TryGetValue(spoken.Range.Location, out var offset))
            OnSelectionWordSpoken?.Invoke(offset);
    }

    private void DrawScreenHighlight(TextRange range, TextRange? sentence)
    {
        var word = _currentText.WordBestOverlapping(range);
        // No matching word leaves the last highlight where it was; a word with an empty box clears
        // it.
        if (word is null || word.Bounds.IsEmpty)
        {
            Trace?.Invoke(word is null
                ? $"boundary {range.Location}+{range.Length} -> NO WORD MATCHED ({_currentText.Words.Count} boxes in this read)"
                : $"boundary {range.Location}+{range.Length} '{Excerpt(range)}' -> matched word has an EMPTY box");
            if (word is not null) _overlay.ClearHighlight();
            return;
        }
        Trace?.Invoke($"boundary {range.Location}+{range.Length} '{Excerpt(range)}' -> box {word.Bounds.X:0},{word.Bounds.Y:0}");

        // The layout gives the word and sentence shapes, falling back to the word's own box.
        var (wordRect, sentenceRects) = ScreenShapes(range, sentence, word.Bounds);
        _overlay.MoveHighlight(
            wordRect,
            sentenceRects,
            _settings().HighlightColorHex);
    }

    private (RectD WordRect, IReadOnlyList<RectD> SentenceRects) ScreenShapes(
        TextRange range,
        TextRange? sentence,
        RectD fallback)
    {
        // Rebuilt only when _currentText is replaced, which also resets the cached sentence.
        if (!ReferenceEquals(_screenLayoutText, _currentText) || _screenLayout is null)
        {
            _screenLayout = new ScreenHighlightLayout(_currentText.Words);
            _screenLayoutText = _currentText;
            _screenSentence = null;
            _screenSentenceRects = [];
        }

        // A word the layout does not know uses the fallback box.
        var index = _screenLayout.WordIndex(range);
        var rect = index is { } wordIndex
            ? _screenLayout.WordRect(wordIndex) ?? fallback
            : fallback;
        // Sentence rectangles are computed once per sentence, not for every word.
        if (sentence != _screenSentence)
        {
            _screenSentence = sentence;
            _screenSentenceRects = sentence is { } now
                ? _screenLayout.SentenceRects(now)
                : [];
        }

        return (rect, _screenSentenceRects);
    }

    private void HandleSpeechStarted()
    {
        Trace?.Invoke("audio started");
        // Listeners hear that audio started on every speech start, not only for cloud speech.
        OnAudioStarted?.Invoke();
        // Only a cloud start put up the waiting status, so only then is it cleared.
        if (!_awaitingSpeechStart)
            return;

        _awaitingSpeechStart = false;
        OnStatus?.Invoke(null);
    }

    private void HandleFinish()
    {
        // Reached from the engine's finish, a blank document section, or an unpaused growing read
        // whose source closed.
        Trace?.Invoke("finished");

        // Speaking ahead of the source (Growing text) is two different situations
        // here: the source has caught up and will say more any moment, or it
        // has declared itself finished and this is the end of the read.
        if (_growing is { } read)
        {
            // Text that arrived while the engine spoke is spoken next, and the read goes on.
            if (SpeakRestOfGrowingRead())
                return;
            if (read.IsOpen)
            {
                // The source is still open: the read stays active but idle until
                // AppendToGrowingRead or EndGrowingRead.
                read.IsWaiting = true;
                _overlay.ClearHighlight();
                OnStatus?.Invoke(null);
                OnStateChanged?.Invoke();
                return;
            }
            // The source is closed and everything was spoken, so the read ends below.
            _growing = null;
            OnStatus?.Invoke(null);
        }

        // A continuous document moves to its next section instead of ending.
        if (AdvanceDocumentIfPossible()) return;

        _overlay.ClearHighlight();
        _overlay.Dismiss();
        _audioWarmup.Stop();
        IsReading = false;
        // Only a natural end gets here; stops and failures use their own paths.
        OnReadFinished?.Invoke();
        OnStateChanged?.Invoke();
    }

    /// <summary>
    /// The engine gave up on the current read. The card, the overlay and the
    /// reading state all come off, and the message is reported.
    /// </summary>
    private void HandleEngineError(string message)
    {
        // Listeners hear the failure before the state is torn down.
        OnReadFailed?.Invoke(ReadEndReason.SpeechError);
        _growing = null;
        _overlay.Dismiss();
        _audioWarmup.Stop();
        IsReading = false;
        _awaitingSpeechStart = false;
        OnStatus?.Invoke(null);
        OnReadingText?.Invoke(null);
        OnError?.Invoke(message);
        OnStateChanged?.Invoke();
    }

    /// <summary>
    /// Posted, so the check and the teardown happen on the UI thread after any Stop or new read
    /// already posted there.
    /// </summary>
    private void FailRead(CancellationTokenSource read, Exception error, ReadEndReason stage)
    {
        Fire(() =>
        {
            // A superseded read fails quietly: the new read's state must not
            // be overwritten.
            if (read.IsCancellationRequested)
            {
                Trace?.Invoke($"superseded read failed, dropped: {error.GetType().Name}: {error.Message}");
                return;
            }
            // Finding no text is reported as its own reason, whatever the stage.
            OnReadFailed?.Invoke(error is OcrException { Kind: OcrFailure.NoText } ? ReadEndReason.NoText : stage);
            Finish(Describe(error));
        });
    }

    /// <summary>
    /// Runs the result of a read on the UI thread, unless that read was superseded.
    /// </summary>
    private void FireForRead(CancellationTokenSource read, Action action)
    {
        // The cancellation check runs on the UI thread, right before the action would.
        Fire(() =>
        {
            if (read.IsCancellationRequested)
                Trace?.Invoke("superseded read finished, its result dropped");
            else
                action();
        });
    }

    /// <summary>
    /// The shared teardown for background failures; engine failures use HandleEngineError.
    /// </summary>
    private void Finish(string message)
    {
        _growing = null;
        IsReading = false;
        _overlay.Dismiss();
        _audioWarmup.Stop();
        _awaitingSpeechStart = false;
        OnStatus?.Invoke(null);
        OnReadingText?.Invoke(null);
        OnError?.Invoke(message);
        OnStateChanged?.Invoke();
    }

    /// <summary>
    /// Runs on the UI thread so the reading lifecycle stays serialized.
    /// </summary>
    private void Fire(Action action)
    {
        // Post queues the action, so it runs after the caller returns; without a context it runs
        // at once on the caller's thread.
        if (_ui is not null)
            _ui.Post(_ => action(), null);
        else
            action();
    }
}
