/*
 * Lets one error notice show at a time and holds back immediate repeats. TryOpen returns true only
 * when no notice is open and the message is not a repeat of the last shown one within RepeatWindow
 * of Close. Every refusal increments Folded. The caller must call Close when its notice goes away,
 * or every later error is folded.
 */
namespace LorvoLix.Core.Reader;

/// <summary>
/// Decides whether a reading error may raise a notice, and counts the ones it folds.
///
/// <para>
/// While a notice is open, every further error is folded into it. After it closes, the same
/// message is folded as well for <see cref="RepeatWindow"/>.
/// </para>
/// </summary>
public sealed class ErrorNoticeGate
{
    /// <summary>A repeat arriving this soon after a notice closed is one happening, not a spree.</summary>
    public static readonly TimeSpan RepeatWindow = TimeSpan.FromSeconds(2);

    readonly Func<DateTime> _now;
    bool _open;
    string? _lastMessage;
    DateTime _closedAt = DateTime.MinValue;

    /// <summary>
    /// The clock defaults to UTC now; TryOpen and Close both read this same clock.
    /// </summary>
    public ErrorNoticeGate(Func<DateTime>? now = null) => _now = now ?? (() => DateTime.UtcNow);

    /// <summary>Errors raised while a notice was open or just closed.</summary>
    public int Folded { get; private set; }

    public bool IsOpen => _open;

    public bool TryOpen(string message)
    {
        // The && binds tighter than ||, so an open notice always folds. Otherwise only an
        // identical message within two seconds of Close folds: closed at 10:00:00, the same text
        // at 10:00:01 folds and at 10:00:03 opens. A different message opens at once.
        if (_open || string.Equals(message, _lastMessage, StringComparison.Ordinal) &&
            _now() - _closedAt < RepeatWindow)
        {
            Folded++;
            return false;
        }

        _open = true;
        _lastMessage = message;
        return true;
    }

    public void Close()
    {
        _open = false;
        _closedAt = _now();
    }
}
