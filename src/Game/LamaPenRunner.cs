/*
 * An injected MonoBehaviour whose per-frame Update drives both the watcher and the test hotkeys.
 * Each runs in its own try, so one failing does not stop the other. OnApplicationQuit writes the
 * clean-exit step that ModLog.Init looks for on the next start.
 */
using UnityEngine;

namespace SpellBrigadeLamaPen.Game;

/// <summary>
/// A component on its own GameObject, found by nothing and destroying nothing.
/// Its Update runs once per rendered frame on the main thread, which is the same frame loop the
/// game's own MonoBehaviours use, so every Il2Cpp object it touches is safe to touch.
/// </summary>
public class LamaPenRunner : MonoBehaviour
{
    public LamaPenRunner(IntPtr ptr) : base(ptr) { }

    public void Update()
    {
        // Unscaled time keeps advancing when the game's time scale is 0, so ticks and throttles
        // still move while the game is paused.
        var now = Time.unscaledTime;

        try
        {
            LamaWatcher.Update(now);
        }
        catch (Exception e)
        {
            ModLog.ErrorThrottled("runner", e, now);
        }

        try
        {
            TestHotkeys.Update(now);
        }
        catch (Exception e)
        {
            ModLog.ErrorThrottled("hotkeys", e, now);
        }
    }

    /// <summary>
    /// Last log line of every session that closes normally.
    /// </summary>
    public void OnApplicationQuit() => ModLog.Step(ModLog.CleanExit);
}
