/*
 * Stand-in for the BepInEx 6 loader (IL2CPP build), which cannot be had here: only the members
 * the mod calls. Paths says where the loader's folder is, ManualLogSource writes log lines to the
 * console, ConfigFile really reads and writes its .cfg file, and BasePlugin gives a plug-in its
 * log, its config and AddComponent. Written from the mod's calls, not from the real loader.
 */
using System.ComponentModel;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public BepInPlugin(string guid, string name, string version)
        {
            GUID = guid;
            Name = name;
            Version = version;
        }

        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
    }

    public static class Paths
    {
        /// <summary>The loader's folder; the host may point it elsewhere before a plug-in is made.</summary>
        public static string BepInExRootPath { get; set; } = Path.Combine(Environment.CurrentDirectory, "BepInEx");
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public ManualLogSource(string sourceName) => SourceName = sourceName;

        public string SourceName { get; }

        public void LogInfo(object data) => Write("Info", data);
        public void LogWarning(object data) => Write("Warning", data);
        public void LogError(object data) => Write("Error", data);
        public void LogDebug(object data) => Write("Debug", data);

        private void Write(string level, object data) => Console.WriteLine($"[{level}: {SourceName}] {data}");
    }
}

namespace BepInEx.Configuration
{
    public class ConfigEntry<T>
    {
        public ConfigEntry(T value) => Value = value;

        public T Value { get; set; }
    }

    /// <summary>
    /// A .cfg file of "[section]" headers, "# comment" lines and "key = value" lines. Entries read
    /// from the file keep their value; an entry bound for the first time is written with its
    /// description and default.
    /// </summary>
    public class ConfigFile
    {
        private readonly string _path;
        private readonly List<(string Section, string Key)> _order = new();
        private readonly Dictionary<(string Section, string Key), string> _values = new();
        private readonly Dictionary<(string Section, string Key), string> _descriptions = new();

        public ConfigFile(string path)
        {
            _path = path;
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            if (!File.Exists(path))
            {
                return;
            }

            var section = "";
            foreach (var raw in File.ReadAllLines(path))
            {
                var line = raw.Trim();
                var eq = line.IndexOf('=');
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    section = line[1..^1].Trim();
                }
                else if (!line.StartsWith("#") && eq > 0)
                {
                    var id = (section, line[..eq].Trim());
                    _order.Add(id);
                    _values[id] = line[(eq + 1)..].Trim();
                }
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            var id = (section, key);
            var converter = TypeDescriptor.GetConverter(typeof(T));
            _descriptions[id] = description;
            if (_values.TryGetValue(id, out var text))
            {
                return new ConfigEntry<T>((T)converter.ConvertFromInvariantString(text)!);
            }

            _order.Add(id);
            _values[id] = converter.ConvertToInvariantString(defaultValue)!;
            Save();
            return new ConfigEntry<T>(defaultValue);
        }

        private void Save()
        {
            var lines = new List<string>();
            foreach (var group in _order.GroupBy(id => id.Section))
            {
                lines.Add($"[{group.Key}]");
                lines.Add("");
                foreach (var id in group)
                {
                    if (_descriptions.TryGetValue(id, out var description))
                    {
                        lines.Add($"# {description}");
                    }

                    lines.Add($"{id.Key} = {_values[id]}");
                    lines.Add("");
                }
            }

            File.WriteAllLines(_path, lines);
        }
    }
}

namespace BepInEx.Unity.IL2CPP
{
    public abstract class BasePlugin
    {
        protected BasePlugin()
        {
            var info = GetType().GetCustomAttribute<BepInPlugin>()!;
            Log = new ManualLogSource(info.Name);
            Config = new ConfigFile(Path.Combine(Paths.BepInExRootPath, "config", $"{info.GUID}.cfg"));
        }

        public ManualLogSource Log { get; }
        public ConfigFile Config { get; }

        public abstract void Load();

        /// <summary>Creates the component through its IntPtr constructor, so it joins the frame loop.</summary>
        public T AddComponent<T>() where T : MonoBehaviour => (T)Activator.CreateInstance(typeof(T), IntPtr.Zero)!;
    }
}
