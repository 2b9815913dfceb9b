/*
 * Wraps the WPF message box so a dialog is laid out right to left whenever its language reads that
 * way. The ownerless overload forwards to the owned one with a null owner, and that one picks the
 * matching MessageBox.Show call.
 */
using System.Windows;
using LorvoLix.Core.Localization;
using MessageBox = System.Windows.MessageBox;
using MessageBoxOptions = System.Windows.MessageBoxOptions;

namespace LorvoLix.App;

internal static class AppMessageBox
{
    public static MessageBoxResult Show(
        string text,
        string caption,
        MessageBoxButton button = MessageBoxButton.OK,
        MessageBoxImage icon = MessageBoxImage.None,
        MessageBoxResult defaultResult = MessageBoxResult.None,
        AppLanguage? language = null) =>
        Show(null, text, caption, button, icon, defaultResult, language);

    public static MessageBoxResult Show(
        Window? owner,
        string text,
        string caption,
        MessageBoxButton button = MessageBoxButton.OK,
        MessageBoxImage icon = MessageBoxImage.None,
        MessageBoxResult defaultResult = MessageBoxResult.None,
        AppLanguage? language = null)
    {
        // When no language is given, the current UI language is used, so callers only pass one to
        // override it.
        var options = OptionsFor(language ?? Loc.Language);
        return owner is null
            ? MessageBox.Show(text, caption, button, icon, defaultResult, options)
            : MessageBox.Show(owner, text, caption, button, icon, defaultResult, options);
    }

    public static MessageBoxOptions OptionsFor(AppLanguage language)
    {
        // Left-to-right languages get no extra options. Right-to-left ones get both the reading
        // order and right alignment, since either flag alone leaves the box half mirrored.
        if (!AppLanguages.IsRtl(language)) return MessageBoxOptions.None;
        return MessageBoxOptions.RtlReading | MessageBoxOptions.RightAlign;
    }
}
