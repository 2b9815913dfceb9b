/*
 * Classifies a string as right-to-left or left-to-right by scanning its UTF-16 chars and stopping
 * at the first one that is either in a Hebrew or Arabic range or is a letter of any other kind;
 * null, empty and letterless strings default to left-to-right.
 */
using System.Globalization;

namespace LorvoLix.Core.Support;

public static class TextDirection
{
    /// Infer the BASE direction of a text from its first STRONG character:
    /// a Hebrew or Arabic one makes it RTL, any other letter makes it LTR.
    /// A string with no strong character ("123", "!?") is LTR.
    public static TextDirectionKind Base(string? text)
    {
        if (string.IsNullOrEmpty(text)) return TextDirectionKind.Ltr;
        foreach (var c in text)
        {
            // Compare the code point numerically against the RTL blocks.
            int u = c;
            // The RTL ranges are tested before IsStrongLeft because Hebrew and Arabic letters are
            // also OtherLetter and would otherwise count as LTR. For example, "12 שלום" skips the
            // digits and space and returns Rtl at the first Hebrew letter, while "a שלום" returns
            // Ltr at 'a'.
            if (u is >= 0x0590 and <= 0x05FF ||   // Hebrew
                (u is >= 0xFB1D and <= 0xFB4F ||  // Hebrew presentation forms
                 u is >= 0x0600 and <= 0x06FF ||  // Arabic
                 u is >= 0x0750 and <= 0x077F ||  // Arabic Supplement
                 u is >= 0xFB50 and <= 0xFDFF ||  // Arabic presentation forms A
                 u is >= 0xFE70 and <= 0xFEFC))   // Arabic presentation forms B
                return TextDirectionKind.Rtl;
            if (IsStrongLeft(c)) return TextDirectionKind.Ltr;
        }
        return TextDirectionKind.Ltr;
    }

    private static bool IsStrongLeft(char c)
    {
        // Any letter not already caught as RTL above counts as a STRONG LTR char.
        var cat = char.GetUnicodeCategory(c);
        // Digits, punctuation, spaces and combining marks fall outside these categories, so the
        // scan moves past them.
        return cat is UnicodeCategory.UppercaseLetter or UnicodeCategory.LowercaseLetter
            or UnicodeCategory.TitlecaseLetter or UnicodeCategory.ModifierLetter
            or UnicodeCategory.OtherLetter;
    }
}
