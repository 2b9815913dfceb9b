/*
 * Applies the chosen interface language to localised strings and to the cultures of this thread
 * and of threads that do not set their own. It also sets the default flow direction and language
 * of every WPF element. Metadata for a type can be overridden only once, so a second call throws
 * inside the try; that is logged, and the cultures set above still stand.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Markup;
using LorvoLix.Core.Localization;
using LorvoLix.Core.Settings;

namespace LorvoLix.App.Platform;

/// <summary>
/// Applies the interface language as early as startup allows, before any window is constructed,
/// because framework layout reads culture-derived information at construction time.
/// </summary>
internal static class LanguageBootstrap
{
    public static AppLanguage Apply(AppSettings settings)
    {
        var language = settings.UiLanguage;
        Loc.Configure(language);

        var culture = new CultureInfo(AppLanguages.CultureName(language));
        CultureInfo.DefaultThreadCurrentCulture = culture;
        CultureInfo.DefaultThreadCurrentUICulture = culture;
        Thread.CurrentThread.CurrentCulture = culture;
        Thread.CurrentThread.CurrentUICulture = culture;

        try
        {
            // Inherits lets each window hand the direction down to its children unless one sets
            // its own.
            FrameworkElement.FlowDirectionProperty.OverrideMetadata(typeof(FrameworkElement),
                new FrameworkPropertyMetadata(
                    AppLanguages.IsRtl(language) ? FlowDirection.RightToLeft : FlowDirection.LeftToRight,
                    FrameworkPropertyMetadataOptions.Inherits));
            FrameworkElement.LanguageProperty.OverrideMetadata(typeof(FrameworkElement),
                new FrameworkPropertyMetadata(XmlLanguage.GetLanguage(culture.IetfLanguageTag)));
        }
        catch (Exception ex)
        {
            Diagnostics.Log("[i18n] could not apply the interface direction: " + ex);
        }

        return language;
    }
}
