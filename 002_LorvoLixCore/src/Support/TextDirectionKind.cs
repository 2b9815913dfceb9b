namespace LorvoLix.Core.Support;

/// <summary>Whether a run of text reads left-to-right or right-to-left.</summary>
public enum TextDirectionKind { Ltr, Rtl }
