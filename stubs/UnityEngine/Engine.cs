// Stand-in for the Unity engine's player loop, which can't be had here: the host (example/ or a
// test) steps frames of 1/50 s of simulated time, and each frame runs the scripts' FixedUpdate,
// Update, coroutines and LateUpdate as the engine would, then what waits for the frame's end.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public static class EngineLoop
    {
        public const float FrameTime = 0.02f;

        internal static readonly List<Coroutine> coroutines = new List<Coroutine>();
        static readonly List<(Object obj, float at)> doomed = new List<(Object, float)>();
        static readonly List<string> shots = new List<string>();

        // Exceptions thrown by scripts: logged and kept, and the frame goes on, as in the engine.
        public static readonly List<Exception> Errors = new List<Exception>();

        internal static void Report(Exception e, string where)
        {
            Errors.Add(e);
            Debug.LogException(new Exception(where + ": " + e.Message, e));
        }

        internal static void QueueDestroy(Object obj, float at) { doomed.Add((obj, at)); }
        internal static void QueueScreenshot(string path) { shots.Add(path); }

        // Host side: load a scene at once, as the game's boot does.
        public static void LoadSceneNow(string name) { SceneManager.LoadNow(name); }

        // Host side: takes a built object out of every scene, as a prefab asset: it is found by
        // Resources.FindObjectsOfTypeAll and copied with Instantiate, but gets no updates.
        public static void MakePrefab(GameObject go)
        {
            go.transform.SetParent(null, true);
            go.MoveToScene(0);
        }

        public static void Run(float seconds)
        {
            int frames = Mathf.Max(1, Mathf.RoundToInt(seconds / FrameTime));
            for (int i = 0; i < frames; i++) Step();
        }

        public static void Step()
        {
            Input.down.Clear();
            Input.down.UnionWith(Input.pressed);
            Input.pressed.Clear();
            SceneManager.LoadPending();

            Time.deltaTime = FrameTime;
            RunStarts();
            ForEachScript("FixedUpdate");
            RunStarts();
            ForEachScript("Update");
            RunCoroutines(false);
            ForEachScript("LateUpdate");

            RunCoroutines(true);
            foreach (var path in shots) WritePlaceholderPng(path);
            shots.Clear();
            var now = doomed.Where(d => d.at <= Time.time + 1e-5f).ToList();
            foreach (var d in now) { doomed.Remove(d); Object.DestroyImmediate(d.obj); }

            Time.time += FrameTime;
            Time.frameCount++;
        }

        // Scripts of active objects in loaded scenes, in hierarchy order.
        static List<MonoBehaviour> Scripts()
        {
            var list = new List<MonoBehaviour>();
            foreach (var go in GameObject.All.ToList())
                if (!go.destroyed && go.transform.parent == null && go.InLoadedScene) Collect(go, list);
            return list;
        }

        static void Collect(GameObject go, List<MonoBehaviour> list)
        {
            if (!go.activeSelf) return;
            foreach (var c in go.components) if (c is MonoBehaviour mb) list.Add(mb);
            foreach (var child in go.transform.children) Collect(child.gameObject, list);
        }

        static bool Live(MonoBehaviour mb) { return !mb.destroyed && mb.enabled && mb.gameObject.activeInHierarchy && mb.gameObject.InLoadedScene; }

        static void RunStarts()
        {
            foreach (var mb in Scripts())
                if (!mb.started && mb.awoken && Live(mb)) { mb.started = true; mb.Call("Start"); }
        }

        static void ForEachScript(string method)
        {
            foreach (var mb in Scripts())
                if (mb.started && mb.Has(method) && Live(mb)) mb.Call(method);
        }

        static void RunCoroutines(bool endOfFrame)
        {
            foreach (var c in coroutines.ToList())
            {
                if (c.done || c.owner.destroyed || !c.owner.gameObject.activeInHierarchy) { c.done = true; continue; }
                if (c.Ready(endOfFrame)) c.Advance();
            }
            coroutines.RemoveAll(c => c.done);
        }

        // Tests: everything goes, time starts again at zero.
        public static void Reset()
        {
            foreach (var go in GameObject.All.Where(g => g.transform.parent == null).ToList()) Object.DestroyImmediate(go);
            GameObject.All.Clear();
            coroutines.Clear();
            doomed.Clear();
            shots.Clear();
            Errors.Clear();
            Input.pressed.Clear();
            Input.down.Clear();
            SceneManager.Reset();
            Time.time = 0f;
            Time.frameCount = 0;
        }

        // A blank grey image: PNG signature, IHDR, one IDAT of stored (uncompressed) deflate
        // blocks, IEND.
        static void WritePlaceholderPng(string path)
        {
            const int w = 64, h = 36;
            var raw = new byte[h * (1 + w * 3)];
            for (int i = 0; i < raw.Length; i++) raw[i] = i % (1 + w * 3) == 0 ? (byte)0 : (byte)128;
            var z = new List<byte> { 0x78, 0x01, 0x01, (byte)(raw.Length & 0xff), (byte)(raw.Length >> 8),
                (byte)(~raw.Length & 0xff), (byte)((~raw.Length >> 8) & 0xff) };
            z.AddRange(raw);
            uint a = 1, b = 0;
            foreach (var x in raw) { a = (a + x) % 65521; b = (b + a) % 65521; }
            z.AddRange(BigEndian((b << 16) | a));
            var png = new List<byte> { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A };
            var ihdr = new List<byte>();
            ihdr.AddRange(BigEndian(w)); ihdr.AddRange(BigEndian(h));
            ihdr.AddRange(new byte[] { 8, 2, 0, 0, 0 });
            Chunk(png, "IHDR", ihdr.ToArray());
            Chunk(png, "IDAT", z.ToArray());
            Chunk(png, "IEND", new byte[0]);
            File.WriteAllBytes(path, png.ToArray());
        }

        static byte[] BigEndian(uint v) { return new[] { (byte)(v >> 24), (byte)(v >> 16), (byte)(v >> 8), (byte)v }; }

        static void Chunk(List<byte> png, string type, byte[] data)
        {
            png.AddRange(BigEndian((uint)data.Length));
            var body = new List<byte>(System.Text.Encoding.ASCII.GetBytes(type));
            body.AddRange(data);
            png.AddRange(body);
            uint crc = 0xffffffff;
            foreach (var x in body)
            {
                crc ^= x;
                for (int k = 0; k < 8; k++) crc = (crc & 1) != 0 ? (crc >> 1) ^ 0xEDB88320u : crc >> 1;
            }
            png.AddRange(BigEndian(~crc));
        }
    }
}
