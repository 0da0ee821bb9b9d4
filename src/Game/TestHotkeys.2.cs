using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Earlier.SpellBrigadeLamaPen;
using UnityEngine.InputSystem;

namespace Earlier.SpellBrigadeLamaPen.Game;

/// <summary>
/// Two test presses while playing through a run as the host. Ctrl+1 starts a herding objective,
/// Ctrl+2 charms its lamas (<see cref="LamaWatcher.CharmForTest"/>).
///
/// Ctrl+1 only works in a run, as the host, and while no objective is running. Both presses
/// are only read when the config switch is on.
///
/// Both presses read the game's own state, so they carry STEP markers.
/// </summary>
internal static class TestHotkeys
{
    /// <summary>
    /// Set on the first Update with the test keys on, so the two Keyboard STEP lines are written
    /// once per session.
    /// </summary>
    private static bool _keyboardRead;

    public static void Update(float now)
    {
        if (ModConfig.TestHotkeys.Value == false)
            return;

        bool firstRead = _keyboardRead == false;
        _keyboardRead = true;
        if (firstRead)
            ModLog.Step("first Keyboard.current read");
        // Null when no keyboard is present, and then nothing happens.
        Keyboard? keyboard = Keyboard.current;
        if (firstRead)
            ModLog.Step("first Keyboard.current read done");
        if (keyboard == null)
            return;
        // This runs every frame, not on the watcher's tick, so wasPressedThisFrame sees each
        // press. When both digits go down in one frame, Ctrl+1 wins.
        bool ctrl = keyboard.leftCtrlKey.isPressed || keyboard.rightCtrlKey.isPressed;
        if (ctrl == false)
            return;
        if (keyboard.digit1Key.wasPressedThisFrame)
            StartHerding();
        else if (keyboard.digit2Key.wasPressedThisFrame)
            LamaWatcher.CharmForTest(now);
    }

    private static void StartHerding()
    {
        ModLog.StepOnce("director", "first Ctrl+1: reading ObjectiveDirector");
        ObjectiveDirector? director = NetworkSingleton<ObjectiveDirector>.Instance;
        if (director == null)
        {
            ModLog.Info("Ctrl+1: not in a run (no ObjectiveDirector).");
            return;
        }
        // Read before the host check, together with ActiveObjective, so both reads sit between the
        // director STEP markers.
        bool isHost = director.IsServer;
        IAmObjective? running = director.ActiveObjective;
        ModLog.StepOnce("director-done", "first Ctrl+1: reading ObjectiveDirector done");
        if (isHost == false)
        {
            ModLog.Info("Ctrl+1: only the host can start objectives.");
            return;
        }
        if (running != null)
        {
            ModLog.Info("Ctrl+1: an objective is already running; finish it first.");
            return;
        }
        // Right after a herding objective ends, its manager can still be on the field.
        // Refuse while one is still standing.
        if (HerdingStillOnTheField())
        {
            ModLog.Info("Ctrl+1: the previous herding objective is still ending; try again in a few seconds.");
            return;
        }
        // A plain Step, not StepOnce: every start is marked, so a crash during any start names it.
        ModLog.Step("Ctrl+1: ObjectiveDirector.StartObjective(Herding)");
        IAmObjective? started = director.StartObjective(Objective.Herding);
        ModLog.Step("Ctrl+1: StartObjective done");
        ModLog.Info(started == null
            ? "Ctrl+1: the game started no objective (StartObjective returned nothing)."
            : "Ctrl+1: started a herding objective.");
    }

    /// <summary>
    /// Unlike Running in LamaWatcher, a despawning manager counts here too, so Ctrl+1 waits until
    /// it is no longer active.
    /// </summary>
    private static bool HerdingStillOnTheField()
    {
        Il2CppArrayBase<HerdingObjectiveManager>? all = UnityEngine.Object.FindObjectsOfType<HerdingObjectiveManager>();
        if (all == null)
            return false;
        for (int i = 0; i < all.Length; i++)
        {
            HerdingObjectiveManager? m = all[i];
            if (m != null && m.isActiveAndEnabled)
                return true;
        }
        return false;
    }
}
