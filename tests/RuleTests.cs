/*
 * The rules the jobs rest on, related cases grouped: the engine-free Core classes, the log's
 * throttle, the watcher's fall-back search and the decharm's idle fallback.
 */
using SpellBrigadeLamaPen.Core;
using Xunit;
using static SpellBrigadeLamaPen.Tests.Session;

namespace SpellBrigadeLamaPen.Tests;

[Collection("mod")]
public class RuleTests
{
    /// <summary>
    /// By default this is the lama a decharm acts on: owned, in the pen, charmed and following;
    /// each case changes one field.
    /// </summary>
    private static LamaInfo Owned(string state = "Follow", bool inPen = true, bool charmed = true) =>
        new() { Id = 1, IsOwner = true, InPen = inPen, Charmed = charmed, State = state };

    /// <summary>
    /// Each coordinate is compared to three decimal places.
    /// </summary>
    private static void Near(float x, float z, FlatPoint p)
    {
        Assert.Equal(x, p.X, 3);
        Assert.Equal(z, p.Z, 3);
    }

    [Fact]
    public void PenSpotLiesOnTheLamasSideWithinItsBounds()
    {
        var centre = new FlatPoint(5f, 5f);
        // The lama is 10 units from the centre along +z.
        var lama = new FlatPoint(5f, 15f);
        // With radius 10, the first fraction sets the distance from the centre: 0 gives 1.5 (5,
        // 6.5) and 1 gives 4.5 (5, 9.5).
        Near(5f, 6.5f, PenSpot.Pick(lama, centre, 10f, 0f, 0.5f));
        Near(5f, 9.5f, PenSpot.Pick(lama, centre, 10f, 1f, 0.5f));
        // The second fraction turns the spot up to 60° off the lama's line: 1 to the −x side, 0 to
        // the +x side, and 0.5 straight at the lama, here 3 units out.
        Near(5f - 3f * MathF.Sin(MathF.PI / 3f), 5f + 3f * MathF.Cos(MathF.PI / 3f), PenSpot.Pick(lama, centre, 10f, 0.5f, 1f));
        Near(5f + 3f * MathF.Sin(MathF.PI / 3f), 5f + 3f * MathF.Cos(MathF.PI / 3f), PenSpot.Pick(lama, centre, 10f, 0.5f, 0f));
        // A lama on the centre gives no direction; the spot falls on +x at distance 3, giving (8,
        // 5).
        Near(8f, 5f, PenSpot.Pick(centre, centre, 10f, 0.5f, 0.5f));
        // Out-of-range fractions are clamped: −1 acts as 0, 2 as 1, and an angle fraction of 7 as
        // 1.
        Near(5f, 6.5f, PenSpot.Pick(lama, centre, 10f, -1f, 0.5f));
        Near(5f, 9.5f, PenSpot.Pick(lama, centre, 10f, 2f, 0.5f));
        Near(5f - 3f * MathF.Sin(MathF.PI / 3f), 5f + 3f * MathF.Cos(MathF.PI / 3f), PenSpot.Pick(lama, centre, 10f, 0.5f, 7f));
    }

    [Fact]
    public void StateNamesShortenOnlyTheLamaStates()
    {
        // Null and empty both give "none"; a name is shortened only when it has the HerdingTarget
        // prefix, the State suffix and something between them.
        Assert.Equal("none", StateNames.Short(null));
        Assert.Equal("none", StateNames.Short(""));
        Assert.Equal(StateNames.Follow, StateNames.Short(nameof(HerdingTargetFollowState)));
        Assert.Equal(StateNames.Walking, StateNames.Short(nameof(HerdingTargetWalkingState)));
        Assert.Equal("HerdingTargetState", StateNames.Short("HerdingTargetState"));
        Assert.Equal("GrazingState", StateNames.Short("GrazingState"));
    }

    [Fact]
    public void DecharmAndTestCharmNeedAnOwnedLamaOnTheirSideOfThePen()
    {
        // Decharm needs an owned, charmed lama in the pen that is not despawning, with the second
        // argument false.
        Assert.True(DecharmRule.ShouldDecharm(Owned(), false));
        Assert.False(DecharmRule.ShouldDecharm(Owned(), true));
        Assert.False(DecharmRule.ShouldDecharm(Owned(inPen: false), false));
        Assert.False(DecharmRule.ShouldDecharm(Owned(charmed: false), false));
        var notOwned = Owned();
        notOwned.IsOwner = false;
        Assert.False(DecharmRule.ShouldDecharm(notOwned, false));
        var despawning = Owned();
        despawning.Despawning = true;
        Assert.False(DecharmRule.ShouldDecharm(despawning, false));

        // The test charm is the mirror case: an owned lama outside the pen, uncharmed, and not
        // despawning.
        Assert.True(TestCharmRule.ShouldCharm(Owned(inPen: false, charmed: false)));
        Assert.False(TestCharmRule.ShouldCharm(Owned(charmed: false)));
        Assert.False(TestCharmRule.ShouldCharm(Owned(inPen: false)));
        // These lamas now meet the charm's other conditions, so only despawning or not being the
        // owner blocks it.
        despawning.InPen = despawning.Charmed = false;
        Assert.False(TestCharmRule.ShouldCharm(despawning));
        notOwned.InPen = notOwned.Charmed = false;
        Assert.False(TestCharmRule.ShouldCharm(notOwned));
    }

    [Fact]
    public void WalkWatchdogStopsAWalkOnceAndForgetsOneThatEnded()
    {
        var walks = new WalkWatchdog();
        var walking = Owned(StateNames.Walking);
        // A walk that was never started is never stopped.
        Assert.False(walks.ShouldStop(walking, 100f));

        walks.Started(1, 100f);
        Assert.False(walks.ShouldStop(walking, 109.9f));
        // The walk is stopped at 10 s (110) and only once: at 120 it is already forgotten.
        Assert.True(walks.ShouldStop(walking, 110f));
        Assert.False(walks.ShouldStop(walking, 120f));

        walks.Started(1, 100f);
        // A sighting of the lama out of the Walking state forgets the walk, so a later Walking
        // sighting is not stopped.
        Assert.False(walks.ShouldStop(Owned("Idle"), 101f));
        Assert.False(walks.ShouldStop(walking, 120f));

        walks.Started(1, 100f);
        var notOwned = Owned(StateNames.Walking);
        notOwned.IsOwner = false;
        // A sighting of the lama while it is not owned also forgets the walk.
        Assert.False(walks.ShouldStop(notOwned, 101f));
        Assert.False(walks.ShouldStop(walking, 120f));

        walks.Started(1, 100f);
        walks.Clear();
        Assert.False(walks.ShouldStop(walking, 120f));
    }

    [Fact]
    public void LamaChangesDescribeNewAndChangedLamasOnly()
    {
        var changes = new LamaChanges();
        var lama = Owned();
        // The first sighting is "new" plus the summary; an unchanged lama then gives null.
        Assert.Equal("lama 1: new, Follow, in pen, charmed", changes.Describe(lama));
        Assert.Null(changes.Describe(lama));

        lama.IsOwner = false;
        lama.Despawning = true;
        // A change is logged as before -> after, with "not host" and "despawning" added to the
        // summary.
        Assert.Equal("lama 1: Follow, in pen, charmed -> Follow, in pen, charmed, not host, despawning", changes.Describe(lama));
        Assert.Equal("Walking, outside, not charmed", Owned(StateNames.Walking, false, false).Summary());

        changes.Clear();
        // Clear forgets every lama, so the next sighting is new again.
        Assert.StartsWith("lama 1: new, ", changes.Describe(lama));
    }

    [Fact]
    public void ErrorThrottledWritesOneTracePerKeyPerWindow()
    {
        var session = new Session();
        var boom = new InvalidOperationException("boom");
        // Key a logs at 5, is held back at 12, and logs again at 15, so the window is over 7 s and
        // at most 10 s; key b has its own window.
        ModLog.ErrorThrottled("rule-a", boom, 5f);
        ModLog.ErrorThrottled("rule-a", boom, 12f);
        ModLog.ErrorThrottled("rule-b", boom, 12f);
        ModLog.ErrorThrottled("rule-a", boom, 15f);

        Assert.Equal(2, session.Count("ERROR [rule-a] InvalidOperationException: boom"));
        Assert.Equal(1, session.Count("ERROR [rule-b] InvalidOperationException: boom"));
    }

    [Fact]
    public void TheSearchFindsAnObjectiveTheHookDidNotReportThenSearchesEveryTwoSeconds()
    {
        var session = new Session();
        // The objective is built without StartObjective, so OnNetworkSpawn, the hook's method,
        // never runs and only the search can find it.
        var herd = Unreported();
        var lama = Lama(herd, 3f);
        Frames(62f);

        Assert.Equal(1, session.Count("The spawn hook did not report this herding objective; searching every 2 s"));
        Assert.Equal(1, session.Count("INFO  Herding objective found."));
        Assert.False(lama.WillFollowHerders);

        herd.End();
        // After the end, a second unreported objective is still found within 2.5 s.
        Frames(61f);
        var next = Lama(Unreported(), 3f);
        Frames(2.5f);
        Assert.False(next.WillFollowHerders);
    }

    /// <summary>
    /// Built directly, without OnNetworkSpawn, so the target list must be set by hand; it has no
    /// Director.
    /// </summary>
    private static HerdingObjectiveManager Unreported() => new(IntPtr.Zero)
    {
        IsServer = true,
        currentHerdingTargets = new Il2CppSystem.Collections.Generic.List<HerdingTarget>(),
    };

    /// <summary>
    /// This lama ignores TransitionToWalkingState, so it keeps the Follow state it had before the
    /// mod sent it to walk.
    /// </summary>
    private sealed class LameLama : HerdingTarget
    {
        public LameLama() : base(IntPtr.Zero)
        {
        }

        public override void TransitionToWalkingState()
        {
        }
    }

    [Fact]
    public void ALamaThatCannotWalkIsIdledInstead()
    {
        var session = new Session();
        var herd = Objective();
        // Made without SpawnHerdingTarget, so its owner and pen are set and it is added to the
        // list by hand.
        var lama = new LameLama { IsOwner = true, Pen = herd };
        lama.transform.position = new UnityEngine.Vector3(3f, 0f, 0f);
        lama.SetWillFollowHerders(true);
        herd.currentHerdingTargets!.Add(lama);
        Frames(0.3f);

        // When the walk fails, the lama is idled instead, still decharmed, and the summary line
        // mentions the errors.
        Assert.IsType<HerdingTargetIdleState>(lama.currentState);
        Assert.False(lama.WillFollowHerders);
        Assert.Equal(1, session.Count("walk into the pen failed: InvalidOperationException"));
        Assert.Equal(1, session.Count("decharmed in the pen (was Follow), with errors (see the WARN lines above)."));
    }
}
