/*
 * Reads custom stage definitions from disk and keeps them in load order. Load walks the subfolders
 * of the maps folder in ordinal name order, turns each stage.json into a CustomMap through Read,
 * skips folders that have no file, that repeat an id or that fail to load, and binds three config
 * entries per map. A map's Index is its position in Maps, and Get finds a map by Id. Music and
 * Ambience prefer the bound settings over the defaults from the file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx.Configuration;

namespace EvenMoreMaps
{
    public class CustomMap
    {
        public string Id, Name, Version, Dir;
        public int Index;
        public ConfigEntry<bool> Enabled;
        public ConfigEntry<string> MusicFrom, AmbienceFrom;
        public GameState.LevelName HostLevel;
        public string HostScene, LightPath, DefaultMusic, DefaultAmbience;
        public float[] LabelColor;

        /// Empty means: the stage's own music / ambience.
        public string Music { get { return !string.IsNullOrEmpty(MusicFrom == null ? null : MusicFrom.Value) ? MusicFrom.Value.Trim() : DefaultMusic; } }
        /// <summary>
        /// A non-empty setting wins and is trimmed, so " METRO " gives "METRO". An unbound or empty
        /// entry gives DefaultAmbience. A value of only spaces passes the check and yields an empty
        /// string.
        /// </summary>
        public string Ambience { get { return !string.IsNullOrEmpty(AmbienceFrom == null ? null : AmbienceFrom.Value) ? AmbienceFrom.Value.Trim() : DefaultAmbience; } }

        public string[] HideRoots = new string[0], Hide = new string[0];
        public List<KeyValuePair<string, string[]>> HideChildren = new List<KeyValuePair<string, string[]>>();
        /// <summary>
        /// This is true while Enabled is unbound, so a map counts as enabled until Load has bound
        /// its entry.
        /// </summary>
        public bool IsEnabled { get { return Enabled == null || Enabled.Value; } }
    }

    public static class MapRegistry
    {
        public static readonly List<CustomMap> Maps = new List<CustomMap>();
        public static string MapsDir { get { return Path.Combine(Plugin.PluginDir, "maps"); } }

        /// <summary>
        /// This is evaluated lazily, so each enumeration reads the current config values.
        /// </summary>
        public static IEnumerable<CustomMap> Enabled { get { return Maps.Where(delegate(CustomMap m) { return m.IsEnabled; }); } }
        public static CustomMap Get(string id) { return Maps.FirstOrDefault(delegate(CustomMap m) { return m.Id == id; }); }

        public static void Load(ConfigFile config)
        {
            // Clearing first means a second call does not keep maps from an earlier one.
            Maps.Clear();
            if (!Directory.Exists(MapsDir)) { Plugin.Log.LogWarning("No maps folder at " + MapsDir); return; }
            // The ordinal sort makes the load order, and so each Index, the same on every run. For
            // example, "B" sorts before "a".
            foreach (var dir in Directory.GetDirectories(MapsDir).OrderBy(delegate(string d) { return d; }, StringComparer.Ordinal))
            {
                // A failure while reading or binding one folder is logged and skipped, and the
                // loop goes on.
                try
                {
                    var map = Read(dir);
                    if (map == null) continue;
                    // The first folder in sort order keeps the id, because Get only sees maps
                    // already added.
                    if (Get(map.Id) != null) { Plugin.Log.LogWarning("Duplicate map id " + map.Id + " in " + dir + ", skipped"); continue; }
                    // This is set just before Add, so Index equals the map's position in Maps and
                    // skipped folders leave no gap.
                    map.Index = Maps.Count;

                    // Sections are keyed by Name, not Id, so two maps with the same name bind the
                    // same section and keys.
                    var section = "Map: " + map.Name;
                    map.Enabled = config.Bind(section, "Enabled", true, "Show the " + map.Name + " door in the Treehouse.");
                    map.MusicFrom = config.Bind(section, "Music", "",
                        "Another stage's music for " + map.Name + " instead of its own (" + map.DefaultMusic + "): a GameState.LevelName, e.g. METRO, WATERFALL, WINDMILL. Empty: its own.");
                    map.AmbienceFrom = config.Bind(section, "Ambience", "",
                        "Another stage's ambient sounds for " + map.Name + " instead of its own (" + map.DefaultAmbience + "): a GameState.LevelName. Empty: its own.");

                    Maps.Add(map);
                    Plugin.Log.LogInfo(string.Format("Map {0} '{1}' v{2} (host {3}, enabled {4})",
                        map.Id, map.Name, map.Version, map.HostLevel, map.IsEnabled));
                }
                catch (Exception e) { Plugin.Log.LogError("Could not load map in " + dir + ": " + e.Message); }
            }
        }

        static CustomMap Read(string dir)
        {
            var file = Path.Combine(dir, "stage.json");
            if (!File.Exists(file)) return null;
            // Any top level that is not a JSON object leaves root null and leads to the exception
            // below.
            var root = MiniJson.Parse(File.ReadAllText(file)) as Dictionary<string, object>;
            var m = root == null ? null : MiniJson.O(root, "map");
            var host = root == null ? null : MiniJson.O(root, "host");
            if (m == null || host == null) throw new Exception("stage.json has no map/host header (rebuild it with stagekit)");

            // Name falls back to the id and Version to "?". The host level is parsed ignoring
            // case, and an unknown name throws, which Load logs.
            var map = new CustomMap
            {
                Id = MiniJson.S(m, "id"),
                Name = MiniJson.S(m, "name", MiniJson.S(m, "id")),
                Version = MiniJson.S(m, "version", "?"),
                Dir = dir,
                HostLevel = (GameState.LevelName)Enum.Parse(typeof(GameState.LevelName), MiniJson.S(host, "level"), true),
                HostScene = MiniJson.S(host, "scene"),
                LightPath = MiniJson.S(host, "light"),
                LabelColor = MiniJson.FA(m, "labelColor"),
            };
            map.HideRoots = Strings(host, "hideRoots");
            map.Hide = Strings(host, "hide");
            foreach (var hc in MiniJson.OA(host, "hideChildren"))
                map.HideChildren.Add(new KeyValuePair<string, string[]>(MiniJson.S(hc, "path"), Strings(hc, "keep")));
            map.DefaultMusic = MiniJson.S(m, "music", "");
            map.DefaultAmbience = MiniJson.S(m, "ambience", "");
            return map;
        }
        static string[] Strings(Dictionary<string, object> d, string key)
        {
            object o;
            // A missing key or a non-list value gives an empty array, and non-string items are
            // dropped, so ["a", 1, "b"] yields "a" and "b".
            var list = d.TryGetValue(key, out o) ? o as List<object> : null;
            return list == null ? new string[0] : list.OfType<string>().ToArray();
        }
    }
}
