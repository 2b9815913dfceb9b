/*
 * Registers the program's global shortcuts with Windows and calls the coordinator's handler when
 * one is pressed. Each pass of Update drops the previous registrations and registers the chords it
 * is given, plus the keypad's bare function key for each action that has one, and keeps the
 * refusals Windows gave. The dictation chord is registered on its own, because it is held rather
 * than pressed: its key-down and key-up both reach the caller. Windows reports only the press, so
 * a short timer watches the key until it is let go, and every press and release is also passed to
 * OnObserved for the tour and the key helper. Registrations belong to a hidden message-only window
 * on the UI thread, made at the first registration.
 */
using System.Runtime.InteropServices;
using System.Windows.Interop;
using System.Windows.Threading;
using LorvoLix.Core.Settings;

namespace LorvoLix.App.Platform;

/// <summary>The global hotkeys, through RegisterHotKey.</summary>
public sealed class WindowsHotkeyManager : IDisposable
{
    private const int WmHotkey = 0x0312;
    private const uint ModNoRepeat = 0x4000;
    private const int HwndMessage = -3;
    private static readonly TimeSpan ReleasePoll = TimeSpan.FromMilliseconds(30);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool RegisterHotKey(nint window, int id, uint modifiers, uint key);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool UnregisterHotKey(nint window, int id);

    [DllImport("user32.dll")]
    private static extern short GetAsyncKeyState(int key);

    /// <summary>One registered chord: the action it runs and whether it is the keypad's key.</summary>
    private sealed record Registration(HotkeyAction Action, Hotkey Chord, bool Keypad, Action Pressed, Action? Released);

    private readonly Dictionary<int, Registration> _registered = [];
    private readonly List<HotkeyRefusal> _failures = [];
    private HwndSource? _window;
    private int _nextId = 1;
    private int? _dictationId;
    /// <summary>The keys being watched for their release, by registration id.</summary>
    private readonly Dictionary<int, DispatcherTimer> _releaseWatches = [];
    private bool _disposed;

    public Action? OnFullScreen { get; set; }
    public Action? OnRegion { get; set; }
    public Action? OnTranslate { get; set; }
    public Action? OnReadText { get; set; }
    public Action? OnPause { get; set; }
    public Action? OnSummarize { get; set; }
    public Action? OnProofread { get; set; }

    /// <summary>
    /// Every press (true) and release (false) of a registered chord, with the action and the
    /// virtual key, after the action's own handler has run.
    /// </summary>
    public Action<HotkeyAction, uint, bool>? OnObserved { get; set; }

    /// <summary>The chords Windows refused in the last Update pass, keypad keys included.</summary>
    public IReadOnlyList<HotkeyRefusal> LastRegistrationFailures => _failures;

    /// <summary>The dictation chord's refusal from the last UpdateDictation, or null.</summary>
    public HotkeyRefusal? LastDictationRefusal { get; private set; }

    /// <summary>
    /// Registers these chords in place of the previous pass's. A null chord is left unregistered:
    /// read-selected-text is null without the subscription that includes it.
    /// </summary>
    public void Update(Hotkey fullScreen, Hotkey region, Hotkey translate, Hotkey? readText,
        Hotkey pause, Hotkey summarize, Hotkey proofread)
    {
        if (_disposed) return;
        foreach (var id in _registered.Keys.Where(id => id != _dictationId).ToList())
            Unregister(id);
        _failures.Clear();

        Add(HotkeyAction.FullScreen, fullScreen, () => OnFullScreen?.Invoke());
        Add(HotkeyAction.Region, region, () => OnRegion?.Invoke());
        Add(HotkeyAction.Translate, translate, () => OnTranslate?.Invoke());
        if (readText is { } chord) Add(HotkeyAction.ReadText, chord, () => OnReadText?.Invoke());
        Add(HotkeyAction.Pause, pause, () => OnPause?.Invoke());
        Add(HotkeyAction.Summarize, summarize, () => OnSummarize?.Invoke());
        Add(HotkeyAction.Proofread, proofread, () => OnProofread?.Invoke());
    }

    /// <summary>
    /// Registers the held dictation chord in place of the previous one, or none when
    /// <paramref name="chord"/> is null. <paramref name="down"/> runs on the press and
    /// <paramref name="up"/> once the key is let go.
    /// </summary>
    public void UpdateDictation(Hotkey? chord, Action down, Action up)
    {
        if (_disposed) return;
        if (_dictationId is { } previous) Unregister(previous);
        _dictationId = null;
        LastDictationRefusal = null;
        if (chord is not { Key: not 0 } dictate) return;

        var registration = new Registration(HotkeyAction.Dictate, dictate, false, down, up);
        if (TryRegister(registration, out var id, out var error))
            _dictationId = id;
        else
            LastDictationRefusal = Refusal(registration, error);
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        foreach (var watch in _releaseWatches.Values)
            watch.Stop();
        _releaseWatches.Clear();
        foreach (var id in _registered.Keys.ToList())
            Unregister(id);
        _window?.RemoveHook(OnMessage);
        _window?.Dispose();
        _window = null;
    }

    /// <summary>The action's chord, then its keypad key when that is a different one.</summary>
    private void Add(HotkeyAction action, Hotkey chord, Action pressed)
    {
        if (chord.Key != 0) Register(new Registration(action, chord, false, pressed, null));
        if (action.KeypadHotkey() is { } keypad && keypad != chord)
            Register(new Registration(action, keypad, true, pressed, null));
    }

    private void Register(Registration registration)
    {
        if (!TryRegister(registration, out _, out var error))
            _failures.Add(Refusal(registration, error));
    }

    private bool TryRegister(Registration registration, out int id, out int error)
    {
        id = _nextId++;
        var window = Window();
        if (RegisterHotKey(window, id, (uint)registration.Chord.Modifiers | ModNoRepeat, registration.Chord.Key))
        {
            _registered[id] = registration;
            error = 0;
            return true;
        }
        error = Marshal.GetLastWin32Error();
        return false;
    }

    private static HotkeyRefusal Refusal(Registration registration, int error) =>
        new(registration.Action, error == HotkeyRefusalMessage.AlreadyRegistered, registration.Chord, error,
            registration.Keypad);

    private void Unregister(int id)
    {
        if (_window is not null) UnregisterHotKey(_window.Handle, id);
        _registered.Remove(id);
    }

    /// <summary>The message-only window the registrations belong to, made on first use.</summary>
    private nint Window()
    {
        if (_window is null)
        {
            _window = new HwndSource(new HwndSourceParameters("LorvoLix hotkeys")
            {
                WindowStyle = 0,
                ParentWindow = new nint(HwndMessage),
            });
            _window.AddHook(OnMessage);
        }
        return _window.Handle;
    }

    private nint OnMessage(nint window, int message, nint wParam, nint lParam, ref bool handled)
    {
        if (message != WmHotkey || !_registered.TryGetValue(wParam.ToInt32(), out var registration))
            return 0;
        var id = wParam.ToInt32();
        handled = true;
        try
        {
            registration.Pressed();
        }
        catch (Exception error)
        {
            Diagnostics.Log($"[hotkeys] the {registration.Action} handler failed: {error}");
        }
        OnObserved?.Invoke(registration.Action, registration.Chord.Key, true);
        WatchRelease(id, registration);
        return 0;
    }

    /// <summary>
    /// Polls the pressed key until it is up, then reports the release; one watch per chord, so a
    /// held dictation key is still seen let go while another shortcut is pressed.
    /// </summary>
    private void WatchRelease(int id, Registration registration)
    {
        if (_releaseWatches.ContainsKey(id)) return;
        var watch = new DispatcherTimer(DispatcherPriority.Input) { Interval = ReleasePoll };
        watch.Tick += (_, _) =>
        {
            if ((GetAsyncKeyState((int)registration.Chord.Key) & 0x8000) != 0) return;
            watch.Stop();
            _releaseWatches.Remove(id);
            registration.Released?.Invoke();
            OnObserved?.Invoke(registration.Action, registration.Chord.Key, false);
        };
        _releaseWatches[id] = watch;
        watch.Start();
    }
}
