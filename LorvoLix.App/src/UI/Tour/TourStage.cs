/*
 * Builds the practice page for the current tour step and the dot burst that plays when the tour is
 * finished. Build picks one body by switching on the model's step, wraps it in a themed card, and
 * lays a canvas over the card that ignores hit tests. It returns the parts the caller needs later:
 * the dictation and proofread boxes, the full-screen card, that canvas, and a refresh action.
 * Animated pieces run only when TourMotion.Allowed(model) is true, and colours fall back to system
 * brushes under high contrast. Burst draws into the canvas that Build returned and clears it again
 * once the dots fade.
 */
namespace LorvoLix.App.UI.Tour;

using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using LorvoLix.App.UI.Kit;
using LorvoLix.Core.Design;
using LorvoLix.Core.Highlight;
using LorvoLix.Core.Localization;
using LorvoLix.Core.Tour;

/// <summary>The tour's practice page: a paper card for each step.</summary>
internal static class TourStage
{
    /// <summary>
    /// Dots take colours round-robin by index, so dot 5 gets Info (5 % 4 = 1).
    /// </summary>
    static readonly KrColor[] BurstColors = [KrColor.Highlight, KrColor.Info, KrColor.Accent, KrColor.Success];
    /// <summary>
    /// Sets how many dots a burst has and divides the full circle evenly among them.
    /// </summary>
    const int BurstDots = 22;

    /// <summary>
    /// Only the steps that own them fill dictation, proofread and screenCard; every other step
    /// leaves them null in the returned parts.
    /// </summary>
    public static StageParts Build(TourModel model, TourMotion motion)
    {
        TourPracticeBox? dictation = null;
        TourPracticeBox? proofread = null;
        FrameworkElement? screenCard = null;
        // Starts as a no-op and is replaced only by Highlight and Translate, so Refresh is never
        // null, even for steps with nothing to repaint.
        var refresh = new Action(() => { });

        // Assignments inside the arms capture an element while it is being built, so the same
        // instance both sits in the page and is handed back in StageParts; an unmatched step gets
        // an empty Grid.
        UIElement body = model.Step switch
        {
            TourStep.Reading => Column(
                TourLayout.Paper(Box(TourSamples.SelectionSentence, TourPracticeRole.Read, 28, FontWeights.SemiBold), 150),
                Hint("\uE7C9", Loc.L("Drag across the sentence with the mouse."))),
            TourStep.ReadHere => Column(
                TourLayout.Paper(Box(TourSamples.PauseParagraph, TourPracticeRole.Read, 21), 190),
                new KrButton(Loc.L("Start reading"), KrButtonKind.Primary, KrButtonSize.Large, "\uE768")
                { HorizontalAlignment = HorizontalAlignment.Center }.Also(
                    b => b.Click += (_, _) => model.ReadAloud(TourSamples.PauseParagraph))),
            TourStep.Highlighting => Highlight(model, motion, out refresh),
            TourStep.FullScreen => screenCard = TourLayout.Paper(FullScreenPage(), 280),
            TourStep.Region => Region(model, motion),
            TourStep.Translating => Translate(model, out refresh),
            TourStep.Dictation => Column(
                TourLayout.Paper(
                    WithPlaceholder(dictation = Box("", TourPracticeRole.Dictation, 22),
                        Loc.L("Click here, then hold the keys and speak.")), 200),
                Hint("\uE720", Loc.L("Dictation works on this PC, even without internet."))),
            TourStep.Proofread => TourLayout.Paper(
                proofread = Box(TourSamples.ProofreadText, TourPracticeRole.Proofread, 24), 200),
            TourStep.Summarize => TourLayout.Paper(new StackPanel
            {
                Children =
                {
                    TourLayout.Text(TourSamples.SummaryTitle, 22, FontWeights.Bold)
                        .Also(t => t.Margin = KrLayout.Below(8)),
                    Box(TourSamples.SummaryArticle, TourPracticeRole.Read, 17)
                }
            }, 340),
            TourStep.ReadOpenDocument => Document(model, motion),
            _ => new Grid()
        };

        // The canvas shares the card's grid cell and refuses hit tests, so burst dots never
        // swallow clicks. ClipToBounds is false so dots can fly past the card's edges.
        var layer = new Canvas { IsHitTestVisible = false, ClipToBounds = false };
        // Under high contrast the fill becomes the system window brush, and a one-unit window-text
        // border is added; otherwise the thickness is zero and there is no border.
        var card = new Border
        {
            CornerRadius = KrLayout.Round(18),
            Background = KrTheme.IsHighContrast ? SystemColors.WindowBrush : KrColors.Brush(KrColor.Surface),
            BorderBrush = KrTheme.IsHighContrast ? SystemColors.WindowTextBrush : null,
            BorderThickness = new Thickness(KrTheme.IsHighContrast ? 1 : 0),
            Padding = KrLayout.All(24),
            Child = body
        };
        // Later children draw on top, so the layer must come after the card for the dots to appear
        // above the page.
        var root = new TourGroupGrid { Children = { card, layer } };
        AutomationProperties.SetName(root, Loc.L("Practice page"));
        return new StageParts { Root = root, DictationBox = dictation, ProofreadBox = proofread,
                                ScreenCard = screenCard, BurstLayer = layer, Refresh = refresh };
    }

    /// <summary>
    /// Text weight defaults to Normal when none is given.
    /// </summary>
    static TourPracticeBox Box(string text, TourPracticeRole role, double size, FontWeight? weight = null)
        => new(text, role, size, weight ?? FontWeights.Normal);

    /// <summary>Stacks the items vertically with a gap between them.</summary>
    static StackPanel Column(params UIElement[] children)
    {
        // Every item after the first gets a 16-unit top gap, which replaces any margin it already
        // had. Items that are not FrameworkElements are added with no gap.
        var panel = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        for (var i = 0; i < children.Length; i++)
        {
            if (i > 0 && children[i] is FrameworkElement element) element.Margin = KrLayout.Above(16);
            panel.Children.Add(children[i]);
        }
        return panel;
    }

    static UIElement Hint(string glyph, string text)
    {
        var row = TourLayout.Note(glyph, text, 15);
        row.HorizontalAlignment = HorizontalAlignment.Center;
        return row;
    }

    /// <summary>The writing surface with its placeholder: a centred, quiet invitation that
    /// names what the empty area is for and steps clear of the text the moment anyone writes.</summary>
    static UIElement WithPlaceholder(TourPracticeBox box, string placeholder)
    {
        // The hint draws over the empty box and ignores hit tests, so a click on it passes through
        // to the grid below.
        var hint = TourLayout.Text(placeholder, 22, null, KrColor.Muted);
        hint.IsHitTestVisible = false;
        // Giving the box the placeholder as help text keeps the invitation available to assistive
        // technology after the visible hint collapses.
        AutomationProperties.SetHelpText(box, placeholder);
        // Visibility changes only on TextChanged. The hint therefore starts visible, which matches
        // the empty box that Build passes in.
        box.TextChanged += (_, _) => hint.Visibility = box.Text.Length == 0
            ? Visibility.Visible : Visibility.Collapsed;
        // The grid takes the border's click so the placeholder's empty space opens the box
        // — but it has to be hit-testable to receive the click at all, and a Grid with no
        // Background paints nothing and is not hit-testable. The transparent fill is what makes
        // every pixel of the stage a target; the own control above already owns its own clicks.
        return new Grid
        {
            Cursor = System.Windows.Input.Cursors.IBeam,
            Background = System.Windows.Media.Brushes.Transparent,
            Children = { box, TourLayout.Quiet(hint) }
        }.Also(grid => grid.MouseLeftButtonDown += (_, _) => box.Focus());
    }

    /// <summary>
    /// Makes one rounded Border per space-separated word. Paint lights only the word at index lit,
    /// and the timer steps lit modulo words.Length + 2, so two extra ticks light nothing. For
    /// example, with 8 words lit cycles 0 to 9, and values 8 and 9 give a blank pause of about 0.84
    /// s at 0.42 s per tick.
    /// </summary>
    static UIElement Highlight(TourModel model, TourMotion motion, out Action refresh)
    {
        var words = TourSamples.HighlightSentence.Split(' ');
        var row = new WrapPanel();
        var marks = new List<Border>();
        foreach (var word in words)
        {
            var mark = new Border
            {
                CornerRadius = KrLayout.Round(6),
                Padding = KrLayout.Pad(3, 0),
                Margin = KrLayout.Edges(0, 0, 6, 6),
                Child = TourLayout.Text(word, 24, FontWeights.SemiBold, KrColor.Ink, false)
            };
            marks.Add(mark);
            row.Children.Add(mark);
        }
        // The words are separate elements, so the row carries the whole sentence as its accessible
        // name.
        AutomationProperties.SetName(row, TourSamples.HighlightSentence);

        // Starts on the third word so the first frame already shows a band. With fewer than three
        // words, nothing is lit until the counter wraps.
        int lit = 2;
        void Paint()
        {
            // Rereads the user's highlight colour and the current theme appearance on every call,
            // so invoking refresh after a palette change repaints in the new colour.
            var color = KrColors.ToColor(HighlightPolicy.BaseColor(model.Settings.HighlightColorHex,
                KrTheme.AppearanceOf(KrTheme.Current)));
            // Example: an alpha of 255 becomes 191 (255 × 0.75 = 191.25, truncated by the byte
            // cast).
            color.A = (byte)(color.A * 0.75);   // a readable band, not a neon one
            var brush = KrColors.Frozen(color);
            // Under high contrast the chosen colour is ignored and the system highlight brush is
            // used instead.
            for (var i = 0; i < marks.Count; i++)
                marks[i].Background = i == lit
                    ? (KrTheme.IsHighContrast ? SystemColors.HighlightBrush : brush)
                    : Brushes.Transparent;
        }

        Paint();
        // When motion is not allowed, the band stays on index 2.
        if (TourMotion.Allowed(model))
            motion.Every(TimeSpan.FromSeconds(0.42), () =>
            {
                lit = (lit + 1) % (words.Length + 2);   // pause between passes
                Paint();
            });
        refresh = Paint;

        // The practice is the real thing: the same palette the reader uses, under the sentence.
        var palette = new HighlightColorPicker(model.Host.Store) { HorizontalAlignment = HorizontalAlignment.Center };
        palette.Changed += model.SettingsChanged;
        palette.Chosen += () => model.Handle(TourEvent.HighlightColorChosen);

        var listen = new KrButton(Loc.L("Listen"), KrButtonKind.Secondary, KrButtonSize.Large, "\uE768")
        {
            HorizontalAlignment = HorizontalAlignment.Center
        };
        listen.Click += (_, _) => model.ReadAloud(TourSamples.HighlightSentence);
        return Column(TourLayout.Paper(row, 170), palette, listen);
    }

    /// <summary>
    /// Static sample content: an icon, a headline and body text, with 12-unit gaps between them.
    /// </summary>
    static UIElement FullScreenPage()
    {
        var card = new StackPanel();
        card.Children.Add(new KrGlyph("\uE80F", TourLayout.Scaled(34), KrColors.Brush(KrColor.Info))
            { HorizontalAlignment = HorizontalAlignment.Left, Margin = KrLayout.Below(12) });
        var headline = TourLayout.Text(TourSamples.ScreenHeadline, 30, FontWeights.Bold);
        headline.Margin = KrLayout.Below(12);
        card.Children.Add(headline);
        card.Children.Add(TourLayout.Text(TourSamples.ScreenBody, 20, null));
        return card;
    }

    /// <summary>
    /// The dashed frame sits over the card inside a 12-unit padded border, so it surrounds the card
    /// with room to spare. A decoy line is placed above and below.
    /// </summary>
    static UIElement Region(TourModel model, TourMotion motion)
    {
        // Decoys first and last so the box has to be chosen, not left.
        TextBlock Decoy() => TourLayout.Text(TourSamples.RegionDecoy, 16, null, KrColor.Muted).Also(
            t => { t.HorizontalAlignment = HorizontalAlignment.Center; t.TextAlignment = TextAlignment.Center; });

        var card = TourLayout.Paper(
            TourLayout.Text(TourSamples.RegionCard, 24, FontWeights.SemiBold), 140);
        var frame = new System.Windows.Shapes.Rectangle
        {
            Stroke = KrTheme.IsHighContrast ? SystemColors.HighlightBrush
                                            : KrColors.Brush(KrColor.Info),
            StrokeThickness = 2.5,
            StrokeDashArray = [3.6, 2.4],
            RadiusX = 17, RadiusY = 17, IsHitTestVisible = false
        };
        // The dash pattern is 3.6 + 2.4 = 6 stroke-widths long, so moving the offset from 0 to -6
        // shifts exactly one pattern. That lets the loop restart seamlessly without reversing.
        if (TourMotion.Allowed(model))
            motion.Repeat(frame, System.Windows.Shapes.Shape.StrokeDashOffsetProperty, 0, -6,
                seconds: 1.2, autoReverse: false);

        // The grid overlays the frame on the padded card in a single cell; the frame ignores hit
        // tests, so it does not block the card.
        var overlay = new Grid();
        overlay.Children.Add(new Border { Padding = KrLayout.All(12), Child = card });
        overlay.Children.Add(frame);

        return new StackPanel
        {
            VerticalAlignment = VerticalAlignment.Center,
            Children =
            {
                Decoy(),
                new Border { Margin = KrLayout.Pad(0, 24), Child = overlay },
                Decoy()
            }
        };
    }

    /// <summary>
    /// Paint takes the target language from settings, then sets the matching sample paragraph and
    /// its flow direction. Refresh reuses Paint, so a language change updates the page without
    /// rebuilding it.
    /// </summary>
    static UIElement Translate(TourModel model, out Action refresh)
    {
        var text = TourLayout.Text("", 22, FontWeights.Medium, KrColor.Ink, true);
        void Paint()
        {
            var lang = model.Settings.TranslateTargetLanguage;
            text.Text = TourSamples.ForeignParagraph(lang);
            text.FlowDirection = TourSamples.ForeignParagraphIsRightToLeft(lang)
                ? FlowDirection.RightToLeft : FlowDirection.LeftToRight;
        }
        Paint();
        refresh = Paint;
        return Column(
            TourLayout.Paper(text, 200),
            Hint("\uE774", Loc.L("The translation is read aloud and shown in a card.")));
    }

    /// <summary>
    /// Two identical sheets share one grid cell. The back one is rotated and offset at 60% opacity;
    /// the front one bobs up 6 units and back over 1.6 s when motion is allowed.
    /// </summary>
    static UIElement Document(TourModel model, TourMotion motion)
    {
        // The behind sheet is dimmed and tilted.
        var behind = Sheet();
        behind.RenderTransform = new TransformGroup
        {
            Children = { new RotateTransform(-6), new TranslateTransform(-26, 8) }
        };
        // A centred origin makes the -6° turn pivot about the sheet's middle rather than its
        // top-left corner.
        behind.RenderTransformOrigin = new Point(0.5, 0.5);
        behind.Opacity = 0.6;

        var front = Sheet();
        if (TourMotion.Allowed(model))
        {
            var lift = new TranslateTransform();
            front.RenderTransform = lift;
            motion.Repeat(lift, TranslateTransform.YProperty, 0, -6, seconds: 1.6, autoReverse: true);
        }
        var pile = new Grid { Height = 220, HorizontalAlignment = HorizontalAlignment.Center };
        pile.Children.Add(behind);
        pile.Children.Add(front);

        var open = new KrButton(Loc.L("Open the sample document"), KrButtonKind.Primary,
                                KrButtonSize.Large, "\uE8A5")
        { HorizontalAlignment = HorizontalAlignment.Center };
        open.Click += (_, _) => model.Host.OpenSampleDocument();

        // Column already gave the button a 16-unit top gap, so this overrides it with 24. Index 1
        // is the button, because the pile is added first.
        return Column(TourLayout.Quiet(pile), open).Also(s => ((FrameworkElement)s.Children[1]).Margin = KrLayout.Above(24));
    }

    static Grid Sheet()
    {
        var stack = new StackPanel();
        stack.Children.Add(Bar(110, 12, KrColors.Tint(KrColor.Ink, 0.7)));
        for (var i = 0; i < 6; i++)
            stack.Children.Add(Bar(i == 5 ? 90 : 150, 8,
                i == 2 ? KrColors.Brush(KrColor.Highlight)
                       : KrColors.Tint(KrColor.Muted, 0.35)));
        var sheet = TourLayout.Paper(stack, 210);
        sheet.Width = 200;
        sheet.HorizontalAlignment = HorizontalAlignment.Center;
        sheet.VerticalAlignment = VerticalAlignment.Center;
        return sheet;
    }

    /// <summary>
    /// Under high contrast every bar uses the window-text brush, whatever fill was passed in.
    /// </summary>
    static Border Bar(double width, double height, Brush fill) => new()
    {
        Width = width, Height = height,
        CornerRadius = KrLayout.Round(3),
        Background = KrTheme.IsHighContrast ? SystemColors.WindowTextBrush : fill,
        HorizontalAlignment = HorizontalAlignment.Left, Margin = KrLayout.Below(10)
    };

    /// <summary>A short burst of dots from the finish, then clean again.</summary>
    public static void Burst(Canvas layer, TourModel model)
    {
        // Clearing first means a repeated call never stacks dots. When motion is off or high
        // contrast is on, the layer is simply left empty.
        layer.Children.Clear();
        if (!TourMotion.Allowed(model) || KrTheme.IsHighContrast) return;

        var centreX = layer.ActualWidth / 2;
        var centreY = layer.ActualHeight / 2;
        // Before layout, ActualWidth and ActualHeight are 0, so nothing is drawn.
        if (centreX <= 0 || centreY <= 0) return;

        var duration = TimeSpan.FromSeconds(0.95);
        for (var i = 0; i < BurstDots; i++)
        {
            // Example: dot 1 sits at 1/22 × 2π ≈ 0.286 rad, while even-indexed dots get an extra
            // 0.12 rad so the ring looks uneven.
            var angle = (double)i / BurstDots * 2 * Math.PI + (i % 2 == 0 ? 0.12 : 0);
            // Every third dot travels 170 units and the rest travel 125; every fourth dot is 11
            // units wide instead of 7.
            var reach = i % 3 == 0 ? 170 : 125;
            var size = i % 4 == 0 ? 11 : 7;
            var dot = new System.Windows.Shapes.Ellipse
            {
                Width = size, Height = size,
                Fill = KrColors.Brush(BurstColors[i % BurstColors.Length])
            };
            var drift = new TranslateTransform();
            // Scaling about the dot's own centre keeps it centred on its path as it shrinks to
            // 40%.
            var shrink = new ScaleTransform(1, 1, size / 2.0, size / 2.0);
            dot.RenderTransform = new TransformGroup { Children = { shrink, drift } };
            // Offsets by half the size so the dot's centre, not its corner, starts at the canvas
            // centre.
            Canvas.SetLeft(dot, centreX - size / 2.0);
            Canvas.SetTop(dot, centreY - size / 2.0);
            layer.Children.Add(dot);

            // One ease-out is shared by both drift axes and the fade, while the shrink runs
            // linearly.
            var ease = new QuadraticEase { EasingMode = EasingMode.EaseOut };
            drift.BeginAnimation(TranslateTransform.XProperty,
                new DoubleAnimation(0, Math.Cos(angle) * reach, duration) { EasingFunction = ease });
            drift.BeginAnimation(TranslateTransform.YProperty,
                new DoubleAnimation(0, Math.Sin(angle) * reach, duration) { EasingFunction = ease });
            shrink.BeginAnimation(ScaleTransform.ScaleXProperty, new DoubleAnimation(1, 0.4, duration));
            shrink.BeginAnimation(ScaleTransform.ScaleYProperty, new DoubleAnimation(1, 0.4, duration));
            var fade = new DoubleAnimation(1, 0, duration) { EasingFunction = ease };
            // All dots start together with the same duration, so only the first fade needs to
            // clear the layer once the burst is done, and only while its dots are still there: a
            // later burst has already cleared them and put up its own.
            if (i == 0)
                fade.Completed += (_, _) =>
                {
                    if (layer.Children.Contains(dot)) layer.Children.Clear();   // back to the true page
                };
            dot.BeginAnimation(UIElement.OpacityProperty, fade);
        }
    }
}
