using System;
using System.Collections.Generic;
using System.IO;
using HarmonyLib;
using UnityEngine;
using Xunit;

// The plug-in keeps its state in statics and the stand-in engine is one per process, so the
// tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace EvenMoreMaps.Tests
{
    // A BepInEx folder of the test's own with the plug-in's DLL in it, the game booted from it
    // through the stand-in host, and everything the run prints.
    sealed class World : IDisposable
    {
        public readonly string Root = Path.Combine(Path.GetTempPath(), "emm-" + Guid.NewGuid().ToString("N"));
        readonly StringWriter output = new StringWriter();
        readonly TextWriter console = Console.Out;

        public string PluginDir => Path.Combine(Root, "plugins", "EvenMoreMaps");
        public string MapsDir => Path.Combine(PluginDir, "maps");
        public string DevDir => Path.Combine(PluginDir, "dev");
        public string ConfigFile => Path.Combine(Root, "config", "EvenMoreMaps.cfg");
        public string Log => output.ToString();

        public World(bool withMaps = true)
        {
            Directory.CreateDirectory(withMaps ? MapsDir : PluginDir);
            File.Copy(typeof(Plugin).Assembly.Location, Path.Combine(PluginDir, "EvenMoreMaps.dll"));
        }

        public World Map(string folder, string stage, string fx = null)
        {
            var dir = Path.Combine(MapsDir, folder);
            Directory.CreateDirectory(dir);
            if (stage != null) File.WriteAllText(Path.Combine(dir, "stage.json"), stage);
            if (fx != null) File.WriteAllText(Path.Combine(dir, "fx.json"), fx);
            return this;
        }

        // Only a PNG's signature and header are read here, so that is all the file holds.
        public World Png(string folder, string file, int w, int h)
        {
            var bytes = new List<byte> { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A, 0, 0, 0, 13, (byte)'I', (byte)'H', (byte)'D', (byte)'R' };
            bytes.AddRange(new[] { (byte)(w >> 24), (byte)(w >> 16), (byte)(w >> 8), (byte)w, (byte)(h >> 24), (byte)(h >> 16), (byte)(h >> 8), (byte)h });
            bytes.AddRange(new byte[] { 8, 6, 0, 0, 0, 0, 0, 0, 0 });
            File.WriteAllBytes(Path.Combine(MapsDir, folder, file), bytes.ToArray());
            return this;
        }

        public World Config(string text)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFile));
            File.WriteAllText(ConfigFile, text);
            return this;
        }

        public World Boot()
        {
            EngineLoop.Reset();
            AkSoundEngine.Reset();
            new Harmony(Plugin.Guid).UnpatchAll(Plugin.Guid);
            Console.SetOut(output);
            GameHost.Boot(Root);
            return this;
        }

        public World Run(float seconds) { EngineLoop.Run(seconds); return this; }

        public World Door(string id)
        {
            Assert.True(GameHost.WalkThrough(id), "no door " + id);
            EngineLoop.Run(0.1f);
            return this;
        }

        public GameObject Find(string path)
        {
            var parts = path.Split(new[] { '/' }, 2);
            foreach (var root in UnityEngine.SceneManagement.SceneManager.GetActiveScene().GetRootGameObjects())
                if (root.name == parts[0]) return parts.Length == 1 ? root : root.transform.Find(parts[1])?.gameObject;
            return null;
        }

        public void Dispose()
        {
            Console.SetOut(console);
            EngineLoop.Reset();
            try { Directory.Delete(Root, true); } catch (IOException) { }
        }

        // A map's stage.json: the given id and name in host level FARM (scene Farm), a 30 by 20
        // stage at origin (100, 0) with a floor, and whatever else the test adds.
        public static string Stage(string id, string name = null, string extra = "", string map = "", string host = "")
        {
            return "{ \"map\": { \"id\": \"" + id + "\", \"name\": \"" + (name ?? id) + "\", \"version\": \"1.0\"" + map + " },\n"
                + "  \"host\": { \"level\": \"FARM\", \"scene\": \"Farm\"" + host + " },\n"
                + "  \"origin\": [100, 0], \"camera\": [0, 0, 30, 20], \"cursor\": [1, 1, 29, 19],\n"
                + "  \"start1\": [2, 1], \"start2\": [3, 1], \"startZone\": [1, 1, 5, 4], \"goal\": [26, 1], \"killY\": -5,\n"
                + "  \"colliders\": [ { \"id\": \"floor\", \"rect\": [0, 0, 30, 1], \"mask\": 128 } ]" + extra + " }";
        }
    }
}
