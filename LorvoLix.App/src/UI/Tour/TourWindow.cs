/*
 * Runs the guided tour as an ordinary window built around a TourModel. The model raises Changed,
 * Celebrate and Finished, and the window responds by rebuilding three regions: a top bar showing
 * chapter progress, a page body from TourPages, and a footer with the narration toggle and
 * navigation buttons. A step change replaces the whole page and announces its heading to screen
 * readers, while other changes refresh the page in place and rebuild only the footer. Outside
 * callers first ask whether the window counts as in front. They then read the focused practice
 * box's selection or the screen card's bounds, or get delegates that type dictation or apply a
 * proofread into the right box and post the matching event back to the model.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using LorvoLix.App.Platform;
using LorvoLix.App.UI.Kit;
using LorvoLix.App.UI.Setup;
using LorvoLix.Core.Design;
using LorvoLix.Core.Localization;
using LorvoLix.Core.Models;
using LorvoLix.Core.Settings;
using LorvoLix.Core.Tour;

namespace LorvoLix.App.UI.Tour;

/// <summary>The tour proper. A normal window, not a modal dialog — the rule this feature
/// exists to teach is that you keep using the screen while it runs.</summary>
public sealed class TourWindow : Window
{
    /// <summary>
    /// Creates the three fixed regions before BuildRoot docks them, subscribes to the model and
    /// wires the window lifetime. The model is not started here; Present starts it the first time
    /// the window appears.
    /// </summary>
    public TourWindow(TourHost host, Core.Tour.TourStateStore store, TourStep startingAt = TourStep.Welcome,
                      ITourNarrator narrator = null)
    {
        Model = new TourModel(host, store, narrator, startingAt);
        Title = Loc.L("LorvoLix Tour");
        Width = 980;
        Height = 660;
        ResizeMode = ResizeMode.CanMinimize;
        ShowInTaskbar = true;
        Topmost = false;
        WindowStartupLocation = WindowStartupLocation.Manual;
        UseLayoutRounding = true;

        _topBar = new ContentControl { Focusable = false };
        _body = new Grid { ClipToBounds = true };
        _footer = new ContentControl { Focusable = false };

        KrMaterials.Follow(this, KrBackdrop.Mica, Rebuild);
        BuildRoot();

        Model.Changed += OnModelChanged;
        Model.Celebrate += OnCelebrate;
        // A snapshot host gets no key watch, so _keyWatch stays null and both ShortcutUsed and the
        // Closed handler skip it through null-conditional calls.
        if (!host.IsSnapshot)
        {
            _keyWatch = new(this);
        }
        // Close is queued on the dispatcher rather than called inline, so closing, which stops the
        // model, runs after this Finished handler has returned.
        Model.Finished += () =>
        {
            Dispatcher.BeginInvoke(Close);
        };

        // The native handle exists only from SourceInitialized on. It is kept so that the same
        // handle can be removed from CapturableWindows on Closed.
        SourceInitialized += (_, _) =>
        {
            _handle = new WindowInteropHelper(this).Handle;
            CapturableWindows.Include(_handle);
        };
        // Deactivation starts the grace period that IsInFront measures. Reactivation resets it to
        // MinValue, which is always far outside that period.
        Activated += (_, _) => _deactivatedAt = DateTime.MinValue;
        Deactivated += (_, _) => _deactivatedAt = DateTime.UtcNow;
        // Stops the model, releases the key watch, lets the current page leave and unregisters the
        // handle. _keyWatch and _page may be null, and are then skipped.
        Closed += (_, _) =>
        {
            Model.Stop();
            _keyWatch?.Dispose();
            _page?.Leave();
            CapturableWindows.Remove(_handle);
        };
        // Centring waits for Loaded because it needs ActualWidth and ActualHeight from layout. The
        // startup location is Manual, so WPF does not move the window itself.
        Loaded += (_, _) => CentreOnPrimary();
    }

    public TourModel Model { get; }

    internal TourPage Page => _page;

    private readonly ContentControl _topBar;
    private readonly Grid _body;
    private readonly ContentControl _footer;
    /// <summary>
    /// The live page; every rebuild calls Leave on it before a new page replaces it.
    /// </summary>
    private TourPage _page;
    private readonly TourKeyWatch _keyWatch;
    /// <summary>
    /// Reused across footer rebuilds. Setting it to null forces Footer to create a new one.
    /// </summary>
    private KrToggle _narrationToggle;

    // Cross-process focus detection needs the foreground window's process id — but
    // restricted processes return 0, which this reads as "not in front."
    [DllImport("user32.dll", EntryPoint = "GetForegroundWindow")] private static extern nint GetForegroundWindow();
    [DllImport("user32.dll", EntryPoint = "GetWindowThreadProcessId")] private static extern uint GetWindowThreadProcessId(nint window, out uint processId);
    [DllImport("user32.dll", EntryPoint = "GetClassName", CharSet = CharSet.Unicode)] private static extern int GetClassName(nint window, StringBuilder name, int capacity);
    /// <summary>
    /// UTC time of the last deactivation, or MinValue while the window is active or has never been
    /// deactivated.
    /// </summary>
    private DateTime _deactivatedAt = DateTime.MinValue;
    private nint _handle;

    private void BuildRoot()
    {
        // The top bar and footer are added before the body, so LastChildFill gives the body all
        // the space left between them.
        var root = new DockPanel { Background = KrMaterials.CanvasBrushFor(this), LastChildFill = true };
        DockPanel.SetDock(_topBar, Dock.Top);
        DockPanel.SetDock(_footer, Dock.Bottom);
        root.Children.Add(_topBar);
        root.Children.Add(_footer);
        root.Children.Add(_body);
        Content = root;
    }

    private void Rebuild()
    {
        // KrColors caches its brushes per KrColor with no notion of a theme, so on a changed
        // theme the cache is cleared before everything is built again.
        KrColors.ClearCache();
        // Dropping the toggle makes Footer build a new one with the refreshed brushes instead of
        // re-parenting the old one.
        _narrationToggle = null;
        if (Content is DockPanel root)
        {
            root.Background = KrMaterials.CanvasBrushFor(this);
        }
        // Not animated, since rebuilding for a theme change is not navigation.
        ShowPage(animated: false);
    }

    /// <summary>
    /// A step change rebuilds the whole page. Any other change keeps the page's controls and
    /// refreshes them in place, rebuilding only the footer, whose primary button depends on
    /// Model.Phase.
    /// </summary>
    private void OnModelChanged(bool pageChanged)
    {
        if (pageChanged)
        {
            // Slides in only once the window is loaded; before that the page is simply placed.
            ShowPage(animated: IsLoaded);
            return;
        }
        _page?.Refresh();
        _footer.Content = Footer();
        UpdateLevel();
    }

    private void ShowPage(bool animated)
    {
        // The outgoing page leaves before the new one is built, so the two are never both active.
        _page?.Leave();
        var page = TourPages.Build(Model, this);
        _page = page;
        _topBar.Content = TopBar();
        _footer.Content = Footer();
        _body.Children.Clear();
        _body.Children.Add(page.Root);
        UpdateLevel();
        if (animated)
        {
            TourPages.SlideIn(page.Root, Model);
        }
        // Every page's heading is announced the moment it appears, so a screen reader
        // hears the new page.
        if (page.Heading is { } heading)
        {
            // Queued at Loaded priority so the announcement runs after the newly added page has
            // been laid out.
            Dispatcher.BeginInvoke(() => KrAnnounce.LiveRegionChanged(heading),
                System.Windows.Threading.DispatcherPriority.Loaded);
        }
    }

    private void OnCelebrate()
    {
        // The page's own celebration runs first, then its success line is announced, queued the
        // same way as page headings.
        _page?.Celebrate();
        if (_page?.SuccessLine is { } line)
        {
            Dispatcher.BeginInvoke(() => KrAnnounce.LiveRegionChanged(line),
                System.Windows.Threading.DispatcherPriority.Loaded);
        }
    }

    // Kept as a no-op; the tour no longer shows a level.
    private void UpdateLevel()
    {
    }

    private UIElement TopBar()
    {
        var bar = new DockPanel { LastChildFill = false, Margin = KrLayout.Edges(32, 12, 32, 0), MinHeight = 40 };

        var wordmark = SetupWindow.Wordmark();
        DockPanel.SetDock(wordmark, Dock.Left);
        bar.Children.Add(wordmark);

        var chapters = new KrGroupPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        // Null for a step that belongs to no chapter.
        var current = TourSteps.Chapter(Model.Step);
        foreach (var chapter in TourChapters.All)
        {
            var isCurrent = current == chapter;
            // Chapters before the current one count as done. With no current chapter, every
            // chapter is done on the Saved step and none on any other step.
            var isDone = current is { } c ? chapter < c : Model.Step == TourStep.Saved;
            chapters.Children.Add(ChapterBar(chapter, isCurrent, isDone));
        }
        AutomationProperties.SetName(chapters, Loc.L("Tour progress"));
        // The help text names the current chapter, or is empty when there is none.
        AutomationProperties.SetHelpText(chapters, (current.HasValue ? TourChapters.Title(current.Value) : null) ?? "");
        DockPanel.SetDock(chapters, Dock.Right);
        bar.Children.Add(chapters);
        return bar;
    }

    // A hairline progress bar per chapter, with the chapter's title below it.
    private StackPanel ChapterBar(TourChapter chapter, bool isCurrent, bool isDone)
    {
        // How far through the chapter we are: the current chapter's bar fills as its
        // steps advance.
        var fill = isDone ? 1.0
            : isCurrent ? ChapterFill(chapter)
            : 0;
        // The inner bar is 64 × fill wide, so a fill of 0.5 draws 32 units of accent. An unfilled
        // bar stays transparent, and in high contrast the track gets a one-unit outline.
        var track = new Border
        {
            Width = 64, Height = 5,
            CornerRadius = KrLayout.Pill(5),
            Background = KrColors.Brush(KrColor.ControlFillSecondary),
            BorderBrush = KrTheme.IsHighContrast ? SystemColors.WindowTextBrush : null,
            BorderThickness = new Thickness(KrTheme.IsHighContrast ? 1 : 0),
            Child = new Border
            {
                Width = 64 * fill,
                HorizontalAlignment = HorizontalAlignment.Left,
                CornerRadius = KrLayout.Pill(5),
                Background = fill > 0 ? KrColors.Brush(KrColor.Accent) : Brushes.Transparent,
            },
        };
        var label = KrType.Text(TourChapters.Title(chapter), KrTextStyle.Caption,
            isCurrent ? KrColor.TextPrimary : KrColor.TextSecondary);
        if (isCurrent)
        {
            label.FontWeight = FontWeights.SemiBold;
        }
        label.HorizontalAlignment = HorizontalAlignment.Center;
        label.Margin = KrLayout.Above(4);
        return new StackPanel
        {
            Margin = KrLayout.Before(8),
            Children = { track, label },
        };
    }

    private double ChapterFill(TourChapter chapter)
    {
        // The chapter's steps in flow order. With four steps and the current one third, IndexOf
        // gives 2 and the fill is (2+1)/4 = 0.75. A step outside the list gives -1, which the Max
        // clamps to 1/4, and the second Max keeps an empty chapter from dividing by zero.
        var chapterSteps = TourSteps.Flow.Where(s => TourSteps.Chapter(s) == chapter).ToList();
        // The share of the chapter's steps reached so far, counting the current one.
        return (double)Math.Max(chapterSteps.IndexOf(Model.Step) + 1, 1) / Math.Max(chapterSteps.Count, 1);
    }

    private UIElement Footer()
    {
        // Built once, then re-parented across re-renders.
        if (_narrationToggle is null)
        {
            _narrationToggle = new KrToggle(Loc.L("Read the tour aloud"), Model.Narrates, null, false);
            _narrationToggle.Toggled += (_, on) => Model.Narrates = on;
        }
        // A WPF element can have only one logical parent, so the toggle must leave the previous
        // footer's panel before the new footer adds it.
        if (_narrationToggle.Parent is Panel oldHost)
        {
            oldHost.Children.Remove(_narrationToggle);
        }
        // The icon reflects the narration state at build time; it updates because every model
        // change rebuilds the footer.
        var voiceIcon = new KrGlyph(
            Model.Narrates ? "\uE767" : "\uE74F",
            KrType.Size(KrTextStyle.Body), KrColors.Brush(KrColor.CanvasSecondary))
        {
            VerticalAlignment = VerticalAlignment.Center,
            Margin = KrLayout.After(8),
        };
        var voice = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
        voice.Children.Add(voiceIcon);
        voice.Children.Add(_narrationToggle);

        var actions = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
        var step = Model.Step;
        // Back appears whenever a previous step exists, except on Saved.
        if (TourSteps.Previous(step) is not null && step != TourStep.Saved)
        {
            actions.Children.Add(Button(Loc.L("Back"), KrButtonKind.Plain, Model.Back));
        }
        // Only practice steps offer a replay.
        if (TourSteps.IsPractice(step))
        {
            actions.Children.Add(Button(Loc.L("Show me again"), KrButtonKind.Secondary, Model.ShowAgain));
        }
        actions.Children.Add(Primary());

        var footer = new DockPanel { LastChildFill = false, Margin = KrLayout.Pad(32, 12) };
        DockPanel.SetDock(voice, Dock.Left);
        DockPanel.SetDock(actions, Dock.Right);
        footer.Children.Add(voice);
        footer.Children.Add(actions);
        return new StackPanel
        {
            Children = { KrLayout.Hairline(0), footer },
        };
    }

    private UIElement Primary()
    {
        // Welcome, Saved and SkipLink always show a fixed primary button. Every other step shows
        // Continue once its phase has succeeded, or a plain Skip before that, and both call Next.
        switch (Model.Step)
        {
            case TourStep.Welcome:
                return Button(Loc.L("Let's start"), KrButtonKind.Primary, Model.Next, isDefault: true);
            case TourStep.Saved:
                return Button(Loc.L("Finish"), KrButtonKind.Primary, Model.Finish, isDefault: true);
            case TourStep.SkipLink:
                return Button(Loc.L("Continue"), KrButtonKind.Primary, Model.Next, isDefault: true);
        }
        return Model.Phase == TourModel.Stage.Succeeded
            ? Button(Loc.L("Continue"), KrButtonKind.Primary, Model.Next, isDefault: true)
            : Button(Loc.L("Skip"), KrButtonKind.Plain, Model.Next);
    }

    /// <summary>
    /// Only the primary kind gets the wide size. isDefault lets Enter activate the button.
    /// </summary>
    private static KrButton Button(string label, KrButtonKind kind, Action click, bool isDefault = false)
    {
        var b = new KrButton(label, kind, kind == KrButtonKind.Primary ? KrButtonSize.Wide : KrButtonSize.Standard)
        {
            Margin = KrLayout.Before(12),
            IsDefault = isDefault,
        };
        b.Click += (_, _) => click();
        return b;
    }

    private void CentreOnPrimary()
    {
        // Centres on the primary display's work area. With a 1920-wide area and a 980-wide window,
        // Left is 470. Max(0) pins a window larger than the area to its left or top edge.
        var area = SystemParameters.WorkArea;
        Left = area.Left + Math.Max(0, (area.Width - ActualWidth) / 2);
        Top = area.Top + Math.Max(0, (area.Height - ActualHeight) / 2);
    }

    // ---- focus / target seams ---------------------------------------------------

    /// <summary>True while this window is active. Once it loses activation, it still counts
    /// as in front for a short grace period as long as the foreground window belongs to this
    /// process or is a shell surface — so a hand-off between windows doesn't lose the input
    /// that started it.</summary>
    public bool IsInFront
    {
        get
        {
            if (!IsVisible)
            {
                return false;
            }
            if (IsActive)
            {
                return true;
            }
            // A window deactivated 2 seconds ago is still inside the grace period, but one
            // deactivated 4 seconds ago is not. An inactive window that was never deactivated
            // fails here too, because MinValue makes the gap huge.
            if (DateTime.UtcNow - _deactivatedAt > TimeSpan.FromSeconds(3))
            {
                return false;
            }
            var foreground = GetForegroundWindow();
            // Within the grace period, having no foreground window at all still counts as in
            // front.
            if (foreground == nint.Zero)
            {
                return true;
            }
            GetWindowThreadProcessId(foreground, out var processId);
            // The window counts as in front if the foreground window belongs to this process or is
            // one of the shell surfaces IsShell recognises.
            return (int)processId == Environment.ProcessId || IsShell(foreground);
        }
    }

    /// <summary>
    /// GetFocusedElement reads the window's logical focus, which WPF keeps while the window is
    /// inactive, so this works during the grace period.
    /// </summary>
    private TourPracticeBox FocusedPractice => FocusManager.GetFocusedElement(this) as TourPracticeBox;

    public string PracticeSelection()
    {
        if (!IsInFront)
        {
            return null;
        }
        var focused = FocusedPractice;
        // Null means the window is not in front. An empty string means no practice box is focused
        // or nothing is selected in it.
        return focused is { SelectionLength: > 0 } ? focused.SelectedText : "";
    }

    public (RectD Rect, int DisplayId)? PracticeScreenCard()
    {
        var card = _page?.ScreenCard;
        // Requires a visible card that is at least one unit wide.
        if (!IsInFront || card is not { IsVisible: true, ActualWidth: >= 1 })
        {
            return null;
        }
        var topLeft = card.PointToScreen(new System.Windows.Point(0, 0));
        var bottomRight = card.PointToScreen(new System.Windows.Point(card.ActualWidth, card.ActualHeight));
        // One display at a time: the one under the card's centre.
        var displayId = WindowsDisplayGeometry.DisplayIdAt(new System.Drawing.Point(
            (int)((topLeft.X + bottomRight.X) / 2), (int)((topLeft.Y + bottomRight.Y) / 2)));
        // Both corners are divided by the scale of the display under the card's centre. At scale
        // 1.5, corners (150,300) and (450,600) become a rect at 100,200 with size 200×200. Min and
        // Abs keep the origin at the top left and the size positive even if the corners map
        // reversed.
        var scale = WindowsDisplayGeometry.ScaleFor(displayId);
        var rect = new RectD(
            Math.Min(topLeft.X, bottomRight.X) / scale,
            Math.Min(topLeft.Y, bottomRight.Y) / scale,
            Math.Abs(bottomRight.X - topLeft.X) / scale,
            Math.Abs(bottomRight.Y - topLeft.Y) / scale);
        return (rect, displayId);
    }

    /// <summary>Dictation inserted where the practice box's caret is — rather than by
    /// sending it to whatever has keyboard focus. Posts the event itself, so the model
    /// scores it.</summary>
    public Action<string> DictationTarget()
    {
        // Being in front is checked once, when the delegate is requested; the delegate itself does
        // not check again.
        if (!IsInFront)
        {
            return null;
        }
        return text =>
        {
            // The box is looked up when text arrives, so after a page change the text goes to the
            // new page's box, or nowhere if that page has none.
            var box = _page?.DictationBox;
            if (box is null || !box.IsVisible)
            {
                return;
            }
            // Keyboard focus moves to the box before the text is typed into it.
            box.Focus();
            box.TypeAtCaret(text);
            Post(TourEvent.Dictated);
        };
    }

    /// <summary>Proofread applying — a direct edit of the proofread box.
    /// Refuses anywhere but the proofread box: a shortcut pressed elsewhere must
    /// change nothing there.</summary>
    public Func<string, bool> ProofreadTarget()
    {
        if (!IsInFront)
        {
            return null;
        }
        // The target is fixed when the delegate is requested, from whichever practice box has
        // focus then.
        var box = FocusedPractice;
        if (box is not { Role: TourPracticeRole.Proofread })
        {
            // A shortcut while the proofread box isn't focused changes nothing.
            return _ => false;
        }
        // The selection is captured now, so the replacement lands on the range selected when the
        // shortcut fired, even if the selection moves before the text arrives.
        var start = box.SelectionStart;
        var length = box.SelectionLength;
        return text =>
        {
            // Refuses if the page has been rebuilt so this box is no longer its proofread box, or
            // if the box is hidden. Returning false tells the caller nothing was applied.
            if (_page?.ProofreadBox != box || !box.IsVisible)
            {
                return false;
            }
            box.ReplaceRange(start, length, text);
            Post(TourEvent.Proofread);
            return true;
        };
    }

    /// <summary>How many shortcut recorders the window holds.</summary>
    public int ShortcutRecorders => Descendants<HotkeyRecorderButton>(this).Count();

    /// <summary>Every one of the page's practice boxes.</summary>
    public IReadOnlyList<System.Windows.Controls.TextBox> PracticeBoxes =>
        Descendants<TourPracticeBox>(this).Cast<System.Windows.Controls.TextBox>().ToList();

    /// <summary>True when the page has a box dictation types into.</summary>
    public bool HasDictationBox => _page?.DictationBox is not null;

    /// <summary>True when the page has the proofread box.</summary>
    public bool HasProofreadBox => _page?.ProofreadBox is not null;

    /// <summary>Every logical descendant of the given type.</summary>
    private static IEnumerable<T> Descendants<T>(DependencyObject root) where T : DependencyObject
    {
        // Logical children can include plain objects such as strings, which are skipped. The walk
        // is depth-first and yields each parent before its descendants.
        foreach (var child in LogicalTreeHelper.GetChildren(root))
        {
            if (child is not DependencyObject node)
            {
                continue;
            }
            if (node is T match)
            {
                yield return match;
            }
            foreach (var nested in Descendants<T>(node))
            {
                yield return nested;
            }
        }
    }

    /// <summary>Brings it back into view — never creates another.</summary>
    public void Present()
    {
        // Captured before Show, which makes the window visible.
        var appearing = !IsVisible;
        Show();
        if (WindowState == WindowState.Minimized)
        {
            WindowState = WindowState.Normal;
        }
        Activate();
        // A window that wasn't showing starts the model.
        if (appearing)
        {
            // The model starts only when the window was hidden, so presenting a tour that is
            // already open does not restart it.
            Model.Start();
        }
    }

    /// <summary>Hands an event to the model.</summary>
    public void Post(TourEvent e) => Model.Handle(e);

    /// <summary>Passes a settings change on to the model.</summary>
    public void SettingsChanged()
    {
        Model.SettingsChanged();
    }

    /// <summary>Forwards a shortcut the user pressed to the key watch.</summary>
    public void ShortcutUsed(HotkeyAction action, uint key, bool pressed) =>
        _keyWatch?.ShortcutUsed(action, key, pressed);

    private static bool IsShell(nint window)
    {
        // A 64-character buffer holds every listed class name. A longer name would be truncated
        // and match none of them.
        var name = new StringBuilder(64);
        GetClassName(window, name, name.Capacity);
        var className = name.ToString();
        // These are the taskbar, the secondary-display taskbar and the notification-area overflow
        // windows.
        return className is "Shell_TrayWnd" or "Shell_SecondaryTrayWnd"
            or "NotifyIconOverflowWindow" or "TopLevelWindowForOverflowXamlIsland";
    }
}
