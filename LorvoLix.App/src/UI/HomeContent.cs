/*
 * Holds the home screen's action callbacks and an immutable snapshot of what one draw reads;
 * neither type draws anything itself.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using LorvoLix.App.UI.Kit;
using LorvoLix.Core.History;
using LorvoLix.Core.Home;
using LorvoLix.Core.Library;
using LorvoLix.Core.Settings;

namespace LorvoLix.App.UI;

/// <summary>Injected seams for every interactive part of the home body.
/// Each defaults to doing nothing.</summary>
public sealed class HomeActions
{
	/// <summary>
	/// Each callback defaults to a no-op, so a caller sets only the ones it handles and invoking an
	/// unset one does nothing.
	/// </summary>
	public Action<HomeQuickAction> Perform { get; init; } = _ => { };
	public Action<Guid> OpenBook { get; init; } = _ => { };
	public Action ShowLibrary { get; init; } = () => { };
	public Action<ReadingHistoryEntry> Reread { get; init; } = _ => { };
	public Action<Guid> DeleteEntry { get; init; } = _ => { };
	public Action TryIt { get; init; } = () => { };
	public Action<bool> SetHistoryEnabled { get; init; } = _ => { };
	public Action ClearHistory { get; init; } = () => { };
}

/// <summary>Everything one home draw reads, frozen in one value: the clock,
/// the day, the settings, the reading history and week summary, the books
/// behind the cover grid, and the time zone.</summary>
public sealed record HomeSnapshot
{
	/// <summary>
	/// Defaults read the clock when the snapshot is created, and init-only properties keep those
	/// values for as long as it is held; a with-expression gives a changed copy.
	/// </summary>
	public DateTimeOffset Now { get; init; } = DateTimeOffset.Now;

	public DateOnly Today { get; init; } = DateOnly.FromDateTime(DateTime.Now);

	/// <summary>
	/// The only member a snapshot must be given.
	/// </summary>
	public required AppSettings Settings { get; init; }

	public bool OffersSelection { get; init; }

	/// <summary>
	/// Empty by default, so an unset snapshot has no readings, no week totals and no books.
	/// </summary>
	public IReadOnlyList<ReadingHistoryEntry> History { get; init; } = [];

	public ReadingWeekSummary Week { get; init; } = ReadingWeekSummary.Empty;

	public IReadOnlyList<LibraryEntry> ContinueBooks { get; init; } = [];

	public TimeZoneInfo Zone { get; init; } = TimeZoneInfo.Local;
}
