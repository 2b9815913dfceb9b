using LorvoLix.Core.Localization;

namespace LorvoLix.Core.Design;

/// <summary>Which colour a status reads in, and the words that let it be read aloud.</summary>
public static class KrStatusRules
{
    /// True for the kinds that break rather than assure.
    public static bool IsSevere(this KrStatusKind kind) => kind is KrStatusKind.Warning or KrStatusKind.Error;

    /// The ink a status reads in.
    public static KrColor Ink(this KrStatusKind kind) => kind switch
    {
        KrStatusKind.Success => KrColor.Ink,
        KrStatusKind.Warning => KrColor.Warning,
        KrStatusKind.Error => KrColor.Danger,
        _ => KrColor.InkSecondary
    };

    /// The text announced for the kind — a spoken status names its severity before its text.
    public static string Spoken(this KrStatusKind kind, string text) => kind switch
    {
        KrStatusKind.Warning => Loc.L("Warning: {0}", text),
        KrStatusKind.Error => Loc.L("Error: {0}", text),
        _ => text
    };
}
