using BepInEx;
using BepInEx.Unity.IL2CPP;
using Earlier.SpellBrigadeLamaPen;
using Earlier.SpellBrigadeLamaPen.Game;

namespace Earlier.SpellBrigadeLamaPen;

/// <summary>
/// Spell Brigade: keeps a charmed lama from walking back out once it has been herded into the pen.
/// </summary>
[BepInPlugin(Guid, Name, Version)]
public class Plugin : BasePlugin
{
    public const string Guid = "com.zalrifen.spellbrigadelamapen";
    public const string Name = "SpellBrigadeLamaPen";
    public const string Version = "0.1.0";

    public override void Load()
    {
        // The log comes first, so the previous session's last step is read before this session's
        // file replaces it, and every later step is recorded.
        ModLog.Init(Log);
        ModLog.Step("Load: config");
        ModConfig.Init(Config);
        ModLog.Step("Load: registering LamaPenRunner");

        // The runner's Update drives the watcher and the test keys. Nothing runs before this
        // component exists.
        AddComponent<LamaPenRunner>();
        ModLog.Step("Load: done");

        string note = ModConfig.Enabled.Value ? "" : " (General.Enabled is off: lamas are left alone)";
        ModLog.Info(Name + " " + Version + " loaded" + note + ".");
    }
}
