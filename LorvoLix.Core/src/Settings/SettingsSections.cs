/*
 * Describes the settings dialog's categories: which are available, their localized titles, the
 * rows each holds, a short sidebar summary and a text search. RowTitles is the single list both
 * Summary and Matches read, so a row added there is summarized and findable at once. Search folds
 * both the query and every title through Folded, which strips combining marks, then compares
 * case-insensitively. Filter runs that match across a sequence of sections.
 */
using LorvoLix.Core.Localization;
using LorvoLix.Core.Telemetry;

namespace LorvoLix.Core.Settings;

public static class SettingsSections
{
    /// <summary>Account exists only where there is an account to sign in to.</summary>
    public static IReadOnlyList<SettingsSection> Available(bool hasAccount) =>
        Enum.GetValues<SettingsSection>().Distinct()
            .Where(s => hasAccount || s != SettingsSection.Account)
            .ToArray();

    /// <summary>Restore the last-visited category, falling back to General when it is not available now (Account without an account).</summary>
    public static SettingsSection Restore(SettingsSection saved, bool hasAccount) =>
        Available(hasAccount).Contains(saved) ? saved : SettingsSection.General;

    /// <summary>
    /// Any value without an arm of its own, the About section included, gets the About &amp;
    /// privacy title.
    /// </summary>
    public static string Title(this SettingsSection section) => section switch
    {
        SettingsSection.General => Loc.L("General"),
        SettingsSection.Voices => Loc.L("Voices"),
        SettingsSection.Reading => Loc.L("Reading"),
        SettingsSection.Dyslexia => Loc.L("Dyslexia"),
        SettingsSection.Highlight => Loc.L("Highlight & player"),
        SettingsSection.TextRecognition => Loc.L("Text recognition"),
        SettingsSection.Shortcuts => Loc.L("Shortcuts"),
        SettingsSection.Account => Loc.L("Account"),
        SettingsSection.Feedback => Loc.L("Feedback"),
        _ => Loc.L("About & privacy")
    };

    /// <summary>Every settings row this category holds, in the order they show. Single source for the summaries and the search.</summary>
    public static IReadOnlyList<string> RowTitles(this SettingsSection section) => section switch
    {
        SettingsSection.General => new[]
        {
            Loc.L("Interface language"), Loc.L("Updates"), Loc.L("Check for updates automatically"),
            Loc.L("Show LorvoLix in ‘Open with’"), Loc.L("Setup"), Loc.L("Run setup again"), Loc.L("Usage tour")
        },
        SettingsSection.Voices => new[]
        {
            Loc.L("Voice engine"), Loc.L("Hebrew voice"), Loc.L("English voice"), Loc.L("Voice"), Loc.L("Speech rate")
        },
        SettingsSection.Reading => new[]
        {
            Loc.L("Translate to"), Loc.L("Reading pane"), Loc.L("Pane font"), Loc.L("Pane text size"),
            Loc.L("Read documents continuously"), Loc.L("Automatic nikud")
        },
        SettingsSection.Dyslexia => new[]
        {
            Loc.L("Dyslexia mode"), Loc.L("Word spacing"), Loc.L("Line spacing"), Loc.L("Bionic reading"), Loc.L("Line focus")
        },
        SettingsSection.Highlight => new[]
        {
            Loc.L("Highlight color"), Loc.L("Show the player"), Loc.L("Hide after each read"), Loc.L("Player size")
        },
        SettingsSection.TextRecognition => new[]
        {
            Loc.L("OCR engine")
        },
        // Every shortcut is a row, and the search matches the action name the same way the list names them.
        SettingsSection.Shortcuts => HotkeyActions.All.Select(a => HotkeyActions.Label(a)).ToArray(),
        SettingsSection.Account => new[]
        {
            Loc.L("Email"), Loc.L("Sign in"), Loc.L("Sign out"), Loc.L("Activate")
        },
        SettingsSection.Feedback => new[]
        {
            Loc.L("Bug report from LorvoLix"), Loc.L("Feature idea for LorvoLix")
        },
        _ => new[]
        {
            Loc.L("Privacy"), TelemetryDisclosure.ToggleLabel, Loc.L("Text recognition"),
            Loc.L("Reading history"), Loc.L("Save reading history"), Loc.L("Clear history"),
            Loc.L("Keep the last reading on this PC, for troubleshooting")
        }
    };

    /// <summary>What the sidebar shows under a category rail: the first three things in it, so a click says what is there to find.</summary>
    public static string Summary(this SettingsSection section) =>
        string.Join(" · ", RowTitles(section).Take(3));

    /// <summary>Whether a settings section is what a query is looking for. Case and diacritics do not count as different words.</summary>
    public static bool Matches(this SettingsSection section, string query)
    {
        // A null or whitespace-only query folds to an empty needle.
        var needle = Folded((query ?? string.Empty).Trim());
        // An empty needle matches every section, so a cleared search shows them all.
        if (needle.Length == 0) return true;
        // The section's own title is searched as well as its rows. For example, "feedback" finds
        // Feedback through its title, though neither of its rows contains that word.
        return RowTitles(section).Prepend(section.Title()).Any(text =>
            Folded(text).Contains(needle, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>Without diacritics, so Hebrew can be found spelled with or without its marks.</summary>
    static string Folded(string text)
    {
        var builder = new System.Text.StringBuilder(text.Length);
        // FormD splits a precomposed letter such as é into e plus a combining accent, so dropping
        // NonSpacingMark characters leaves the base letter. Hebrew vowel points are NonSpacingMark
        // too, so pointed and unpointed spellings fold alike.
        var decomposed = text.Normalize(System.Text.NormalizationForm.FormD);
        foreach (var ch in decomposed)
            if (System.Globalization.CharUnicodeInfo.GetUnicodeCategory(ch) != System.Globalization.UnicodeCategory.NonSpacingMark)
                builder.Append(ch);
        return builder.ToString();
    }

    /// <summary>
    /// Keeps the sections in the order given; an empty query returns all of them.
    /// </summary>
    public static IReadOnlyList<SettingsSection> Filter(IEnumerable<SettingsSection> sections, string query) =>
        sections.Where(s => s.Matches(query)).ToArray();

    /// <summary>Where each setting is reachable from outside the dialog. Voices are absent: selecting text and playing it is the Voices tab.</summary>
    public static IReadOnlyList<SettingsSection> MainWindowIndex { get; } = Enum
        .GetValues<SettingsSection>().Distinct()
        .Where(s => s is not (SettingsSection.Voices or SettingsSection.Shortcuts or SettingsSection.Account))
        .ToArray();
}
