// Stand-in for BepInEx 5's chainloader, the part of the mod loader that finds the plug-in DLLs
// under BepInEx/plugins and adds each plug-in as a component of a hidden manager object. It can't
// be had here; this one does the same in one call, Chainloader.Start(bepinexDir), made by the host.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        static readonly ManualLogSource log = new ManualLogSource("BepInEx");

        // The plug-in being added right now; its constructor takes Info, Config and Logger from here.
        internal sealed class LoadingState
        {
            public PluginInfo Info;
            public ConfigFile Config;
            public ManualLogSource Logger;
        }
        internal static LoadingState Loading;

        static Chainloader()
        {
            // A plug-in's references (the engine, Harmony) resolve to the host's copies, so the
            // plug-in and the host share one engine.
            AppDomain.CurrentDomain.AssemblyResolve += (sender, args) => Loaded(new AssemblyName(args.Name).Name);
        }

        static Assembly Loaded(string name) { return AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.GetName().Name == name); }

        // Every plug-in of every DLL under <bepinexDir>/plugins, in ordinal path order, with its
        // config file in <bepinexDir>/config.
        public static void Start(string bepinexDir)
        {
            var manager = new GameObject("BepInEx_Manager");
            UnityEngine.Object.DontDestroyOnLoad(manager);
            manager.hideFlags = HideFlags.HideAndDontSave;

            var plugins = Path.Combine(bepinexDir, "plugins");
            var dlls = Directory.Exists(plugins) ? Directory.GetFiles(plugins, "*.dll", SearchOption.AllDirectories) : new string[0];
            foreach (var dll in dlls.OrderBy(p => p, StringComparer.Ordinal))
            {
                Assembly asm;
                try
                {
                    // A host that already holds the assembly (a test referencing the plug-in) keeps
                    // its copy, as a second copy of the same name can't be loaded beside it.
                    asm = Loaded(AssemblyName.GetAssemblyName(dll).Name) ?? Assembly.LoadFrom(dll);
                }
                catch (Exception e) when (e is BadImageFormatException || e is FileLoadException)
                {
                    log.LogWarning("Skipping " + dll + ": " + e.Message);
                    continue;
                }
                // A DLL without a plug-in class is passed over.
                foreach (var type in asm.GetTypes().Where(t => typeof(BaseUnityPlugin).IsAssignableFrom(t) && !t.IsAbstract))
                {
                    var meta = type.GetCustomAttribute<BepInPlugin>();
                    if (meta == null) continue;
                    log.LogInfo("Loading [" + meta.Name + " " + meta.Version + "] from " + dll);
                    Loading = new LoadingState
                    {
                        Info = new PluginInfo { Metadata = meta, Location = dll },
                        Config = new ConfigFile(Path.Combine(bepinexDir, "config", meta.GUID + ".cfg")),
                        Logger = new ManualLogSource(meta.Name),
                    };
                    try { manager.AddComponent(type); }
                    finally { Loading = null; }
                }
            }
        }
    }
}
