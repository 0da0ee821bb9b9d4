/*
 * Maps a lama id to the time its post-decharm walk started. LamaWatcher calls Started after each
 * decharm and ShouldStop on every visit.
 */
namespace SpellBrigadeLamaPen.Core;

/// <summary>
/// After the decharm the lama is sent into the walking state toward a spot in the pen. If that
/// spot cannot be reached, the lama keeps walking; this watchdog says when to stop it.
/// Engine-free bookkeeping so LamaWatcher does not have to remember timestamps.
/// </summary>
internal sealed class WalkWatchdog
{
    public const float MaxWalkSeconds = 10f;

    private readonly Dictionary<int, float> _since = new();

    /// <summary>
    /// A second Started for the same lama restarts its clock.
    /// </summary>
    public void Started(int lamaId, float now) => _since[lamaId] = now;

    /// <summary>
    /// True once (per walk) when the lama has been walking past <see cref="MaxWalkSeconds"/>;
    /// never for a lama that left the walking state on its own, is despawning or is not owned
    /// by this client.
    /// </summary>
    public bool ShouldStop(LamaInfo lama, float now)
    {
        if (!_since.TryGetValue(lama.Id, out var since))
        {
            return false;
        }

        if (lama.State != StateNames.Walking || lama.Despawning || !lama.IsOwner)
        {
            _since.Remove(lama.Id);
            return false;
        }

        // Example: a walk started at 20.0 gives false at 29.9 and true at 30.0, since 10 is not
        // less than MaxWalkSeconds. The entry is then removed, so later calls return false.
        if (now - since < MaxWalkSeconds)
        {
            return false;
        }

        _since.Remove(lama.Id);

        return true;
    }

    public void Clear() => _since.Clear();
}
