using System.Collections.Generic;

namespace Earlier.SpellBrigadeLamaPen.Core;

/// <summary>
/// Remembers what a lama looked like last time it was read, so the log only gets a line
/// when something about it changes. It is a change detector: it reports how things
/// changed, it never decides anything about a lama.
/// </summary>
internal sealed class LamaChanges
{
    /// <summary>
    /// Keyed by instance id. Entries stay until Clear, which the watcher calls when the objective
    /// ends.
    /// </summary>
    private readonly Dictionary<int, string> _last = new();

    /// <summary>The line to write about this lama, or null when nothing changed.</summary>
    public string? Describe(LamaInfo lama)
    {
        string now = lama.Summary();
        // A first sighting always gives a line, so each lama appears once as "new" before any
        // change lines.
        if (_last.TryGetValue(lama.Id, out string? before) == false)
        {
            _last[lama.Id] = now;
            return "lama " + lama.Id + ": new, " + now;
        }
        if (before == now)
            return null;
        _last[lama.Id] = now;
        return "lama " + lama.Id + ": " + before + " -> " + now;
    }

    public void Clear() => _last.Clear();
}
