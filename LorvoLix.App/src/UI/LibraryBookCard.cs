/*
 * Builds one library card from a LibraryBook: a cover button that opens the book, a row of corner
 * buttons, a title, a metadata line with an audiobook glyph when one exists, and an optional
 * progress bar. Clicks and menu items only forward the book's id, or its audiobook path, to the
 * LibraryActions callbacks, so the card itself changes no book state. ShowActions sets the corner
 * buttons' opacity on mouse enter, mouse leave and focus-within changes. For a book with a
 * converting fraction the cover is blurred under an overlay whose updater is kept in _updateRing,
 * and SetConversion pushes new fractions to it, to the meta text and to the accessible name. A
 * converting card gets no corner buttons and no context menu.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using LorvoLix.App.UI.Kit;
using LorvoLix.Core.Design;
using LorvoLix.Core.Library;
using LorvoLix.Core.Localization;
using LorvoLix.Core.Settings;

namespace LorvoLix.App.UI;

/// <summary>
/// A Library book card.
///
/// The cover opens the book. The corner actions (delete and show in folder for a book with an
/// audiobook, and star) appear on hover or keyboard focus; the star also stays visible while
/// the book is starred.
/// </summary>
public sealed class LibraryBookCard : StackPanel
{
    private readonly LibraryBook _book;
    private readonly LibraryCoverButton _cover;
    /// <summary>
    /// Corner buttons in panel and focus order: delete and reveal (only with an audiobook), then
    /// star last.
    /// </summary>
    private readonly List<LibraryCornerButton> _corner = new();
    private readonly LibraryCornerButton _star;
    private readonly KrWordBoundaryText _meta;
    /// <summary>
    /// Set only when CoverFace built a conversion overlay; otherwise null, and SetConversion then
    /// updates only the text.
    /// </summary>
    private Action<double>? _updateRing;
    /// <summary>
    /// When true, ShowActions keeps every corner button fully visible whatever the hover or focus.
    /// </summary>
    private readonly bool _revealsActions;

    public LibraryBookCard(
        LibraryBook book,
        ImageSource? cover,
        LibraryActions actions,
        bool revealsActions = false)
    {
        _book = book;
        _revealsActions = revealsActions;

        Orientation = Orientation.Vertical;

        Grid face = CoverFace(book, cover);
        // The cover is disabled when the book cannot be opened or is converting, so its Click
        // never fires in those cases.
        _cover = new LibraryCoverButton(face)
        {
            IsEnabled = book.IsOpenable && !book.IsConverting,
            Tag = FocusKey(book.Id, "open"),
        };
        // An openable book that is converting keeps full opacity; the blur and overlay carry that
        // state instead.
        face.Opacity = book.IsOpenable ? 1 : 0.45; // legibly unavailable
        // The name reads as the title, a comma, then the spoken meta; SetConversion rewrites it
        // with the converting text.
        AutomationProperties.SetName(_cover, book.Title + ", " + LibraryShelfContent.SpokenMeta(book));
        AutomationProperties.SetHelpText(
            _cover,
            book.HasAudiobook
                ? Loc.L("Plays the audiobook")
                : Loc.L("Reads the document aloud"));
        _cover.Click += (_, _) => actions.Open(book.Id);

        Grid target = new();
        target.Children.Add(_cover);
        // A converting card skips the corner row and the menu, leaving _corner empty and _star
        // null, so ShowActions has nothing to fade.
        if (!book.IsConverting)
        {
            target.Children.Add(CornerActions(book, actions, out _star));
            _cover.ContextMenu = Menu(book, actions);
            // Lets the menu open on a cover disabled because the book is not openable; its Open
            // item is then disabled too.
            ContextMenuService.SetShowOnDisabled(_cover, true);
        }
        Children.Add(target);

        StackPanel text = new() { Margin = KrLayout.Edges(2, 8, 2, 0) };
        // Wraps to at most two lines, and MinHeight reserves both, so a one-line title still
        // leaves its card aligned with the others.
        KrWordBoundaryText title = new(book.Title, KrTextStyle.Callout, 2, book.IsOpenable ? KrColor.LabelSecondary : KrColor.SeparatorNonOpaque)
        {
            MinHeight = LibraryCardParts.LinesHeight(KrTextStyle.Callout, 2),
        };
        if (KrTheme.IsHighContrast)
        {
            title.TextBlock.Foreground = book.IsOpenable ? SystemColors.WindowTextBrush : SystemColors.GrayTextBrush;
        }
        text.Children.Add(title);

        LibraryDecor meta = new() { Margin = KrLayout.Above(4) };
        // An auto column for the optional glyph and a star column for the meta text, which shrinks
        // to one line beside it.
        meta.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        meta.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        Brush metaInk = KrTheme.IsHighContrast ? SystemColors.WindowTextBrush : KrColors.Brush(KrColor.LabelTertiary);
        if (book.HasAudiobook)
        {
            // Only audiobooks get the glyph; it falls in column 0 by default.
            meta.Children.Add(new KrGlyph("\uE7F6", KrType.Size(KrTextStyle.Footnote), metaInk) { Margin = KrLayout.After(4) });
        }
        _meta = new KrWordBoundaryText(book.Meta, KrTextStyle.Footnote, 1, KrColor.LabelTertiary);
        _meta.TextBlock.Foreground = metaInk;
        Grid.SetColumn(_meta, 1);
        meta.Children.Add(_meta);
        text.Children.Add(meta);

        // A bar appears only when the book has progress and is not converting.
        if (book.Progress is { } progress && !book.IsConverting)
        {
            text.Children.Add(LibraryCardParts.ProgressBar(progress));
        }
        Children.Add(text);

        MouseEnter += (_, _) => ShowActions();
        MouseLeave += (_, _) => ShowActions();
        IsKeyboardFocusWithinChanged += (_, _) => ShowActions();
        // The first call sets opacities directly, so a new card shows its state without a fade.
        ShowActions(animate: false);
    }

    /// <summary>The book — the conversion tick finds its card through it.</summary>
    public Guid BookId => _book.Id;

    public Button Cover => _cover;

    /// <summary>Every corner control, in focus order.</summary>
    public IReadOnlyList<Button> CornerButtons => _corner;

    /// <summary>The key a card's focused button is remembered under.</summary>
    public static string FocusKey(Guid id, string part) => $"{id:N}:{part}";

    /// <summary>
    /// May be called repeatedly as the fraction advances; each call refreshes the ring, the visible
    /// text and the spoken name together.
    /// </summary>
    public void SetConversion(double fraction)
    {
        _updateRing?.Invoke(fraction);
        _meta.Text = LibraryShelfContent.ConvertingText(fraction);
        AutomationProperties.SetName(_cover, _book.Title + ", " + _meta.Text);
    }

    private Grid CoverFace(LibraryBook book, ImageSource? cover)
    {
        LibraryDecor face = new();

        Border picture = KrPicture.Upright(cover, System.Windows.Media.Stretch.UniformToFill);
        // This is the only place _updateRing is set, so only a book with a converting fraction
        // gets a live ring.
        if (book.ConvertingFraction is { } fraction)
        {
            // Blurred out, but not blurred to nothing: the ring and the sentence beside it are what
            // say a cover is reading, and they say it in chrome the blur cannot touch.
            picture.Effect = new System.Windows.Media.Effects.BlurEffect { Radius = 8 };
            face.Children.Add(picture);
            face.Children.Add(LibraryCardParts.ConversionOverlay(fraction, out Action<double> update));
            _updateRing = update;
        }
        else
        {
            face.Children.Add(picture);
        }
        return face;
    }

    private StackPanel CornerActions(LibraryBook book, LibraryActions actions, out LibraryCornerButton star)
    {
        StackPanel panel = new()
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Top,
            Margin = KrLayout.All(8),
        };

        // The two dangerous actions are concealed until the cursor or focus comes; safe Star is
        // also shown while its state stays visible.
        if (book.AudiobookPath is { } audiobook)
        {
            // Delete and reveal exist only when the book has an audiobook path; reveal receives
            // that path, not the id.
            LibraryCornerButton delete = new("\uE74D", Loc.L("Delete Audiobook"), LibraryCornerButton.Tone.Danger)
            {
                Tag = FocusKey(book.Id, "delete"),
                Margin = KrLayout.After(4),
            };
            delete.Click += (_, _) => actions.Delete(book.Id);
            LibraryCornerButton reveal = new("\uE8B7", Loc.L("Show in Folder"), LibraryCornerButton.Tone.Neutral)
            {
                Tag = FocusKey(book.Id, "reveal"),
                Margin = KrLayout.After(4),
            };
            reveal.Click += (_, _) => actions.Reveal(audiobook);
            _corner.Add(delete);
            _corner.Add(reveal);
        }

        // Glyph, label and tone all follow IsStarred, and the star is always present as the last
        // button.
        star = new LibraryCornerButton(book.IsStarred ? "\uE735" : "\uE734", book.IsStarred ? Loc.L("Remove Star") : Loc.L("Star"), book.IsStarred ? LibraryCornerButton.Tone.Active : LibraryCornerButton.Tone.Neutral)
        {
            Tag = FocusKey(book.Id, "star"),
        };
        star.Click += (_, _) => actions.ToggleStar(book.Id);
        _corner.Add(star);

        // Each button's help text is the book title, so identical button names on different cards
        // can still be told apart.
        foreach (LibraryCornerButton button in _corner)
        {
            AutomationProperties.SetHelpText(button, book.Title);
            panel.Children.Add(button);
        }
        return panel;
    }

    /// <summary>
    /// The menu offers Open (disabled for an unopenable book) and Star, then, after a separator,
    /// the two audiobook actions when a path exists.
    /// </summary>
    private static ContextMenu Menu(LibraryBook book, LibraryActions actions)
    {
        ContextMenu menu = new();
        Item(Loc.L("Open"), () => actions.Open(book.Id), book.IsOpenable);
        Item(book.IsStarred ? Loc.L("Remove Star") : Loc.L("Star"), () => actions.ToggleStar(book.Id));
        if (book.AudiobookPath is { } audiobook)
        {
            menu.Items.Add(new Separator());
            Item(Loc.L("Show in Folder"), () => actions.Reveal(audiobook));
            Item(Loc.L("Delete Audiobook"), () => actions.Delete(book.Id));
        }
        return menu;

        // A local function that adds to the menu being built above; disabled items still appear,
        // only greyed.
        void Item(string header, Action act, bool enabled = true)
        {
            MenuItem item = new() { Header = header, IsEnabled = enabled };
            item.Click += (_, _) => act();
            menu.Items.Add(item);
        }
    }

    private void ShowActions(bool animate = true)
    {
        // Shown when the card reveals actions, is hovered, or holds keyboard focus anywhere
        // inside.
        bool shown = _revealsActions || IsMouseOver || IsKeyboardFocusWithin;
        foreach (LibraryCornerButton button in _corner)
        {
            // A starred book keeps its star at 1 when hidden: e.g. not hovered and starred gives
            // delete 0, reveal 0, star 1.
            double opacity = shown || (button == _star && _book.IsStarred) ? 1 : 0;
            if (animate)
            {
                KrMotion.Animate(button, OpacityProperty, opacity, KrMotionCurve.Togglable);
            }
            else
            {
                button.Opacity = opacity;
            }
        }
        // Only hovering lifts the cover, and only while it is enabled; keyboard focus alone does
        // not.
        _cover.IsLifted = IsMouseOver && _cover.IsEnabled;
    }
}
