/*
 * Turns a ramp role into WPF font settings. The family depends on whether KrTypeScale gives the
 * role the Display optical size, the size comes straight from KrTypeScale, and the weight comes
 * from its OpenType weight number. Text builds a new TextBlock and passes it to the TextBlock
 * overload of Apply. The other Apply overloads set fewer properties on controls and runs, and
 * Typeface serves drawing code. Family and DisplayFamily are settable statics read at apply time,
 * so a change reaches only elements styled afterward.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using LorvoLix.Core.Design;

namespace LorvoLix.App.UI.Kit;

/// <summary>
/// Applies the Windows type ramp to controls. The roles and sizes live in
/// <see cref="KrTypeScale" />; this class turns them into WPF <see cref="FontFamily" />,
/// <see cref="FontWeight" />, and brushes, and switches to the Display optical size where the ramp
/// uses it.
/// </summary>
public static class KrType
{
    /// <summary>
    /// The Text optical-size family, which is what every Windows 11 UI control uses. Segoe UI
    /// is the fallback for machines without the variable font: it still renders the
    /// control text at the right size, it only lacks the optical-size tuning between the two
    /// cuts.
    /// </summary>
    public static FontFamily Family { get; set; } = new("Segoe UI Variable Text, Segoe UI");

    /// <summary>
    /// The Display optical-size family, used for the roles that take the Display optical size.
    /// </summary>
    public static FontFamily DisplayFamily { get; set; } = new("Segoe UI Variable Display, Segoe UI");

    /// <summary>
    /// The family for one ramp role. Display roles use the Display optical size; everything else
    /// uses Text.
    /// </summary>
    public static FontFamily FamilyOf(KrTextStyle style) =>
        KrTypeScale.UsesDisplayOpticalSize(style) ? DisplayFamily : Family;

    /// <summary>The size, in DIPs, of one ramp role.</summary>
    public static double Size(KrTextStyle style) => KrTypeScale.Size(style);

    /// <summary>The weight of one ramp role.</summary>
    public static FontWeight Weight(KrTextStyle style) => FontWeight.FromOpenTypeWeight(KrTypeScale.Weight(style));

    /// <summary>
    /// A text block in one ramp role. The brush is the semantic ink, so the block follows the
    /// active theme without the caller holding a brush per theme. <paramref name="tabular"/> sets
    /// its digits in fixed widths whatever the role, for a figure that changes in place, and
    /// <paramref name="bold"/> sets it semibold whatever the role's own weight.
    /// </summary>
    public static TextBlock Text(string text, KrTextStyle style = KrTextStyle.Body, KrColor ink = KrColor.TextPrimary, bool wrap = true, bool tabular = false, bool bold = false)
    {
        // NoWrap when wrap is false, as the title strip uses for its one-line trimmed title.
        var block = new TextBlock
        {
            Text = text,
            TextWrapping = wrap ? TextWrapping.Wrap : TextWrapping.NoWrap,
        };
        Apply(block, style, ink);
        if (bold) block.FontWeight = FontWeights.SemiBold;
        return tabular ? Tabular(block) : block;
    }

    /// <summary>
    /// Puts a block in one ramp role.
    /// </summary>
    public static TextBlock Apply(TextBlock block, KrTextStyle style, KrColor ink = KrColor.TextPrimary)
    {
        // A null block throws before any property is set.
        ArgumentNullException.ThrowIfNull(block);
        block.FontFamily = FamilyOf(style);
        block.FontSize = Size(style);
        block.FontWeight = Weight(style);
        block.Foreground = KrColors.Brush(ink);
        // Set both ways, so a block reused for a new role loses the tabular digits left by an
        // earlier one.
        Typography.SetNumeralAlignment(block,
            KrTypeScale.UsesTabularDigits(style) ? FontNumeralAlignment.Tabular : FontNumeralAlignment.Normal);
        return block;
    }

    /// <summary>
    /// Puts any text control in a ramp role by size, weight, and family; the caller keeps whatever
    /// else the control carries.
    /// </summary>
    public static T Apply<T>(T control, KrTextStyle style) where T : Control
    {
        // Sets no foreground, so the caller's ink and the control template's colors stay in place.
        ArgumentNullException.ThrowIfNull(control);
        control.FontFamily = FamilyOf(style);
        control.FontSize = Size(style);
        control.FontWeight = Weight(style);

        // Unlike the TextBlock overload, this only ever turns tabular digits on, so a control
        // restyled from a tabular role to another role keeps tabular digits.
        if (KrTypeScale.UsesTabularDigits(style))
        {
            Tabular(control);
        }

        return control;
    }

    /// <summary>
    /// Puts a run in a ramp role, inside a rich text block.
    /// </summary>
    public static Run Apply(Run run, KrTextStyle style)
    {
        // Runs get only family, size and weight; ink and numeral alignment come from the enclosing
        // text element.
        ArgumentNullException.ThrowIfNull(run);
        run.FontFamily = FamilyOf(style);
        run.FontSize = Size(style);
        run.FontWeight = Weight(style);
        return run;
    }

    /// <summary>
    /// Marks a control's numbers as tabular, so a changing count keeps its width.
    /// </summary>
    public static T Tabular<T>(T element) where T : DependencyObject
    {
        // Works on any dependency object; the control overload of Apply calls it for tabular
        // roles, and returning the element allows chaining.
        Typography.SetNumeralAlignment(element, FontNumeralAlignment.Tabular);
        return element;
    }

    /// <summary>
    /// The <see cref="Typeface" /> for one ramp role, for drawing outside a control.
    /// </summary>
    public static Typeface Typeface(KrTextStyle style, FontWeight? weight = null) =>
        new(FamilyOf(style), FontStyles.Normal, weight ?? Weight(style), FontStretches.Normal);
}
