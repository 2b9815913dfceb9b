// KrBrandMark – the emblem drawn as code: a letter over an indigo field,
// with a highlighter bar beneath it.

using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Media;

namespace LorvoLix.App.UI.Kit;

/// <summary>
/// Draws everything in OnRender and has no child visuals. The drawing scales from whichever of the
/// actual width and height is shorter.
/// </summary>
public sealed class KrBrandMark : FrameworkElement
{
    /// <summary>
    /// The three sizes: 26 px inline with the body, 32 px in the sidebar,
    /// 56 px on About.
    /// </summary>
    public const double Inline = 26;
    public const double Sidebar = 32;
    public const double About = 56;

    // The field's corner radius as a share of its side.
    private const double Corner = 0.22549019607843138;

    // The letter's width as a share of its height.
    private const double LamedAspect = 0.559;

    /// <summary>
    /// The field's gradient runs from IndigoTop at the top edge to IndigoBottom at the bottom.
    /// Paper fills the letter and Highlighter fills the bar.
    /// </summary>
    static readonly Color IndigoTop = Color.FromRgb(44, 60, 130);
    static readonly Color IndigoBottom = Color.FromRgb(24, 34, 76);
    static readonly Color Paper = Color.FromRgb(251, 246, 234);
    static readonly Color Highlighter = Color.FromRgb(248, 198, 60);

    // The letter's outline, in units of the letter's height.
    private static readonly (double, double)[] Lamed =
    [
        (0.2649, 1), (0.2463, 0.9979), (0.2282, 0.9904), (0.2134, 0.9776), (0.2041, 0.9619),
        (0.1989, 0.9424), (0.198, 0.9167), (0.2024, 0.888), (0.2107, 0.8645), (0.2336, 0.8275),
        (0.2767, 0.781), (0.3047, 0.7572), (0.4294, 0.663), (0.4465, 0.6466), (0.4583, 0.6293),
        (0.4658, 0.6087), (0.4688, 0.5854), (0.4672, 0.5626), (0.4619, 0.5475), (0.4543, 0.537),
        (0.4431, 0.5304), (0.4242, 0.5259), (0.1056, 0.5246), (0.0855, 0.5203), (0.0687, 0.5071),
        (0.0588, 0.488), (0.0517, 0.4606), (0.0483, 0.4279), (0.0483, 0.3893), (0.0555, 0.3188),
        (0.0797, 0.2062), (0.0821, 0.1771), (0.0796, 0.1709), (0.0746, 0.1676), (0.0306, 0.1584),
        (0.0165, 0.1507), (0.0045, 0.1336), (0.0001, 0.1065), (0.0009, 0.0828), (0.0047, 0.0598),
        (0.0257, 0), (0.0491, 0), (0.0494, 0.0156), (0.0525, 0.0227), (0.0639, 0.0293),
        (0.1412, 0.0479), (0.1528, 0.0576), (0.1587, 0.0736), (0.1613, 0.1011), (0.1557, 0.1397),
        (0.1442, 0.1731), (0.1178, 0.2342), (0.1111, 0.2574), (0.1105, 0.2821), (0.1138, 0.2912),
        (0.1196, 0.2979), (0.1382, 0.305), (0.1692, 0.3085), (0.4822, 0.3086), (0.501, 0.3105),
        (0.5168, 0.3173), (0.5302, 0.3323), (0.5395, 0.3562), (0.5507, 0.3981), (0.5584, 0.4609),
        (0.5571, 0.5281), (0.5474, 0.5894), (0.5289, 0.6413), (0.5128, 0.6683), (0.4889, 0.6944),
        (0.3452, 0.8061), (0.3295, 0.8216), (0.3225, 0.8352), (0.3183, 0.8538), (0.3195, 0.8739),
        (0.3278, 0.9227), (0.327, 0.943), (0.3229, 0.9599), (0.3132, 0.9788), (0.3013, 0.9906),
        (0.2852, 0.9976),
    ];

    /// <summary>
    /// Null marks the emblem as decorative. A name switches OnCreateAutomationPeer to the Image
    /// peer.
    /// </summary>
    private readonly string? _accessibleName;

    public KrBrandMark(double size = Sidebar, string? accessibleName = null)
    {
        // OnRender works from ActualWidth and ActualHeight rather than from this size, so a
        // different allocation still centres correctly.
        Width = size;
        Height = size;
        _accessibleName = accessibleName;

        // The mark draws left to right whatever the culture.
        FlowDirection = FlowDirection.LeftToRight;
        SnapsToDevicePixels = true;

        if (accessibleName != null)
        {
            AutomationProperties.SetName(this, accessibleName);
        }
    }

    /// <summary>
    /// The choice depends only on the name passed to the constructor, not on an
    /// AutomationProperties name set afterwards.
    /// </summary>
    protected override AutomationPeer? OnCreateAutomationPeer()
        => _accessibleName != null ? new KrMarkPeer(this) : new KrDecorativePeer(this);

    private sealed class KrMarkPeer : FrameworkElementAutomationPeer
    {
        public KrMarkPeer(KrBrandMark owner) : base(owner)
        {
        }

        protected override AutomationControlType GetAutomationControlTypeCore()
            => AutomationControlType.Image;

        protected override string GetClassNameCore() => "KrBrandMark";
    }

    protected override void OnRender(DrawingContext drawing)
    {
        // A non-square allocation centres the square inside.
        double side = Math.Min(ActualWidth, ActualHeight);
        // Before layout, or when the element is sized to zero, there is nothing to draw.
        if (side <= 0)
        {
            return;
        }

        // For example, a 40 by 32 allocation gives a side of 32, a left offset of 4 and a top
        // offset of 0.
        double left = (ActualWidth - side) / 2;
        double top = (ActualHeight - side) / 2;

        var field = new LinearGradientBrush(IndigoTop, IndigoBottom, new Point(0, 0), new Point(0, 1));
        field.Freeze();
        // At side 32 the corner radius comes to about 7.2.
        double radius = side * Corner;
        drawing.DrawRoundedRectangle(field, null, new Rect(left, top, side, side), radius, radius);

        // The letter over the highlighter bar.
        const double letterShare = 0.53;
        const double barWidthShare = 0.44;
        const double barHeightShare = 0.082;
        const double gap = 0.014;

        // At side 32: letterHeight is 16.96 and scales the outline, and letterWidth is 9.48, the
        // letter's horizontal extent (letterHeight × LamedAspect). The stack is 16.96 + 0.448 +
        // 2.624 = 20.03, which gives letterTop 5.98 and letterLeft 11.26.
        double letterHeight = side * letterShare;
        double letterWidth = letterHeight * LamedAspect;
        double stack = letterHeight + side * gap + side * barHeightShare;
        double letterTop = top + (side - stack) / 2;
        // The outline's x values reach about 0.558 of its scale, close to LamedAspect, so centring
        // by letterWidth centres the letter horizontally.
        double letterLeft = left + (side - letterWidth) / 2;

        var glyph = new StreamGeometry();
        using (var context = glyph.Open())
        {
            // Both coordinates are scaled by letterHeight, so the outline keeps its proportions.
            // The figure is filled and closed, and its segments are unstroked because the geometry
            // is drawn with no pen.
            context.BeginFigure(new Point(letterLeft + Lamed[0].Item1 * letterHeight, letterTop + Lamed[0].Item2 * letterHeight), isFilled: true, isClosed: true);
            for (int i = 1; i < Lamed.Length; i++)
            {
                context.LineTo(new Point(letterLeft + Lamed[i].Item1 * letterHeight, letterTop + Lamed[i].Item2 * letterHeight), isStroked: false, isSmoothJoin: true);
            }
        }
        // Freezing makes the geometry, like the field brush, read-only, so WPF need not track
        // changes to it.
        glyph.Freeze();
        drawing.DrawGeometry(KrColors.Frozen(Paper), null, glyph);

        // The bar sits one gap below the letter, spans the bar's width share of the side and is
        // centred horizontally. At side 32 it is 14.08 wide, starts at x 8.96 and y 23.39, and is
        // 2.62 tall.
        var bar = new Rect(
            left + (side - side * barWidthShare) / 2,
            letterTop + letterHeight + side * gap,
            side * barWidthShare,
            side * barHeightShare);
        // A corner radius of half the bar's height makes both ends fully round.
        drawing.DrawRoundedRectangle(
            KrColors.Frozen(Highlighter), null, bar, bar.Height / 2, bar.Height / 2);
    }
}
