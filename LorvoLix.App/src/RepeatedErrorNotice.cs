/*
 * Keeps error notices from repeating. An error counts as already shown when an earlier one had the
 * same exception type and message. The set is shared across threads under a lock.
 */
using System;
using System.Collections.Generic;

namespace LorvoLix.App;

internal sealed class RepeatedErrorNotice
{
    internal const int MaxRemembered = 64;

    readonly HashSet<string> _shown = new(StringComparer.Ordinal);
    readonly object _gate = new();

    public bool ShouldShow(Exception error)
    {
        ArgumentNullException.ThrowIfNull(error);
        var key = error.GetType().FullName + "\n" + error.Message;
        lock (_gate)
        {
            if (_shown.Contains(key))
                return false;
            // After 64 distinct keys, new keys are no longer stored, so every further unseen error
            // shows again each time it happens.
            if (_shown.Count < MaxRemembered)
                _shown.Add(key);
            return true;
        }
    }
}
