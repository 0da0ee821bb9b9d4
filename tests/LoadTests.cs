/*
 * Job 1, Load: Plugin.Load() on a temporary BepInEx folder, as the loader calls it.
 */
using BepInEx;
using Xunit;

namespace SpellBrigadeLamaPen.Tests;

public class LoadTests
{
    [Fact]
    public void LoadWritesTheConfigAndTheLog()
    {
        var root = Path.Combine(Path.GetTempPath(), $"lamapen-{Guid.NewGuid():N}", "BepInEx");
        Paths.BepInExRootPath = root;

        new Plugin().Load();

        var cfg = File.ReadAllText(Path.Combine(root, "config", $"{Plugin.Guid}.cfg"));
        Assert.Contains("Enabled = True", cfg);
        Assert.Contains("LogLamas = False", cfg);
        Assert.Contains("TestHotkeys = False", cfg);
        var log = File.ReadAllText(Path.Combine(root, "SpellBrigadeLamaPen.log"));
        Assert.Contains($"{Plugin.Name} {Plugin.Version} loaded.", log);
        Assert.True(Game.HerdSpawnHook.On);
    }
}
