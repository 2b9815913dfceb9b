/*
 * Looks up interface text for the configured language and falls back to the key itself, so the
 * keys double as the English text.
 */
using System.Collections.Generic;
using System.Linq;

namespace LorvoLix.Core.Localization;

public static class Loc
{
    private static readonly IReadOnlyDictionary<AppLanguage, IReadOnlyDictionary<string, string>> Tables =
        new Dictionary<AppLanguage, IReadOnlyDictionary<string, string>>
        {
            [AppLanguage.Hebrew] = HebrewStrings.Table,
        };

    public static AppLanguage Language { get; private set; } = AppLanguage.Hebrew;

    public static void Configure(AppLanguage language)
    {
        Language = language;
    }

    public static string L(string key) => L(key, Language);

    /// <summary>
    /// English never consults a table, and an unregistered language or a missing key also returns
    /// the key, so a missing Hebrew entry shows English instead of failing.
    /// </summary>
    public static string L(string key, AppLanguage language) =>
        language == AppLanguage.English
        || !Tables.TryGetValue(language, out var table)
        || !table.TryGetValue(key, out var value)
            ? key
            : value;

    /// <summary>
    /// The format string is translated before it is filled, so each translation must keep the same
    /// numbered placeholders as its key.
    /// </summary>
    public static string L(string format, params object[] args) => string.Format(L(format), args);

    public static IReadOnlyList<string> MissingKeys(IEnumerable<string> keys, AppLanguage language)
    {
        if (language == AppLanguage.English) return [];
        // An unregistered language reports every given key as missing, while English reports none.
        IReadOnlyDictionary<string, string> table = Tables.TryGetValue(language, out var found)
            ? found
            : new Dictionary<string, string>();
        return keys.Where(key => !table.ContainsKey(key)).ToArray();
    }
}
