/*
 * Opens website pages in the default browser and draws the links that lead to them. Open hands
 * the address to the shell and answers whether the browser started; a failure is logged with the
 * area of the app it came from. ForgotPassword and PolicyLinks build text links whose ink follows
 * the text block's Foreground, so a host can recolour them. A link that cannot open its page
 * reports the address through the host's status callback, so the person can still reach it.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Documents;
using LorvoLix.App.UI.Kit;
using LorvoLix.Core.Cloud;
using LorvoLix.Core.Design;
using LorvoLix.Core.Localization;

namespace LorvoLix.App.UI;

/// <summary>Links out to the website.</summary>
public static class WebLink
{
    /// <summary>
    /// Opens <paramref name="url"/> in the default browser. <paramref name="area"/> names where in
    /// the app the link was followed, for the log. False when the browser could not be started.
    /// </summary>
    public static bool Open(Uri url, string area)
    {
        try
        {
            Process.Start(new ProcessStartInfo(url.AbsoluteUri) { UseShellExecute = true });
            return true;
        }
        catch (Exception exception) when (exception is Win32Exception or InvalidOperationException or FileNotFoundException)
        {
            Diagnostics.Log($"[web] {area}: the browser did not open {url.Host}: {exception.Message}");
            return false;
        }
    }

    /// <summary>
    /// The "Forgot password?" link. Opening the reset page reports the next step as progress;
    /// a browser that does not open reports the page's address as a failure.
    /// </summary>
    public static TextBlock ForgotPassword(string area, Action<string, StatusKind> report)
    {
        var url = WebsitePages.ForgotPassword;
        var block = LinkBlock();
        block.Inlines.Add(Link(block, Loc.L("Forgot password?"), () =>
        {
            if (Open(url, area))
            {
                report(Loc.L("Follow the steps in your browser to reset your password, then sign in here with the new one."), StatusKind.Progress);
            }
            else
            {
                report(Loc.L("Couldn't open your browser. The password reset page is at {0}", url.AbsoluteUri), StatusKind.Failure);
            }
        }));
        return block;
    }

    /// <summary>
    /// The privacy policy and terms of use links, side by side. A browser that does not open
    /// reports the page's address.
    /// </summary>
    public static TextBlock PolicyLinks(string area, Action<string> report)
    {
        var block = LinkBlock();
        foreach (var (label, url) in new[] { (Loc.L("Privacy policy"), WebsitePages.Privacy), (Loc.L("Terms of use"), WebsitePages.Terms) })
        {
            if (block.Inlines.Count > 0)
            {
                block.Inlines.Add(new Run(" · "));
            }
            block.Inlines.Add(Link(block, label, () =>
            {
                if (!Open(url, area))
                {
                    report(Loc.L("Couldn't open your browser. The page is at {0}", url.AbsoluteUri));
                }
            }));
        }
        return block;
    }

    /// <summary>A block in the link colour, with room around the links for their focus outline.</summary>
    private static TextBlock LinkBlock()
    {
        var block = KrType.Text(string.Empty, KrTextStyle.Body, KrColor.Link);
        if (KrTheme.IsHighContrast)
        {
            block.Foreground = System.Windows.SystemColors.HotTrackBrush;
        }
        block.Padding = KrLayout.All(4);
        return block;
    }

    private static Hyperlink Link(TextBlock block, string label, Action follow)
    {
        var link = new Hyperlink(new Run(label)) { ToolTip = Loc.L("Opens in your browser.") };
        // Bound rather than copied, so a Foreground the host sets on the block later reaches the link.
        link.SetBinding(TextElement.ForegroundProperty, new Binding(nameof(TextBlock.Foreground)) { Source = block });
        link.Click += (_, _) => follow();
        return link;
    }
}
