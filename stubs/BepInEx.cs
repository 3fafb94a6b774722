// Stand-in for BepInEx 6 (IL2CPP): the chainloader that finds a plug-in's BepInPlugin class, lists
// it and the other loaded plug-ins, constructs it and calls Load (and Unload at exit); BasePlugin
// with its log, config file and AddComponent; a plain `<GUID>.cfg` config file; a log source that
// prints each line to stdout.
using System.Globalization;
using System.Reflection;
using System.Text;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using Il2CppInterop.Runtime.InteropTypes;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = Version;
        }

        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
    }

    public sealed class PluginInfo
    {
        internal PluginInfo(BepInPlugin metadata) => Metadata = metadata;

        public BepInPlugin Metadata { get; }
        internal BepInEx.Unity.IL2CPP.BasePlugin Instance { get; set; }
    }

    internal static class Paths
    {
        internal static string ConfigPath = Path.Combine("BepInEx", "config");
    }
}

namespace BepInEx.Bootstrap
{
    public abstract class BaseChainloader<TPlugin> where TPlugin : class
    {
        public Dictionary<string, PluginInfo> Plugins { get; } = new();

        // Lists each plug-in class of the assembly and the other plug-ins, then constructs and
        // loads the assembly's own.
        internal void Load(Assembly assembly, IEnumerable<BepInPlugin> others)
        {
            var found = assembly.GetTypes()
                .Where(t => typeof(TPlugin).IsAssignableFrom(t) && !t.IsAbstract && t.GetCustomAttribute<BepInPlugin>() != null)
                .ToArray();
            foreach (var meta in others.Concat(found.Select(t => t.GetCustomAttribute<BepInPlugin>())))
                Plugins[meta.GUID] = new PluginInfo(meta);
            foreach (var type in found)
            {
                var plugin = (BepInEx.Unity.IL2CPP.BasePlugin)Activator.CreateInstance(type);
                Plugins[type.GetCustomAttribute<BepInPlugin>().GUID].Instance = plugin;
                plugin.Load();
            }
        }

        internal void Unload()
        {
            foreach (var info in Plugins.Values.Where(p => p.Instance != null)) info.Instance.Unload();
        }
    }
}

namespace BepInEx.Unity.IL2CPP
{
    public sealed class IL2CPPChainloader : BaseChainloader<BasePlugin>
    {
        public static IL2CPPChainloader Instance { get; } = new();
    }

    public abstract class BasePlugin
    {
        private static GameObject manager;

        protected BasePlugin()
        {
            var meta = GetType().GetCustomAttribute<BepInPlugin>();
            Log = new ManualLogSource(meta.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, meta.GUID + ".cfg"), meta);
        }

        public ManualLogSource Log { get; }
        public ConfigFile Config { get; }

        public abstract void Load();

        public virtual bool Unload() => false;

        // Adds the component to the one manager object that BepInEx keeps for plug-ins.
        public T AddComponent<T>() where T : Il2CppObjectBase
        {
            manager ??= new GameObject("BepInEx_Manager");
            return (T)(object)manager.AddComponent(typeof(T));
        }
    }
}

namespace BepInEx.Configuration
{
    public sealed class ConfigEntry<T>
    {
        internal ConfigEntry(T value) => Value = value;

        /// <summary>
        /// Here Value is read-only and fixed when Bind runs; in BepInEx, ConfigEntry&lt;T&gt;.Value
        /// can also be set, and setting it updates the saved file.
        /// </summary>
        public T Value { get; }
    }

    // A plain `[Section]` / `Key = value` file: a bound setting keeps the value a player wrote, and
    // one the file lacks is written with its description and default.
    public sealed class ConfigFile
    {
        private readonly string path;
        private readonly BepInPlugin owner;
        private readonly List<(string Section, string Key, string Value, string Description, Type Type, string Default)> entries = new();

        internal ConfigFile(string path, BepInPlugin owner)
        {
            this.path = path;
            this.owner = owner;
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            string text = Read(section, key);
            T value = defaultValue;
            if (text != null)
            {
                try { value = (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture); }
                catch (FormatException) { text = null; }
            }
            string shown = Convert.ToString(defaultValue, CultureInfo.InvariantCulture)!.ToLowerInvariant();
            entries.Add((section, key, text ?? shown, description, typeof(T), shown));
            if (text == null) Save();
            return new ConfigEntry<T>(value);
        }

        private string Read(string section, string key)
        {
            if (!File.Exists(path)) return null;
            string current = null;
            foreach (var raw in File.ReadAllLines(path))
            {
                var line = raw.Trim();
                if (line.StartsWith('[') && line.EndsWith(']')) current = line[1..^1].Trim();
                else if (current == section && !line.StartsWith('#') && line.Split('=', 2) is [var k, var v] && k.Trim() == key)
                    return v.Trim();
            }
            return null;
        }

        private void Save()
        {
            var text = new StringBuilder($"## Settings file was created by plugin {owner.Name} v{owner.Version}\n## Plugin GUID: {owner.GUID}\n");
            foreach (var group in entries.GroupBy(e => e.Section))
            {
                text.Append($"\n[{group.Key}]\n");
                foreach (var e in group)
                    text.Append($"\n## {e.Description}\n# Setting type: {e.Type.Name}\n# Default value: {e.Default}\n{e.Key} = {e.Value}\n");
            }
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
            File.WriteAllText(path, text.ToString());
        }
    }
}

namespace BepInEx.Logging
{
    public sealed class ManualLogSource
    {
        private readonly string source;

        public ManualLogSource(string sourceName) => source = sourceName;

        public void LogInfo(object data) => Write("Info", data);
        public void LogWarning(object data) => Write("Warning", data);
        public void LogDebug(object data) => Write("Debug", data);

        /// <summary>
        /// Each line goes straight to stdout; in BepInEx, a log source raises log events that the
        /// registered listeners write out.
        /// </summary>
        private void Write(string level, object data) => Console.WriteLine($"[{level,-7}:{source}] {data}");
    }
}
