/*
 * Lists the interface languages and maps each one to a direction, native name, culture and short
 * tag; FromTag reverses Tag.
 */
namespace LorvoLix.Core.Localization;

public static class AppLanguages
{
    public const AppLanguage Default = AppLanguage.Hebrew;

    public static readonly AppLanguage[] All =
    [
        AppLanguage.Hebrew,
        AppLanguage.English
    ];

    /// <summary>
    /// Each helper here treats any non-Hebrew value as English.
    /// </summary>
    public static bool IsRtl(this AppLanguage language) =>
        language == AppLanguage.Hebrew;

    public static string NativeName(this AppLanguage language) =>
        language == AppLanguage.Hebrew ? "עברית" : "English";

    public static string CultureName(this AppLanguage language) =>
        language == AppLanguage.Hebrew ? "he-IL" : "en-US";

    public static string Tag(this AppLanguage language) =>
        language == AppLanguage.Hebrew ? "he" : "en";

    /// <summary>
    /// Only exact lowercase tags match, so null, "EN" or any other value falls back to Default.
    /// </summary>
    public static AppLanguage FromTag(string? tag) => tag switch
    {
        "en" => AppLanguage.English,
        "he" => AppLanguage.Hebrew,
        _ => Default
    };
}
