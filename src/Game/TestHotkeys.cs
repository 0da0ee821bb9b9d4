/*
 * Runs every frame from LamaPenRunner rather than on the watcher's quarter-second tick, so
 * wasPressedThisFrame catches each press. With TestHotkeys on and either Ctrl held, digit 1 asks
 * the game's ObjectiveDirector to start a herding objective, and digit 2 calls
 * LamaWatcher.CharmForTest. Digit 1 wins when both are pressed in the same frame.
 */
using UnityEngine;
using UnityEngine.InputSystem;

namespace SpellBrigadeLamaPen.Game;

/// <summary>
/// Development hotkeys (Debug.TestHotkeys, off by default):
/// Ctrl+1 starts a herding objective by asking the game to run one; Ctrl+2 gives the charm
/// to the charmable lamas of the running objective. For testing only.
///
/// Uses the new Input System directly (UnityEngine.InputSystem.Keyboard.current). Physical key
/// check only, never the text, so non-Latin layouts behave.
/// </summary>
internal static class TestHotkeys
{
    /// <summary>
    /// Set on the first enabled frame, so the Keyboard.current read is bracketed by STEP lines only
    /// once per session.
    /// </summary>
    private static bool _keyboardRead;

    public static void Update(float now)
    {
        if (!ModConfig.TestHotkeys.Value)
        {
            return;
        }

        // The first read of the Input System is marked in the log.
        var firstRead = !_keyboardRead;
        _keyboardRead = true;
        if (firstRead)
        {
            ModLog.Step("first Keyboard.current read");
        }
        // Keyboard.current is null when no keyboard device is present, and the check below then
        // returns.
        var keyboard = Keyboard.current;
        if (firstRead)
        {
            ModLog.Step("first Keyboard.current read done");
        }

        if (keyboard == null || (!keyboard.leftCtrlKey.isPressed && !keyboard.rightCtrlKey.isPressed))
        {
            return;
        }

        if (keyboard.digit1Key.wasPressedThisFrame)
        {
            StartHerding();
        }
        else if (keyboard.digit2Key.wasPressedThisFrame)
        {
            LamaWatcher.CharmForTest(now);
        }
    }

    /// <summary>
    /// Starts a herding objective (Ctrl+1), for testing. Only the host may start objectives, and
    /// only when none is running.
    /// </summary>
    private static void StartHerding()
    {
        // Reading the director is marked before and after its first time (see the crash notes in ModLog).
        ModLog.StepOnce("director", "first Ctrl+1: reading ObjectiveDirector");
        // Instance is null outside a run. IsServer and ActiveObjective are read before the done
        // step, so all three director reads sit inside the same breadcrumb pair.
        ObjectiveDirector? director = NetworkSingleton<ObjectiveDirector>.Instance;
        if (director == null)
        {
            ModLog.Info("Ctrl+1: not in a run (no ObjectiveDirector).");
            return;
        }

        var isServer = director.IsServer;
        IAmObjective? active = director.ActiveObjective;
        ModLog.StepOnce("director-done", "first Ctrl+1: reading ObjectiveDirector done");

        // The checks run in this order: host, no active objective, no herding manager still
        // enabled. The first one that fails is logged, and nothing is started.
        if (!isServer)
        {
            ModLog.Info("Ctrl+1: only the host can start objectives.");
            return;
        }

        if (active != null)
        {
            ModLog.Info("Ctrl+1: an objective is already running; finish it first.");
            return;
        }

        // ActiveObjective can already be null while a herding manager is still enabled, which the
        // search below catches.
        if (HerdingStillOnTheField())
        {
            ModLog.Info("Ctrl+1: the previous herding objective is still ending; try again in a few seconds.");
            return;
        }

        // Objective.Herding = 10; the call returns null when the game starts nothing.
        ModLog.Step("Ctrl+1: ObjectiveDirector.StartObjective(Herding)");
        // The start is bracketed by plain Step calls, so every start marks the trail, not only the
        // first. A null result is reported but not retried.
        IAmObjective? started = director.StartObjective(Objective.Herding);
        ModLog.Step("Ctrl+1: StartObjective done");
        ModLog.Info(started == null
            ? "Ctrl+1: the game started no objective (StartObjective returned nothing)."
            : "Ctrl+1: started a herding objective.");
    }

    /// <summary>Whether an enabled herding objective manager is still around.</summary>
    private static bool HerdingStillOnTheField()
    {
        // Unlike LamaWatcher.Running, this ignores isDespawning, so a manager that is despawning
        // but still enabled also blocks a new start.
        Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppArrayBase<HerdingObjectiveManager>? managers =
            UnityEngine.Object.FindObjectsOfType<HerdingObjectiveManager>();
        if (managers == null)
        {
            return false;
        }

        for (var i = 0; i < managers.Length; i++)
        {
            if (managers[i] != null && managers[i].isActiveAndEnabled)
            {
                return true;
            }
        }

        return false;
    }
}
