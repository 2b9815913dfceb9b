/*
 * Remembers one loading document as a normalised path key with its generation. Began sets it,
 * Finished clears it only for the same generation, and Decide compares the request against it and
 * against the document in the viewer. Keys compare ignoring case and trailing separators.
 */
namespace LorvoLix.Core.DocumentViewer;

/// <remarks>
/// A second request to open a document can arrive while the first open is still running. Each entry point asks
/// <see cref="Decide"/> before opening: a request for the document already loading in the same generation is
/// dropped, and a request for the document already in the viewer only focuses the viewer.
/// </remarks>
public sealed class DocumentOpenGuard
{
	/// <summary>
	/// Only one load is tracked; a Began for another path replaces it.
	/// </summary>
	private (string Key, int Generation)? _loading;

	/// <param name="generation">
	/// The load generation the request belongs to; a loading entry from another generation is stale and does
	/// not block the open.
	/// </param>
	public Decision Decide(string path, string? inViewer, int generation)
	{
		var key = Key(path);
		if (_loading is { } l && l.Generation == generation && Same(l.Key, key))
			return Decision.AlreadyLoading;
		return inViewer is not null && Same(Key(inViewer), key) ? Decision.FocusViewer : Decision.Open;
	}

	public void Began(string path, int generation) => _loading = (Key(path), generation);

	public void Finished(int generation)
	{
		// A Finished from an older generation leaves a newer load in place.
		if (_loading is { } l && l.Generation == generation)
			_loading = null;
	}

	private static bool Same(string a, string b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);

	private static string Key(string path)
	{
		// "docs/a.pdf/" and its full path give the same key; a path that cannot be resolved is
		// compared as given.
		try { return Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar); }
		catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException or IOException or System.Security.SecurityException)
		{
			return path;
		}
	}

	public enum Decision
	{
		Open,
		FocusViewer,
		AlreadyLoading,
	}
}
