/*
 * Classifies single characters as Hebrew, Latin or neutral, and builds the text-level answers from
 * that one rule: the majority script, an any-Hebrew test, and a language tag and localized name
 * for each script.
 */
using LorvoLix.Core.Localization;

namespace LorvoLix.Core.Models;

public static class TextScripts
{
    public static TextScript Of(char c)
    {
        int u = c;
        // The Hebrew block plus the Hebrew presentation-forms range.
        if ((u >= 0x0590 && u <= 0x05FF) || (u >= 0xFB1D && u <= 0xFB4F))
            return TextScript.Hebrew;

        // The multiplication and division signs lie inside the Latin-1 range tested below, so they
        // are excluded first.
        if (u == 0x00D7 || u == 0x00F7) return TextScript.Neutral;

        if ((u >= 'A' && u <= 'Z') || (u >= 'a' && u <= 'z') ||
            (u >= 0x00C0 && u <= 0x00FF) || (u >= 0x0100 && u <= 0x024F))
            return TextScript.Latin;

        return TextScript.Neutral;
    }

    public static TextScript Dominant(string text)
    {
        int hebrew = 0, latin = 0;
        foreach (var c in text)
        {
            switch (Of(c))
            {
                case TextScript.Hebrew: hebrew++; break;
                case TextScript.Latin: latin++; break;
            }
        }
        // Text made only of digits, spaces or punctuation counts as neutral.
        if (hebrew == 0 && latin == 0) return TextScript.Neutral;
        // Ties go to Hebrew: two Latin and two Hebrew letters give Hebrew.
        return latin > hebrew ? TextScript.Latin : TextScript.Hebrew;
    }

    public static bool ContainsHebrew(string text)
    {
        foreach (var c in text)
            if (Of(c) == TextScript.Hebrew) return true;
        return false;
    }

    public static string PreferredLanguage(this TextScript s)
        => s == TextScript.Hebrew ? "he-IL" : "en-US";

    public static string DisplayName(this TextScript s)
        => s == TextScript.Hebrew ? Loc.L("Hebrew") : Loc.L("English");
}
