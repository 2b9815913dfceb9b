/*
 * Builds the rows of the shortcuts reminder from settings and tracks which rows to light while
 * keys are pressed. Make walks two fixed action lists in display order and turns each action into
 * a row holding its name, its chord, its key pieces and, when the keypad is connected, its keypad
 * button. ShortcutsReminderLights lights a row when its chord fires. KeyUp and Settle only mark
 * the row's key as up. Expire removes a row once its key is up and MinimumLit has passed.
 * NextExpiry tells the caller how long to wait before calling Expire again. Held modifiers are
 * tracked as a separate set, and Clear resets both.
 */
namespace LorvoLix.Core.ShortcutsReminder;

using LorvoLix.Core.Design;
using LorvoLix.Core.Localization;
using LorvoLix.Core.Settings;

/// <summary>
/// One row of the shortcuts reminder.
/// </summary>
/// <param name="Action">The row's action.</param>
/// <param name="Name">What it is. Already translated.</param>
/// <param name="Chord">What its current key is.</param>
/// <param name="Keys">The pieces the key is drawn from.</param>
/// <param name="KeypadButton">The keypad button standing in for it, if one is.</param>
public sealed record ShortcutsReminderRow(
	HotkeyAction Action,
	string Name,
	Hotkey Chord,
	IReadOnlyList<string> Keys,
	int? KeypadButton
);

/// <summary>
/// What the keyboard-shortcut reminder shows.
/// </summary>
/// <param name="Reading">Reading shortcuts, in this screen's order.</param>
/// <param name="Writing">Writing shortcuts, in this screen's order.</param>
public sealed record ShortcutsReminderContent(
	IReadOnlyList<ShortcutsReminderRow> Reading,
	IReadOnlyList<ShortcutsReminderRow> Writing
)
{
	/// <summary>
	/// The reading shortcuts, in this screen's order.
	/// </summary>
	public static readonly IReadOnlyList<HotkeyAction> ReadingActions =
	[
		HotkeyAction.FullScreen,
		HotkeyAction.Region,
		HotkeyAction.Translate,
		HotkeyAction.ReadText,
		HotkeyAction.Pause,
	];

	/// <summary>
	/// The writing shortcuts, in this screen's order.
	/// </summary>
	public static readonly IReadOnlyList<HotkeyAction> WritingActions =
	[
		HotkeyAction.Proofread,
		HotkeyAction.Summarize,
		HotkeyAction.Dictate,
	];

	/// <summary>
	/// Works out what the reminder should show.
	/// </summary>
	/// <param name="settings">Where the shortcuts are recorded.</param>
	/// <param name="keypadConnected">Whether the reader's keypad is connected.</param>
	/// <param name="includesReadText">
	/// Whether the screen this content is for has read text among its actions, so the row for it shows.
	/// </param>
	public static ShortcutsReminderContent Make(
		AppSettings settings, bool includesReadText = true, bool keypadConnected = false)
	{
		ArgumentNullException.ThrowIfNull(settings);

		// The chord comes from settings each time a row is built. The keypad button is looked up
		// only when keypadConnected is true and is null otherwise.
		ShortcutsReminderRow Row(HotkeyAction action)
		{
			var chord = HotkeyActions.Get(action, settings);
			return new(action, Name(action), chord, KrKeys.Of(chord),
				keypadConnected ? HotkeyActions.KeypadButton(action) : null);
		}

		// Only ReadText can be left out, and only when includesReadText is false. Writing always
		// lists all three actions. ToArray builds each list once here instead of rebuilding it on
		// every enumeration.
		return new(
			ReadingActions.Where(a => a != HotkeyAction.ReadText || includesReadText).Select(Row).ToArray(),
			WritingActions.Select(Row).ToArray());
	}

	/// <summary>
	/// All the rows, Reading then Writing.
	/// </summary>
	public IEnumerable<ShortcutsReminderRow> Rows => Reading.Concat(Writing);

	/// <summary>
	/// What an action is called.
	/// </summary>
	/// <param name="action">The action.</param>
	public static string Name(HotkeyAction action)
	{
		// Any action not listed here, Pause included, falls to the default and is named "Pause".
		return action switch
		{
			HotkeyAction.FullScreen => Loc.L("Full screen"),
			HotkeyAction.Region => Loc.L("Region"),
			HotkeyAction.ReadText => Loc.L("Selected text"),
			HotkeyAction.Translate => Loc.L("Translation"),
			HotkeyAction.Proofread => Loc.L("Proofreading"),
			HotkeyAction.Summarize => Loc.L("Summary"),
			HotkeyAction.Dictate => Loc.L("Dictation (hold)"),
			_ => Loc.L("Pause"),
		};
	}
}

/// <summary>
/// Which of the reminder's keys are down right now.
/// </summary>
public sealed class ShortcutsReminderLights
{
	/// <summary>
	/// How long a pressed key is shown even when it is tapped and released at once.
	/// Long enough to be seen.
	/// </summary>
	public static readonly TimeSpan MinimumLit = TimeSpan.FromSeconds(1.2);

	// A lit row, the key it waits on, and when it was lit.
	private sealed class LitRow
	{
		public LitRow(uint key, long since)
		{
			Key = key;
			Since = since;
		}

		/// <summary>
		/// This is the virtual key the row waits on. Several rows may share one key.
		/// </summary>
		public uint Key { get; }
		/// <summary>
		/// This is the clock reading in milliseconds at the moment the chord fired.
		/// </summary>
		public long Since { get; }
		/// <summary>
		/// KeyUp or Settle sets this. The row still stays lit until Expire also finds that the
		/// minimum has passed.
		/// </summary>
		public bool KeyIsUp { get; set; }
	}

	private readonly Func<long> _clock;
	/// <summary>
	/// Holds at most one entry per action, because firing again replaces the entry.
	/// </summary>
	private readonly Dictionary<HotkeyAction, LitRow> _lit = [];
	/// <summary>
	/// SetHeld and Clear replace this set with a new one rather than changing it in place.
	/// </summary>
	private HashSet<string> _held = new(StringComparer.Ordinal);

	/// <summary>
	/// Initialises the object.
	/// </summary>
	/// <param name="clock">The time in milliseconds. The tick count by default.</param>
	public ShortcutsReminderLights(Func<long>? clock = null)
	{
		// Environment.TickCount64 counts milliseconds since the system started, so it matches the
		// millisecond arithmetic in Expire.
		_clock = clock ?? (() => Environment.TickCount64);
	}

	/// <summary>
	/// The modifiers held right now, as the names they would be given.
	/// </summary>
	public IReadOnlySet<string> HeldKeys => _held;

	/// <summary>
	/// The rows lit right now, each by its own key.
	/// </summary>
	public IReadOnlyCollection<HotkeyAction> LitActions => _lit.Keys;

	/// <summary>
	/// Whether a row is lit right now.
	/// </summary>
	/// <param name="action">The row.</param>
	public bool IsLit(HotkeyAction action) => _lit.ContainsKey(action);

	/// <summary>
	/// A chord fired. Lights its own row.
	/// </summary>
	/// <param name="action">The action whose chord fired.</param>
	/// <param name="key">The key of the chord.</param>
	/// <returns>Whether the row was not lit already, so the display changes.</returns>
	public bool Fired(HotkeyAction action, uint key)
	{
		// Firing an already lit row still replaces it with a fresh time and with KeyIsUp false,
		// which restarts its minimum. In that case the method returns false because the row was
		// already lit.
		bool changed = !_lit.ContainsKey(action);
		_lit[action] = new LitRow(key, _clock());
		return changed;
	}

	/// <summary>
	/// A dictation key was released. Its row goes dark.
	/// </summary>
	/// <param name="action">The dictation action.</param>
	/// <returns>Whether the row was lit, so the display changes.</returns>
	public bool Released(HotkeyAction action)
	{
		// Unlike KeyUp, this removes the row at once and ignores MinimumLit.
		return _lit.Remove(action);
	}

	/// <summary>
	/// A key was released. The rows waiting on it go dark.
	/// </summary>
	/// <param name="key">The key released.</param>
	/// <returns>Whether any row went dark now rather than later.</returns>
	public bool KeyUp(uint key)
	{
		foreach (var row in _lit.Values.Where(r => r.Key == key))
			row.KeyIsUp = true;

		// The result reports only what Expire removed. A row that was marked up inside its minimum
		// stays lit, and the result is false.
		return Expire();
	}

	/// <summary>
	/// Goes dark every row whose key is not actually down, whatever the events reported.
	///
	/// The hook misses releases that happen while it is applying changes, so whether a key is
	/// down is asked of Windows.
	/// </summary>
	/// <param name="isDown">Whether a virtual key is down right now.</param>
	/// <returns>Whether any row went dark.</returns>
	public bool Settle(Func<uint, bool> isDown)
	{
		ArgumentNullException.ThrowIfNull(isDown);

		// isDown is called once for each lit row. Rows already marked up stay marked, even if
		// their key now reads as down.
		foreach (var row in _lit.Values.Where(r => !isDown(r.Key)))
			row.KeyIsUp = true;

		return Expire();
	}

	/// <summary>
	/// Takes out the rows whose keys came up and who have had their minimum.
	/// </summary>
	/// <returns>Whether any row was taken out.</returns>
	public bool Expire()
	{
		long now = _clock();
		// MinimumLit of 1.2 s gives 1200 ms.
		long min = (long)MinimumLit.TotalMilliseconds;

		// The keys are collected into an array before removal, because a dictionary cannot change
		// while it is being enumerated. For example, a row fired at 1000 with its key up at 1500
		// stays lit at 1500, since 500 is less than 1200. At 2200 the row is removed.
		var done = _lit
			.Where(p => p.Value.KeyIsUp && now - p.Value.Since >= min)
			.Select(p => p.Key)
			.ToArray();

		foreach (var action in done)
			_lit.Remove(action);

		return done.Length > 0;
	}

	/// <summary>
	/// How long until the next lit row is eligible to go out.
	/// </summary>
	public TimeSpan? NextExpiry
	{
		get
		{
			long now = _clock();
			long min = (long)MinimumLit.TotalMilliseconds;

			// Rows whose key is still down have no expiry and are skipped. Math.Max clamps overdue
			// rows to 0. For example, a row fired at 1000 gives 700 ms at 1500.
			var pending = _lit.Values
				.Where(r => r.KeyIsUp)
				.Select(r => Math.Max(0, r.Since + min - now))
				.ToArray();

			// Returns null when no row is waiting to go out, so there is nothing to schedule.
			return pending.Length == 0 ? null : TimeSpan.FromMilliseconds(pending.Min());
		}
	}

	/// <summary>
	/// Records which modifiers are held. Changing the set is what a display change is.
	/// </summary>
	/// <param name="modifiers">The modifiers.</param>
	/// <returns>Whether the set changed.</returns>
	public bool SetHeld(HotkeyModifiers modifiers)
	{
		var held = KeysOf(modifiers);
		// The sets are compared as sets with ordinal matching, so the order of the modifiers never
		// counts as a change.
		if (held.SetEquals(_held))
			return false;
		_held = held;
		return true;
	}

	/// <summary>
	/// Forgets everything, for when an edit ends or the window leaves the screen.
	/// </summary>
	/// <returns>Whether anything was lit or held at all.</returns>
	public bool Clear()
	{
		// This is measured before clearing, so the result reflects the state just before the
		// reset.
		bool had = _lit.Count > 0 || _held.Count > 0;
		_lit.Clear();
		_held = new HashSet<string>(StringComparer.Ordinal);
		return had;
	}

	/// <summary>
	/// The key strings held modifiers are drawn with.
	/// </summary>
	/// <param name="modifiers">The modifiers.</param>
	public static HashSet<string> KeysOf(HotkeyModifiers modifiers)
	{
		var keys = new HashSet<string>(StringComparer.Ordinal);
		// Each flag maps to one name on its own. Control with Shift gives {"Ctrl", "Shift"}, and
		// no flags give an empty set.
		if (modifiers.HasFlag(HotkeyModifiers.Control)) keys.Add("Ctrl");
		if (modifiers.HasFlag(HotkeyModifiers.Alt)) keys.Add("Alt");
		if (modifiers.HasFlag(HotkeyModifiers.Shift)) keys.Add("Shift");
		if (modifiers.HasFlag(HotkeyModifiers.Win)) keys.Add("Win");
		return keys;
	}
}
