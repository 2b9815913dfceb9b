/*
 * Shows one readable document in its own window: a header of tool buttons and a page label, a
 * contents sidebar, and a page view built by an injected factory. The view draws, scrolls, zooms
 * and marks words. The window turns its buttons, keys and outline picks into Reveal calls on the
 * view, and raises events so the playback owner can follow. Playback drives the window back
 * through SectionBegan, Highlight and ReadingEnded. ReadingSection, set there, decides where page
 * steps start and whether the view's scroll reports may change the label. Build may run more than
 * once, so it detaches the lasting controls from their old panels before reusing them.
 */
using System;
using System.Collections.Generic;
using System.Media;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using LorvoLix.App.Platform;
using LorvoLix.App.UI.Kit;
using LorvoLix.Core.Design;
using LorvoLix.Core.DocumentViewer;
using LorvoLix.Core.Localization;
using LorvoLix.Core.Models;
using LorvoLix.Core.Support;

namespace LorvoLix.App.UI.DocumentViewer;

/// Shows one article as a real document, next to the reader.
///
/// Two divisions: pages/chapters on the right, contents on the left. Plain
/// documents have no pages and are drawn as one continuous page.
///
/// Follows playback without taking it: the word being read is marked and
/// you stay where you were. This is a normal window that Alt+Tab finds and
/// a screen reader treats as one.
public sealed class DocumentViewerWindow : Window
{
	/// <summary>
	/// Kept beside the factory so that a document opened later into this window gets a view made
	/// the same way as the first one.
	/// </summary>
	readonly Func<string> _highlightHex;
	/// <summary>
	/// Builds a page view for a document. It is called once in the constructor and again from Show
	/// whenever a different document arrives.
	/// </summary>
	readonly Func<ReadableDocument, Func<string>, IDocumentPageView> _makeView;

	/// <summary>
	/// Replaced by Show when another document arrives; UpdateSection writes filled-in sections into
	/// whichever document is current.
	/// </summary>
	ReadableDocument _readable;

	/// The page this window is showing; replaced when another document opens
	/// into it, whose kind need not be the one it started with.
	IDocumentPageView _view;

	/// <summary>
	/// These four controls live as long as the window and are kept through every Build, which makes
	/// fresh panels around them each time.
	/// </summary>
	readonly ListBox _outline = new();
	readonly Border _sidebar = new();
	readonly ContentControl _pageHost = new();
	readonly TextBlock _pageLabel = new();
	/// <summary>
	/// Null until the first Build; _playing keeps the state so a rebuild can apply it to the new
	/// button.
	/// </summary>
	KrButton _playButton;
	bool _playing;

	/// The play button, wired to playback.
	public event Action TogglePlayRequested;

	/// A click on a word of the open page, for starting playback there.
	public event Action<int, int> WordClicked;

	/// The user turned the page or picked a contents row, so playback has
	/// to move to it: it has to keep its place and reading against it.
	public event Action<int, int> GoToSectionRequested;

	public DocumentViewerWindow(ReadableDocument document, Func<string> highlightHex,
		Func<ReadableDocument, Func<string>, IDocumentPageView> makeView)
	{
		_readable = document;
		_highlightHex = highlightHex;
		_makeView = makeView;
		// The view is made and attached before Build, because Build ends by restyling it and Load
		// puts it into the page host.
		_view = Attach(makeView(document, highlightHex));

		MinWidth = 520;
		MinHeight = 420;
		ShowInTaskbar = true;                  // it is a document you chose, not a tool
		WindowStartupLocation = WindowStartupLocation.Manual;
		PlaceOnScreen();

		PreviewKeyDown += OnPreviewKey;
		IntPtr handle = IntPtr.Zero;
		// The handle exists only once the source is initialized, so it is captured into the local
		// there and the same value goes to Remove on close. A window closed before that passes
		// IntPtr.Zero.
		SourceInitialized += (_, _) => CapturableWindows.Include(handle = new WindowInteropHelper(this).Handle);
		Closed += (_, _) => CapturableWindows.Remove(handle);

		// Build is handed over as a callback as well as called directly here, which is why every
		// step in it must tolerate running again.
		KrMaterials.Follow(this, KrBackdrop.None, Build);
		Build();
		// Fills the title, page host, outline and label for the starting document.
		Load(document);
	}

	public ReadableDocument Readable => _readable;

	/// The page now showing, for the caller to point a section's own surface at.
	public IDocumentPageView PageView => _view;

	/// What the header states; the page itself carries none.
	public string PageLabel => _pageLabel.Text;

	/// <summary>
	/// Load sets this from the outline, and ToggleContents flips it afterwards.
	/// </summary>
	public bool ShowsContents => _sidebar.Visibility == Visibility.Visible;

	public int VisibleSection => _view.VisibleSection;

	/// The section being read aloud, or none when nothing is playing.
	public int? ReadingSection { get; private set; }

	/// Shows a document and puts the given place on its page. Toggled from one
	/// article to another, the same window is used, and so is its place.
	public void Show(ReadableDocument document, int section, int offset)
	{
		// Compared by reference, not equality: the same instance keeps the current view, and any
		// other instance gets a new view, which may be of a different kind.
		if (!ReferenceEquals(document, _readable))
		{
			_readable = document;
			_view = Attach(_makeView(document, _highlightHex));
			Load(document);
		}
		// Playback belongs to the window that plays it, and each window
		// follows its own speech; a window brought up after the last of it
		// began would otherwise be dimmed against a word not on it.
		ReadingSection = null;
		Present();
		// The section is passed straight on; if it is out of range, UpdatePageLabel ignores it and
		// the label keeps its old text.
		_view.Reveal(section, offset);
		UpdatePageLabel(section);
	}

	/// Raises the window without changing where it sits.
	public void Present()
	{
		// The parameterless Window.Show, not the three-argument overload above.
		if (!IsVisible) Show();
		if (WindowState == WindowState.Minimized) WindowState = WindowState.Normal;
		Activate();
	}

	/// Playback reached a section; its words now belong to it on its own page.
	public void SectionBegan(int section)
	{
		// From here on, the view's scroll reports no longer change the label, and Step counts from
		// this section.
		ReadingSection = section;
		UpdatePageLabel(section);
	}

	/// Marks the word being read, on the page it is on.
	public void Highlight(TextRange word, TextRange? sentence)
	{
		// Highlights that arrive while ReadingSection is null, such as right after Show, are
		// dropped.
		if (ReadingSection is { } section) _view.Highlight(section, word, sentence);
	}

	public void ReadingEnded()
	{
		// Clearing ReadingSection gives the label back to the view's scroll reports.
		ReadingSection = null;
		_view.ClearHighlight();
	}

	/// Marks the play button as paused while playback runs. The glyph changes
	/// its meaning rather than gaining a second button, and the name follows,
	/// so a screen reader reports what a press will do.
	public void SetPlaying(bool playing)
	{
		_playing = playing;
		// Before the first Build there is no button; Build calls this again with the stored
		// _playing.
		if (_playButton is null) return;
		string name = playing ? Loc.L("Pause") : Loc.L("Read Aloud");
		_playButton.SetGlyph(playing ? "\uE769" : "\uE768");
		_playButton.ToolTip = name;
		AutomationProperties.SetName(_playButton, name);
	}

	/// A section missing from the first pass, filled in while the page is open.
	public void UpdateSection(int index, ReadableSection section)
	{
		// The document is changed first so the view can read the replaced section from it.
		_readable.ReplaceSection(index, section);
		_view.SectionUpdated(index, _readable);
	}

	public void Restyle() => _view.Restyle();

	/// Follows the page's own reports into the window.
	IDocumentPageView Attach(IDocumentPageView view)
	{
		// Clicks on the page are passed on unchanged as section and offset.
		view.WordClicked += (section, offset) => WordClicked?.Invoke(section, offset);
		// Only while nothing is reading; playback's words own the label then.
		view.VisibleSectionChanged += section =>
		{
			if (ReadingSection is null) UpdatePageLabel(section);
		};
		return view;
	}

	void Load(ReadableDocument document)
	{
		Title = document.Title;

		// The page belongs to the new one from here. A page view may still be
		// held by another content control, so it is let go there first;
		// otherwise setting the host would show a second control while this
		// one still answered.
		if (_view.View.Parent is ContentControl wrapper && !ReferenceEquals(wrapper, _pageHost))
			wrapper.Content = null;
		_pageHost.Content = _view.View;
		// The rows are rebuilt from scratch on every load, so no contents from a previous document
		// remain.
		_outline.Items.Clear();

		foreach (OutlineItem item in document.Outline)
			_outline.Items.Add(OutlineRow(item));

		// Plain text has no divisions and an e-book usually names none that
		// are worth listing, so either simply leaves the sidebar closed.
		_sidebar.Visibility = document.Outline.Count > 0 ? Visibility.Visible : Visibility.Collapsed;

		// A new document's label starts at section zero; Show then sets it for the requested
		// place.
		UpdatePageLabel(0);
	}

	void Build()
	{
		// Brushes are read afresh on every call, so a rebuild picks up the current colours.
		Background = KrColors.Brush(KrColor.Surface);
		// The toolbar, sidebar and splitter mirror with the interface direction.
		FlowDirection = InterfaceDirection.IsRightToLeft ? FlowDirection.RightToLeft : FlowDirection.LeftToRight;

		KrButton contents = ToolButton("\uE8F1", Loc.L("Contents"), ToggleContents);
		KrButton previous = ToolButton(InterfaceDirection.IsRightToLeft ? "\uE76C" : "\uE76B", Loc.L("Previous Page"), () => Step(-1));
		// Only the play button is kept in a field, because SetPlaying has to reach it from outside
		// Build.
		_playButton = ToolButton("\uE768", Loc.L("Read Aloud"), () => TogglePlayRequested?.Invoke());
		KrButton next = ToolButton(KrIcons.ChevronForward, Loc.L("Next Page"), () => Step(1));
		// The lambdas read _view when clicked, not when built, so zoom reaches whichever view Show
		// has attached since.
		KrButton smaller = ToolButton("\uE738", Loc.L("Smaller"), () => _view.Zoom(-1));
		KrButton larger = ToolButton("\uE710", Loc.L("Bigger"), () => _view.Zoom(1));

		// Applies the stored play state to the newly made button, so a rebuild during playback
		// still shows the playing state.
		SetPlaying(_playing);

		_pageLabel.Foreground = KrColors.Brush(KrColor.TextSubtle);
		_pageLabel.FontFamily = KrType.Family;
		_pageLabel.FontSize = KrType.Size(KrTextStyle.SourceMeta);
		_pageLabel.VerticalAlignment = VerticalAlignment.Center;
		_pageLabel.Margin = new Thickness(10, 0, 10, 0);
		_pageLabel.MinWidth = 110;
		_pageLabel.TextAlignment = TextAlignment.Center;
		AutomationProperties.SetName(_pageLabel, Loc.L("Page"));

		// The window is rebuilt whenever the page style or theme changes, and
		// the same label is handed to the new one; it must leave the old one
		// or it lands in two panels.
		if (_pageLabel.Parent is Panel oldPanel) oldPanel.Children.Remove(_pageLabel);

		// Reading goes forward, so the arrows point the way the text does
		// rather than by their own direction.
		var pager = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Center };
		pager.Children.Add(previous);
		pager.Children.Add(_playButton);
		pager.Children.Add(next);
		// The page label sits inside the pager, after the next button, so it stays centred with
		// the arrows.
		pager.Children.Add(_pageLabel);

		var view = new StackPanel { Orientation = Orientation.Horizontal };
		view.Children.Add(smaller);
		view.Children.Add(larger);

		// Three columns rather than a pager flanked by spacers each sized by
		// star: those spacers only works until they meet, and at a narrow
		// width they leave no room between them. The pager takes what it asks
		// for and the view stays where the window edge puts it.
		var bar = new Grid { Margin = new Thickness(10, 6, 10, 6) };
		bar.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
		bar.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
		bar.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
		// Each at one edge rather than stretched, so they stay apart instead
		// of the pager crowding back to the middle as the width shrinks.
		contents.HorizontalAlignment = HorizontalAlignment.Left;
		view.HorizontalAlignment = HorizontalAlignment.Right;
		Grid.SetColumn(contents, 0);
		Grid.SetColumn(pager, 1);
		Grid.SetColumn(view, 2);
		bar.Children.Add(contents);
		bar.Children.Add(pager);
		bar.Children.Add(view);

		var header = new Border
		{
			Child = bar,
			Background = KrColors.Brush(KrColor.Surface),
			BorderBrush = KrColors.Brush(KrColor.Border),
			BorderThickness = new Thickness(0, 0, 0, 1),
		};

		_outline.BorderThickness = new Thickness(0);
		_outline.Background = Brushes.Transparent;
		_outline.Foreground = KrColors.Brush(KrColor.TextMuted);
		AutomationProperties.SetName(_outline, Loc.L("Contents"));
		// A long title is cut short rather than pushing the sidebar wide.
		ScrollViewer.SetHorizontalScrollBarVisibility(_outline, ScrollBarVisibility.Disabled);
		// Removing before adding keeps exactly one handler per event, however many times Build
		// runs.
		_outline.PreviewMouseLeftButtonUp -= OnOutlineClicked;
		_outline.PreviewMouseLeftButtonUp += OnOutlineClicked;
		_outline.KeyDown -= OnOutlineKey;
		_outline.KeyDown += OnOutlineKey;

		// Cleared and then set again so the outline ends up as the sidebar's child on every Build.
		_sidebar.Child = null;
		_sidebar.Child = _outline;
		_sidebar.Width = 260;
		// The sidebar carries its own border, since the page surface is a
		// card now and would otherwise butt against it with no divider.
		_sidebar.Background = KrColors.Brush(KrColor.Background);
		_sidebar.BorderBrush = KrColors.Brush(KrColor.Border);
		_sidebar.BorderThickness = new Thickness(0, 0, 1, 0);

		// The sidebar and the page host share their own dock panel, the
		// sidebar docked left and the page filling the rest.
		var split = new DockPanel { LastChildFill = true };
		// A WPF element can have only one parent, so the sidebar and page host are taken out of
		// the previous split before joining the new one.
		if (_sidebar.Parent is Panel sidebarPanel) sidebarPanel.Children.Remove(_sidebar);
		DockPanel.SetDock(_sidebar, Dock.Left);
		split.Children.Add(_sidebar);
		if (_pageHost.Parent is Panel hostPanel) hostPanel.Children.Remove(_pageHost);
		split.Children.Add(_pageHost);

		var root = new DockPanel { LastChildFill = true };
		DockPanel.SetDock(header, Dock.Top);
		root.Children.Add(header);
		root.Children.Add(split);

		Content = root;
		// The view restyles last, once the new tree is in place.
		_view.Restyle();
	}

	static KrButton ToolButton(string glyph, string label, Action action)
	{
		var b = KrButton.Icon(glyph, label, KrButtonKind.Secondary, KrButtonSize.Small);
		// The label also becomes the tooltip, so hovering shows the same text the button is named
		// with.
		b.ToolTip = label;
		b.Margin = new Thickness(3, 0, 3, 0);
		// Each click simply runs the given action; the button keeps no other state.
		b.Click += (_, _) => action();
		return b;
	}

	/// <summary>
	/// Tag carries the outline item, so GoTo can read the section and offset back from the row.
	/// </summary>
	static ListBoxItem OutlineRow(OutlineItem item) => new()
	{
		Content = new TextBlock
		{
			Text = item.Title,
			TextTrimming = TextTrimming.CharacterEllipsis,
			FontWeight = item.Level == 0 ? FontWeights.SemiBold : FontWeights.Normal,
			// Per title, as everywhere else in the program: a title without
			// letters, starting with a digit or a bracket, otherwise lay
			// left to right on a right-to-left reader.
			FlowDirection = TextDirection.Base(item.Title) == TextDirectionKind.RightToLeft
				? FlowDirection.RightToLeft : FlowDirection.LeftToRight,
			ToolTip = item.Title,
		},
		Tag = item,
		// Indented by depth, so the structure reads without lines.
		Padding = new Thickness(8 + item.Level * 14, 5, 8, 5),
		HorizontalContentAlignment = HorizontalAlignment.Stretch,
	};

	void PlaceOnScreen()
	{
		var area = SystemParameters.WorkArea;
		// On a 1920 by 1040 work area: width = min(920, 1152) = 920, height = 956.8, left = (1920
		// − 920) / 2 = 500 from the area's edge, centred both ways.
		Width = Math.Min(920, area.Width * 0.6);
		Height = area.Height * 0.92;
		Left = area.Left + (area.Width - Width) / 2;
		Top = area.Top + (area.Height - Height) / 2;
	}

	void ToggleContents()
	{
		// Checks the current document's outline, not the sidebar, so a document without contents
		// can never open an empty sidebar.
		if (_readable.Outline.Count == 0)              // nothing to show, so say so
		{
			SystemSounds.Beep.Play();
			return;
		}
		_sidebar.Visibility = _sidebar.Visibility == Visibility.Visible
			? Visibility.Collapsed : Visibility.Visible;
	}

	void OnOutlineClicked(object sender, MouseButtonEventArgs e)
	{
		// ContainerFromElement walks up from the clicked element to its row, so a click on the
		// title text counts. A click outside any row does nothing.
		if (ItemsControl.ContainerFromElement(_outline, e.OriginalSource as DependencyObject) is ListBoxItem row)
			GoTo(row);
	}

	void OnOutlineKey(object sender, KeyEventArgs e)
	{
		// Only Enter on a selected row acts; any other key is left to the list's own handling.
		if (e.Key != Key.Enter || _outline.SelectedItem is not ListBoxItem row) return;
		GoTo(row);
		e.Handled = true;
	}

	void GoTo(ListBoxItem row)
	{
		// Rows not made by OutlineRow carry no item and are ignored.
		if (row.Tag is not OutlineItem item) return;
		_view.Reveal(item.Section, item.Offset);
		UpdatePageLabel(item.Section);
		// Playback moves with the jump, so reading goes on from the heading.
		GoToSectionRequested?.Invoke(item.Section, item.Offset);
	}

	void Step(int delta)
	{
		// From where playback is, not the visible part: a page being read
		// ahead of itself is the one the buttons are reached for.
		int target = (ReadingSection ?? _view.VisibleSection) + delta;
		if (target < 0 || target >= _readable.Sections.Count)
		{
			SystemSounds.Beep.Play();                  // already at an end, so say nothing else
			return;
		}
		// Always offset 0: a step lands at the start of a section, unlike an outline pick, which
		// uses the item's own offset.
		_view.Reveal(target, 0);
		UpdatePageLabel(target);
		// The surface keeps its own position, which playback is using; without
		// this the next word would light up where it was, not on this page.
		GoToSectionRequested?.Invoke(target, 0);
	}

	void OnPreviewKey(object sender, KeyEventArgs e)
	{
		// Typing into the page must not change pages under the hand.
		if (e.OriginalSource is TextBox) return;

		var mods = Keyboard.Modifiers;
		// Reads the window's own direction as Build set it, so the arrow keys swap together with
		// the arrow buttons.
		bool rtl = FlowDirection == FlowDirection.RightToLeft;

		switch (e.Key)
		{
			case Key.Space:
				if (mods != ModifierKeys.None || e.OriginalSource is ListBoxItem) return;
				TogglePlayRequested?.Invoke();             // not while a row of the outline has focus
				break;
			case Key.Left:
				// Modified arrows, and arrows on a focused outline row, are left for other
				// handlers.
				if (mods != ModifierKeys.None || e.OriginalSource is ListBoxItem) return;
				Step(rtl ? 1 : -1);                // with the flow, and the buttons
				break;
			case Key.Right:
				if (mods != ModifierKeys.None || e.OriginalSource is ListBoxItem) return;
				Step(rtl ? -1 : 1);
				break;
			// HasFlag only asks that Control be among the modifiers, so Ctrl+Shift+Plus zooms as
			// well.
			case Key.OemPlus or Key.Add:
				if (!mods.HasFlag(ModifierKeys.Control)) return;
				_view.Zoom(1);
				break;
			case Key.OemMinus or Key.Subtract:
				if (!mods.HasFlag(ModifierKeys.Control)) return;
				_view.Zoom(-1);
				break;
			default:
				return;
		}

		// Only keys that took an action reach this point; every early return leaves the key
		// unhandled.
		e.Handled = true;
	}

	/// Says where the document stands: page n of m, chapter n, or part n.
	void UpdatePageLabel(int section)
	{
		// Out-of-range sections, including −1, leave the previous text in place.
		if (section < 0 || section >= _readable.Sections.Count) return;
		int page = _readable.Sections[section].Page;

		// MultiPage adds one to the section's zero-based page, so page 0 of 10 reads Page 1 of 10.
		// Chaptered shows ChapterOf unchanged, with a total of at least 1, so a null
		// ChapterStartSections reads "of 1". Otherwise one section shows nothing, and index 0 of
		// three sections reads Part 1 of 3.
		_pageLabel.Text = _readable.Kind switch
		{
			ReadableKind.MultiPage => Loc.L("Page {0} of {1}", page + 1, _readable.PageCount),
			ReadableKind.Chaptered => Loc.L("Chapter {0} of {1}", _readable.ChapterOf(section),
				Math.Max(_readable.ChapterStartSections?.Count ?? 0, 1)),
			_ => _readable.Sections.Count > 1 ? Loc.L("Part {0} of {1}", section + 1, _readable.Sections.Count) : string.Empty,
		};
	}
}
