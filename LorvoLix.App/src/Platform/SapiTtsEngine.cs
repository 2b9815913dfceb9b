/*
 * The system voice: the reader's speech engine over the Windows speech platform (System.Speech).
 * Speak queues nothing itself; it speaks the first run and, as each run completes, the next one,
 * so every run gets its own voice and each word the synthesizer reaches can be given back as a
 * range of the whole text (the run's offset plus the position within it). The rate is the app's
 * reading speed turned into the platform's integer rate through SapiSpeechRate. Every run spoken
 * is a prompt; events from a prompt that is no longer the current one, such as the one Stop
 * cancelled, are dropped.
 */
using System.Speech.Synthesis;
using LorvoLix.Core.Abstractions;
using LorvoLix.Core.Models;
using LorvoLix.Core.Tts;

namespace LorvoLix.App.Platform;

/// <summary>Speaks through the voices installed in Windows.</summary>
public sealed class SapiTtsEngine : ITtsEngine, IDisposable
{
    /// <summary>Guards the fields below; callbacks are never invoked while it is held.</summary>
    private readonly object _gate = new();
    private SpeechSynthesizer? _synthesizer;
    private IReadOnlyList<SpeechRun> _runs = Array.Empty<SpeechRun>();
    private int _index;
    private float _rate;
    private Prompt? _current;
    private bool _speaking;
    private bool _paused;
    private bool _announced;

    public Action<TextRange, double>? OnWordBoundary { get; set; }
    public Action? OnFinish { get; set; }
    public Action<string>? OnError { get; set; }
    public Action? OnSpeechStarted { get; set; }

    public bool IsSpeaking { get { lock (_gate) return _speaking && !_paused; } }
    public bool IsPaused { get { lock (_gate) return _speaking && _paused; } }

    public void Speak(IReadOnlyList<SpeechRun> runs, float rate)
    {
        Stop();
        var speakable = runs.Where(r => !string.IsNullOrWhiteSpace(r.Text)).ToList();
        // With nothing to say nothing starts and no callback fires.
        if (speakable.Count == 0) return;
        string? failure = null;
        lock (_gate)
        {
            _runs = speakable;
            _index = 0;
            _rate = rate;
            _speaking = true;
            _paused = false;
            _announced = false;
            try
            {
                SpeakCurrentLocked();
            }
            catch (Exception ex) when (ex is PlatformNotSupportedException or InvalidOperationException
                                           or System.Runtime.InteropServices.COMException)
            {
                _speaking = false;
                _current = null;
                failure = ex.Message;
            }
        }
        if (failure is not null) OnError?.Invoke(failure);
    }

    public void Pause()
    {
        lock (_gate)
        {
            if (!_speaking || _paused || _synthesizer is null) return;
            _paused = true;
            _synthesizer.Pause();
        }
    }

    public void Resume()
    {
        lock (_gate)
        {
            if (!_speaking || !_paused || _synthesizer is null) return;
            _paused = false;
            _synthesizer.Resume();
        }
    }

    public void Stop()
    {
        lock (_gate)
        {
            // Forgetting the prompt first makes the completion of the cancelled one a stale event.
            _current = null;
            _speaking = false;
            if (_synthesizer is null) return;
            _synthesizer.SpeakAsyncCancelAll();
            // A synthesizer left paused would hold the next read silent too.
            if (_paused) _synthesizer.Resume();
            _paused = false;
        }
    }

    /// <summary>The system voice cannot jump inside what it is saying; the reader speaks again instead.</summary>
    public bool Seek(int globalOffset) => false;

    public void Dispose()
    {
        Stop();
        SpeechSynthesizer? synthesizer;
        lock (_gate)
        {
            synthesizer = _synthesizer;
            _synthesizer = null;
        }
        synthesizer?.Dispose();
    }

    /// <summary>
    /// Sets the voice and rate for a run on a synthesizer: the run's voice when it is installed,
    /// else a voice for its script, and the reading speed as the platform's rate.
    /// </summary>
    internal static void Prepare(SpeechSynthesizer synthesizer, SpeechRun run, float rate)
    {
        synthesizer.Rate = SapiSpeechRate.RateForSetting(rate);
        if (WindowsVoiceCatalog.VoiceNameFor(run, synthesizer.GetInstalledVoices()) is { } voice
            && synthesizer.Voice?.Name != voice)
            synthesizer.SelectVoice(voice);
    }

    private void SpeakCurrentLocked()
    {
        var synthesizer = _synthesizer ??= Create();
        var run = _runs[_index];
        Prepare(synthesizer, run, _rate);
        _current = synthesizer.SpeakAsync(run.Text);
    }

    private SpeechSynthesizer Create()
    {
        var synthesizer = new SpeechSynthesizer();
        synthesizer.SetOutputToDefaultAudioDevice();
        synthesizer.SpeakStarted += OnStarted;
        synthesizer.SpeakProgress += OnProgress;
        synthesizer.SpeakCompleted += OnCompleted;
        return synthesizer;
    }

    private void OnStarted(object? sender, SpeakStartedEventArgs e)
    {
        lock (_gate)
        {
            // Only the first run of a read announces that the audio has begun.
            if (!ReferenceEquals(e.Prompt, _current) || _announced) return;
            _announced = true;
        }
        OnSpeechStarted?.Invoke();
    }

    private void OnProgress(object? sender, SpeakProgressEventArgs e)
    {
        TextRange word;
        lock (_gate)
        {
            if (!ReferenceEquals(e.Prompt, _current)) return;
            word = new TextRange(_runs[_index].GlobalOffset + e.CharacterPosition, e.CharacterCount);
        }
        OnWordBoundary?.Invoke(word, e.AudioPosition.TotalSeconds);
    }

    private void OnCompleted(object? sender, SpeakCompletedEventArgs e)
    {
        string? error = null;
        bool finished = false;
        lock (_gate)
        {
            if (!ReferenceEquals(e.Prompt, _current) || e.Cancelled) return;
            if (e.Error is { } failure)
            {
                error = failure.Message;
            }
            else if (_index + 1 < _runs.Count)
            {
                _index++;
                try
                {
                    SpeakCurrentLocked();
                    return;
                }
                catch (Exception ex) when (ex is InvalidOperationException or ArgumentException
                                               or System.Runtime.InteropServices.COMException)
                {
                    error = ex.Message;
                }
            }
            else
            {
                finished = true;
            }
            _current = null;
            _speaking = false;
        }
        if (error is not null) OnError?.Invoke(error);
        else if (finished) OnFinish?.Invoke();
    }
}
