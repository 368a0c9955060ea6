// Stand-in for BepInEx (the plug-in loader): plug-in attributes and base class, paths, the config file and the log.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
        public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; this.Version = Version; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        public string DependencyGUID { get; }
        public BepInDependency(string DependencyGUID) { this.DependencyGUID = DependencyGUID; }
    }

    public static class Paths
    {
        /// <summary>Stand-in extra: the game folder; the loader sets it (the working directory by default).</summary>
        public static string GameRootPath { get; set; } = Directory.GetCurrentDirectory();
        public static string BepInExRootPath => Path.Combine(GameRootPath, "BepInEx");
        public static string ConfigPath => Path.Combine(BepInExRootPath, "config");
        public static string PluginPath => Path.Combine(BepInExRootPath, "plugins");
    }

    /// <summary>The loader makes the plug-in's Config and Logger from its [BepInPlugin] before its Awake runs.</summary>
    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var info = GetType().GetCustomAttribute<BepInPlugin>();
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, info.GUID + ".cfg"), info);
            Logger = new ManualLogSource(info.Name);
        }

        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }
    }
}

namespace BepInEx.Configuration
{
    public sealed class ConfigEntry<T>
    {
        internal ConfigEntry(ConfigFile file, string section, string key, T defaultValue, string description)
        {
            File = file; Section = section; Key = key; DefaultValue = defaultValue; Description = description; Value = defaultValue;
        }
        internal readonly ConfigFile File;
        internal readonly string Section, Key, Description;
        internal readonly T DefaultValue;
        /// <summary>
        /// In this stub, setting Value only stores it. In BepInEx, the setter also raises
        /// SettingChanged and by default saves the file. Here the file is rewritten only by Save or
        /// the next Bind.
        /// </summary>
        public T Value { get; set; }
        internal string Text => Convert.ToString(Value, CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// The file `[section]`, each entry's description as `##` comment lines, then `key = value`. Values found in the file when it
    /// is opened are taken by the entries bound later; the file is written again after each Bind.
    /// </summary>
    public class ConfigFile
    {
        private readonly string m_path;
        private readonly BepInPlugin m_owner;
        private readonly Dictionary<(string, string), string> m_read = new Dictionary<(string, string), string>();
        private readonly List<(string section, string key, Type type, string def, string desc, Func<string> value)> m_entries =
            new List<(string, string, Type, string, string, Func<string>)>();

        public ConfigFile(string path, BepInPlugin owner)
        {
            m_path = path; m_owner = owner;
            if (!File.Exists(path)) return;
            string section = "";
            foreach (string raw in File.ReadAllLines(path))
            {
                string line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2);
                else if (!line.StartsWith("#") && line.Contains('='))
                {
                    int eq = line.IndexOf('=');
                    m_read[(section, line.Substring(0, eq).Trim())] = line.Substring(eq + 1).Trim();
                }
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            var entry = new ConfigEntry<T>(this, section, key, defaultValue, description);
            if (m_read.TryGetValue((section, key), out string text))
            {
                try { entry.Value = (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture); }
                catch (FormatException) { }
            }
            // Binding the same section and key twice adds a second entry, so the key is written
            // twice. BepInEx instead returns the entry already bound.
            m_entries.Add((section, key, typeof(T), Convert.ToString(defaultValue, CultureInfo.InvariantCulture), description, () => entry.Text));
            Save();
            return entry;
        }

        public void Save()
        {
            var sb = new StringBuilder();
            sb.AppendLine($"## Settings file was created by plugin {m_owner?.Name} v{m_owner?.Version}");
            sb.AppendLine($"## Plugin GUID: {m_owner?.GUID}");
            foreach (var group in m_entries.GroupBy(e => e.section))
            {
                sb.AppendLine().AppendLine($"[{group.Key}]");
                foreach (var e in group)
                {
                    sb.AppendLine();
                    foreach (string line in e.desc.Split('\n')) sb.AppendLine("## " + line);
                    sb.AppendLine($"# Setting type: {e.type.Name}").AppendLine($"# Default value: {e.def}");
                    sb.AppendLine($"{e.key} = {e.value()}");
                }
            }
            Directory.CreateDirectory(Path.GetDirectoryName(m_path));
            File.WriteAllText(m_path, sb.ToString());
        }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public string SourceName { get; }
        public ManualLogSource(string sourceName) { SourceName = sourceName; }
        /// <summary>
        /// This stub writes straight to the console, while BepInEx sends messages through its log
        /// listeners.
        /// </summary>
        private void Log(string level, object data) => Console.WriteLine($"[{level}: {SourceName}] {data}");
        public void LogInfo(object data) => Log("Info", data);
        public void LogWarning(object data) => Log("Warning", data);
        public void LogError(object data) => Log("Error", data);
    }
}
