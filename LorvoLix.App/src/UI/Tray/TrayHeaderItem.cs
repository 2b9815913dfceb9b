/*
 * A group title in the tray menu: bold text that never takes the cursor or a click, so the arrow
 * keys and the mouse pass over it to the rows of its group.
 */
using System.Windows.Forms;

namespace LorvoLix.App.UI.Tray;

/// <summary>A bold, non-activatable group title in the tray menu.</summary>
public sealed class TrayHeaderItem : ToolStripLabel
{
    public TrayHeaderItem(string text)
        : base(text)
    {
        // The label sits under the rows' image margin, where a row's text starts.
        Margin = new Padding(28, 4, 0, 1);
        AccessibleRole = AccessibleRole.Grouping;
    }

    /// <summary>A header is a label, never a command.</summary>
    public override bool CanSelect => false;
}
