/*
 * What a status line on a form is saying. Progress is the plain line and the default, Success
 * reports a finished step, and Failure an error, which AnnouncingStatus sets in semibold and
 * announces assertively.
 */
namespace LorvoLix.App.UI;

/// <summary>The kind of a form's status line.</summary>
public enum StatusKind
{
    Progress,
    Success,
    Failure,
}
