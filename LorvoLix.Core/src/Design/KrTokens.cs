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
    /// <summary>The same elevation as Raised, by the name its shadow goes by: a soft shadow
    /// close under the element.</summary>
    Soft = Raised,
    /// <summary>Rises off the window.</summary>
    Floating,
    /// <summary>No shadow at all.</summary>
    None,

    // The same elevations under the names the App's screens use.
    Flat = Soft, Overlay = Floating, Flyout = Floating,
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
    /// <summary>The deeper paper tone of the reading page's paper background.</summary>
    PaperDark,
    Mark,
    MarkSoft,
    MarkInk,
    Success,
    Warning,
    Danger,

    // The same roles under the names the App's screens call them by. Each name is its role's
    // alias, not a colour of its own, so it resolves to that role's four values.
    TextPrimary = Ink, Text = Ink, Label = Ink, LabelPrimary = Ink, InkPrimary = Ink,
    PrimaryText = Ink, High = Ink, Content = Ink, OnSurface = Ink, OnPanel = Ink,
    ButtonText = Ink, ButtonBg = Ink, CodeBlock = Ink,
    TextSecondary = InkSecondary, SecondaryText = InkSecondary, SecondaryLabel = InkSecondary,
    LabelSecondary = InkSecondary, Ink2 = InkSecondary, OnSurfaceVariant = InkSecondary,
    Medium = InkSecondary, Subhead = InkSecondary, Secondary = InkSecondary, Muted = InkSecondary,
    TextMuted = InkSecondary, CanvasSecondary = InkSecondary,
    TextTertiary = InkTertiary, TertiaryText = InkTertiary, LabelTertiary = InkTertiary,
    Ink3 = InkTertiary, Low = InkTertiary, TextDisabled = InkTertiary, TextSubtle = InkTertiary,
    FaintText = InkTertiary, Quaternary = InkTertiary, BorderStrong = InkTertiary, Stroke1 = InkTertiary,
    Border = Separator, Stroke = Separator, Stroke2 = Separator, SeparatorNonOpaque = Separator,
    Rule = Separator, Ghost = Separator,
    Background = Canvas, StatusSuccessForeground = Canvas,
    Card = Surface, GroupedBackground = Surface, Surface1 = Surface, SurfaceElevated = Surface,
    Light = Surface, Shadow = Surface, Base10 = Surface,
    Surface2 = SurfaceSunk, SurfaceSecondary = SurfaceSunk, SurfaceAlt = SurfaceSunk, Fill = SurfaceSunk,
    FillQuaternary = SurfaceSunk, ControlBackground = SurfaceSunk, ControlFillSecondary = SurfaceSunk,
    SecondaryControlFill = SurfaceSunk, SubtleFill = SurfaceSunk, BackgroundControl = SurfaceSunk,
    WellBack = SurfaceSunk, Base70 = SurfaceSunk,
    Primary = Accent, Interactive = Accent, Tint = Accent, AccentStroke = Accent,
    AccentText = OnAccent, TextOnAccent = OnAccent, OnPrimary = OnAccent, SelectedText = OnAccent,
    BackgroundPrimary = OnAccent, Button = OnAccent,
    AccentBackground = AccentSoft, AccentLight = AccentSoft, AccentMuted = AccentSoft,
    AccentSubtle = AccentSoft, BrandTint = AccentSoft, SurfaceOverlay = AccentSoft,
    AccentForeground = Link, AccentDark = Link, AccentStrong = Link, Info = Link,
    Page = Paper, Panel = Paper, PanelActive = Paper,
    Highlight = Mark, Focus = Mark,
    AmberFill = MarkSoft,
    Dark = MarkInk,
    Green = Success, SuccessMuted = Success, StatusSuccessBackground = Success,
    Amber = Warning, WarningMuted = Warning,
    Red = Danger, Error = Danger, Failure = Danger, DangerMuted = Danger,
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

    // The same curves under the names the App's screens use.
    Hover = Quick, Togglable = Quick,
    Enter = Standard, StandardDecel = Standard, EntranceExit = Standard, Surface = Standard,
    Easing = Standard, EasingIn = Standard, Bezier = Standard,
    TabSwitch = Gentle, CardSlide = Gentle,
    Pop = Spring, Emphasized = Spring,
    Move = Travel,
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

    // The same styles under the names the App's screens use.
    Title1 = Display,
    Subtitle = Title, SubtitleStrong = Title, Title3 = Title, KeyValue = Title, Main = Title,
    BodyStrong = Headline, Heading = Headline, Subheading = Headline,
    ButtonLabel = Body, Label = Body, Secondary = Body, SettingLabel = Body, Toast = Body,
    Footnote = Callout, Subheadline = Callout,
    Caption1 = Caption, CaptionSmall = Caption, CaptionStrong = Caption, CaptionText = Caption,
    Meta = Caption, Small = Caption, SourceMeta = Caption,
}

/// <summary>What a status row is saying.</summary>
public enum KrStatusKind
{
    Idle,
    Working,
    Success,
    Warning,
    Error,
    /// <summary>A plain notice: information, neither progress nor a verdict.</summary>
    Info,

    // The same kinds under the names the App's screens use.
    None = Idle, Pending = Working, OK = Success, Ready = Success, warning = Warning,
    Failure = Error, Failed = Error, Unavailable = Error, Neutral = Info, Notice = Info, Secondary = Info,
}

/// <summary>A step in a flow.</summary>
public enum KrStepState
{
    Done,
    Current,
    Upcoming,

    // The same states under the names the App's screens use.
    ThisOne = Current, Pending = Upcoming,
}
