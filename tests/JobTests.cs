/*
 * One test a job of the mod (../shared/JOBS.md), each through Plugin.Load() and the frames of the
 * stand-ins' player loop, as a run of the game drives it.
 */
using UnityEngine;
using Xunit;
using static SpellBrigadeLamaPen.Tests.Session;

namespace SpellBrigadeLamaPen.Tests;

[Collection("mod")]
public class JobTests
{
    [Fact]
    public void LoadWritesTheDefaultsAndInstallsTheHook()
    {
        // With no config text, every entry is bound for the first time, so ConfigFile.Bind writes
        // each one with its default, and the bools come out as "True" or "False".
        var session = new Session();

        var cfg = File.ReadAllText(session.ConfigPath);
        Assert.Contains("[General]", cfg);
        Assert.Contains("Enabled = True", cfg);
        Assert.Contains("LogLamas = False", cfg);
        Assert.Contains("TestHotkeys = False", cfg);
        Assert.StartsWith($"{Plugin.Name} {Plugin.Version} log, started ", session.Log[0]);
        Assert.Equal(1, session.Count($"{Plugin.Name} {Plugin.Version} loaded."));
        Assert.Equal(1, session.Count("Herding objectives are noted as the game spawns them"));
    }

    [Fact]
    public void SwitchedOffInTheConfigLeavesLamasAlone()
    {
        // Bind keeps a value read from the file, and Save writes the text it read, so "Enabled =
        // false" stays in lower case while the missing TestHotkeys entry is added with its
        // default.
        var session = new Session("[General]\nEnabled = false\n");
        // The lama stands 3 units from the pen's centre, inside ZoneRadius 10, charmed, so an
        // active mod would decharm it.
        var lama = Lama(Objective(), 3f);
        Frames(1f);

        Assert.Equal(1, session.Count("loaded (General.Enabled is off: lamas are left alone)."));
        Assert.True(lama.WillFollowHerders);
        Assert.Equal(0, session.Count("decharmed in the pen"));
        Assert.Contains("Enabled = false", File.ReadAllText(session.ConfigPath));
        Assert.Contains("TestHotkeys = False", File.ReadAllText(session.ConfigPath));
    }

    [Fact]
    public void CrashTrailNamesTheLastStepOfADeadSession()
    {
        // A previous log whose last STEP is "clean exit" gets no warning, yet it is still kept as
        // the .prev.log.
        var clean = new Session(previousLog: "10:00:00.000 STEP  Load: done\n10:00:01.000 STEP  clean exit\n");
        Assert.DoesNotContain("did not exit cleanly", clean.Log[1]);
        Assert.True(File.Exists(Path.Combine(clean.Root, "SpellBrigadeLamaPen.prev.log")));

        // The warning names the last STEP line, not the last line: the INFO line after it is
        // skipped.
        var crashed = new Session(previousLog: "10:00:00.000 STEP  first walk: WalkTowards()\n10:00:00.000 INFO  x\n");
        Assert.Equal("Previous session did not exit cleanly; its last step was: first walk: WalkTowards() "
                     + "(log kept as SpellBrigadeLamaPen.prev.log)", crashed.Log[1]);
        Assert.Contains("first walk: WalkTowards()",
            File.ReadAllText(Path.Combine(crashed.Root, "SpellBrigadeLamaPen.prev.log")));

        // Quit runs OnApplicationQuit, after which the log must end in the clean-exit step that
        // the next session looks for.
        PlayerLoop.Quit();
        Assert.EndsWith("STEP  clean exit", crashed.Log[^1]);
    }

    [Fact]
    public void ACharmedLamaInThePenIsDecharmedOncePerObjective()
    {
        var session = new Session();
        var herd = Objective();
        // Of these three, only the charmed lama at 8 is inside radius 10; the one at 20 is
        // outside, and the one at 2 is not charmed.
        var inPen = Lama(herd, 8f);
        var outside = Lama(herd, 20f);
        var uncharmed = Lama(herd, 2f, charmed: false);
        Frames(0.3f);

        Assert.Equal(1, session.Count("Herding objective found (spawn hook)."));
        Assert.False(inPen.WillFollowHerders);
        Assert.False(inPen.GetAnimationPlayer().IsLoving);
        var walking = Assert.IsType<HerdingTargetWalkingState>(inPen.currentState);
        var spot = inPen.WalkingTo!.Value;
        Assert.Equal(spot, walking.targetPosition);
        // The spot's distance from the centre at the origin must lie between 1.5 and 4.5, and x ≥
        // distance × 0.5 means cos θ ≥ 0.5 from the +x axis, where the lama stands.
        var distance = MathF.Sqrt(spot.x * spot.x + spot.z * spot.z);
        Assert.InRange(distance, 1.5f, 4.5f);
        Assert.True(spot.x >= distance * 0.5f - 0.001f, "within 60° of the lama's own line");
        Assert.True(outside.WillFollowHerders);
        Assert.IsType<HerdingTargetIdleState>(uncharmed.currentState);

        // Recharmed within the same objective, the lama stays charmed and the decharm count stays
        // at 1.
        inPen.SetWillFollowHerders(true);
        Frames(1f);
        Assert.True(inPen.WillFollowHerders);
        Assert.Equal(1, session.Count($"lama {inPen.GetInstanceID()}: decharmed in the pen (was Follow)."));

        herd.End();
        Frames(0.3f);
        Assert.Equal(1, session.Count("Herding objective ended (1 lama(s) decharmed)."));
        // The extra second lets the ended objective reach its destroy time before the next one is
        // made.
        Frames(1f);
        var next = Objective();
        // The same lama moved into a new objective is decharmed again, so the count becomes 2.
        next.currentHerdingTargets!.Add(inPen);
        inPen.Pen = next;
        Frames(0.3f);
        Assert.False(inPen.WillFollowHerders);
        Assert.Equal(2, session.Count($"lama {inPen.GetInstanceID()}: decharmed in the pen"));
    }

    [Fact]
    public void AWalkStillGoingAfterTenSecondsIsStopped()
    {
        var session = new Session();
        var herd = Objective();
        var stuck = Lama(herd, 5f);
        var arrived = Lama(herd, 6f);
        // Both lamas are decharmed and sent walking; only arrived then goes idle, which ends its
        // walk.
        Frames(0.3f);
        arrived.TransitionToIdleState();
        // About 9.3 s after the decharm, the stuck lama is still left walking; two more seconds
        // pass the 10 s limit.
        Frames(9f);
        Assert.IsType<HerdingTargetWalkingState>(stuck.currentState);

        Frames(2f);
        Assert.IsType<HerdingTargetIdleState>(stuck.currentState);
        Assert.Equal(1, session.Count($"lama {stuck.GetInstanceID()}: still walking 10 s after its decharm"));
        Assert.Equal(0, session.Count($"lama {arrived.GetInstanceID()}: still walking"));
    }

    [Fact]
    public void LogLamasLogsFirstSightingsAndChanges()
    {
        // With the default config LogLamas is off, so no "lama <id>:" line is written.
        var quiet = new Session();
        var unseen = Lama(Objective(), 20f, charmed: false);
        Frames(0.5f);
        Assert.Equal(0, quiet.Count($"lama {unseen.GetInstanceID()}:"));

        var session = new Session("[Debug]\nLogLamas = true\n");
        var lama = Lama(Objective(), 20f, charmed: false);
        // Half a second of unchanged frames after the first sighting adds no line; only the charm
        // does, so the total is 2.
        Frames(0.5f);
        lama.SetWillFollowHerders(true);
        Frames(0.5f);

        var id = lama.GetInstanceID();
        Assert.Equal(1, session.Count($"lama {id}: new, Idle, outside, not charmed"));
        Assert.Equal(1, session.Count($"lama {id}: Idle, outside, not charmed -> Follow, outside, charmed"));
        Assert.Equal(2, session.Count($"lama {id}:"));
    }

    [Fact]
    public void CtrlOneStartsAHerdingObjectiveOnlyWhenItMay()
    {
        // TestHotkeys is off by default, so Ctrl+1 is ignored even with a host director.
        var off = new Session();
        new ObjectiveDirector(IntPtr.Zero) { IsServer = true };
        Press(k => k.digit1Key);
        Assert.Equal(0, off.Count("Ctrl+1"));

        var session = new Session("[Debug]\nTestHotkeys = true\n");
        Press(k => k.digit1Key);
        Assert.Equal(1, session.Count("Ctrl+1: not in a run (no ObjectiveDirector)."));

        // A director that is not the server may not start objectives.
        new ObjectiveDirector(IntPtr.Zero) { IsServer = false };
        Press(k => k.digit1Key);
        Assert.Equal(1, session.Count("Ctrl+1: only the host can start objectives."));

        var director = new ObjectiveDirector(IntPtr.Zero) { IsServer = true };
        Press(k => k.digit1Key);
        Frames(0.3f);
        Assert.Equal(1, session.Count("Ctrl+1: started a herding objective."));
        Assert.Equal(1, session.Count("Herding objective found (spawn hook)."));

        // The director's ActiveObjective is still set, so a second press is refused.
        Press(k => k.digit1Key);
        Assert.Equal(1, session.Count("Ctrl+1: an objective is already running; finish it first."));

        ((HerdingObjectiveManager)director.ActiveObjective!).End();
        // End cleared ActiveObjective, but the objective is still despawning, so the press is
        // refused and "started" stays at 1.
        Press(k => k.digit1Key);
        Assert.Equal(1, session.Count("Ctrl+1: the previous herding objective is still ending"));
        Assert.Equal(1, session.Count("Ctrl+1: started"));
    }

    [Fact]
    public void CtrlTwoCharmsTheOwnedUncharmedLamasOutsideThePen()
    {
        var session = new Session("[Debug]\nTestHotkeys = true\n");
        Press(k => k.digit2Key);
        Assert.Equal(1, session.Count("Ctrl+2: no running herding objective."));

        var herd = Objective();
        // The lama at 3 is decharmed in the first frames and is then moved out to 20: owned,
        // uncharmed and outside, it is the only one charmed; the lama at 2 is inside the pen and
        // the one at 30 is already charmed.
        var back = Lama(herd, 3f);
        var inPen = Lama(herd, 2f, charmed: false);
        Lama(herd, 30f);
        Frames(0.3f);
        back.transform.position = new Vector3(20f, 0f, 0f);
        Press(k => k.digit2Key);

        Assert.Equal(1, session.Count("Ctrl+2: charmed 1 of 3 lama(s)"));
        Assert.True(back.WillFollowHerders);
        Assert.True(back.GetAnimationPlayer().IsLoving);
        Assert.False(inPen.WillFollowHerders);

        // Back inside the pen after the Ctrl+2 charm, it is decharmed a second time within the
        // same objective.
        back.transform.position = new Vector3(3f, 0f, 0f);
        Frames(0.3f);
        Assert.False(back.WillFollowHerders);
        Assert.Equal(2, session.Count($"lama {back.GetInstanceID()}: decharmed in the pen"));
    }

    [Fact]
    public void OnAClientTheLamasAreLeftAlone()
    {
        var session = new Session();
        // On a client, SpawnHerdingTarget makes lamas with IsOwner false, and the charmed lama in
        // the pen is left charmed.
        var lama = Lama(Objective(host: false), 3f);
        Frames(1f);

        Assert.True(lama.WillFollowHerders);
        Assert.Equal(1, session.Count("Not the host: the lamas' AI runs on the host's PC"));
        Assert.Equal(0, session.Count("decharmed in the pen"));
    }
}
