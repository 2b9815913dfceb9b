/*
 * Names the two languages the interface can show.
 */
namespace LorvoLix.Core.Localization;

/// <summary>The UI language.</summary>
public enum AppLanguage
{
    Hebrew,
    English,
}
