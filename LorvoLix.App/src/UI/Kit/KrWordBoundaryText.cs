/*
 * A Decorator around one wrapping TextBlock that chooses what the block shows during layout.
 * MeasureOverride calls Fit only when the offered width differs from the last width it fitted. Fit
 * measures candidate text with FormattedText in the block's own font and gives WordBoundaryCut a
 * height function and a MaxLines height budget; Show then applies the result. The Text setter
 * forgets the fitted width, so the next measure pass fits again, while the block's automation name
 * always holds the full text.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using LorvoLix.Core.Design;

namespace LorvoLix.App.UI.Kit;

/// <summary>A single line (or fixed line count) of text shortened at a word boundary by measurement, not by transform.</summary>
/// <remarks>
/// The platform's own trimming cuts only at a character boundary at the end of the line. So this component measures candidate text with `FormattedText` — the real font, size and width — and shows the longest whole-word prefix that fits `MaxLines`; it falls back to character-ellipsis trimming only when the cut calls for it. The decision is measurement, never an encoding flag.
/// </remarks>
public class KrWordBoundaryText : Decorator
{
    private readonly TextBlock _block;
    /// <summary>
    /// The unshortened text; both the constructor and the setter turn null into an empty string.
    /// </summary>
    private string _text;
    // The width the shown elision was measured against; NaN forces a refit on the next measure pass.
    private double _measuredWidth = double.NaN;

    /// <summary>Creates a word-boundary text element.</summary>
    /// <param name="text">The string to shorten at a word boundary when it does not fit.</param>
    /// <param name="style">The design type ramp style, which fixes the measured font.</param>
    /// <param name="maxLines">The line count the text is shortened to fit; must be at least 1.</param>
    /// <param name="ink">The ink it is drawn in.</param>
    public KrWordBoundaryText(string text, KrTextStyle style = KrTextStyle.Body, int maxLines = 2, KrColor ink = KrColor.TextPrimary)
    {
        _text = text ?? string.Empty;
        TextStyle = style;
        // A count of 0 or less becomes 1, so the budget always covers at least one line.
        MaxLines = Math.Max(1, maxLines);
        _block = KrType.Text(_text, style, ink);
        _block.TextWrapping = TextWrapping.Wrap;
        Child = _block;
        AutomationProperties.SetName(_block, _text);
    }

    /// <summary>The full text; setting it re-shortens at a word boundary and updates the tooltip and automation name.</summary>
    public string Text
    {
        get => _text;
        set
        {
            _text = value ?? string.Empty;
            _measuredWidth = double.NaN;
            AutomationProperties.SetName(_block, _text);
            // Schedules the measure pass in which Fit runs; until then the block still shows the
            // previous text.
            InvalidateMeasure();
        }
    }

    /// <summary>The text handed to the block: the original when it fits, otherwise the shortened text.</summary>
    public string DisplayedText => _block.Text;
    /// <summary>The design type style the shortening is measured against.</summary>
    public KrTextStyle TextStyle { get; }
    /// <summary>The line count the text is shortened to fit.</summary>
    public int MaxLines { get; }
    /// <summary>Exposed so a caller can bind or restyle the block directly.</summary>
    public TextBlock TextBlock => _block;

    protected override Size MeasureOverride(Size constraint)
    {
        // The width read off the constraint is the one the block will show; refit only when it changes.
        var width = constraint.Width;
        // Equals rather than ==. After the Text setter stores NaN, a real width never matches it
        // and forces a refit; repeated passes at the same width, including infinity, skip the
        // refit.
        if (!Equals(width, _measuredWidth)) Fit(width);
        // The block is measured after Fit has set its text, wrapping and any height cap, so the
        // size returned reflects the shortened form.
        _block.Measure(constraint);
        return _block.DesiredSize;
    }

    private void Fit(double width)
    {
        _measuredWidth = width;
        // Not yet measurable: show the whole text so a later remeasure (the constraint actually arriving) has the exact original.
        if (double.IsInfinity(width) || double.IsNaN(width) || width <= 0) { Show(_text, shortened: false, trim: false); return; }
        // The display scale, so FormattedText measures glyphs at the size they will be drawn.
        var pixelsPerDip = VisualTreeHelper.GetDpi(this).PixelsPerDip;
        var typeface = new Typeface(_block.FontFamily, _block.FontStyle, _block.FontWeight, _block.FontStretch);
        var culture = CultureInfo.CurrentUICulture;
        var flow = FlowDirection;
        // Measures a candidate wrapped at the offered width with no trimming, so the height counts
        // every line the candidate would take.
        double Height(string candidate) => new FormattedText(candidate, culture, flow, typeface, _block.FontSize, Brushes.Black, pixelsPerDip)
        { MaxTextWidth = width, Trimming = TextTrimming.None }.Height;
        // One pixel above the height of MaxLines lines, so rounding does not push a fitting prefix over the budget.
        var budget = Height(string.Join("\n", Enumerable.Repeat("א", MaxLines))) + 1;
        // WordBoundaryCut.Fit gets the full text, the measuring function and the budget. Its
        // result gives the text to show and says whether it was shortened and whether it still
        // needs character trimming.
        var fit = WordBoundaryCut.Fit(_text, Height, budget);
        // Hold the height under the budget when trimming runs — a truncated single word cannot break a line at all, so the height cap is the only thing keeping MaxLines.
        Show(fit.Text, fit.IsShortened, fit.NeedsCharacterTrim);
        // Set after Show, because Show clears MaxHeight on every call.
        if (fit.NeedsCharacterTrim) _block.MaxHeight = budget;
    }

    private void Show(string text, bool shortened, bool trim)
    {
        _block.Text = text;
        // Removes a height cap left by an earlier fit that needed trimming.
        _block.ClearValue(MaxHeightProperty);
        _block.TextWrapping = trim ? TextWrapping.NoWrap : TextWrapping.Wrap;
        _block.TextTrimming = trim ? TextTrimming.CharacterEllipsis : TextTrimming.None;
        // The tooltip shows the full text whenever anything is hidden and is removed when the
        // whole text fits.
        ToolTip = shortened || trim ? _text : null;
    }
}
