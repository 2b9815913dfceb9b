namespace LorvoLix.Core.Support;

/// <summary>Whether a run of text reads left-to-right or right-to-left.</summary>
public enum TextDirectionKind
{
    Ltr,
    Rtl,
    /// <summary>The reading pane's name for <see cref="Rtl"/>: a line whose first strong letter is right-to-left.</summary>
    KnownRightToLeft = Rtl,
    /// <summary>The windows' name for <see cref="Rtl"/>.</summary>
    RightToLeft = Rtl,
}
