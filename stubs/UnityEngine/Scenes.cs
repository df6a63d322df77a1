// Stand-in for the Unity engine's scene management, which can't be had here. The game's scenes
// are built in code by the game stand-in through SceneManager.Builder; loading one replaces the
// objects of the scene before it, as a single load does in the engine.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.Events
{
    public delegate void UnityAction<T0, T1>(T0 arg0, T1 arg1);
}

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode { Single, Additive }

    public struct Scene : IEquatable<Scene>
    {
        internal readonly int handle;
        internal Scene(int handle) { this.handle = handle; }

        public string name { get { return SceneManager.Info(handle)?.name; } }
        /// <summary>
        /// buildIndex here is the order in which scene names were first loaded in this run,
        /// starting at 0 with "Init"; in Unity it is the scene's place in the build settings.
        /// </summary>
        public int buildIndex { get { return SceneManager.Info(handle)?.buildIndex ?? -1; } }
        public bool isLoaded { get { return SceneManager.IsLoaded(handle); } }
        public bool IsValid() { return SceneManager.Info(handle) != null; }

        public GameObject[] GetRootGameObjects()
        {
            int h = handle;
            return GameObject.All.Where(g => !g.destroyed && g.sceneHandle == h && g.transform.parent == null).ToArray();
        }

        public static bool operator ==(Scene a, Scene b) { return a.handle == b.handle; }
        public static bool operator !=(Scene a, Scene b) { return a.handle != b.handle; }
        public bool Equals(Scene o) { return handle == o.handle; }
        public override bool Equals(object o) { return o is Scene s && s.handle == handle; }
        public override int GetHashCode() { return handle; }
    }

    public static class SceneManager
    {
        internal class SceneInfo { public string name; public int buildIndex; public bool loaded; }

        // Handle 0 is no scene (prefabs); -1 holds the objects kept with DontDestroyOnLoad.
        internal const int DontDestroyScene = -1;
        static readonly Dictionary<int, SceneInfo> scenes = new Dictionary<int, SceneInfo>();
        static readonly List<string> buildOrder = new List<string>();
        static int nextHandle = 1;
        static string pending;
        internal static int ActiveHandle;

        public static event Events.UnityAction<Scene, LoadSceneMode> sceneLoaded;

        // Stand-in only: the game fills a freshly loaded scene through this.
        public static Action<Scene> Builder;

        internal static SceneInfo Info(int handle) { return scenes.TryGetValue(handle, out var s) ? s : null; }
        internal static bool IsLoaded(int handle) { return Info(handle)?.loaded ?? false; }

        public static Scene GetActiveScene()
        {
            if (ActiveHandle == 0) ActiveHandle = NewScene("Init");
            return new Scene(ActiveHandle);
        }

        static int NewScene(string name)
        {
            if (!scenes.ContainsKey(DontDestroyScene))
                scenes[DontDestroyScene] = new SceneInfo { name = "DontDestroyOnLoad", buildIndex = -1, loaded = true };
            if (!buildOrder.Contains(name)) buildOrder.Add(name);
            int h = nextHandle++;
            scenes[h] = new SceneInfo { name = name, buildIndex = buildOrder.IndexOf(name), loaded = true };
            return h;
        }

        // The load happens at the start of the next frame, as the engine does.
        public static void LoadScene(string sceneName) { pending = sceneName; }
        /// <summary>
        /// The mode is ignored: an Additive load still replaces the previous scene's objects, and
        /// sceneLoaded reports Single, whereas Unity keeps the loaded scenes on an Additive load.
        /// </summary>
        public static void LoadScene(string sceneName, LoadSceneMode mode) { pending = sceneName; }

        internal static void LoadPending()
        {
            if (pending == null) return;
            var name = pending;
            pending = null;
            LoadNow(name);
        }

        internal static void LoadNow(string name)
        {
            GetActiveScene();
            foreach (var go in GameObject.All.Where(g => g.transform.parent == null && g.sceneHandle > 0).ToList())
                Object.DestroyImmediate(go);
            foreach (var s in scenes.Where(kv => kv.Key > 0)) s.Value.loaded = false;
            ActiveHandle = NewScene(name);
            var scene = new Scene(ActiveHandle);
            Builder?.Invoke(scene);
            sceneLoaded?.Invoke(scene, LoadSceneMode.Single);
        }

        public static void MoveGameObjectToScene(GameObject go, Scene scene)
        {
            if (go.transform.parent != null) throw new ArgumentException("Gameobject is not a root in a scene");
            go.MoveToScene(scene.handle);
        }

        internal static void Reset()
        {
            scenes.Clear();
            buildOrder.Clear();
            pending = null;
            ActiveHandle = 0;
            sceneLoaded = null;
        }
    }
}
