/*
 * What the tests share. The mod's state is static, so every test that loads it runs in the one
 * collection. A Session starts the mod as the loader does, on a new BepInEx folder, after ending
 * what the test before left running through the game's and the mod's own paths.
 */
using BepInEx;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

namespace SpellBrigadeLamaPen.Tests;

[CollectionDefinition("mod", DisableParallelization = true)]
public class ModCollection
{
}

internal sealed class Session
{
    public readonly string Root = Path.Combine(Path.GetTempPath(), $"lamapen-{Guid.NewGuid():N}", "BepInEx");

    /// <param name="config">The .cfg file's text before the start; null for no file.</param>
    /// <param name="previousLog">The log the session before left; null for none.</param>
    public Session(string? config = null, string? previousLog = null)
    {
        var managers = UnityEngine.Object.FindObjectsOfType<HerdingObjectiveManager>();
        for (var i = 0; i < managers.Length; i++)
        {
            managers[i].End();
        }

        // The watcher of the test before sees its objective end, which clears it; then the field is cleared.
        Frames(1.5f);
        var all = UnityEngine.Object.FindObjectsOfType<UnityEngine.Object>();
        for (var i = 0; i < all.Length; i++)
        {
            UnityEngine.Object.Destroy(all[i]);
        }

        Paths.BepInExRootPath = Root;
        Directory.CreateDirectory(Path.Combine(Root, "config"));
        if (config != null)
        {
            File.WriteAllText(ConfigPath, config);
        }

        if (previousLog != null)
        {
            File.WriteAllText(Path.Combine(Root, "SpellBrigadeLamaPen.log"), previousLog);
        }

        new Plugin().Load();
        Keyboard.current = new Keyboard();
    }

    public string ConfigPath => Path.Combine(Root, "config", $"{Plugin.Guid}.cfg");

    public string[] Log
    {
        get
        {
            using var reader = new StreamReader(new FileStream(Path.Combine(Root, "SpellBrigadeLamaPen.log"),
                FileMode.Open, FileAccess.Read, FileShare.ReadWrite));
            return reader.ReadToEnd().Split('\n', StringSplitOptions.RemoveEmptyEntries);
        }
    }

    /// <summary>How many log lines hold the text.</summary>
    public int Count(string text) => Log.Count(line => line.Contains(text));

    public static void Frames(float seconds)
    {
        for (var i = 0; i < (int)MathF.Round(seconds * 60f); i++)
        {
            PlayerLoop.Frame(1f / 60f);
        }
    }

    /// <summary>A run starts, as host or client, and its director starts the herding objective.</summary>
    public static HerdingObjectiveManager Objective(bool host = true) =>
        (HerdingObjectiveManager)new ObjectiveDirector(IntPtr.Zero) { IsServer = host }.StartObjective(global::Objective.Herding)!;

    public static HerdingTarget Lama(HerdingObjectiveManager herd, float x, bool charmed = true)
    {
        var lama = herd.SpawnHerdingTarget(x, 0f);
        if (charmed)
        {
            lama.SetWillFollowHerders(true);
            lama.GetAnimationPlayer().SetIsLoving(true);
        }

        return lama;
    }

    /// <summary>Ctrl and the digit are down for one frame.</summary>
    public static void Press(Func<Keyboard, KeyControl> digit)
    {
        var keys = new[] { Keyboard.current!.leftCtrlKey, digit(Keyboard.current) };
        foreach (var key in keys)
        {
            key.isPressed = key.wasPressedThisFrame = true;
        }

        PlayerLoop.Frame(1f / 60f);
        foreach (var key in keys)
        {
            key.isPressed = key.wasPressedThisFrame = false;
        }
    }
}
