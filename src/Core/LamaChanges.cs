/*
 * Keeps each lama's last Summary by id and turns a changed summary into a line such as "lama 5:
 * Follow, in pen, charmed -> Walking, in pen, not charmed". A lama's first sighting is logged as
 * new, and LamaWatcher clears the history for each objective.
 */
namespace SpellBrigadeLamaPen.Core;

/// <summary>
/// Watches lamas for changes (the LogLamas diagnostic). Engine-free.
/// </summary>
internal sealed class LamaChanges
{
    private readonly Dictionary<int, string> _last = new();

    /// <summary>
    /// The change line for this lama, or null when nothing changed since the last poll.
    /// </summary>
    public string? Describe(LamaInfo lama)
    {
        var summary = lama.Summary();
        if (!_last.TryGetValue(lama.Id, out var before))
        {
            _last[lama.Id] = summary;
            return $"lama {lama.Id}: new, {summary}";
        }

        if (before == summary)
        {
            return null;
        }

        _last[lama.Id] = summary;
        return $"lama {lama.Id}: {before} -> {summary}";
    }

    public void Clear() => _last.Clear();
}
