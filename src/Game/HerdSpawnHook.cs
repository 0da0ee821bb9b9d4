/*
 * Patches the game's HerdingObjectiveManager.OnNetworkSpawn with a Harmony postfix that passes the
 * spawned manager to LamaWatcher.ObjectiveSpawned. Install runs once from Plugin.Load. On tells
 * LamaWatcher whether it can rely on the hook and search only every 60 s.
 */
using System.Reflection;
using HarmonyLib;

namespace SpellBrigadeLamaPen.Game;

/// <summary>
/// Reads a herding objective as the game spawns it, instead of searching for it afterwards.
///
/// A Harmony postfix on HerdingObjectiveManager.OnNetworkSpawn hands the manager to
/// <see cref="LamaWatcher"/>. If the method cannot be found or patched, the mod still works
/// through the search in <see cref="LamaWatcher"/>.
/// </summary>
internal static class HerdSpawnHook
{
    public static bool On { get; private set; }

    public static void Install()
    {
        try
        {
            // AccessTools.Method returns null when no such method exists. That case is turned into
            // an exception so it takes the same warning path as a failed patch, and On stays
            // false.
            var original = AccessTools.Method(typeof(HerdingObjectiveManager), "OnNetworkSpawn")
                           ?? throw new MissingMethodException(nameof(HerdingObjectiveManager), "OnNetworkSpawn");
            var method = typeof(HerdSpawnHook).GetMethod(nameof(Spawned),
                BindingFlags.NonPublic | BindingFlags.Static)!;
            new Harmony(Plugin.Guid).Patch(original, postfix: new HarmonyMethod(method));

            On = true;
            ModLog.Info("Herding objectives are noted as the game spawns them (no searching).");
        }
        catch (Exception e)
        {
            // The 2 s search in LamaWatcher still finds them; only the instant start is lost.
            ModLog.Warn($"No spawn hook for the herding objective ({e.GetType().Name}: {e.Message}); "
                        + "searching for it every 2 s instead.");
        }
    }

    /// <summary>
    /// Harmony fills __instance by its name with the patched manager. Only a reference is stored;
    /// LamaWatcher checks it on its next tick.
    /// </summary>
    private static void Spawned(HerdingObjectiveManager __instance)
    {
        try
        {
            LamaWatcher.ObjectiveSpawned(__instance);
        }
        catch
        {
            // A postfix must never throw into the game.
        }
    }
}
