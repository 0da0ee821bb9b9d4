using System.Collections.Generic;

namespace Earlier.SpellBrigadeLamaPen.Core;

/// <summary>
/// Notices a lama still walking a while after the mod changed it, as happens when a spot
/// cannot be reached. Plain code, no game time reads, so the caller passes in the game clock.
/// </summary>
internal sealed class WalkWatchdog
{
    public const float MaxWalkSeconds = 10f;

    private readonly Dictionary<int, float> _since = new();

    /// <summary>
    /// Calling Started again for the same lama restarts its clock.
    /// </summary>
    public void Started(int lamaId, float now) => _since[lamaId] = now;

    /// <summary>True when the lama has been walking for too long and should be stopped on the spot.</summary>
    public bool ShouldStop(int lamaId, string state, float now)
    {
        if (_since.TryGetValue(lamaId, out float since) == false)
            return false;
        // Any other state ends the watch for good. A lama that stops and later walks on its own is
        // never stopped.
        if (state != StateNames.Walking)
        {
            _since.Remove(lamaId);
            return false;
        }
        // Example: started at 100 s and still walking at 109.9 s, it is kept. At 110 s or later it
        // is stopped, once.
        if (now - since < MaxWalkSeconds)
            return false;
        _since.Remove(lamaId);
        return true;
    }

    public void Clear() => _since.Clear();
}
