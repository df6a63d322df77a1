// Stand-in for BepInEx 5, the mod loader, which can't be had here: the plug-in attribute, the
// plug-in base class with its Logger/Config/Info, the config file (written and read back as a
// plain INI file) and the log source (one line per message on standard output). Written from how
// the plug-in calls it; the chainloader that fills in a plug-in is in Chainloader.cs.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace BepInEx
{
    /// Marks a class as a plug-in for the chainloader; the GUID also names its config file.
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
    public class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        /// Null when the text is not a version number (the chainloader still loads the plug-in).
        public Version Version { get; }

        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            Version v;
            this.Version = System.Version.TryParse(Version, out v) ? v : null;
        }
    }

    /// What the chainloader knows about one loaded plug-in.
    public class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
        /// The path of the DLL the plug-in was loaded from (the plug-in keeps its files next to it).
        public string Location { get; internal set; }
        /// The component, once AddComponent has made it.
        public BaseUnityPlugin Instance { get; internal set; }

        public override string ToString() { return Metadata.Name + " " + Metadata.Version; }
    }

    public abstract class BaseUnityPlugin : UnityEngine.MonoBehaviour
    {
        public ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
        public PluginInfo Info { get; }

        /// The plug-in's Awake runs inside AddComponent, so the three are set here, in the
        /// constructor the engine calls, from what the chainloader is loading right now. A plug-in
        /// added by hand (a test) gets the same from its own attribute and assembly instead.
        protected BaseUnityPlugin()
        {
            var loading = Chainloader.Loading;
            if (loading != null && loading.Type == GetType())
            {
                Info = loading.Info;
                Config = loading.Config;
                Logger = loading.Logger;
                return;
            }
            var meta = (BepInPlugin)GetType().GetCustomAttribute(typeof(BepInPlugin), false);
            if (meta == null)
                throw new InvalidOperationException(GetType().FullName + " has no [BepInPlugin] attribute");
            var location = GetType().Assembly.Location;
            Info = new PluginInfo { Metadata = meta, Location = location };
            Config = new ConfigFile(Path.Combine(Chainloader.ConfigDirFor(location), meta.GUID + ".cfg"), true, meta);
            Logger = new ManualLogSource(meta.Name);
        }
    }
}

namespace BepInEx.Logging
{
    [Flags]
    public enum LogLevel
    {
        None = 0,
        Fatal = 1,
        Error = 2,
        Warning = 4,
        Message = 8,
        Info = 16,
        Debug = 32,
        All = Fatal | Error | Warning | Message | Info | Debug,
    }

    /// A named log source. Every message is one line on Console.Out (looked up per message, so a
    /// test that swaps Console.Out sees it), prefixed with level and source; a multi-line message
    /// (an exception) runs on over the following lines.
    public class ManualLogSource
    {
        /// Every message of every source, for a host or test to capture: (level, source name, text).
        public static event Action<LogLevel, string, string> Logged;

        public string SourceName { get; }

        public ManualLogSource(string sourceName) { SourceName = sourceName; }

        public void Log(LogLevel level, object data)
        {
            var text = data == null ? "" : data.ToString();
            Console.Out.WriteLine("[" + LevelName(level).PadRight(7) + ":" + SourceName + "] " + text);
            var handler = Logged;
            if (handler != null) handler(level, SourceName, text);
        }

        public void LogFatal(object data) { Log(LogLevel.Fatal, data); }
        public void LogError(object data) { Log(LogLevel.Error, data); }
        public void LogWarning(object data) { Log(LogLevel.Warning, data); }
        public void LogMessage(object data) { Log(LogLevel.Message, data); }
        public void LogInfo(object data) { Log(LogLevel.Info, data); }
        public void LogDebug(object data) { Log(LogLevel.Debug, data); }

        static string LevelName(LogLevel level)
        {
            // A combination of flags would print as "Error, Warning"; the highest one names the line.
            foreach (var l in new[] { LogLevel.Fatal, LogLevel.Error, LogLevel.Warning, LogLevel.Message, LogLevel.Info, LogLevel.Debug })
                if ((level & l) != 0) return l.ToString();
            return level.ToString();
        }
    }
}

namespace BepInEx.Configuration
{
    /// Base of the typed entries, so the file can hold entries of any type in one list.
    public abstract class ConfigEntryBase
    {
        public string Section { get; }
        public string Key { get; }
        public string Description { get; }
        public Type SettingType { get; }
        public object DefaultValue { get; }
        public ConfigFile ConfigFile { get; }
        public abstract object BoxedValue { get; }

        internal ConfigEntryBase(ConfigFile file, string section, string key, Type type, object defaultValue, string description)
        {
            ConfigFile = file;
            Section = section;
            Key = key;
            SettingType = type;
            DefaultValue = defaultValue;
            Description = description;
        }

        internal abstract bool TrySetFromText(string text);
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        T value;

        internal ConfigEntry(ConfigFile file, string section, string key, T defaultValue, string description)
            : base(file, section, key, typeof(T), defaultValue, description)
        {
            value = defaultValue;
        }

        /// Setting a new value writes the whole file at once, as the user would expect to see it.
        public T Value
        {
            get { return value; }
            set
            {
                if (EqualityComparer<T>.Default.Equals(this.value, value)) return;
                this.value = value;
                ConfigFile.Save();
            }
        }

        public override object BoxedValue { get { return value; } }

        internal override bool TrySetFromText(string text)
        {
            object parsed;
            if (!ConfigFile.TryParse(typeof(T), text, out parsed)) return false;
            value = (T)parsed;
            return true;
        }
    }

    /// One settings file. Values in the file are kept as text until a Bind asks for them (so the
    /// user's values for sections not bound this run survive a save), then parsed to the bound type.
    public class ConfigFile
    {
        public string ConfigFilePath { get; }

        readonly BepInPlugin owner;
        // Every key of the file and every bound one, in the order first seen (file order, then
        // bind order), so a file written from scratch and one read back come out the same.
        readonly List<KeyValuePair<string, string>> order = new List<KeyValuePair<string, string>>();
        readonly Dictionary<KeyValuePair<string, string>, string> texts = new Dictionary<KeyValuePair<string, string>, string>();
        readonly Dictionary<KeyValuePair<string, string>, ConfigEntryBase> entries = new Dictionary<KeyValuePair<string, string>, ConfigEntryBase>();

        public ConfigFile(string configPath, bool saveOnInit) : this(configPath, saveOnInit, null) { }

        public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata)
        {
            ConfigFilePath = Path.GetFullPath(configPath);
            owner = ownerMetadata;
            if (File.Exists(ConfigFilePath)) Reload();
            else if (saveOnInit) Save();
        }

        /// Returns the entry for section/key, taking the value from the file when it is there and
        /// parses as T, else the default; the file is then written with the entry in it. Binding
        /// the same key again returns the same entry.
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            if (string.IsNullOrEmpty(section) || string.IsNullOrEmpty(key))
                throw new ArgumentException("A setting needs a section and a key");
            object probe;
            if (!TryParse(typeof(T), Format(defaultValue), out probe))
                throw new ArgumentException("Settings of type " + typeof(T).Name + " are not supported");
            var id = new KeyValuePair<string, string>(section.Trim(), key.Trim());
            ConfigEntryBase existing;
            if (entries.TryGetValue(id, out existing))
            {
                var typed = existing as ConfigEntry<T>;
                if (typed == null)
                    throw new ArgumentException("[" + section + "] " + key + " is already bound as " + existing.SettingType.Name);
                return typed;
            }
            var entry = new ConfigEntry<T>(this, id.Key, id.Value, defaultValue, description);
            string text;
            if (texts.TryGetValue(id, out text) && !entry.TrySetFromText(text))
                Chainloader.Log.LogWarning(ConfigFilePath + ": [" + id.Key + "] " + id.Value
                    + " = '" + text + "' is not a " + typeof(T).Name + "; the default is used");
            if (!order.Contains(id)) order.Add(id);
            entries[id] = entry;
            Save();
            return entry;
        }

        /// Reads the file again: bound entries take the file's values, the rest is kept as text.
        public void Reload()
        {
            if (!File.Exists(ConfigFilePath)) return;
            texts.Clear();
            string section = "";
            foreach (var raw in File.ReadAllLines(ConfigFilePath))
            {
                var line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2).Trim(); continue; }
                int eq = line.IndexOf('=');
                if (eq <= 0) continue;
                var id = new KeyValuePair<string, string>(section, line.Substring(0, eq).Trim());
                if (!order.Contains(id)) order.Add(id);
                texts[id] = Unescape(line.Substring(eq + 1).Trim());
            }
            foreach (var pair in entries)
            {
                string text;
                if (texts.TryGetValue(pair.Key, out text)) pair.Value.TrySetFromText(text);
            }
        }

        /// Writes every section, each setting with its description, type and default as comments.
        public void Save()
        {
            var sb = new StringBuilder();
            if (owner != null)
            {
                sb.Append("## Settings file was created by plug-in ").Append(owner.Name);
                if (owner.Version != null) sb.Append(" v").Append(owner.Version);
                sb.Append('\n').Append("## Plug-in GUID: ").Append(owner.GUID).Append("\n\n");
            }
            var sections = new List<string>();
            foreach (var id in order) if (!sections.Contains(id.Key)) sections.Add(id.Key);
            foreach (var section in sections)
            {
                sb.Append('[').Append(section).Append("]\n\n");
                foreach (var id in order)
                {
                    if (id.Key != section) continue;
                    ConfigEntryBase entry;
                    if (entries.TryGetValue(id, out entry))
                    {
                        if (!string.IsNullOrEmpty(entry.Description))
                            foreach (var l in entry.Description.Replace("\r\n", "\n").Split('\n'))
                                sb.Append("## ").Append(l).Append('\n');
                        sb.Append("# Setting type: ").Append(entry.SettingType.Name).Append('\n');
                        sb.Append("# Default value: ").Append(Escape(Format(entry.DefaultValue))).Append('\n');
                        if (entry.SettingType.IsEnum)
                            sb.Append("# Acceptable values: ").Append(string.Join(", ", Enum.GetNames(entry.SettingType))).Append('\n');
                        sb.Append(id.Value).Append(" = ").Append(Escape(Format(entry.BoxedValue))).Append("\n\n");
                    }
                    else if (texts.ContainsKey(id))
                    {
                        // A setting nobody bound this run (another version's, or a removed map's)
                        // keeps the user's value.
                        sb.Append(id.Value).Append(" = ").Append(Escape(texts[id])).Append("\n\n");
                    }
                }
            }
            var dir = Path.GetDirectoryName(ConfigFilePath);
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            File.WriteAllText(ConfigFilePath, sb.ToString());
        }

        // Text <-> value, culture-independent so a file reads the same on every machine.
        internal static string Format(object value)
        {
            if (value == null) return "";
            if (value is bool) return (bool)value ? "true" : "false";
            if (value is float) return ((float)value).ToString("R", CultureInfo.InvariantCulture);
            if (value is double) return ((double)value).ToString("R", CultureInfo.InvariantCulture);
            var f = value as IFormattable;
            return f != null ? f.ToString(null, CultureInfo.InvariantCulture) : value.ToString();
        }

        internal static bool TryParse(Type type, string text, out object value)
        {
            value = null;
            text = text ?? "";
            if (type == typeof(string)) { value = text; return true; }
            var t = text.Trim();
            if (type == typeof(bool))
            {
                bool b;
                if (!bool.TryParse(t, out b)) return false;
                value = b;
                return true;
            }
            if (type.IsEnum)
            {
                try { value = Enum.Parse(type, t, true); return t.Length > 0; }
                catch (ArgumentException) { return false; }
            }
            if (type == typeof(int))
            {
                int i;
                if (!int.TryParse(t, NumberStyles.Integer, CultureInfo.InvariantCulture, out i)) return false;
                value = i;
                return true;
            }
            if (type == typeof(float))
            {
                float f;
                if (!float.TryParse(t, NumberStyles.Float, CultureInfo.InvariantCulture, out f)) return false;
                value = f;
                return true;
            }
            if (type == typeof(double))
            {
                double d;
                if (!double.TryParse(t, NumberStyles.Float, CultureInfo.InvariantCulture, out d)) return false;
                value = d;
                return true;
            }
            return false;
        }

        // A value is one line: line breaks and backslashes are escaped. Unescape leaves an unknown
        // escape alone, so a hand-written Windows path (C:\maps) reads back as written.
        static string Escape(string s)
        {
            return s.Replace("\\", "\\\\").Replace("\n", "\\n").Replace("\r", "\\r").Replace("\t", "\\t");
        }

        static string Unescape(string s)
        {
            if (s.IndexOf('\\') < 0) return s;
            var sb = new StringBuilder();
            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                if (c == '\\' && i + 1 < s.Length)
                {
                    char n = s[i + 1];
                    if (n == '\\') { sb.Append('\\'); i++; continue; }
                    if (n == 'n') { sb.Append('\n'); i++; continue; }
                    if (n == 'r') { sb.Append('\r'); i++; continue; }
                    if (n == 't') { sb.Append('\t'); i++; continue; }
                }
                sb.Append(c);
            }
            return sb.ToString();
        }
    }
}
