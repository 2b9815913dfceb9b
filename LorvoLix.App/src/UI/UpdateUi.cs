/*
 * What the settings page shows and does about updates, read live from the host each time: whether
 * updating works on this install, when the last check ran, and a check to run now.
 */
namespace LorvoLix.App.UI;

/// <summary>The updates group's view of the update service.</summary>
/// <param name="IsAvailable">Whether this install can update itself; the group is hidden otherwise.</param>
/// <param name="LastCheck">When the last check ran, or null when none has.</param>
/// <param name="CheckNow">Runs a check as if the person asked for it, and ends when it has.</param>
public sealed record UpdateUi(Func<bool> IsAvailable, Func<DateTimeOffset?> LastCheck, Func<Task> CheckNow);
