/*
 * Entry point that BepInEx calls once: it opens the log, binds the config, installs the Harmony
 * spawn hook and adds the per-frame runner component, in that order. The log comes first so every
 * later step lands in the file. The config comes before the runner because the runner's Update
 * reads the entries.
 */
using BepInEx;
using BepInEx.Unity.IL2CPP;
using SpellBrigadeLamaPen.Game;
using UnityEngine;

namespace SpellBrigadeLamaPen;

[BepInPlugin(Guid, Name, Version)]
public class Plugin : BasePlugin
{
    public const string Guid = "com.zalrifen.spellbrigadelamapen";
    public const string Name = "SpellBrigadeLamaPen";
    public const string Version = "0.1.1";

    public override void Load()
    {
        ModLog.Init(Log);

        // Each step is flushed to the log before it starts, so a crash in one of them shows in
        // SpellBrigadeLamaPen.log as the last STEP line (see ModLog.Step).
        ModLog.Step("Load: config");
        ModConfig.Init(Config);
        ModLog.Step("Load: spawn hook");
        HerdSpawnHook.Install();
        ModLog.Step("Load: registering LamaPenRunner");

        // MonoBehaviour.Update is what drives everything that follows: it runs every frame on the
        // main thread, which is the only thread Il2Cpp objects may be touched from.
        AddComponent<LamaPenRunner>();

        ModLog.Step("Load: done");
        var off = ModConfig.Enabled.Value ? "" : " (General.Enabled is off: lamas are left alone)";
        ModLog.Info($"{Name} {Version} loaded{off}.");
    }
}
