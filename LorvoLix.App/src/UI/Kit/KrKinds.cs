/*
 * Names the kit's small choices: a button's emphasis and size, the state a control is drawn in,
 * a badge's tone, the theme KrTheme resolves and the backdrop KrMaterials gives a window. Where
 * the screens call one choice by two names, the second is an alias of the first, so both draw
 * alike.
 */
namespace LorvoLix.App.UI.Kit;

/// <summary>A button's emphasis.</summary>
public enum KrButtonKind
{
    /// <summary>The quiet filled button.</summary>
    Secondary,
    /// <summary>The accent-filled button, one per surface.</summary>
    Primary,
    /// <summary>No fill at rest; a wash under the pointer.</summary>
    Plain,
    /// <summary>No fill at rest; a lighter wash than Secondary under the pointer.</summary>
    Subtle,
    /// <summary>Secondary's fill with the danger ink.</summary>
    Destructive,
}

/// <summary>A button's size: 28, 32 or 40 high.</summary>
public enum KrButtonSize
{
    Small,
    Regular,
    Large,
    Standard = Regular,
    Wide = Large,
}

/// <summary>The state a control is drawn in.</summary>
public enum KrControlState
{
    Normal,
    Hover,
    Pressed,
    Focused,
    Disabled,
    Rest = Normal,
    Resting = Normal,
}

/// <summary>What a badge's shape means, which fixes its background and foreground.</summary>
public enum KrBadgeTone
{
    Neutral,
    Accent,
    Success,
    Warning,
    Critical,
}

/// <summary>The theme a window is drawn in.</summary>
public enum KrThemeKind
{
    Light,
    Dark,
    /// <summary>Windows High Contrast: the system colours replace the palette.</summary>
    HighContrast,
}

/// <summary>What a window shows behind its content.</summary>
public enum KrBackdrop
{
    /// <summary>The canvas colour.</summary>
    None,
    /// <summary>The system Mica material, where Windows offers it.</summary>
    Mica,
}
