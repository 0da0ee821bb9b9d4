/*
 * Frees one charmed lama in the pen by calling the game's HerdingTarget methods in a fixed order.
 * Each call is wrapped by Run, so a failure is logged and the next step still runs. Decharm
 * returns true only when every step succeeded. LamaWatcher uses that result for its log line and
 * starts the walk watchdog either way. WalkIntoPen throws when the walk cannot be set up; Run
 * turns that into false, which triggers the idle fallback. Everything here runs on the main
 * thread, called from LamaPenRunner's Update.
 */
#nullable enable

namespace SpellBrigadeLamaPen.Game;

/// <summary>
/// The decharm itself:
///
/// 1. <c>target.SetWillFollowHerders(false)</c> – the lama stops following the herders;
/// 2. the lama is sent into the walking state toward a spot <see cref="Core.PenSpot"/> picks,
///    15–45 % of the pen radius from the pen center, so it stays inside the pen
///    (<c>TransitionToWalkingState</c>, the walking state's <c>targetPosition</c>, <c>WalkTowards</c>);
/// 3. only if step 2 failed and the lama is still in the Follow state, it is idled with
///    <c>TransitionToIdleState</c> instead;
/// 4. <c>target.GetAnimationPlayer().SetIsLoving(false)</c> – stops the heart emote.
///
/// <see cref="LamaWatcher"/> watches the walk afterwards and idles the lama out of it if it lasts
/// too long.
///
/// <see cref="Run"/> catches per call and logs which boundary failed, so a mismatching
/// signature degrades to a log line instead of taking the loop down.
/// </summary>
internal static class Decharmer
{
    /// <summary>
    /// A single shared generator, used only from the main-thread Update path.
    /// </summary>
    private static readonly Random Rng = new();

    public static bool Decharm(HerdingTarget target, Core.LamaInfo before)
    {
        // before.Id is used only in log text; wherever a decision depends on the lama's state, the
        // state is read fresh.
        var ok = Run(before.Id, "SetWillFollowHerders(false)", () => target.SetWillFollowHerders(false));

        // Walk the lama to a spot inside the pen.
        var walked = Run(before.Id, "walk into the pen", () => WalkIntoPen(target, before.Id));
        // The &= keeps failures sticky: one false step makes the whole result false, while later
        // steps still run.
        ok &= walked;

        // Idle it only when it could not be told to walk and is still following.
        if (!walked)
        {
            ok &= Run(before.Id, "TransitionToIdleState() fallback", () =>
            {
                // The state is re-read here because the failed walk may already have moved the
                // lama out of Follow; a lama in any other state is left alone.
                if (LamaSnapshot.Read(target).State == Core.StateNames.Follow)
                {
                    target.TransitionToIdleState();
                }
            });
        }

        // Stop the heart emote.
        ok &= Run(before.Id, "GetAnimationPlayer().SetIsLoving(false)", () =>
        {
            HerdingTargetAnimationPlayer? player = target.GetAnimationPlayer();
            if (player != null)
            {
                player.SetIsLoving(false);
            }
        });

        return ok;
    }

    /// <summary>
    /// Sends the lama into the walking state toward a spot inside the pen. The walking state walks
    /// toward the point in its own <c>targetPosition</c> field, so that field is set as well.
    /// </summary>
    private static void WalkIntoPen(HerdingTarget target, int lamaId)
    {
        var zone = target.GetZonePosition();
        var lamaPos = target.transform.position;
        var radius = HerdingObjectiveManager.ZoneRadius;

        // Only x and z go in. The pen radius from HerdingObjectiveManager.ZoneRadius scales the
        // distance, so a radius of 10 gives a spot 1.5 to 4.5 from the center. The two random
        // values are drawn distance first, then turn.
        var spot = Core.PenSpot.Pick(
            new Core.FlatPoint(lamaPos.x, lamaPos.z),
            new Core.FlatPoint(zone.x, zone.z),
            radius,
            (float)Rng.NextDouble(), (float)Rng.NextDouble());
        // The lama keeps its own height, since PenSpot works on the ground plane only.
        var to = new UnityEngine.Vector3(spot.X, lamaPos.y, spot.Z);

        ModLog.StepOnce("walk-transition", "first walk: TransitionToWalkingState()");
        target.TransitionToWalkingState();
        ModLog.StepOnce("walk-transition-ok", "first walk: TransitionToWalkingState() ok");

        HerdingTargetBaseState? state = target.currentState;
        // TryCast checks the Il2Cpp runtime type. Null means the lama ended up in some other
        // state, and the throw below reaches Run as a failed walk.
        var walking = state == null ? null : state.TryCast<HerdingTargetWalkingState>();
        if (walking == null)
        {
            throw new InvalidOperationException("the lama is not in the walking state after TransitionToWalkingState()");
        }

        ModLog.StepOnce("walk-target", "first walk: walking state targetPosition");
        walking.targetPosition = to;
        ModLog.StepOnce("walk-target-ok", "first walk: walking state targetPosition ok");

        ModLog.StepOnce("walk-towards", "first walk: WalkTowards()");
        target.WalkTowards(to);
        ModLog.StepOnce("walk-towards-ok", "first walk: WalkTowards() ok");

        // Rotation keeps length, so this equals the distance PenSpot chose; it is recomputed only
        // for the log line.
        var dist = MathF.Sqrt((spot.X - zone.x) * (spot.X - zone.x) + (spot.Z - zone.z) * (spot.Z - zone.z));
        ModLog.Info($"lama {lamaId}: walking to a spot {dist:0.0} from the pen center (pen radius {radius:0.0}).");
    }

    private static bool Run(int lamaId, string step, Action call)
    {
        // Each call is marked before and after its first run, so a crash inside it shows in the log.
        ModLog.StepOnce("decharm " + step, "first decharm: " + step);
        // StepOnce keys last the whole session, so only the first run of each named step leaves
        // STEP lines. A failure, by contrast, is logged as a WARN with its stack trace every time.
        try
        {
            call();
            ModLog.StepOnce("decharm-ok " + step, "first decharm: " + step + " ok");
            return true;
        }
        catch (Exception e)
        {
            ModLog.Warn($"lama {lamaId}: {step} failed: {e.GetType().Name}: {e.Message}\n{e.StackTrace}");
            return false;
        }
    }
}
