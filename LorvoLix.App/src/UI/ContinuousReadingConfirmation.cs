/*
 * Asks, before a cloud voice reads a document of several sections, whether to read on from
 * section to section or stop at the end of each one, since every section read spends reading
 * credit. The answer is true to read on, false to stop after each section, and null when the
 * dialog was closed without a choice. EngineName gives the voice's name as the player shows it.
 */
using System.Windows;
using LorvoLix.App.UI.Kit;
using LorvoLix.Core.Localization;
using LorvoLix.Core.Player;
using LorvoLix.Core.Settings;

namespace LorvoLix.App.UI;

/// <summary>The question before a metered voice reads a whole document.</summary>
public static class ContinuousReadingConfirmation
{
    /// <summary>A modal question over the owner when it is shown, topmost otherwise.</summary>
    public static bool? Ask(Window? owner, string engineName, int sections)
    {
        var answer = KrDialog.Ask(
            owner,
            Loc.L("Continuous reading"),
            Loc.L("Read all {0} sections?", sections),
            Loc.L("The {0} reads this document section after section, and each section uses reading credit. You can also stop at the end of each section.", engineName),
            [
                new KrDialogChoice(Loc.L("Read All Sections"), KrButtonKind.Primary) { IsDefault = true },
                new KrDialogChoice(Loc.L("One Section at a Time"), KrButtonKind.Secondary) { IsCancel = true },
            ]);
        return answer switch
        {
            0 => true,
            1 => false,
            _ => null,
        };
    }

    /// <summary>The voice's name as the player and the settings show it.</summary>
    public static string EngineName(TtsEngineKind engine) => PlayerInfo.EngineLabel(engine);
}
