/*
 * Keeps one run of a named action at a time: a second press while the first is still asking or
 * working gets no guard and is dropped. The guard is released when disposed, once, however many
 * times Dispose is called.
 */
namespace LorvoLix.App;

/// <summary>A held claim on a named action.</summary>
internal sealed class ActionGuard : IDisposable
{
    private static readonly HashSet<string> Held = new(StringComparer.Ordinal);

    private readonly string _action;
    private bool _released;

    private ActionGuard(string action) => _action = action;

    /// <summary>The guard for <paramref name="action"/>, or null while another run holds it.</summary>
    public static ActionGuard? Enter(string action)
    {
        lock (Held)
        {
            return Held.Add(action) ? new ActionGuard(action) : null;
        }
    }

    public void Dispose()
    {
        lock (Held)
        {
            if (_released) return;
            _released = true;
            Held.Remove(_action);
        }
    }
}
