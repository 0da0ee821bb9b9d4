/*
 * Polls the running herding objective's lamas four times a second and decharms each owned, charmed
 * lama once it is in the pen. Update is gated by _nextTick and Enabled, gets the objective from
 * CurrentObjective, then visits every active lama. Each visit reads a snapshot, logs changes, lets
 * WalkWatchdog idle walks that ran too long, and asks DecharmRule whether to call Decharmer.
 * Decharmed, Changes and Walks hold per-objective state and are cleared together in ObjectiveEnded
 * once the cached objective stops running.
 */
using SpellBrigadeLamaPen.Core;
using UnityEngine;

namespace SpellBrigadeLamaPen.Game;

/// <summary>
/// Watches the herding objective's lamas and decharms the mod's rule matches.
///
/// One herd objective at a time. The objective comes from the spawn hook, else from a search every
/// <see cref="LookupSeconds"/> (or every <see cref="SafetyLookupSeconds"/> while the spawn hook
/// works) instead of every frame. The lamas are polled every <see cref="TickSeconds"/>.
/// </summary>
internal static class LamaWatcher
{
    private const float TickSeconds = 0.25f;
    private const float LookupSeconds = 2f;
    /// <summary>
    /// While the hook has never missed, the search is only a safety net. Once it misses, lookups
    /// fall back to LookupSeconds for the rest of the session.
    /// </summary>
    private const float SafetyLookupSeconds = 60f;

    /// <summary>
    /// The objective being watched. A non-null value that stops passing Running is what triggers
    /// ObjectiveEnded.
    /// </summary>
    private static HerdingObjectiveManager? _herd;
    private static float _nextTick;
    private static float _nextLookup;

    // Spawn hook (HerdSpawnHook): found in the postfix of OnNetworkSpawn, handed over here on
    // the next tick. Everything below the hook degrades to the LookupSeconds search unchanged.
    private static HerdingObjectiveManager? _spawned;
    /// <summary>
    /// Set when a search finds a running objective the hook had not reported. It is never reset, so
    /// the 2 s search stays for the rest of the session.
    /// </summary>
    private static bool _hookMissed;

    // Lamas already decharmed for the current objective (by Il2Cpp instance id).
    private static readonly HashSet<int> Decharmed = new();
    private static readonly LamaChanges Changes = new();
    private static readonly WalkWatchdog Walks = new();

    /// <summary>
    /// Called from the Harmony postfix. It only stores the reference, so no game call runs inside
    /// the patched method. A later spawn replaces an earlier one that is still pending.
    /// </summary>
    public static void ObjectiveSpawned(HerdingObjectiveManager herd) => _spawned = herd;

    public static void Update(float now)
    {
        if (now < _nextTick)
        {
            return;
        }

        // The next tick is scheduled before the Enabled check, so turning Enabled back on resumes
        // work within 0.25 s. While it is off, _herd and the per-objective sets are left as they
        // were.
        _nextTick = now + TickSeconds;

        if (!ModConfig.Enabled.Value)
        {
            return;
        }

        HerdingObjectiveManager? herd = CurrentObjective(now);
        if (herd == null)
        {
            return;
        }

        // The objective's own lama list, read from its field.
        var list = herd.currentHerdingTargets;
        if (list == null)
        {
            return;
        }

        // Destroyed entries compare equal to null through Unity's overloaded ==, and they are
        // skipped along with disabled ones.
        for (var i = 0; i < list.Count; i++)
        {
            HerdingTarget? target = list[i];
            if (target == null || !target.isActiveAndEnabled)
            {
                continue;
            }

            Visit(target, now);
        }
    }

    /// <summary>
    /// Test hotkey (Ctrl+2): charms the running objective's lamas that are outside the pen.
    /// The manager spawns its lamas a moment after the objective starts, which an early press
    /// will miss; press again once they exist.
    /// </summary>
    public static void CharmForTest(float now)
    {
        // Search for the objective now instead of waiting for the next lookup.
        _nextLookup = 0;

        // Zeroing _nextLookup matters only when no cached or hook-reported objective is running.
        // It does not change the interval chosen for the search after this one.
        HerdingObjectiveManager? herd = CurrentObjective(now);
        if (herd == null)
        {
            ModLog.Info("Ctrl+2: no running herding objective.");
            return;
        }

        var list = herd.currentHerdingTargets;
        if (list == null)
        {
            ModLog.Info("Ctrl+2: the herding objective has no lama list yet; press again in a moment.");
            return;
        }

        var charmed = 0;

        for (var i = 0; i < list.Count; i++)
        {
            HerdingTarget? target = list[i];
            if (target == null || !target.isActiveAndEnabled)
            {
                continue;
            }

            // Each lama is charmed inside its own try, so one failure is logged and the loop goes
            // on to the rest.
            try
            {
                ModLog.StepOnce("read", "first read of a HerdingTarget");
                LamaInfo lama = LamaSnapshot.Read(target);
                ModLog.StepOnce("read-done", "first read of a HerdingTarget done");

                if (!TestCharmRule.ShouldCharm(lama))
                {
                    continue;
                }

                // The charm, for testing only: set the follow flag, then show the heart.
                ModLog.StepOnce("test-charm", "first test charm: SetWillFollowHerders(true) + SetIsLoving(true)");
                target.SetWillFollowHerders(true);

                HerdingTargetAnimationPlayer? player = target.GetAnimationPlayer();
                if (player != null)
                {
                    player.SetIsLoving(true);
                }

                ModLog.StepOnce("test-charm-ok", "first test charm ok");

                // Charmed again, so it may be decharmed again once it is back in the pen.
                Decharmed.Remove(lama.Id);
                charmed++;
            }
            catch (Exception e)
            {
                ModLog.Warn($"Ctrl+2: charming a lama failed: {e.GetType().Name}: {e.Message}\n{e.StackTrace}");
            }
        }

        // list.Count counts every entry, including the null and disabled ones skipped above.
        ModLog.Info($"Ctrl+2: charmed {charmed} of {list.Count} lama(s); the others are in the pen, already charmed or "
                    + "not ours. No lamas yet? They spawn a moment after the objective starts: press again.");
    }

    /// <summary>
    /// The herding objective from the spawn hook (immediate), else the cached one, else (every
    /// <see cref="LookupSeconds"/>) a search. The search is the fallback when the spawn hook is
    /// unavailable or missed the objective, not the main path.
    /// </summary>
    private static HerdingObjectiveManager? CurrentObjective(float now)
    {
        // Order matters here. A running cached objective wins. A stale one is ended before
        // anything else is adopted. Next comes the hook's pending manager, and only then a
        // throttled search.
        if (Running(_herd))
        {
            return _herd;
        }

        // _herd was running on an earlier tick and no longer is, so the per-objective state is
        // cleared before a new objective can be adopted.
        if (_herd is not null)
        {
            ObjectiveEnded();
        }

        // The manager reported by the spawn hook, once it is running.
        if (_spawned is not null)
        {
            // "is not null" tests only the managed reference, while Running and == below use
            // Unity's overloaded equality, which also reports a destroyed object as null.
            HerdingObjectiveManager? spawned = _spawned;
            if (Running(spawned))
            {
                _spawned = null;
                _herd = spawned;
                ModLog.Info("Herding objective found (spawn hook).");
                return _herd;
            }

            // A manager that exists but is not yet running stays pending and is checked again on
            // each tick.
            if (spawned == null)
            {
                _spawned = null; // destroyed while pending
            }
            // otherwise kept: it may be running on a later tick
        }

        if (now < _nextLookup)
        {
            return null;
        }

        // hookTrusted means the hook is installed and has not yet missed an objective. Example: with
        // the hook on, a search at now=100 sets the next one to 160; after a miss it would be 102.
        var hookTrusted = HerdSpawnHook.On && !_hookMissed;
        _nextLookup = now + (hookTrusted ? SafetyLookupSeconds : LookupSeconds);

        // Type list lookup.
        ModLog.StepOnce("lookup", "first FindObjectsOfType<HerdingObjectiveManager>");
        Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppArrayBase<HerdingObjectiveManager>? found =
            UnityEngine.Object.FindObjectsOfType<HerdingObjectiveManager>();
        ModLog.StepOnce("lookup-done", "first FindObjectsOfType<HerdingObjectiveManager> done");

        HerdingObjectiveManager? running = null;
        // Only the first running manager is taken, in keeping with watching one objective at a
        // time.
        if (found != null)
        {
            for (var i = 0; i < found.Length; i++)
            {
                if (Running(found[i]))
                {
                    running = found[i];
                    break;
                }
            }
        }

        if (running == null)
        {
            return null;
        }

        // A search found a running objective while the hook was trusted and had nothing pending,
        // so the hook missed it. This switches lookups to the 2 s interval for good.
        if (hookTrusted && _spawned is null)
        {
            _hookMissed = true;
            ModLog.Warn("The spawn hook did not report this herding objective; searching every 2 s from now on.");
        }
        // Any pending hook report is dropped once an objective is adopted from the search.
        _spawned = null;

        _herd = running;
        ModLog.Info("Herding objective found.");
        return _herd;
    }

    private static bool Running(HerdingObjectiveManager? herd) =>
        herd != null && herd.isActiveAndEnabled && !herd.isDespawning;

    private static void ObjectiveEnded()
    {
        // Decharmed.Count is read before the clear, so it gives the number of lamas decharmed
        // during this objective.
        ModLog.Info($"Herding objective ended ({Decharmed.Count} lama(s) decharmed).");
        _herd = null;
        Decharmed.Clear();
        Changes.Clear();
        Walks.Clear();
    }

    private static void Visit(HerdingTarget target, float now)
    {
        LamaInfo before;
        try
        {
            ModLog.StepOnce("read", "first read of a HerdingTarget");
            before = LamaSnapshot.Read(target);
            ModLog.StepOnce("read-done", "first read of a HerdingTarget done");
        }
        catch (Exception e)
        {
            // A failed read skips this lama for this tick only; the next tick tries again.
            ModLog.ErrorThrottled("read-lama", e, now);
            return;
        }

        if (ModConfig.LogLamas.Value)
        {
            // Describe also records each summary. With LogLamas off, no history is kept, so
            // switching it on logs every lama as new.
            var change = Changes.Describe(before);
            if (change != null)
            {
                ModLog.Info(change);
            }
        }

        // Non-owned lamas are not skipped here, because DecharmRule and WalkWatchdog both refuse
        // them on their own.
        if (!before.IsOwner)
        {
            ModLog.InfoOnce("not-host", "Not the host: the lamas' AI runs on the host's PC, so this mod leaves them alone here.");
        }

        // This runs on every visit, including for lamas already decharmed. ShouldStop returns true
        // at most once per recorded walk.
        if (Walks.ShouldStop(before, now))
        {
            StopStuckWalk(target, before.Id);
        }

        if (!DecharmRule.ShouldDecharm(before, Decharmed.Contains(before.Id)))
        {
            return;
        }

        // Remembered BEFORE the game call: if the game brings the process down inside it, the lama
        // must not be decharmed again afterwards (see the step-breadcrumb notes in ModLog).
        Decharmed.Add(before.Id);

        try
        {
            var ok = Decharmer.Decharm(target, before);
            // Started is called even when the walk failed; if the lama is not in the Walking state
            // on a later visit, ShouldStop simply forgets it. An exception thrown out of Decharm
            // skips Started, so no watchdog entry is made.
            Walks.Started(before.Id, now);
            ModLog.Info($"lama {before.Id}: decharmed in the pen (was {before.State})"
                        + (ok ? "" : ", with errors (see the WARN lines above)") + ".");
        }
        catch (Exception e)
        {
            ModLog.ErrorThrottled("decharm", e, now);
        }
    }

    /// <summary>
    /// If the lama is still walking <see cref="WalkWatchdog.MaxWalkSeconds"/> after its decharm,
    /// its spot probably cannot be reached, so it is idled with TransitionToIdleState.
    /// </summary>
    private static void StopStuckWalk(HerdingTarget target, int lamaId)
    {
        try
        {
            ModLog.StepOnce("stuck-walk", "first stuck walk: TransitionToIdleState()");
            // Unlike the decharm fallback, this idles the lama without re-reading its state,
            // because ShouldStop has just seen it as Walking.
            target.TransitionToIdleState();
            ModLog.StepOnce("stuck-walk-ok", "first stuck walk: TransitionToIdleState() ok");
            ModLog.Info($"lama {lamaId}: still walking {WalkWatchdog.MaxWalkSeconds:0} s after its decharm, so it was "
                        + "stopped (its spot was probably unreachable).");
        }
        catch (Exception e)
        {
            ModLog.Warn($"lama {lamaId}: stopping a stuck walk failed: {e.GetType().Name}: {e.Message}\n{e.StackTrace}");
        }
    }
}
