using System;
using Earlier.SpellBrigadeLamaPen;
using UnityEngine;

namespace Earlier.SpellBrigadeLamaPen.Game;

/// <summary>
/// Drives the lama watcher and the test key shortcuts. Kept as small as possible.
/// </summary>
public class LamaPenRunner : MonoBehaviour
{
    /// <summary>
    /// Il2CppInterop creates the component through this pointer constructor; without it
    /// AddComponent cannot wrap the native object.
    /// </summary>
    public LamaPenRunner(IntPtr ptr) : base(ptr)
    {
    }

    public void Update()
    {
        // Unscaled time keeps ticks, throttles and the walk timer running when the game's time
        // scale is changed or zero.
        float now = UnityEngine.Time.unscaledTime;

        // Separate tries: an error in the watcher does not stop the test keys, and each gets its
        // own throttle key.
        try { LamaWatcher.Update(now); }
        catch (Exception ex) { ModLog.ErrorThrottled("runner", ex, now); }

        try { TestHotkeys.Update(now); }
        catch (Exception ex) { ModLog.ErrorThrottled("hotkeys", ex, now); }
    }

    // A clean exit from the game: the next session finds this as the last step
    // and does not report a crash.
    public void OnApplicationQuit()
    {
        SpellBrigadeLamaPen.ModLog.Step(SpellBrigadeLamaPen.ModLog.CleanExit);
    }
}
