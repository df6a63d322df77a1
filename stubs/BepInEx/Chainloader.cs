// Stand-in for BepInEx 5's chainloader, the part of the mod loader that finds plug-in DLLs under
// BepInEx/plugins and adds each plug-in as a component of a hidden manager object. It can't be had
// here; this one does the same from one call, Chainloader.Start(bepinexDir), made by the host.
using System;
using System.Collections.Generic;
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
        /// The loaded plug-ins by GUID, each with its Instance.
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();

        /// The object the plug-ins are components of; survives scene loads, hidden.
        public static GameObject ManagerObject { get; private set; }

        /// The BepInEx folder of the last Start (null before it).
        public static string BepInExDir { get; private set; }

        internal static readonly ManualLogSource Log = new ManualLogSource("BepInEx");

        /// The plug-in being added right now. Its Awake runs inside AddComponent, so the
        /// BaseUnityPlugin constructor takes Info, Config and Logger from here.
        internal sealed class LoadingState
        {
            public Type Type;
            public PluginInfo Info;
            public ConfigFile Config;
            public ManualLogSource Logger;
        }
        internal static LoadingState Loading;

        static bool resolverInstalled;

        /// Loads every plug-in DLL under <bepinexDir>/plugins (all subfolders, ordinal path order)
        /// with its config in <bepinexDir>/config. Another Start (a test on another folder) first
        /// destroys the previous manager and its plug-ins, if they are still alive.
        public static void Start(string bepinexDir)
        {
            BepInExDir = Path.GetFullPath(bepinexDir);
            InstallResolver();

            if (ManagerObject != null) UnityEngine.Object.DestroyImmediate(ManagerObject);
            PluginInfos.Clear();
            ManagerObject = new GameObject("BepInEx_Manager");
            UnityEngine.Object.DontDestroyOnLoad(ManagerObject);
            ManagerObject.hideFlags = HideFlags.HideAndDontSave;

            var pluginsDir = Path.Combine(BepInExDir, "plugins");
            var configDir = Path.Combine(BepInExDir, "config");
            var dlls = Directory.Exists(pluginsDir)
                ? Directory.GetFiles(pluginsDir, "*.dll", SearchOption.AllDirectories).OrderBy(p => p, StringComparer.Ordinal).ToList()
                : new List<string>();
            Log.LogInfo(dlls.Count + " DLL(s) under " + pluginsDir);

            foreach (var dll in dlls)
            {
                var types = PluginTypes(dll);
                foreach (var type in types)
                {
                    var meta = (BepInPlugin)type.GetCustomAttribute(typeof(BepInPlugin), false);
                    if (PluginInfos.ContainsKey(meta.GUID))
                    {
                        Log.LogWarning("Skipping " + meta.Name + " in " + dll + ": a plug-in with GUID " + meta.GUID + " is already loaded");
                        continue;
                    }
                    var info = new PluginInfo { Metadata = meta, Location = dll };
                    Log.LogInfo("Loading [" + meta.Name + " " + meta.Version + "] from " + dll);
                    Loading = new LoadingState
                    {
                        Type = type,
                        Info = info,
                        Config = new ConfigFile(Path.Combine(configDir, meta.GUID + ".cfg"), false, meta),
                        Logger = new ManualLogSource(meta.Name),
                    };
                    try
                    {
                        info.Instance = (BaseUnityPlugin)ManagerObject.AddComponent(type);
                        PluginInfos[meta.GUID] = info;
                    }
                    catch (Exception e)
                    {
                        // One plug-in failing in Awake leaves the others to load, as a loader should.
                        Log.LogError("Error loading [" + meta.Name + "]: " + (e is TargetInvocationException && e.InnerException != null ? e.InnerException : e));
                    }
                    finally { Loading = null; }
                }
            }
            Log.LogInfo("Chainloader startup complete: " + PluginInfos.Count + " plug-in(s) loaded");
        }

        // The plug-in classes of one DLL, by full name; none for a DLL that is not a plug-in or
        // does not load.
        static List<Type> PluginTypes(string dll)
        {
            Assembly asm;
            try { asm = Assembly.LoadFrom(dll); }
            catch (Exception e)
            {
                // The host may already hold an assembly of this name from elsewhere (a test that
                // references the plug-in): that one is the plug-in then.
                asm = LoadedByName(dll, e);
                if (asm == null) return new List<Type>();
            }
            Type[] all;
            try { all = asm.GetTypes(); }
            catch (ReflectionTypeLoadException e)
            {
                Log.LogWarning("Some types of " + dll + " could not be loaded: "
                    + string.Join("; ", e.LoaderExceptions.Where(x => x != null).Select(x => x.Message).Distinct()));
                all = e.Types.Where(t => t != null).ToArray();
            }
            return all.Where(t => t.IsClass && !t.IsAbstract && typeof(BaseUnityPlugin).IsAssignableFrom(t)
                                  && t.GetCustomAttribute(typeof(BepInPlugin), false) != null)
                      .OrderBy(t => t.FullName, StringComparer.Ordinal).ToList();
        }

        static Assembly LoadedByName(string dll, Exception loadError)
        {
            Assembly loaded = null;
            try
            {
                var name = AssemblyName.GetAssemblyName(dll).Name;
                loaded = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.GetName().Name == name);
            }
            catch (Exception) { } // not an assembly at all
            if (loaded == null) Log.LogWarning("Skipping " + dll + ", it does not load: " + loadError.Message);
            return loaded;
        }

        // A plug-in DLL references Stubs and 0Harmony, which the host already has loaded; should
        // the runtime not find them by itself, they resolve to the host's copies (never to copies
        // lying next to the plug-in), so the plug-in and the host share one engine and one Harmony.
        static void InstallResolver()
        {
            if (resolverInstalled) return;
            resolverInstalled = true;
            AppDomain.CurrentDomain.AssemblyResolve += (sender, args) =>
            {
                var name = new AssemblyName(args.Name).Name;
                return AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.GetName().Name == name);
            };
        }

        /// The config folder for a plug-in at this path: <BepInEx>/config when the DLL is under a
        /// "plugins" folder, else that of the last Start, else a "config" folder next to the DLL.
        internal static string ConfigDirFor(string location)
        {
            var dir = string.IsNullOrEmpty(location) ? null : Path.GetDirectoryName(Path.GetFullPath(location));
            for (var d = dir; !string.IsNullOrEmpty(d); d = Path.GetDirectoryName(d))
                if (string.Equals(Path.GetFileName(d), "plugins", StringComparison.OrdinalIgnoreCase) && Path.GetDirectoryName(d) != null)
                    return Path.Combine(Path.GetDirectoryName(d), "config");
            if (BepInExDir != null) return Path.Combine(BepInExDir, "config");
            return Path.Combine(dir ?? Directory.GetCurrentDirectory(), "config");
        }
    }
}
