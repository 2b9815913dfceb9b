namespace LorvoLix.Core.Design;

/// <summary>
/// The spacing scale, in eight steps.
/// </summary>
public static class KrSpacing
{
    /// <summary>Between a keycap and its plus join.</summary>
    public const double Xxs = 2;

    /// <summary>The caption gap.</summary>
    public const double Xs = 4;

    /// <summary>Within a control, between a label and its meta text.</summary>
    public const double S = 8;

    /// <summary>Between controls, and page margins at the narrower widths.</summary>
    public const double M = 12;

    /// <summary>Page margins.</summary>
    public const double L = 16;

    /// <summary>Between groups.</summary>
    public const double Xl = 24;

    /// <summary>Between sections. The long panels' top margin.</summary>
    public const double Xxl = 32;

    /// <summary>The largest step.</summary>
    public const double Xxxl = 48;

    /// <summary>The same steps by their size in points, as the toasts name them.</summary>
    public const double X4 = Xs, X8 = S, X12 = M, X16 = L, X24 = Xl;

    /// <summary>Every step of the scale, smallest first.</summary>
    public static readonly double[] All = [Xxs, Xs, S, M, L, Xl, Xxl, Xxxl];
}
