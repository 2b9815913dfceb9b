/*
 * Builds and drives the notification-area icon and its context menu, turning each menu click into
 * a call to a callback the host assigns, and turning the host's calls back into menu and icon
 * state. Every public method sends its work through OnUi, so menu items are only touched on the
 * WPF dispatcher thread when one exists, and each method returns early once Dispose has run. Build
 * creates every row, maps it by TrayRow, and fills the strip in the order TrayMenuLayout.Entries
 * gives. StyleFor restyles the menu for the current theme and DPI and remakes the glyphs, the
 * header font and the recent-row images it owns. Update swaps among four preloaded status icons
 * and sets the tooltip and the pause and stop rows.
 */
using System.Drawing;
using System.Windows.Forms;
using LorvoLix.App.Platform;
using LorvoLix.App.UI.Kit;
using LorvoLix.Core.Library;
using LorvoLix.Core.Localization;
using LorvoLix.Core.Settings;
using LorvoLix.App.UI.Tray;
using LorvoLix.Core.Tray;

namespace LorvoLix.App.UI;

/// <summary>
/// The notification-area (system-tray) UI.
/// </summary>
/// <remarks>
/// Owns the tray icon, its context menu, and the status icon whose badge tracks
/// playback. Every event callback is supplied by the composition root, so this
/// class has no dependency on the speech engine or capture.
/// </remarks>
public sealed partial class AppTrayIcon : IDisposable
{


  /// <summary>
  /// Set once, inside Dispose; every entry point checks it inside OnUi, so a call that comes after
  /// Dispose, or one queued behind it on the dispatcher, changes nothing.
  /// </summary>
  private bool _disposed;

  /// <summary>Fires when the user asks to read the full screen.</summary>
  public Action? OnReadFullScreen { get; set; }

  /// <summary>Fires when the user asks to read a selected region.</summary>
  public Action? OnReadRegion { get; set; }

  /// <summary>Fires when the user asks to translate a selected region.</summary>
  public Action? OnTranslateRegion { get; set; }

  /// <summary>Fires when the user asks to read the text they have selected.</summary>
  public Action? OnReadSelection { get; set; }

  /// <summary>Fires when the user asks to summarize the selected text.</summary>
  public Action? OnSummarizeSelection { get; set; }

  /// <summary>Fires when the user asks to proofread the selected text.</summary>
  public Action? OnProofread { get; set; }

  /// <summary>Fires when the user toggles play and pause on the current reading.</summary>
  public Action? OnTogglePause { get; set; }

  /// <summary>Fires when the user stops the current reading.</summary>
  public Action? OnStop { get; set; }

  /// <summary>Fires when the user opens the settings window.</summary>
  public Action? OnOpenSettings { get; set; }

  /// <summary>Fires when the user opens the usage tour.</summary>
  public Action? OnOpenTour { get; set; }

  /// <summary>Fires when the user toggles the key helper.</summary>
  public Action? OnToggleKeyHelper { get; set; }

  /// <summary>
  /// Each caption calls Loc.L on every read rather than storing the text, so a row built later, or
  /// re-captioned as Update does with Pause and Resume, gets the string Loc returns at that moment.
  /// </summary>
  private static string FullScreenCaption => Loc.L("Read Full Screen");
  private static string RegionCaption => Loc.L("Read Region…");
  private static string TranslateCaption => Loc.L("Translate Region…");
  private static string ReadSelectionCaption => Loc.L("Read Selected Text");
  private static string SummarizeCaption => Loc.L("Summarize Selected Text");
  private static string ProofreadCaption => Loc.L("Proofread Selected Text");
  private static string PauseCaption => Loc.L("Pause");
  private static string ResumeCaption => Loc.L("Resume");
  private static string StopCaption => Loc.L("Stop Reading");
  private static string SettingsCaption => Loc.L("Settings…");
  private static string CheckForUpdatesCaption => Loc.L("Check for Updates…");
  private static string QuitCaption => Loc.L("Quit LorvoLix");
  private static string IdleTooltip => Loc.L("LorvoLix: reads your screen aloud");
  private static string ReadingTooltip => Loc.L("LorvoLix: reading");
  private static string PausedTooltip => Loc.L("LorvoLix: paused");

  /// <summary>Fires when the user checks for an update.</summary>
  public Action? OnCheckForUpdates { get; set; }

  /// <summary>Fires when the user quits the application.</summary>
  public Action? OnQuit { get; set; }

  /// <summary>Fires when the user asks to open a document.</summary>
  public Action? OnOpenDocument { get; set; }

  /// <summary>Fires when the user picks a recent document to open again.</summary>
  public Action<Guid>? OnOpenRecent { get; set; }

  /// <summary>Fires when the user clears the recent-documents list.</summary>
  public Action? OnClearRecents { get; set; }

  /// <summary>Fires when the user bookmarks, or removes the bookmark from, a recent document.</summary>
  public Action<Guid>? OnToggleStarRecent { get; set; }

  /// <summary>Fires when the user opens the library.</summary>
  public Action? OnOpenLibrary { get; set; }

  /// <summary>Fires when the user opens the main window.</summary>
  public Action? OnOpenMainWindow { get; set; }

  /// <summary>Fires when the user asks to save the current reading as an audio file.</summary>
  public Action? OnSaveAudio { get; set; }

  /// <summary>Fires when the user goes to the player.</summary>
  public Action<nint>? OnFocusPlayer { get; set; }

  /// <summary>Fires when the user asks for a subscription.</summary>
  public Action? OnSubscribe { get; set; }

  /// <summary>Fires when the user asks to choose a plan.</summary>
  public Action? OnChoosePlan { get; set; }

  /// <summary>
  /// Fires as the tray menu opens.
  /// </summary>
  public Action? OnMenuOpening { get; set; }

  /// <summary>
  /// The window to read from: the foreground window the user last used, which is
  /// where selected text and the screen content to capture come from.
  /// </summary>
  public IntPtr UserWindow() =>
    _foreground?.Capture() ?? IntPtr.Zero;

  /// <summary>Whether our own window — the player or the main window — was the window in front.</summary>
  public IntPtr OwnWindow() =>
    _foreground?.CaptureOwn() ?? ForegroundHistory.OwnInFront();

  /// <summary>Creates the tray icon and shows it in the notification area.</summary>
  public AppTrayIcon()
    : this(showInTray: true)
  {
  }

  /// <summary>
  /// Maps each layout row to its item; EntryItem looks rows up here while the strip is filled, and
  /// StyleFor and FreeGlyphs walk it to replace every row's glyph.
  /// </summary>
  private Dictionary<TrayRow, ToolStripMenuItem> _rows = [];
  /// <summary>
  /// The chord and keypad button shown beside each item, kept together so that setting one does not
  /// wipe out the other; StyleFor also hands these to TrayMenuStyle.Apply.
  /// </summary>
  private readonly Dictionary<ToolStripItem, TrayShortcut> _shortcuts = [];
  /// <summary>
  /// Images this class disposes: FreeGlyphs clears each row's Image before disposing the list, so
  /// no row is left pointing at a freed bitmap.
  /// </summary>
  private readonly List<Image> _glyphs = [];
  /// <summary>
  /// The star and blank images now on the recent rows; SetRecentImages swaps them out, and Dispose
  /// releases the final set.
  /// </summary>
  private readonly List<Image> _recentImages = [];
  /// <summary>
  /// Every header EntryItem made, so SetHeaderFont can move all of them to a new bold font before
  /// it disposes the old one.
  /// </summary>
  private readonly List<TrayHeaderItem> _headers = [];

  private NotifyIcon? _notifyIcon;
  private ContextMenuStrip? _menu;
  private ForegroundHistory? _foreground;
  /// <summary>
  /// The window captured by OnTrayMenuOpening, passed to OnFocusPlayer when "Go to the player" is
  /// clicked, so the handler sees the window that was in front when the menu opened, not the menu
  /// itself.
  /// </summary>
  private IntPtr _menuOpenedOver;

  private ToolStripMenuItem? _fullScreenItem;
  private ToolStripMenuItem? _regionItem;
  private ToolStripMenuItem? _translateItem;
  private ToolStripMenuItem? _readSelectionItem;
  private ToolStripMenuItem? _summarizeItem;
  private ToolStripMenuItem? _proofreadItem;
  private ToolStripMenuItem? _pauseItem;
  private ToolStripMenuItem? _stopItem;
  private ToolStripMenuItem? _focusPlayerItem;
  private ToolStripMenuItem? _openDocumentItem;
  private ToolStripMenuItem? _recentItem;
  private ToolStripMenuItem? _saveAudioItem;
  private ToolStripMenuItem? _libraryItem;
  private ToolStripMenuItem? _subscribeItem;
  private ToolStripMenuItem? _updateItem;
  private ToolStripSeparator? _subscribeSeparator;
  private ToolStripMenuItem? _settingsItem;
  private ToolStripMenuItem? _tourItem;
  private ToolStripMenuItem? _keyHelperItem;
  private ToolStripMenuItem? _quitItem;
  private ToolStripMenuItem? _openMainItem;
  private Font? _headerFont;
  /// <summary>
  /// The theme and DPI of the last styling pass; StyleFor skips its work when both still match. It
  /// starts as null, so the first call always styles.
  /// </summary>
  private KrThemeKind? _styledFor;
  private int _styledAtDpi;
  /// <summary>
  /// The glyph colour TrayMenuStyle.Apply last returned, used to render the recent-row image; until
  /// Apply runs, SystemColors.MenuText is used instead.
  /// </summary>
  private Color? _glyphColor;
  private bool _paused;
  /// <summary>
  /// A snapshot of the last list shown, compared by SetRecentDocuments so that an unchanged list
  /// does not rebuild the submenu.
  /// </summary>
  private RecentDocumentItem[]? _shownRecent;
  /// <summary>
  /// Save audio needs both flags: the row is enabled only when exporting is possible and no
  /// subscription block is in force, so each setter stores its own flag and both go through
  /// SaveAudioEnabled.
  /// </summary>
  private bool _canSaveAudio;
  private bool _subscriptionBlocked;
  private string? _trialLine;
  /// <summary>
  /// Reported by TrayStatusIcons.Load; Dispose frees the idle icon only when this is true, while
  /// the three badged icons are always freed.
  /// </summary>
  private bool _ownsIcon;
  private Icon? _idleIcon;
  private Icon? _readingIcon;
  private Icon? _pausedIcon;
  private Icon? _preparingIcon;

  /// <summary>
  /// Build runs through OnUi, so even a tray icon constructed on a worker thread creates its menu
  /// and NotifyIcon on the WPF dispatcher thread when an application is running.
  /// </summary>
  private AppTrayIcon(bool showInTray) =>
    OnUi(() => Build(showInTray));

  /// <summary>
  /// A tray icon that is built but not registered in the notification area
  /// (<see cref="NotifyIcon.Visible"/> is <see langword="false"/>): the
  /// context menu is then the only part the user can reach, and
  /// <see cref="UserWindow"/> is not tracked. Lets a test drive exactly the
  /// way a right-click does, without registering a real tray icon.
  /// </summary>
  public static AppTrayIcon ForPreview() =>
    new(showInTray: false);

  /// <summary>
  /// The context menu, for verifying how it fits on a real monitor.
  /// </summary>
  public ContextMenuStrip? Menu => _menu;

  /// <summary>
  /// Re-tints the menu for the current theme. The strip repaints its own chrome,
  /// but anything whose colour the application decided — the section headers, the
  /// status glyphs — would otherwise stay in the colours they were drawn in.
  /// </summary>
  public void ApplyTheme() =>
    OnUi(() => StyleFor(KrTheme.Current));

  /// <summary>Updates the tray status icon to reflect whether we are reading, paused, or preparing.</summary>
  /// <param name="isReading">Whether read-out-loud has work in progress — including work not yet speaking.</param>
  /// <param name="isPaused">Whether that work is paused; only meaningful while anything is in progress.</param>
  /// <param name="isPreparing">Whether that work has not begun to speak; only meaningful while anything is in progress.</param>
  public void Update(bool isReading, bool isPaused, bool isPreparing = false)
  {
    // Example: isReading true, isPreparing true and isPaused false leaves Pause disabled and Stop
    // enabled, shows the reading tooltip and shows the preparing icon.
    OnUi(() =>
    {
      if (_disposed)
      {
        return;
      }

      // Pause is only offered once speech has actually begun; Stop is offered through the whole
      // time work is in progress, preparing included.
      _pauseItem!.Enabled = isReading && !isPreparing;
      _stopItem!.Enabled = isReading;
      _paused = isPaused;
      _pauseItem.Text = isPaused ? ResumeCaption : PauseCaption;
      // The Pause row's glyph is refreshed right after _paused changes, so it matches the new
      // caption.
      SetGlyph(TrayRow.Pause);

      // A preview instance has no NotifyIcon, so only the menu rows above are updated.
      if (_notifyIcon is null)
      {
        return;
      }

      // The preparing state has no tooltip of its own: work that is not paused shows the reading
      // tooltip whether or not it has begun to speak.
      _notifyIcon.Text = !isReading ? IdleTooltip :
        isPaused ? PausedTooltip : ReadingTooltip;

      // Priority is fixed: idle when nothing is in progress, then preparing, then paused, then
      // reading, so a paused-while-preparing state still shows the preparing badge.
      var icon = !isReading ? _idleIcon :
        isPreparing ? _preparingIcon : isPaused ? _pausedIcon : _readingIcon;
      // The icon is only assigned when it differs by reference, so repeated calls with the same
      // state do not set the same icon on the tray again; a null badge leaves the current icon in
      // place.
      if (icon is not null && !ReferenceEquals(_notifyIcon.Icon, icon))
      {
        _notifyIcon.Icon = icon;
      }
    });
  }

  /// <summary>Shows the configured shortcut next to each action that has one.</summary>
  public void SetHotkeyHints(Hotkey fullScreen, Hotkey region, Hotkey translate)
  {
    OnUi(() =>
    {
      if (_disposed)
      {
        return;
      }

      // Each call replaces only the chord text; any keypad button already shown beside these rows
      // stays.
      SetChord(_fullScreenItem!, fullScreen);
      SetChord(_regionItem!, region);
      SetChord(_translateItem!, translate);
    });
  }

  /// <summary>Shows or hides the read-selection menu row and its current shortcut.</summary>
  public void SetReadSelection(bool visible, Hotkey hotkey)
  {
    OnUi(() =>
    {
      if (_disposed)
      {
        return;
      }

      // Hiding the row does not clear its shortcut; the chord is stored in either case, so showing
      // the row again later shows the current hotkey.
      _readSelectionItem!.Visible = visible;

      SetChord(_readSelectionItem, hotkey);
    });
  }

  /// <summary>Reflects on the key-helper menu row whether the window is shown.</summary>
  public void SetKeyHelperOn(bool on)
  {
    OnUi(() =>
    {
      if (_disposed)
      {
        return;
      }

      _keyHelperItem!.Checked = on;
    });
  }

  /// <summary>The key-helper row's text and whether it is ticked; for tests to inspect.</summary>
  internal (string Text, bool On) KeyHelperRow =>
    (_keyHelperItem!.Text ?? string.Empty, _keyHelperItem.Checked);

  /// <summary>Shows the configured shortcut next to the proofread menu row.</summary>
  public void SetProofreadHint(Hotkey hotkey)
  {
    OnUi(() =>
    {
      if (_disposed)
      {
        return;
      }

      SetChord(_proofreadItem!, hotkey);
    });
  }

  /// <summary>
  /// Prints the button each menu row is reached by next to the keyboard shortcuts, or
  /// clears every row when no keypad is connected. The row itself always runs the same
  /// action the button triggers.
  /// </summary>
  public void SetKeypadConnected(bool connected)
  {
    OnUi(() =>
    {
      if (_disposed)
      {
        return;
      }

      // Only the four rows in KeypadRows get a keypad number; every other row's shortcut text is
      // left as it is.
      foreach (var (row, action) in KeypadRows)
      {
        // A disconnected keypad gives null for every row, which removes the number from both the
        // shortcut text and the accessible description.
        var number = connected ? HotkeyActions.KeypadButton(action) : null;

        // The existing chord is kept and only the keypad button is replaced, so connecting or
        // disconnecting the keypad never loses the hotkey hint.
        ShowShortcut(row, Shortcut(row) with { KeypadButton = number });

        // The number is formatted with the invariant culture, so the digit matches the one printed
        // beside the shortcut in every locale.
        row.AccessibleDescription = number is { } n
          ? Loc.L("keypad button {0}", n.ToString(System.Globalization.CultureInfo.InvariantCulture))
          : null;
      }
    });
  }

  /// <summary>
  /// Builds a new array on every read, in a fixed order; KeypadNumbers and KeypadDescriptions
  /// report rows in this same order.
  /// </summary>
  private (ToolStripMenuItem, HotkeyAction)[] KeypadRows =>
  [
    (_fullScreenItem!, HotkeyAction.ReadFullScreen),
    (_regionItem!, HotkeyAction.ReadRegion),
    (_translateItem!, HotkeyAction.TranslateRegion),
    (_readSelectionItem!, HotkeyAction.ReadSelection),
  ];

  /// <summary>
  /// The digit prefixed to each menu row's shortcut while a keypad is connected, in order,
  /// with <see langword="null"/> for a row the keypad does not reach.
  /// </summary>
  internal IReadOnlyList<string?> KeypadNumbers =>
    KeypadRows.Select(row => Shortcut(row.Item1).KeypadButton is { } n
      ? n.ToString(System.Globalization.CultureInfo.InvariantCulture)
      : null).ToArray();

  /// <summary>
  /// An item that has never had a shortcut set gets the default value, so SetChord and
  /// SetKeypadConnected can start from it.
  /// </summary>
  private TrayShortcut Shortcut(ToolStripItem item) =>
    _shortcuts.TryGetValue(item, out var shortcut) ? shortcut : default;

  /// <summary>
  /// Reads the row's stored shortcut, replaces only its chord with the hotkey's display text
  /// wrapped by InterfaceDirection.Isolate, and stores it back through ShowShortcut.
  /// </summary>
  private void SetChord(ToolStripMenuItem item, Hotkey hotkey)
  {
    var shortcut = Shortcut(item);

    shortcut.Chord = InterfaceDirection.Isolate(hotkey.DisplayString);

    ShowShortcut(item, shortcut);
  }

  /// <summary>
  /// The dictionary entry is written before the text is displayed, so a later StyleFor pass sees
  /// the same shortcut the row shows.
  /// </summary>
  private void ShowShortcut(ToolStripMenuItem item, TrayShortcut shortcut)
  {
    _shortcuts[item] = shortcut;

    var display = shortcut.Display(InterfaceDirection.IsRightToLeft);

    item.ShortcutKeyDisplayString = display;
    // When Display gives null, meaning neither a chord nor a keypad button is left to show, the
    // shortcut column is switched off instead of left blank.
    item.ShowShortcutKeys = display is not null;
  }

  /// <summary>Shows or hides the "new version available" menu row.</summary>
  public void SetUpdatesAvailable(bool available)
  {
    OnUi(() =>
    {
      if (_disposed)
      {
        return;
      }

      _updateItem!.Visible = available;
    });
  }

  /// <summary>
  /// Enables or disables the reading and document actions, because no subscription or
  /// trial can supply them. The settings window stays openable.
  /// </summary>
  public void SetSubscriptionRequired(bool blocked)
  {
    // Blocking turns off every reading and document action, while settings, the tour, the key
    // helper, pause, stop, updates and quit keep their own state.
    OnUi(() =>
    {
      if (_disposed)
      {
        return;
      }

      _fullScreenItem!.Enabled = !blocked;
      _regionItem!.Enabled = !blocked;
      _translateItem!.Enabled = !blocked;
      _readSelectionItem!.Enabled = !blocked;
      _summarizeItem!.Enabled = !blocked;
      _proofreadItem!.Enabled = !blocked;
      _openDocumentItem!.Enabled = !blocked;
      _recentItem!.Enabled = !blocked;
      _libraryItem!.Enabled = !blocked;

      _subscriptionBlocked = blocked;

      _saveAudioItem!.Enabled = SaveAudioEnabled(_canSaveAudio, _subscriptionBlocked);

      // The subscribe row depends on the block as well as the trial line, so it is recomputed
      // whenever either of them changes.
      ApplySubscribeRow();
    });
  }

  /// <summary>Shows how much of the trial remains on the subscribe row, or clears the line.</summary>
  public void SetTrialStatus(string? line)
  {
    OnUi(() =>
    {
      if (_disposed)
      {
        return;
      }

      _trialLine = line;

      ApplySubscribeRow();
    });
  }

  /// <summary>
  /// What the subscribe row shows: choosing a plan once a trial has begun, subscribing
  /// before it, or nothing at all while a plan is active.
  /// </summary>
  private void ApplySubscribeRow()
  {
    // Examples: blocked shows "Subscribe to Keep Reading…"; not blocked with a trial line shows
    // that line followed by "Choose a Plan…"; not blocked with no trial line hides the row and its
    // separator.
    var choosing = !_subscriptionBlocked && _trialLine is not null;

    // The trial line is only used when choosing is true, and choosing requires it to be non-null,
    // which is why the null-forgiving operator holds.
    _subscribeItem!.Text = choosing
      ? Loc.L("{0} · Choose a Plan…", _trialLine!)
      : Loc.L("Subscribe to Keep Reading…");

    var visible = _subscriptionBlocked || choosing;

    _subscribeItem.Visible = visible;
    // The separator is shown and hidden together with the row, so it never appears without the row
    // beside it.
    _subscribeSeparator!.Visible = visible;
  }

  /// <summary>Shows the configured shortcut next to the summarize menu row.</summary>
  public void SetSummarizeHint(Hotkey hotkey)
  {
    OnUi(() =>
    {
      if (_disposed)
      {
        return;
      }

      SetChord(_summarizeItem!, hotkey);
    });
  }

  /// <summary>
  /// Shows the pause shortcut on the menu row, which is the toggle: while
  /// reading it pauses, and once paused it resumes.
  /// </summary>
  public void SetPauseHint(Hotkey hotkey)
  {
    // The stored chord stays on the row while Update changes its caption between Pause and Resume,
    // because Update only sets Text.
    OnUi(() =>
    {
      if (_disposed)
      {
        return;
      }

      SetChord(_pauseItem!, hotkey);
    });
  }

  /// <summary>Enables or disables the save-audio menu row.</summary>
  public void SetCanSaveAudio(bool can)
  {
    OnUi(() =>
    {
      if (_disposed)
      {
        return;
      }

      // The flag is kept because SetSubscriptionRequired recomputes the row from it later.
      _canSaveAudio = can;

      _saveAudioItem!.Enabled = SaveAudioEnabled(_canSaveAudio, _subscriptionBlocked);
    });
  }

  /// <summary>Shows or hides the "go to the player" row.</summary>
  public void SetPlayerShown(bool shown)
  {
    OnUi(() =>
    {
      if (_disposed)
      {
        return;
      }

      // Only the row's visibility changes; the window it focuses is the one captured when the menu
      // opened.
      _focusPlayerItem!.Visible = shown;
    });
  }

  /// <summary>
  /// Whether the save-audio actions are permitted by the engine and not by a lapsed
  /// subscription. Kept as one predicate, so the two cannot drift apart.
  /// </summary>
  internal static bool SaveAudioEnabled(bool canExport, bool subscriptionBlocked) =>
    canExport && !subscriptionBlocked;

  /// <summary>Whether the save-audio row is enabled; for tests to inspect.</summary>
  internal bool SaveAudioRowEnabled => _saveAudioItem!.Enabled;

  /// <summary>Whether the recent-documents row is offered.</summary>
  internal bool RecentMenuAvailable => _recentItem!.Available;

  /// <summary>
  /// The read-selection row's text, shortcut, and whether it is offered — what a UI test asserts.
  /// </summary>
  internal (string Text, string Shortcut, bool Available) ReadSelectionRow =>
    (_readSelectionItem!.Text ?? string.Empty, _readSelectionItem.ShortcutKeyDisplayString ?? string.Empty, _readSelectionItem.Available);

  /// <summary>
  /// Every entry of the menu in order, with whether it is offered — what a UI test asserts.
  /// </summary>
  internal IReadOnlyList<(string Text, bool Available)> MenuEntries =>
    [.. _menu!.Items.Cast<ToolStripItem>().Select(item =>
      (item is ToolStripSeparator ? "-" : item.AccessibilityObject.Name ?? string.Empty, item.Available))];

  /// <summary>Sets the file names shown as recently used documents, rebuilding the row only when the list has changed.</summary>
  public void SetRecentDocuments(IReadOnlyList<RecentDocumentItem> items)
  {
    OnUi(() =>
    {
      if (_disposed)
      {
        return;
      }

      // The new list is compared element by element, using the default equality of
      // RecentDocumentItem, with the last one shown; when they match, the submenu and its images
      // are left untouched and RecentRebuilds does not grow.
      if (_shownRecent is not null && _shownRecent.SequenceEqual(items))
      {
        return;
      }

      // A new array is stored, so a list the caller changes later cannot match the snapshot by
      // accident.
      _shownRecent = [.. items];

      RecentRebuilds++;

      // The old items are copied out before Clear, because Clear only removes them; each one is
      // then disposed explicitly.
      var previous = _recentItem!.DropDownItems.Cast<ToolStripItem>().ToArray();

      _recentItem.DropDownItems.Clear();
      foreach (var item in previous)
      {
        item.Dispose();
      }

      // An empty list gets one disabled placeholder row. SetRecentImages still runs so that the
      // previous star and blank images are released.
      if (items.Count == 0)
      {
        _recentItem.DropDownItems.Add(new ToolStripMenuItem(Loc.L("No recent documents")) { Enabled = false });
        SetRecentImages();
        return;
      }

      foreach (var item in items)
      {
        // The id is copied into a local for each item, so every row's click handler keeps its own
        // document id.
        var id = item.Id;
        // Each row opens with its title; ShowStarActions swaps in the bookmark caption while Shift
        // is held.
        var row = new ToolStripMenuItem(RecentCaption(item, false), null, (_, _) =>
        {
          // Shift with the menu open bookmarks or unbookmarks instead of opening.
          if ((Control.ModifierKeys & Keys.Shift) != 0)
          {
            OnToggleStarRecent?.Invoke(id);
          }
          else
          {
            OnOpenRecent?.Invoke(id);
          }
        })
        {
          // A document that cannot be reached stays in the list but disabled, so neither opening
          // it nor bookmarking it can be clicked.
          Enabled = item.IsReachable,
          Tag = item,
          // Each tooltip names what the Shift-click gesture does for this row.
          ToolTipText = item.IsStarred
            ? Loc.L("Shift-click to remove it from the Library")
            : Loc.L("Shift-click to add it to the Library"),

          // Each row names its own current state too, for users who cannot see a tooltip.
          AccessibleDescription = item.IsStarred ? Loc.L("In Library") : null,
        };

        _recentItem.DropDownItems.Add(row);
      }

      // "Clear List" sits after a separator and carries no RecentDocumentItem tag, so
      // SetRecentImages and ShowStarActions both pass over it.
      _recentItem.DropDownItems.Add(new ToolStripSeparator());
      _recentItem.DropDownItems.Add(new ToolStripMenuItem(Loc.L("Clear List"), null, (_, _) => OnClearRecents?.Invoke()));

      SetRecentImages();
    });
  }

  /// <summary>The caption a recent-document row shows — a bookmark action in star mode, its title otherwise.</summary>
  internal static string RecentCaption(RecentDocumentItem item, bool starMode)
  {
    // An empty Name falls back to Title; the fallback only affects the star-mode caption, because
    // open mode always shows Title.
    var name = item.Name.Length > 0 ? item.Name : item.Title;

    return starMode
      ? (item.IsStarred ? Loc.L("Remove “{0}” from Library", InterfaceDirection.Isolate(name)) : Loc.L("Add “{0}” to Library", InterfaceDirection.Isolate(name)))
      : item.Title;
  }

  private void SetRecentImages()
  {
    // The previous images are disposed only after every row has been given its new image, so no
    // row is ever drawn with an image that has already been freed.
    var previous = _recentImages.ToArray();

    _recentImages.Clear();

    // Only rows tagged with a document get an image; the placeholder and "Clear List" rows are
    // left untouched.
    var rows = _recentItem!.DropDownItems.OfType<ToolStripMenuItem>()
      .Where(row => row.Tag is RecentDocumentItem).ToArray();

    if (rows.Length != 0)
    {
      // The images are rendered at the menu's ImageScalingSize, so they follow the scaling the
      // current styling pass set.
      var size = _menu!.ImageScalingSize;
      var star = TrayMenuStyle.Render("\uE735", size, _glyphColor ?? SystemColors.MenuText);
      // The blank image is only made when the star rendered. If rendering fails, both are null and
      // every row ends up with no image at all, rather than a mix of blank and missing images.
      var blank = star is null ? null : TrayMenuStyle.Blank(size);

      foreach (var row in rows)
      {
        // Starred rows get the star and all others the blank image of the same size; every row of
        // one rebuild shares these two images.
        row.Image = row.Tag is RecentDocumentItem recent && recent.IsStarred ? star : blank;
      }

      if (star is not null)
      {
        _recentImages.Add(star);
      }

      if (blank is not null)
      {
        _recentImages.Add(blank);
      }
    }

    foreach (var image in previous)
    {
      image.Dispose();
    }
  }

  /// <summary>Switches the recent rows between opening a document and bookmarking it — called when Shift is pressed or released with the menu open.</summary>
  private void ShowStarActions(bool starMode)
  {
    // Only rows tagged with a document are re-captioned; the placeholder and "Clear List" keep
    // their text.
    foreach (var row in _recentItem!.DropDownItems.OfType<ToolStripMenuItem>())
    {
      if (row.Tag is RecentDocumentItem item)row.Text = RecentCaption(item, starMode);
    }
  }

  /// <summary>The recent rows' texts and enabled states — what a UI test asserts, since a tray menu is not in the automation tree.</summary>
  internal IReadOnlyList<(string Text, bool Enabled)> RecentRows =>
    [.. _recentItem!.DropDownItems.OfType<ToolStripMenuItem>().Select(item => (item.Text ?? string.Empty, item.Enabled))];

  /// <summary>Each recent row's accessible description — what a UI test asserts, since the star itself is not exposed to UIA.</summary>
  internal IReadOnlyList<string?> RecentRowDescriptions =>
    [.. _recentItem!.DropDownItems.OfType<ToolStripMenuItem>().Select(item => item.AccessibleDescription)];

  /// <summary>Each keypad-connected row's accessible description — what a UI test asserts, since a tray menu is not in the automation tree.</summary>
  internal IReadOnlyList<string?> KeypadDescriptions =>
    [.. KeypadRows.Select(row => row.Item1.AccessibleDescription)];

  /// <summary>How many times the recent row was rebuilt — what a UI test asserts, so the rebuild stays lazy.</summary>
  internal int RecentRebuilds { get; private set; }

  /// <summary>Releases the tray icon and its menu.</summary>
  public void Dispose()
  {
    // The whole teardown runs on the UI thread. A second call returns at the flag, so nothing is
    // disposed twice.
    OnUi(() =>
    {
      if (_disposed)
      {
        return;
      }

      _disposed = true;

      // The theme handler is unhooked first, so a theme change during or after teardown cannot
      // restyle a menu that has been disposed.
      KrTheme.Changed -= OnThemeChanged;

      if (_notifyIcon is not null)
      {
        _notifyIcon.MouseClick -= OnTrayMouseClick;
        // The icon is hidden before it is disposed, which removes it from the notification area
        // right away.
        _notifyIcon.Visible = false;
        _notifyIcon.Dispose();
      }

      _readingIcon?.Dispose();
      _pausedIcon?.Dispose();
      _preparingIcon?.Dispose();

      // The badged icons are always made by this class and so are always freed. The idle icon is
      // freed only if Load reported that it is owned here.
      if (_ownsIcon)
      {
        _idleIcon?.Dispose();
      }

      _menu!.Dispose();

      // Freeing the glyphs after the menu clears each row's Image and Tag first, then disposes the
      // images in _glyphs.
      FreeGlyphs();

      foreach (var image in _recentImages)
      {
        image.Dispose();
      }

      _recentImages.Clear();

      _headerFont?.Dispose();
      _headerFont = null;

      _foreground?.Dispose();
    });
  }

  private void Build(bool showInTray)
  {
    // The state each row starts in is set here: read selection, the player row, the update row and
    // the subscribe row start hidden, and pause, stop and save audio start disabled, until the
    // host's setters change them.
    _openMainItem = MenuItem(Loc.L("Open LorvoLix"), () => OnOpenMainWindow?.Invoke());
    _fullScreenItem = MenuItem(FullScreenCaption, () => OnReadFullScreen?.Invoke());
    _regionItem = MenuItem(RegionCaption, () => OnReadRegion?.Invoke());
    _translateItem = MenuItem(TranslateCaption, () => OnTranslateRegion?.Invoke());
    _readSelectionItem = MenuItem(ReadSelectionCaption, () => OnReadSelection?.Invoke());

    _readSelectionItem.Visible = false;

    _summarizeItem = MenuItem(SummarizeCaption, () => OnSummarizeSelection?.Invoke());
    _proofreadItem = MenuItem(ProofreadCaption, () => OnProofread?.Invoke());
    _pauseItem = MenuItem(PauseCaption, () => OnTogglePause?.Invoke());
    _pauseItem.Enabled = false;
    _stopItem = MenuItem(StopCaption, () => OnStop?.Invoke());
    _stopItem.Enabled = false;
    _focusPlayerItem = MenuItem(Loc.L("Go to the player"), () => OnFocusPlayer?.Invoke(_menuOpenedOver));
    _focusPlayerItem.Visible = false;
    _settingsItem = MenuItem(SettingsCaption, () => OnOpenSettings?.Invoke());
    _tourItem = MenuItem(Loc.L("Usage Tour…"), () => OnOpenTour?.Invoke());
    _keyHelperItem = MenuItem(Loc.L("Key Helper"), () => OnToggleKeyHelper?.Invoke());
    _updateItem = MenuItem(CheckForUpdatesCaption, () => OnCheckForUpdates?.Invoke());
    _updateItem.Visible = false;
    _quitItem = MenuItem(QuitCaption, () => OnQuit?.Invoke());
    _openDocumentItem = MenuItem(Loc.L("Open Document…"), () => OnOpenDocument?.Invoke());
    _recentItem = new ToolStripMenuItem(Loc.L("Recent Documents"));
    _recentItem.DropDownItems.Add(new ToolStripMenuItem(Loc.L("No recent documents")) { Enabled = false });

    // Without this, ToolTipText is set and never shown.
    ((ToolStrip)_recentItem.DropDown).ShowItemToolTips = true;

    // Shift is read from the keyboard rather than from the items: the menu paints in a
    // top-level window that never activates, so no item ever receives the keystrokes.
    _recentItem.DropDownOpening += (_, _) => ShowStarActions((Control.ModifierKeys & Keys.Shift) != 0);
    // Pressing and releasing Shift while the submenu is open switches the captions live; Closed
    // resets them, so the next opening does not start in star mode.
    _recentItem.DropDown.KeyDown += (_, e) => { if (e.KeyCode is Keys.ShiftKey) ShowStarActions(true); };
    _recentItem.DropDown.KeyUp += (_, e) => { if (e.KeyCode is Keys.ShiftKey) ShowStarActions(false); };
    _recentItem.DropDown.Closed += (_, _) => ShowStarActions(false);
    _saveAudioItem = MenuItem(Loc.L("Save Reading as Audio…"), () => OnSaveAudio?.Invoke());
    _saveAudioItem.Enabled = false;
    _libraryItem = MenuItem(Loc.L("Library…"), () => OnOpenLibrary?.Invoke());
    // The handler checks the same condition as ApplySubscribeRow when it is clicked, so the action
    // always matches the caption shown: choosing a plan during a trial, subscribing otherwise.
    _subscribeItem = MenuItem(Loc.L("Subscribe to Keep Reading…"), () =>
      (!_subscriptionBlocked && _trialLine is not null ? OnChoosePlan : OnSubscribe)?.Invoke());
    _subscribeItem.Visible = false;
    _subscribeSeparator = new ToolStripSeparator { Visible = false };

    // _rows must be filled before the strip is, because EntryItem looks up every Row entry here,
    // and a layout row missing from this map throws while the menu is built.
    _rows = new Dictionary<TrayRow, ToolStripMenuItem>
    {
      [TrayRow.OpenMain] = _openMainItem,
      [TrayRow.Subscribe] = _subscribeItem,
      [TrayRow.FullScreen] = _fullScreenItem,
      [TrayRow.Region] = _regionItem,
      [TrayRow.Translate] = _translateItem,
      [TrayRow.ReadSelection] = _readSelectionItem,
      [TrayRow.Summarize] = _summarizeItem,
      [TrayRow.Proofread] = _proofreadItem,
      [TrayRow.OpenDocument] = _openDocumentItem,
      [TrayRow.Recent] = _recentItem,
      [TrayRow.SaveAudio] = _saveAudioItem,
      [TrayRow.Library] = _libraryItem,
      [TrayRow.Pause] = _pauseItem,
      [TrayRow.Stop] = _stopItem,
      [TrayRow.FocusPlayer] = _focusPlayerItem,
      [TrayRow.Settings] = _settingsItem,
      [TrayRow.Tour] = _tourItem,
      [TrayRow.KeyHelper] = _keyHelperItem,
      [TrayRow.CheckForUpdate] = _updateItem,
      [TrayRow.Quit] = _quitItem,
    };

    // The strip's direction is fixed from InterfaceDirection when the menu is built;
    // TrayMenuStyle.Apply is also given the current direction on each restyle.
    _menu = new ContextMenuStrip
    {
      RightToLeft = InterfaceDirection.IsRightToLeft ? RightToLeft.Yes : RightToLeft.No,
    };
    _menu.Items.AddRange(TrayMenuLayout.Entries.Select(EntryItem).ToArray());

    // The foreground window is tracked only while the icon is in the tray.
    if (showInTray)
    {
      // A preview instance never creates the history, so UserWindow returns IntPtr.Zero and
      // OwnWindow falls back to ForegroundHistory.OwnInFront.
      _foreground = new ForegroundHistory();
    }

    _menu.Opening += OnTrayMenuOpening;
    // Opening, Opened and DPI changes all call StyleFor; its theme-and-DPI guard makes the
    // repeated calls cheap when nothing has changed.
    _menu.Opened += (_, _) => StyleFor(KrTheme.Current);
    _menu.DpiChangedAfterParent += (_, _) => StyleFor(KrTheme.Current);

    // The menu is styled for the application's own theme rather than left to follow
    // the foreground application's.
    StyleFor(KrTheme.Current);

    KrTheme.Changed += OnThemeChanged;

    // All three badged icons are drawn from the loaded icon once, here, so that Update only has to
    // swap references.
    var icon = TrayStatusIcons.Load(out _ownsIcon);
    _idleIcon = icon;
    _readingIcon = TrayStatusIcons.WithBadge(icon, TrayBadge.Reading);
    _pausedIcon = TrayStatusIcons.WithBadge(icon, TrayBadge.Paused);
    _preparingIcon = TrayStatusIcons.WithBadge(icon, TrayBadge.Preparing);

    // In preview mode the method stops after the menu and icons are built, so no tray icon is
    // registered and no click handler is hooked.
    if (!showInTray)
    {
      return;
    }

    _notifyIcon = new NotifyIcon
    {
      Icon = icon,
      Text = IdleTooltip,
      Visible = true,
      ContextMenuStrip = _menu,
    };

    // Right-click opens the menu through ContextMenuStrip; this handler makes a left click open it
    // too.
    _notifyIcon.MouseClick += OnTrayMouseClick;
  }

  /// <summary>The menu item a layout entry places — a known row's item, a header's, or a divider.</summary>
  private ToolStripItem EntryItem(TrayEntry entry) => entry.Kind switch
  {
    TrayEntryKind.Row => _rows[entry.Row!.Value],
    TrayEntryKind.Header => Header(Loc.L(entry.HeaderKey!)),

    // The one divider whose visibility a row decides for the whole group: the
    // subscribe row and the rows behind it share it, so that neither a blocked
    // menu nor a choose-a-plan menu leaves a stray line.
    _ when entry.Row == TrayRow.Subscribe => _subscribeSeparator!,
    _ => new ToolStripSeparator(),
  };

  /// <summary>A bold, non-activatable group title.</summary>
  private TrayHeaderItem Header(string text)
  {
    // Each header is recorded so that SetHeaderFont can reach it when the font is remade.
    var header = new TrayHeaderItem(text);
    _headers.Add(header);
    return header;
  }

  private void OnThemeChanged(object? sender, EventArgs e) =>
    StyleFor(KrTheme.Current);
  /// <summary>
  /// Example: the menu moves from a 96 DPI monitor to a 144 DPI one under the same theme; Apply is
  /// skipped, but the header font, the row glyphs and the recent images are all remade at the new
  /// size.
  /// </summary>
  private void StyleFor(KrThemeKind theme)
  {
    if (_disposed)
    {
      return;
    }

    var dpi = _menu!.DeviceDpi;

    if (_styledFor == theme && _styledAtDpi == dpi)
    {
      return;
    }

    // TrayMenuStyle.Apply runs only when the theme changes; a DPI-only change keeps the current
    // _glyphColor and colouring.
    if (_styledFor != theme)
    {
      _glyphColor = TrayMenuStyle.Apply(
        _menu,
        [_recentItem!.DropDown],
        theme,
        item => _shortcuts.TryGetValue(item, out var shortcut) ? shortcut : null,
        InterfaceDirection.IsRightToLeft);
    }

    // Both fields are recorded before the images are remade, so a call made from inside this pass
    // finds them matching and returns early.
    _styledFor = theme;
    _styledAtDpi = dpi;

    SetHeaderFont();
    // Old glyphs are released before any row gets a new one, since SetGlyph runs for every row
    // just after.
    FreeGlyphs();

    foreach (var row in _rows.Keys)
    {
      SetGlyph(row);
    }

    SetRecentImages();
  }

  private void SetHeaderFont()
  {
    // The new font is made from the menu's current font, then set on every header; only after that
    // is the old one disposed, so no header is left on a freed font.
    var previous = _headerFont;

    _headerFont = new Font(_menu!.Font, FontStyle.Bold);

    foreach (var header in _headers)
    {
      header.Font = _headerFont;
    }

    previous?.Dispose();
  }

  /// <summary>
  /// The Tag of every mapped row is cleared along with its Image; this includes the Recent parent
  /// row, but not the document rows inside its submenu.
  /// </summary>
  private void FreeGlyphs()
  {
    foreach (var item in _rows.Values)
    {
      item.Image = null;
      item.Tag = null;
    }

    foreach (var glyph in _glyphs)
    {
      glyph.Dispose();
    }

    _glyphs.Clear();
  }

  private void OnTrayMouseClick(object? sender, MouseEventArgs e)
  {
    if (_disposed)
    {
      return;
    }

    // Only the left button is handled here; a right click is left to the NotifyIcon's own
    // context-menu handling, so the menu does not open twice.
    if (e.Button is not MouseButtons.Left)
    {
      return;
    }

    // The menu opens at the cursor, which is also what raises Opening and its foreground capture.
    _menu!.Show(Cursor.Position);
  }

  private static ToolStripMenuItem MenuItem(string text, Action onClick)
  {
    var item = new ToolStripMenuItem(text);

    item.Click += (_, _) => onClick();

    return item;
  }

  /// <summary>
  /// With no WPF application running, or when already on its dispatcher thread, the action runs
  /// inline; otherwise Invoke blocks the caller until the UI thread has run it.
  /// </summary>
  private static void OnUi(Action action)
  {
    var dispatcher = System.Windows.Application.Current?.Dispatcher;

    if (dispatcher is null || dispatcher.CheckAccess())
    {
      action();
      return;
    }

    dispatcher.Invoke(action);
  }

  private void OnTrayMenuOpening(object? sender, System.ComponentModel.CancelEventArgs e)
  {
    // The foreground window is captured as the menu opens, which is before any row is clicked, and
    // stays until the next opening; in preview mode it is IntPtr.Zero.
    _menuOpenedOver = _foreground?.Capture() ?? IntPtr.Zero;

    StyleFor(KrTheme.Current);

    // The host's callback runs last, after the menu has been styled, so any changes it makes to
    // the rows are not undone by this pass.
    OnMenuOpening?.Invoke();
  }
}
