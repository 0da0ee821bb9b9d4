using System.Collections.Generic;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Earlier.SpellBrigadeLamaPen.Core;

namespace Earlier.SpellBrigadeLamaPen.Game;

/// <summary>
/// The heartbeat of the mod. Four times a second it finds the lamas of a running herding
/// objective, looks at each, writes down what changed since last time (when asked to)
/// and decharms the charmed ones standing inside the pen on the host.
/// </summary>
internal static class LamaWatcher
{
    // Four read-only heartbeats a second.
    private const float TickSeconds = 0.25f;
    // How often to look for the herding objective again while none is running.
    private const float LookupSeconds = 2f;

    private static HerdingObjectiveManager? _herd;
    private static float _nextTick;
    private static float _nextLookup;

    private static readonly HashSet<int> Decharmed = new();
    private static readonly LamaChanges Changes = new();
    private static readonly WalkWatchdog Walks = new();

    public static void Update(float now)
    {
        // The tick check comes first, so the disabled check and the object search run at most four
        // times a second.
        if (now < _nextTick)
            return;
        _nextTick = now + TickSeconds;

        // While disabled nothing is read. An objective that ends meanwhile is only noticed, and
        // the decharm list cleared, once the mod is enabled again.
        if (ModConfig.Enabled.Value == false)
            return;

        HerdingObjectiveManager? herd = CurrentObjective(now);
        if (herd == null)
            return;

        // The objective's own list of lamas; not there until the objective has set it up.
        Il2CppSystem.Collections.Generic.List<HerdingTarget>? lamas = herd.currentHerdingTargets;
        if (lamas == null)
            return;

        for (int i = 0; i < lamas.Count; i++)
        {
            HerdingTarget target = lamas[i];
            // Destroyed or inactive lamas are skipped without a read. Unity's == also treats a
            // destroyed object as null.
            if (target == null || target.isActiveAndEnabled == false)
                continue;
            Visit(target, now);
        }
    }

    /// <summary>
    /// Ctrl+2: charms the objective's current lamas once, like herding them would have done:
    /// the charm flag plus the heart over the lama.
    /// The automatic beat in <see cref="Visit"/> then notices a charmed lama inside the pen on a
    /// later heartbeat (on the host) and does what the whole mod is about.
    /// </summary>
    public static void CharmForTest(float now)
    {
        // Resets the lookup wait so the test key finds a just-started objective at once instead of
        // up to 2 s later.
        _nextLookup = 0f;
        HerdingObjectiveManager? herd = CurrentObjective(now);
        if (herd == null)
        {
            ModLog.Info("Ctrl+2: no running herding objective.");
            return;
        }

        Il2CppSystem.Collections.Generic.List<HerdingTarget>? lamas = herd.currentHerdingTargets;
        if (lamas == null)
        {
            ModLog.Info("Ctrl+2: the herding objective has no lama list yet; press again in a moment.");
            return;
        }

        int charmed = 0;
        for (int i = 0; i < lamas.Count; i++)
        {
            HerdingTarget target = lamas[i];
            if (target == null || target.isActiveAndEnabled == false)
                continue;
            try
            {
                ModLog.StepOnce("read", "first read of a HerdingTarget");
                LamaInfo lama = LamaSnapshot.Read(target);
                ModLog.StepOnce("read-done", "first read of a HerdingTarget done");
                if (TestCharmRule.ShouldCharm(lama) == false)
                    continue;
                ModLog.StepOnce("test-charm",
                    "first test charm: SetWillFollowHerders(true) + SetIsLoving(true)");
                target.SetWillFollowHerders(true);
                HerdingTargetAnimationPlayer? animator = target.GetAnimationPlayer();
                if (animator != null)
                    animator.SetIsLoving(true);
                ModLog.StepOnce("test-charm-ok", "first test charm ok");
                // Charmed again, so the lama can be decharmed again once it is in the pen.
                Decharmed.Remove(lama.Id);
                charmed++;
            }
            catch (System.Exception ex)
            {
                ModLog.Warn("Ctrl+2: charming a lama failed: " + ex.GetType().Name + ": " + ex.Message
                    + "\n" + ex.StackTrace);
            }
        }
        // The total includes inactive entries and lamas the rule skipped.
        ModLog.Info("Ctrl+2: charmed " + charmed + " of " + lamas.Count
            + " lama(s); the others are in the pen, already charmed or "
            + "not ours. No lamas yet? They spawn a moment after the objective starts: press again.");
    }

    private static HerdingObjectiveManager? CurrentObjective(float now)
    {
        // Running also rejects a despawning manager, so the end is seen as soon as that flag is
        // set, before the object is gone.
        if (Running(_herd))
            return _herd;
        // `is not null` bypasses Unity's ==, so a manager that was already destroyed still reaches
        // ObjectiveEnded and the lists get cleared.
        if (_herd is not null)
            ObjectiveEnded(); // it ended, this is the detection

        if (now < _nextLookup)
            return null;
        // Set before the search, so a search that finds nothing is repeated no sooner than 2 s
        // later rather than every tick.
        _nextLookup = now + LookupSeconds;

        // A manager that is still ending can stand on the field next to a new one, so the
        // running one is searched for among all of them.
        ModLog.StepOnce("lookup", "first FindObjectsOfType<HerdingObjectiveManager>");
        Il2CppArrayBase<HerdingObjectiveManager>? all = UnityEngine.Object.FindObjectsOfType<HerdingObjectiveManager>();
        ModLog.StepOnce("lookup-done", "first FindObjectsOfType<HerdingObjectiveManager> done");
        HerdingObjectiveManager? found = null;
        if (all != null)
            for (int i = 0; i < all.Length; i++)
                if (Running(all[i]))
                {
                    found = all[i];
                    break;
                }
        // Also the result when FindObjectsOfType returns null.
        if (found == null)
            return null;

        _herd = found;
        ModLog.Info("Herding objective found.");
        return _herd;
    }

    private static bool Running(HerdingObjectiveManager? herd) =>
        herd != null && herd.isActiveAndEnabled && herd.isDespawning == false;

    /// <summary>
    /// Lama ids are only tracked within one objective. A new objective starts with no lama marked
    /// as decharmed, logged or timed.
    /// </summary>
    private static void ObjectiveEnded()
    {
        ModLog.Info("Herding objective ended (" + Decharmed.Count + " lama(s) decharmed).");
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
        catch (System.Exception ex)
        {
            ModLog.ErrorThrottled("read-lama", ex, now);
            return;
        }

        // Change lines are written only with LogLamas on. Decharms are logged either way.
        if (ModConfig.LogLamas.Value)
        {
            string? line = Changes.Describe(before);
            if (line != null)
                ModLog.Info(line);
        }

        // Written once per session, even across objectives.
        if (before.IsOwner == false)
            ModLog.InfoOnce("not-host", "Not the host: the lamas' AI runs on the host's PC, so this mod leaves them alone here.");

        // A walk that has not ended long after the mod changed the lama, as happens when a
        // spot cannot be reached. Only stopped where the lama still walks, so a lama already
        // standing still is never poked.
        if (Walks.ShouldStop(before.Id, before.State, now))
            StopStuckWalk(target, before.Id);

        if (DecharmRule.ShouldDecharm(before, Decharmed.Contains(before.Id)) == false)
            return;

        // Marked before the attempt, so a decharm that throws is not retried on every heartbeat.
        Decharmed.Add(before.Id);
        try
        {
            bool ok = Decharmer.Decharm(target, before);
            // The watchdog starts even when steps failed. It only acts while the lama reads
            // Walking.
            Walks.Started(before.Id, now);
            ModLog.Info("lama " + before.Id + ": decharmed in the pen (was " + before.State + ")"
                + (ok ? "" : ", with errors (see the WARN lines above)") + ".");
        }
        catch (System.Exception ex)
        {
            // Logged right away and again at most every 10 seconds.
            ModLog.ErrorThrottled("decharm", ex, now);
        }
    }

    /// <summary>
    /// A failure here is only warned. The watchdog entry is already removed, so no second stop is
    /// tried.
    /// </summary>
    private static void StopStuckWalk(HerdingTarget target, int lamaId)
    {
        try
        {
            ModLog.StepOnce("stuck-walk", "first stuck walk: TransitionToIdleState()");
            target.TransitionToIdleState();
            ModLog.StepOnce("stuck-walk-ok", "first stuck walk: TransitionToIdleState() ok");
            ModLog.Info("lama " + lamaId + ": still walking " + WalkWatchdog.MaxWalkSeconds
                + " s after its decharm, so it was stopped (its spot was probably unreachable).");
        }
        catch (System.Exception ex)
        {
            ModLog.Warn("lama " + lamaId + ": stopping a stuck walk failed: "
                + ex.GetType().Name + ": " + ex.Message + "\n" + ex.StackTrace);
        }
    }
}
