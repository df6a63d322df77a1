// Stand-in for BepInEx 5, the mod loader, which can't be had here: the plug-in attribute, the
// plug-in base class with its Logger, Config and Info, the config file (written with each
// setting's description and read back) and the log (one line per message on standard output).
// The chainloader that loads the plug-ins is in Chainloader.cs.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;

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

    public class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
        // The DLL the plug-in was loaded from; the plug-in keeps its files beside it.
        public string Location { get; internal set; }
    }

    public abstract class BaseUnityPlugin : UnityEngine.MonoBehaviour
    {
        public ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
        public PluginInfo Info { get; }

        // The plug-in's Awake runs inside AddComponent, so the three are taken here, in the
        // constructor, from the plug-in the chainloader is loading.
        protected BaseUnityPlugin()
        {
            var loading = Chainloader.Loading ?? throw new InvalidOperationException(GetType().Name + " is loaded by the chainloader only");
            Info = loading.Info;
            Config = loading.Config;
            Logger = loading.Logger;
        }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        readonly string source;

        public ManualLogSource(string sourceName) { source = sourceName; }

        // One line per message, with its level and source.
        void Log(string level, object data) { Console.Out.WriteLine("[" + level.PadRight(7) + ":" + source + "] " + data); }
        public void LogInfo(object data) { Log("Info", data); }
        public void LogWarning(object data) { Log("Warning", data); }
        public void LogError(object data) { Log("Error", data); }
    }
}

namespace BepInEx.Configuration
{
    public abstract class ConfigEntryBase
    {
        internal string Section, Key, Description, Default;
        internal abstract string Text { get; }
        internal abstract void Read(string text);
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        readonly ConfigFile file;
        T value;

        internal ConfigEntry(ConfigFile file, T value) { this.file = file; this.value = value; }

        // A new value is written to the file at once, as the user would expect to see it.
        public T Value { get { return value; } set { this.value = value; file.Save(); } }

        internal override string Text { get { return ConfigFile.Format(value); } }

        // A value that doesn't read as T leaves the default in place.
        internal override void Read(string text)
        {
            try { value = typeof(T) == typeof(string) ? (T)(object)text : (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture); }
            catch (FormatException) { }
        }
    }

    public class ConfigFile
    {
        readonly string path;
        readonly List<ConfigEntryBase> entries = new List<ConfigEntryBase>();
        // The file's values by section and key, as they were when it was opened.
        readonly List<(string section, string key, string text)> found = new List<(string, string, string)>();

        public ConfigFile(string configPath)
        {
            path = configPath;
            if (!File.Exists(path)) return;
            string section = "";
            foreach (var raw in File.ReadAllLines(path))
            {
                var line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2);
                else if (!line.StartsWith("#") && line.Contains("="))
                    found.Add((section, line.Substring(0, line.IndexOf('=')).Trim(), line.Substring(line.IndexOf('=') + 1).Trim()));
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            var entry = new ConfigEntry<T>(this, defaultValue) { Section = section, Key = key, Description = description, Default = Format(defaultValue) };
            // A value edited in the file wins over the default.
            foreach (var f in found) if (f.section == section && f.key == key) entry.Read(f.text);
            entries.Add(entry);
            Save();
            return entry;
        }

        // Every section in the order first bound, each setting with its description and default as
        // comments; values found in the file that nothing bound this run (a map taken out for now)
        // are kept.
        internal void Save()
        {
            var sb = new StringBuilder();
            var sections = entries.Select(e => e.Section).Concat(found.Select(f => f.section)).Distinct();
            foreach (var section in sections)
            {
                sb.Append('[').Append(section).Append("]\n\n");
                foreach (var e in entries.Where(e => e.Section == section))
                    sb.Append("## ").Append(e.Description).Append("\n# Default value: ").Append(e.Default).Append('\n')
                        .Append(e.Key).Append(" = ").Append(e.Text).Append("\n\n");
                foreach (var f in found.Where(f => f.section == section && !entries.Any(e => e.Section == section && e.Key == f.key)))
                    sb.Append(f.key).Append(" = ").Append(f.text).Append("\n\n");
            }
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, sb.ToString());
        }

        internal static string Format(object value)
        {
            return value is bool b ? (b ? "true" : "false") : Convert.ToString(value, CultureInfo.InvariantCulture);
        }
    }
}
