/*
 * Follows the read in progress for the reading history: where it came from, the text it speaks
 * (text that grows is replaced, a further section is appended), how far the voice got and how long
 * the sound actually played. End hands back the FinishedRead and forgets it, so each read is
 * recorded once. Time spent preparing or paused does not count as listening.
 */
using LorvoLix.Core.Settings;

namespace LorvoLix.Core.History;

/// <summary>The one read being listened to, until it ends.</summary>
public sealed class ReadingHistoryTracker
{
    private readonly Func<DateTimeOffset> _now;
    private FinishedRead? _read;
    /// <summary>Where the current section starts in the tracked text; word offsets count from it.</summary>
    private int _base;
    private int? _spokenThrough;
    private double _listened;
    private DateTimeOffset? _playingSince;
    private bool _heard;

    public ReadingHistoryTracker(Func<DateTimeOffset>? now = null) => _now = now ?? (() => DateTimeOffset.Now);

    /// <summary>Whether a read is being followed.</summary>
    public bool IsTracking => _read is not null;

    /// <summary>Starts following a read. A read still followed is dropped: End it first to keep it.</summary>
    public void Begin(HistorySource source, TtsEngineKind engine, string? documentTitle = null, Guid? libraryEntryId = null)
    {
        _read = new FinishedRead
        {
            Kind = source.Kind,
            Text = source.SourceText ?? "",
            StartedAt = _now(),
            Engine = engine,
            SourceAppName = source.SourceAppName ?? "",
            SourceAppId = source.SourceAppId ?? "",
            DocumentTitle = documentTitle ?? "",
            LibraryEntryId = libraryEntryId,
        };
        _base = 0;
        _spokenThrough = null;
        _listened = 0;
        _playingSince = null;
        _heard = false;
    }

    /// <summary>
    /// The text being read now. Text that continues the current section replaces it; other text is
    /// a further section and is appended on its own line.
    /// </summary>
    public void TextChanged(string? text)
    {
        if (_read is null || string.IsNullOrWhiteSpace(text)) return;
        var section = _read.Text[_base..];
        if (text.StartsWith(section, StringComparison.Ordinal))
        {
            _read = _read with { Text = _read.Text[.._base] + text };
            return;
        }
        _base = _read.Text.Length == 0 ? 0 : _read.Text.Length + 1;
        _read = _read with { Text = _read.Text.Length == 0 ? text : _read.Text + "\n" + text };
    }

    /// <summary>The read's text grew while it was being spoken.</summary>
    public void TextGrew(string text) => TextChanged(text);

    /// <summary>The voice reached <paramref name="offset"/> in the current section.</summary>
    public void SpokenThrough(int offset)
    {
        if (_read is null) return;
        _spokenThrough = Math.Max(_spokenThrough ?? 0, _base + offset);
    }

    /// <summary>Sound started or resumed (true), or paused (false). Resuming counts only after sound was heard.</summary>
    public void Playing(bool playing)
    {
        if (_read is null) return;
        if (playing)
        {
            _heard = true;
            _playingSince ??= _now();
        }
        else if (_playingSince is { } since)
        {
            _listened += (_now() - since).TotalSeconds;
            _playingSince = null;
        }
    }

    /// <summary>Paused or resumed, as the session reports it; before any sound this changes nothing.</summary>
    public void Paused(bool paused)
    {
        if (_heard) Playing(!paused);
    }

    /// <summary>The read as it ended, or null when none was followed. The tracker then follows nothing.</summary>
    public FinishedRead? End()
    {
        if (_read is null) return null;
        Playing(false);
        var finished = _read with { ListenedSeconds = _listened, SpokenThroughOffset = _spokenThrough };
        _read = null;
        return finished;
    }
}
