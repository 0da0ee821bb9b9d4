/*
 * Binds the mod's three on/off settings through BepInEx and keeps the returned entries in static
 * fields that the watcher, the hotkeys and Plugin.Load read through Value. Init must run before
 * any of those reads, because the fields hold null until then.
 */
using BepInEx.Configuration;

namespace Earlier.SpellBrigadeLamaPen;

/// <summary>
/// Every setting, with its default, in one place. The defaults are written into
/// BepInEx/config/com.zalrifen.spellbrigadelamapen.cfg on first run.
/// </summary>
internal static class ModConfig
{
    /// <summary>
    /// Read again on every heartbeat, so switching it off while playing stops lama handling on the
    /// next beat.
    /// </summary>
    public static ConfigEntry<bool> Enabled = null!;
    public static ConfigEntry<bool> LogLamas = null!;
    public static ConfigEntry<bool> TestHotkeys = null!;

    public static void Init(ConfigFile cfg)
    {
        Enabled = cfg.Bind("General", "Enabled", true,
            "Charmed lamas lose their charm once they are inside the herding pen, so they stop " +
            "following you back out. Only works for the host. Can be switched off while playing.");

        LogLamas = cfg.Bind("Debug", "LogLamas", false,
            "Write a line to BepInEx/SpellBrigadeLamaPen.log whenever a lama changes what it is " +
            "doing. Handy for bug reports. Decharms are always logged.");

        // Read on every frame by the hotkey handler.
        TestHotkeys = cfg.Bind("Debug", "TestHotkeys", false,
            "For testing, as host inside a run: Ctrl+1 starts a herding objective (when no " +
            "objective is running), Ctrl+2 charms that objective's lamas that are still outside " +
            "the pen.");
    }
}
