/*
 * Declares the mod's three settings and binds them to the BepInEx config file. Init must run
 * before anything reads an entry's Value, because the fields stay null until then. Enabled gates
 * the decharm loop in LamaWatcher, LogLamas gates its change lines, and TestHotkeys gates the
 * Ctrl+1/Ctrl+2 handler.
 */
using BepInEx.Configuration;

namespace SpellBrigadeLamaPen;

/// <summary>
/// All settings. They live in BepInEx/config/&lt;guid&gt;.cfg.
/// </summary>
internal static class ModConfig
{
    // General
    public static ConfigEntry<bool> Enabled = null!;

    // Debug
    public static ConfigEntry<bool> LogLamas = null!;
    public static ConfigEntry<bool> TestHotkeys = null!;

    /// <summary>
    /// Bind looks entries up by section and key, so renaming either one starts that setting over
    /// from its default and leaves the old value unread in the file.
    /// </summary>
    public static void Init(ConfigFile cfg)
    {
        Enabled = cfg.Bind("General", "Enabled", true,
            "Charmed lamas lose their charm once they are inside the herding pen, so they stop "
            + "following you back out. Only works for the host. Can be switched off while playing.");
        LogLamas = cfg.Bind("Debug", "LogLamas", false,
            "Write a line to BepInEx/SpellBrigadeLamaPen.log whenever a lama changes what it is doing. "
            + "Handy for bug reports. Decharms are always logged.");
        TestHotkeys = cfg.Bind("Debug", "TestHotkeys", false,
            "For testing, as host inside a run: Ctrl+1 starts a herding objective (when no objective is "
            + "running), Ctrl+2 charms that objective's lamas that are still outside the pen.");
    }
}
