/*
 * The words that tell a person what telemetry sends: the settings group's heading and body, the
 * toggle's label, and the one-time notice on the first-run card. Each is read through Loc, so it
 * follows the interface language.
 */
using LorvoLix.Core.Localization;

namespace LorvoLix.Core.Telemetry;

/// <summary>What the app says about usage statistics, in one place.</summary>
public static class TelemetryDisclosure
{
    public static string Heading => Loc.L("Usage statistics");

    public static string ToggleLabel => Loc.L("Send usage statistics and crash reports");

    public static string Body => Loc.L("LorvoLix sends usage statistics and crash reports so we can set fair prices and reading allowances. They are linked to the account you sign in with. They cover which kind of read you started, which voice, roughly how much text (as a range, never the text), which document formats you open, your app and Windows versions, your computer's memory size (rounded), processor type and core count, the interface language, and which optional features you have switched on; a crash report also says where in LorvoLix's own code the problem happened. They never include what is on your screen, any recognised or document text, or any file name or path. Switching this off stops it immediately and deletes anything still waiting to be sent.");

    /// <summary>The notice on the first-run card, shown once.</summary>
    public static string FirstRunNotice => Loc.L("LorvoLix also sends usage statistics and crash reports, linked to your account. They never include what is on your screen, any recognised or document text, or any file name or path. You can switch this off at any time in Settings.");
}
