// Stand-in for the BepInEx loader (IL2CPP edition): the plug-in attribute, BasePlugin, the config file and the log.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; this.Version = Version; }
        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
    }
}

namespace BepInEx.Unity.IL2CPP
{
    using BepInEx.Configuration;
    using BepInEx.Logging;

    public abstract class BasePlugin
    {
        /// <summary>Log and Config come from the plug-in's BepInPlugin attribute, as the loader gives them.</summary>
        protected BasePlugin()
        {
            BepInPlugin meta = GetType().GetCustomAttribute<BepInPlugin>() ?? throw new InvalidOperationException(GetType().Name + " has no BepInPlugin attribute");
            Log = new ManualLogSource(meta.Name);
            Config = new ConfigFile(Path.Combine("BepInEx", "config", meta.GUID + ".cfg"));
        }

        public ManualLogSource Log { get; }
        public ConfigFile Config { get; }
        public abstract void Load();
    }
}

namespace BepInEx.Logging
{
    public sealed class ManualLogSource
    {
        public ManualLogSource(string sourceName) { SourceName = sourceName; }
        public string SourceName { get; }
        public void LogInfo(object data) => Console.WriteLine("[Info   :" + SourceName + "] " + data);
        public void LogWarning(object data) => Console.WriteLine("[Warning:" + SourceName + "] " + data);
    }
}

namespace BepInEx.Configuration
{
    /// <summary>Settings kept in one file: [section], then "## description" and "key = value" for each entry.
    /// Read when the file is opened, written on each Bind and on each change of a Value.</summary>
    public sealed class ConfigFile
    {
        private readonly string _path;
        private readonly Dictionary<string, string> _read = new Dictionary<string, string>();
        private readonly List<(string section, string key, string description, ConfigEntryBase entry)> _bound = new List<(string, string, string, ConfigEntryBase)>();

        public ConfigFile(string path)
        {
            _path = path;
            if (!File.Exists(path)) return;
            string section = "";
            foreach (string raw in File.ReadAllLines(path))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2).Trim(); continue; }
                int eq = line.IndexOf('=');
                if (eq > 0) _read[section + "\n" + line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            var entry = new ConfigEntry<T>(this, defaultValue);
            if (_read.TryGetValue(section + "\n" + key, out string text))
            {
                try { entry.SetQuietly(ConfigEntryBase.Parse<T>(text)); }
                catch (Exception) { Console.WriteLine("[Warning:BepInEx] " + _path + ": [" + section + "] " + key + " = " + text + " is not a " + typeof(T).Name + "; the default is kept"); }
            }
            // Binding the same section and key twice adds a second entry here, which is then
            // written twice to the file; BepInEx instead returns the entry already bound.
            _bound.Add((section, key, description, entry));
            Save();
            return entry;
        }

        internal void Save()
        {
            var sb = new StringBuilder();
            var sections = new List<string>();
            foreach (var b in _bound) if (!sections.Contains(b.section)) sections.Add(b.section);
            foreach (string section in sections)
            {
                sb.Append('[').Append(section).Append("]\n");
                // Only the description line comes before each key here, while BepInEx also writes
                // the setting type and the default value as comment lines.
                foreach (var b in _bound)
                    if (b.section == section) sb.Append("\n## ").Append(b.description).Append('\n').Append(b.key).Append(" = ").Append(b.entry.Text).Append('\n');
                sb.Append('\n');
            }
            string dir = Path.GetDirectoryName(_path);
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            File.WriteAllText(_path, sb.ToString());
        }
    }

    public abstract class ConfigEntryBase
    {
        internal abstract string Text { get; }

        internal static T Parse<T>(string text)
        {
            if (typeof(T).IsEnum) return (T)Enum.Parse(typeof(T), text, true);
            return (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture);
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private readonly ConfigFile _file;
        private T _value;

        internal ConfigEntry(ConfigFile file, T value) { _file = file; _value = value; }

        public T Value
        {
            get => _value;
            // Every assignment saves the file here, even of an equal value, and no SettingChanged
            // event is raised; BepInEx skips an unchanged value and raises the event before
            // saving.
            set { _value = value; _file.Save(); }
        }

        internal void SetQuietly(T value) => _value = value;

        internal override string Text => _value is bool b ? (b ? "true" : "false") : Convert.ToString(_value, CultureInfo.InvariantCulture);
    }
}
