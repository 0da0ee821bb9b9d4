using System;
using Il2CppInterop.Runtime.InteropTypes;
using Earlier.SpellBrigadeLamaPen.Core;
using UnityEngine;

namespace Earlier.SpellBrigadeLamaPen.Game;

/// <summary>
/// What happens to a lama the host saw standing charmed in the pen: the charm flag drops
/// and the lama walks to a random spot 15 to 45 percent of the way from the middle to the
/// pen edge, turned up to 60 degrees either way from its own line from the middle.
///
/// The state is only changed through the game's own methods:
///   - SetWillFollowHerders(false): the game's own decharm call.
///   - TransitionToWalkingState(), then HerdingTargetWalkingState.targetPosition + WalkTowards()
///     aim the walk at the chosen spot.
///   - GetAnimationPlayer().SetIsLoving(false) drops the heart over the lama.
///
/// Each step runs on its own, so a failing step is logged and the others still run.
/// </summary>
internal static class Decharmer
{
    private static readonly System.Random Rng = new();

    /// <summary>Drops the charm and starts the walk. False when a step had errors (will be logged).</summary>
    public static bool Decharm(HerdingTarget target, LamaInfo before)
    {
        // The flag drops first. The walk and heart steps still run if this call throws.
        bool ok = Run(before.Id, "SetWillFollowHerders(false)",
            () => target.SetWillFollowHerders(false));

        // WalkIntoPen reports failure by throwing, so false covers both a failing game call and a
        // lama that did not enter the walking state.
        bool walked = Run(before.Id, "walk into the pen", () => WalkIntoPen(target, before.Id));
        ok &= walked;
        if (walked == false)
        {
            // No walk could be made: at least stop a lama that still follows.
            ok &= Run(before.Id, "TransitionToIdleState() fallback", () =>
            {
                // Read again here because the walk attempt may have changed the state since
                // `before` was taken. A lama that is no longer following is left alone.
                if (LamaSnapshot.Read(target).State == StateNames.Follow)
                    target.TransitionToIdleState();
            });
        }

        ok &= Run(before.Id, "GetAnimationPlayer().SetIsLoving(false)", () =>
        {
            HerdingTargetAnimationPlayer animator = target.GetAnimationPlayer();
            // When there is no animation player, only the heart step is skipped.
            if (animator != null)
                animator.SetIsLoving(false);
        });

        return ok;
    }

    private static void WalkIntoPen(HerdingTarget target, int lamaId)
    {
        // The middle of the pen and where the lama stands: the walk continues the lama's
        // own line from the middle.
        Vector3 zone = target.GetZonePosition();
        // Only x and z feed the spot. The lama's own height is kept for the target.
        Vector3 lamaPos = target.transform.position;

        float penRadius = HerdingObjectiveManager.ZoneRadius;
        FlatPoint spot = PenSpot.Pick(
            new FlatPoint(lamaPos.x, lamaPos.z),
            new FlatPoint(zone.x, zone.z),
            penRadius,
            (float)Rng.NextDouble(),
            (float)Rng.NextDouble());
        Vector3 to = new(spot.X, lamaPos.y, spot.Z);

        SpellBrigadeLamaPen.ModLog.StepOnce("walk-transition",
            "first walk: TransitionToWalkingState()");
        // The walking state must exist before its targetPosition can be set, and the target is
        // written before WalkTowards so both use the same spot.
        target.TransitionToWalkingState();
        SpellBrigadeLamaPen.ModLog.StepOnce("walk-transition-ok",
            "first walk: TransitionToWalkingState() ok");
        // TryCast gives null when the current state is another type. Throwing then makes Run
        // report the walk as failed, so the idle fallback runs.
        HerdingTargetWalkingState? walking = target.currentState?.TryCast<HerdingTargetWalkingState>();
        if (walking == null)
            throw new InvalidOperationException("the lama is not in the walking state after TransitionToWalkingState()");
        SpellBrigadeLamaPen.ModLog.StepOnce("walk-target",
            "first walk: walking state targetPosition");
        walking.targetPosition = to;
        SpellBrigadeLamaPen.ModLog.StepOnce("walk-target-ok",
            "first walk: walking state targetPosition ok");
        SpellBrigadeLamaPen.ModLog.StepOnce("walk-towards",
            "first walk: WalkTowards()");
        target.WalkTowards(to);
        SpellBrigadeLamaPen.ModLog.StepOnce("walk-towards-ok",
            "first walk: WalkTowards() ok");

        // This is the spot's distance from the pen center, not the distance the lama walks. It
        // always lies between 15 and 45 percent of the radius.
        float walkLength = MathF.Sqrt(
            (spot.X - zone.x) * (spot.X - zone.x) + (spot.Z - zone.z) * (spot.Z - zone.z));
        SpellBrigadeLamaPen.ModLog.Info("lama " + lamaId + ": walking to a spot "
            + walkLength.ToString("0.0") + " from the pen center (pen radius " + penRadius.ToString("0.0") + ").");
    }

    /// <summary>
    /// Each step has its own try, so one failing game call never skips the later steps. Failures
    /// are warned every time, not throttled.
    /// </summary>
    private static bool Run(int lamaId, string step, System.Action call)
    {
        // Named before the call, so a native crash leaves this step as the last one in the file.
        SpellBrigadeLamaPen.ModLog.StepOnce("decharm " + step, "first decharm: " + step);
        try
        {
            call();
            SpellBrigadeLamaPen.ModLog.StepOnce("decharm-ok " + step, "first decharm: " + step + " ok");
            return true;
        }
        catch (Exception ex)
        {
            SpellBrigadeLamaPen.ModLog.Warn(
                "lama " + lamaId + ": " + step + " failed: " + ex.GetType().Name + ": " + ex.Message + "\n" + ex.StackTrace);
            return false;
        }
    }
}
