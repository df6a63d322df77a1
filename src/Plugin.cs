/*
 * BepInEx entry point that fills the static fields the rest of the plugin reads, binds the
 * developer settings and loads the map registry. It also builds a hidden, persistent runner object
 * for the DevTools component and, in DevMode, the JumpMeter. It then subscribes to scene loads,
 * passing each one to DevTools, StageBuilder and TreehouseDoors. Finally it applies every Harmony
 * patch in the assembly.
 */
using System;
using System.IO;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace EvenMoreMaps
{
    [BepInPlugin(Guid, "EvenMoreMaps", Version)]
    public class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Guid and Version are constants because attribute arguments must be compile-time
        /// constants; Guid also names the Harmony instance.
        /// </summary>
        public const string Guid = "EvenMoreMaps";
        public const string Version = "0.7.6";

        public static Plugin Instance;
        public static ManualLogSource Log;
        public static ConfigEntry<bool> DevMode;
        public static ConfigEntry<string> DevDumpScenes;
        public static ConfigEntry<string> DevQuickLaunchMap;
        public static ConfigEntry<string> DevTourScenes;

        public static string PluginDir; // .../BepInEx/plugins/EvenMoreMaps
        public static string DevDir;    // .../BepInEx/plugins/EvenMoreMaps/dev

        void Awake()
        {
            Instance = this;
            Log = Logger;
            PluginDir = Path.GetDirectoryName(Info.Location);
            // DevDir is derived from the folder that holds the plugin's own assembly.
            DevDir = Path.Combine(PluginDir, "dev");

            DevMode = Config.Bind("Dev", "DevMode", false,
                "Enable developer hotkeys (F5 tour stock stages, F6 reload map, F7 launch map, F8 collider overlay, F9 dump scene, F10 screenshot) and automatic screenshots.");
            DevDumpScenes = Config.Bind("Dev", "DumpScenes", "",
                "Comma-separated scene names to dump to dev/dump_<scene>.json when they load (DevMode only).");
            DevQuickLaunchMap = Config.Bind("Dev", "QuickLaunchMap", "",
                "Map id that F7 launches from the Treehouse (empty = the first enabled map).");
            DevTourScenes = Config.Bind("Dev", "TourScenes", string.Join(", ", DevTools.DefaultTourScenes),
                "Comma-separated stock scenes the F5 tour visits and screenshots (art reference), e.g. MetalPlant, NuclearPlant, WaterTower, SpaceStation.");

            // Loaded before the summary log line, which reports MapRegistry.Maps.Count.
            MapRegistry.Load(Config);

            // The dev folder is created only in DevMode, and SceneDumper writes its files there.
            if (DevMode.Value) Directory.CreateDirectory(DevDir);

            var go = new GameObject("EvenMoreMaps_Runner");
            // DontDestroyOnLoad keeps the runner alive across scene loads, and HideAndDontSave
            // keeps it out of the hierarchy and out of saved scenes.
            DontDestroyOnLoad(go);
            go.hideFlags = HideFlags.HideAndDontSave;
            go.AddComponent<DevTools>();
            // The automatic screenshots and the jump log that DevMode promises.
            if (DevMode.Value) go.AddComponent<JumpMeter>();

            SceneManager.sceneLoaded += OnSceneLoaded;
            new Harmony(Guid).PatchAll();

            Log.LogInfo($"{Guid} {Version} loaded: {MapRegistry.Maps.Count} map(s), DevMode={DevMode.Value}");
        }

        private void OnSceneLoaded(Scene scene, LoadSceneMode mode)
        {
            Log.LogInfo($"Scene loaded: {scene.name} (build index {scene.buildIndex}, mode {mode})");
            // Only the dev hook is gated by DevMode; DevTools.Instance is still handed to
            // TreehouseDoors on every load.
            if (DevMode.Value) DevTools.Instance.OnSceneLoaded(scene);
            StageBuilder.OnSceneLoaded(scene, mode);
            TreehouseDoors.OnSceneLoaded(scene, DevTools.Instance);
        }
    }
}
