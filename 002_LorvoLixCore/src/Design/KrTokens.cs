/*
 * Names the design vocabulary that styles are written in: appearances, elevations, colour roles,
 * motion curves, text styles, status kinds and step states. Each enum names a role rather than a
 * value, so a style refers to KrColor.Accent or KrMotionCurve.Quick and never to a colour or a
 * curve's points. Light and dark each come in an increased-contrast form, which gives four
 * appearances in all.
 */
namespace LorvoLix.Core.Design;

/// <summary>The appearances a window is drawn in: light and dark, each also with
/// increased contrast.</summary>
public enum KrAppearance
{
    Light,
    Dark,
    LightIncreasedContrast,
    DarkIncreasedContrast,
}

/// <summary>
/// Raised sits lower than Floating, which stands off the window.
/// </summary>
public enum KrElevation
{
    /// <summary>Sits on the window.</summary>
    Raised,
    /// <summary>Rises off the window.</summary>
    Floating,
}

/// <summary>One token per role.</summary>
public enum KrColor
{
    /// <summary>
    /// Ink, InkSecondary and InkTertiary are separate roles, as are Mark, MarkSoft and MarkInk, so
    /// each shade is chosen by role rather than derived from another.
    /// </summary>
    Canvas,
    Surface,
    SurfaceSunk,
    Ink,
    InkSecondary,
    InkTertiary,
    Separator,
    Accent,
    OnAccent,
    AccentSoft,
    Link,
    Paper,
    Mark,
    MarkSoft,
    MarkInk,
    Success,
    Warning,
    Danger,
}

/// <summary>The named curves. A style names a curve, never its points.</summary>
public enum KrMotionCurve
{
    /// <summary>Hover and press.</summary>
    Quick,
    /// <summary>State changes and panels.</summary>
    Standard,
    /// <summary>Mode changes.</summary>
    Gentle,
    /// <summary>The lift behind a drag.</summary>
    Spring,
    /// <summary>The named travel moves.</summary>
    Travel,
}

/// <summary>The text styles.</summary>
public enum KrTextStyle
{
    Display,
    Title,
    Headline,
    Body,
    Callout,
    Caption,
    Mono,
}

/// <summary>What a status row is saying.</summary>
public enum KrStatusKind
{
    Idle,
    Working,
    Success,
    Warning,
    Error,
}

/// <summary>A step in a flow.</summary>
public enum KrStepState
{
    Done,
    Current,
    Upcoming,
}
