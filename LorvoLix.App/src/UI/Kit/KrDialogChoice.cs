using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using LorvoLix.Core.Design;

namespace LorvoLix.App.UI.Kit;

/// <summary>
/// One labeled choice for a confirmation sheet.
/// </summary>
public sealed record KrDialogChoice(string Label, KrButtonKind Kind = KrButtonKind.Secondary)
{
    /// <summary>
    /// The default choice: the answer bare Return delivers.
    /// </summary>
    public bool IsDefault { get; init; }

    /// <summary>
    /// The Escape answer. False by default.
    /// </summary>
    public bool IsCancel { get; init; }

    /// <summary>Accessible name; defaults to <see cref="Label"/>.</summary>
    public string? AutomationName { get; init; }

    /// <summary>A hover line that adds information, never instruction.</summary>
    public string? HelpText { get; init; }

    /// <summary>
    /// Runs as the answer is delivered.
    /// </summary>
    public Action? Chosen { get; init; }
}
