// Stand-in for the Unity engine's object model, which can't be had here: objects, game objects,
// components and their lifecycle, transforms, coroutines, time, input and the few services the
// plug-in calls. Written from the plug-in's calls; nothing is rendered.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    [Flags]
    public enum HideFlags
    {
        None = 0, HideInHierarchy = 1, HideInInspector = 2, DontSaveInEditor = 4, NotEditable = 8,
        DontSaveInBuild = 16, DontUnloadUnusedAsset = 32, DontSave = 52, HideAndDontSave = 61
    }

    public class Object
    {
        static int nextId;
        int id = ++nextId;
        string objName = "";
        internal bool destroyed;

        public HideFlags hideFlags { get; set; }

        public string name { get { return GetName(); } set { SetName(value); } }
        internal virtual string GetName() { return objName; }
        internal virtual void SetName(string value) { objName = value ?? ""; }

        public int GetInstanceID() { return id; }
        /// <summary>
        /// The name is followed by the class name without its namespace, as in "Cube (GameObject)",
        /// unlike Unity, which writes the full type name, as in "Cube (UnityEngine.GameObject)".
        /// </summary>
        public override string ToString() { return name + " (" + GetType().Name + ")"; }

        // A destroyed object compares equal to null, as the plug-in's null checks expect.
        static bool Dead(Object o) { return ReferenceEquals(o, null) || o.destroyed; }
        public static bool operator ==(Object a, Object b)
        {
            bool an = Dead(a), bn = Dead(b);
            if (an || bn) return an && bn;
            return ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) { return !(a == b); }
        public static implicit operator bool(Object o) { return !Dead(o); }
        public override bool Equals(object o) { return ReferenceEquals(this, o) || (o == null && destroyed); }
        public override int GetHashCode() { return id; }

        // Destroy takes effect at the end of the frame, or at once outside the frame loop's
        // reach (a delay counts in simulated seconds).
        public static void Destroy(Object obj, float t = 0f)
        {
            if (Dead(obj)) return;
            EngineLoop.QueueDestroy(obj, Time.time + t);
        }

        public static void DestroyImmediate(Object obj)
        {
            if (Dead(obj)) return;
            if (obj is GameObject go) GameObject.DestroyTree(go);
            else if (obj is Component c) c.DestroyComponent();
            else obj.destroyed = true;
        }

        public static void DontDestroyOnLoad(Object target)
        {
            GameObject go = target is Component c ? c.gameObject : target as GameObject;
            if (go == null) return;
            go.transform.root.gameObject.MoveToScene(SceneManager.DontDestroyScene);
        }

        internal virtual Object CloneAsset() { return ShallowCopy(); }

        // A member-for-member copy with an identity of its own.
        internal Object ShallowCopy() { var o = (Object)MemberwiseClone(); o.id = ++nextId; o.destroyed = false; return o; }

        public static T Instantiate<T>(T original) where T : Object { return (T)Instantiate((Object)original); }
        public static T Instantiate<T>(T original, Transform parent) where T : Object { return Instantiate(original, parent, false); }
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object
        {
            var copy = (T)Instantiate((Object)original);
            RootOf(copy)?.transform.SetParent(parent, worldPositionStays);
            return copy;
        }
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
        {
            var copy = (T)Instantiate((Object)original);
            var t = RootOf(copy)?.transform;
            if (t != null) { t.position = position; t.rotation = rotation; }
            return copy;
        }

        public static Object Instantiate(Object original)
        {
            if (Dead(original)) throw new ArgumentException("The Object you want to instantiate is null.");
            if (original is GameObject go) return GameObject.CloneTree(go);
            if (original is Component c)
            {
                var copy = GameObject.CloneTree(c.gameObject);
                int index = c.gameObject.components.IndexOf(c);
                return copy.components[index];
            }
            var asset = original.CloneAsset();
            asset.name = original.name + "(Clone)";
            return asset;
        }

        static GameObject RootOf(Object o) { return o is Component c ? c.gameObject : o as GameObject; }

        public static T FindObjectOfType<T>() where T : Object { return FindObjectsOfType<T>().FirstOrDefault(); }

        // Active objects in loaded scenes (and DontDestroyOnLoad) only; prefabs and inactive
        // objects are for Resources.FindObjectsOfTypeAll.
        public static T[] FindObjectsOfType<T>() where T : Object { return FindObjectsOfType(typeof(T)).Cast<T>().ToArray(); }
        public static Object[] FindObjectsOfType(Type type)
        {
            var found = new List<Object>();
            foreach (var go in GameObject.All.ToList())
            {
                if (go.destroyed || !go.InLoadedScene || !go.activeInHierarchy) continue;
                if (type.IsInstanceOfType(go)) found.Add(go);
                foreach (var c in go.components) if (!c.destroyed && type.IsInstanceOfType(c)) found.Add(c);
            }
            return found.ToArray();
        }
    }

    public class Component : Object
    {
        internal GameObject go;

        public GameObject gameObject { get { return go; } }
        public Transform transform { get { return go.transform; } }
        public string tag { get { return go.tag; } set { go.tag = value; } }
        internal override string GetName() { return go != null ? go.name : base.GetName(); }
        internal override void SetName(string value) { if (go != null) go.name = value; else base.SetName(value); }

        // Called right after the component joins its GameObject, before Awake: for stand-ins
        // that set themselves up when added.
        internal virtual void OnAdded() { }

        public T GetComponent<T>() { return go.GetComponent<T>(); }
        public T[] GetComponents<T>() { return go.GetComponents<T>(); }
        public T GetComponentInChildren<T>(bool includeInactive = false) { return go.GetComponentInChildren<T>(includeInactive); }
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) { return go.GetComponentsInChildren<T>(includeInactive); }
        public T GetComponentInParent<T>() { return go.GetComponentInParent<T>(); }

        internal void DestroyComponent()
        {
            if (destroyed) return;
            if (this is Transform) return; // a transform goes with its GameObject only
            if (this is MonoBehaviour mb) mb.Retire(go.activeInHierarchy);
            destroyed = true;
            go.components.Remove(this);
        }
    }

    public class Behaviour : Component
    {
        bool on = true;

        public bool enabled
        {
            get { return on; }
            set
            {
                if (on == value) return;
                on = value;
                // Enabling or disabling a script on an active object runs its OnEnable/OnDisable.
                if (this is MonoBehaviour mb && !destroyed && go != null && go.activeInHierarchy && mb.awoken)
                    mb.Call(value ? "OnEnable" : "OnDisable");
            }
        }

        public bool isActiveAndEnabled { get { return on && go != null && go.activeInHierarchy; } }
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool awoken, started;
        internal List<Coroutine> coroutines = new List<Coroutine>();

        // A copy starts its life anew: not awake, not started, no coroutines.
        internal void ResetClone() { awoken = started = false; coroutines = new List<Coroutine>(); }

        static readonly Dictionary<(Type, string), MethodInfo> methods = new Dictionary<(Type, string), MethodInfo>();

        // Lifecycle methods are found by name, as the engine does, whatever their access:
        // the most derived declaration wins.
        internal static MethodInfo Find(Type type, string name)
        {
            if (methods.TryGetValue((type, name), out var m)) return m;
            for (var t = type; t != null && t != typeof(MonoBehaviour); t = t.BaseType)
            {
                m = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly,
                    null, Type.EmptyTypes, null);
                if (m != null) break;
            }
            methods[(type, name)] = m;
            return m;
        }

        internal bool Has(string name) { return Find(GetType(), name) != null; }

        internal void Call(string name)
        {
            var m = Find(GetType(), name);
            if (m == null) return;
            try { m.Invoke(this, null); }
            catch (TargetInvocationException e) { EngineLoop.Report(e.InnerException ?? e, GetType().Name + "." + name); }
        }

        // The object became active (or the script was added to an active object).
        internal void Wake()
        {
            if (!awoken) { awoken = true; Call("Awake"); }
            if (enabled && !destroyed && go.activeInHierarchy) Call("OnEnable");
        }

        internal void Sleep()
        {
            // Deactivating an object stops its coroutines, as in the engine.
            foreach (var c in coroutines) c.done = true;
            coroutines.Clear();
            if (awoken && enabled) Call("OnDisable");
        }

        internal void Retire(bool active)
        {
            if (active) Sleep();
            foreach (var c in coroutines) c.done = true;
            coroutines.Clear();
            if (awoken) Call("OnDestroy");
        }

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (routine == null) return null;
            if (!go.activeInHierarchy)
                throw new InvalidOperationException("Coroutine couldn't be started because the game object '" + name + "' is inactive!");
            var c = new Coroutine(this, routine);
            coroutines.Add(c);
            EngineLoop.coroutines.Add(c);
            // A coroutine runs at once up to its first yield.
            c.Advance();
            return c;
        }

    }

    public class YieldInstruction { }

    public sealed class Coroutine : YieldInstruction
    {
        internal readonly MonoBehaviour owner;
        readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        internal object waiting;
        internal float until;
        internal int yieldedFrame;
        internal bool done;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine) { this.owner = owner; stack.Push(routine); }

        // Runs until the routine waits for something or ends; a yielded IEnumerator runs nested.
        internal void Advance()
        {
            waiting = null;
            while (!done && stack.Count > 0)
            {
                var top = stack.Peek();
                bool more;
                try { more = top.MoveNext(); }
                catch (Exception e) { EngineLoop.Report(e, "coroutine of " + owner.GetType().Name); done = true; break; }
                if (done) break;
                if (!more) { stack.Pop(); continue; }
                var y = top.Current;
                if (y is IEnumerator nested) { stack.Push(nested); continue; }
                waiting = y;
                yieldedFrame = Time.frameCount;
                if (y is WaitForSecondsRealtime r) until = Time.realtimeSinceStartup + r.waitTime;
                return;
            }
            done = true;
        }

        internal bool Ready(bool endOfFrame)
        {
            if (waiting is WaitForEndOfFrame) return endOfFrame;
            if (endOfFrame) return false;
            if (waiting is WaitForSecondsRealtime) return Time.realtimeSinceStartup >= until - 1e-5f;
            if (waiting is Coroutine other) return other.done;
            return Time.frameCount > yieldedFrame;
        }
    }

    public sealed class WaitForEndOfFrame : YieldInstruction { }

    /// <summary>
    /// In this stub this is a plain class, unlike Unity's WaitForSecondsRealtime, which derives
    /// from CustomYieldInstruction. Coroutine.Advance and Ready recognise it by its type and wait
    /// on the simulated clock.
    /// </summary>
    public class WaitForSecondsRealtime
    {
        public float waitTime { get; set; }
        public WaitForSecondsRealtime(float time) { waitTime = time; }
    }

    public class GameObject : Object
    {
        internal static readonly List<GameObject> All = new List<GameObject>();

        internal readonly List<Component> components = new List<Component>();
        internal int sceneHandle;
        bool activeSelfFlag = true;
        Transform tr;

        public int layer { get; set; }
        public string tag { get; set; } = "Untagged";
        public Transform transform { get { return tr; } }
        public bool activeSelf { get { return activeSelfFlag; } }
        public bool activeInHierarchy
        {
            get { return activeSelfFlag && (tr.parent == null || tr.parent.gameObject.activeInHierarchy); }
        }
        public Scene scene { get { return new Scene(sceneHandle); } }
        internal bool InLoadedScene { get { return SceneManager.IsLoaded(sceneHandle); } }

        public GameObject() : this("New Game Object") { }
        public GameObject(string name) : this(name, new Type[0]) { }
        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            tr = components.Contains(typeof(RectTransform)) ? new RectTransform() : new Transform();
            tr.go = this;
            this.components.Add(tr);
            sceneHandle = SceneManager.ActiveHandle;
            All.Add(this);
            foreach (var t in components) if (t != typeof(RectTransform) && t != typeof(Transform)) AddComponent(t);
        }

        // Copies take no part in the engine until CloneTree has wired them up.
        GameObject(GameObject source, Transform parent)
        {
            name = source.name;
            layer = source.layer;
            tag = source.tag;
            hideFlags = source.hideFlags;
            activeSelfFlag = source.activeSelfFlag;
            tr = source.tr.CopyShape();
            tr.go = this;
            components.Add(tr);
            sceneHandle = SceneManager.ActiveHandle;
            tr.AttachTo(parent);
            All.Add(this);
        }

        public T AddComponent<T>() where T : Component { return (T)AddComponent(typeof(T)); }

        public Component AddComponent(Type type)
        {
            var c = (Component)Activator.CreateInstance(type, true);
            c.go = this;
            components.Add(c);
            c.OnAdded();
            if (c is MonoBehaviour mb && activeInHierarchy) mb.Wake();
            return c;
        }

        public T GetComponent<T>() { foreach (var c in components) if (!c.destroyed && c is T t) return t; return default; }
        public T[] GetComponents<T>() { return components.Where(c => !c.destroyed).OfType<T>().ToArray(); }

        public T GetComponentInChildren<T>(bool includeInactive = false) { return GetComponentsInChildren<T>(includeInactive).FirstOrDefault(); }

        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var found = new List<T>();
            Collect(this, includeInactive, found);
            return found.ToArray();
        }

        static void Collect<T>(GameObject go, bool includeInactive, List<T> found)
        {
            if (!includeInactive && !go.activeInHierarchy) return;
            found.AddRange(go.GetComponents<T>());
            foreach (var child in go.tr.children.ToList()) Collect(child.gameObject, includeInactive, found);
        }

        public T GetComponentInParent<T>()
        {
            for (var t = tr; t != null; t = t.parent)
            {
                var c = t.gameObject.GetComponent<T>();
                if (c != null) return c;
            }
            return default;
        }


        public void SetActive(bool value)
        {
            if (activeSelfFlag == value) return;
            bool before = activeInHierarchy;
            activeSelfFlag = value;
            if (activeInHierarchy != before) Propagate(this, !before);
        }

        // Runs Awake/OnEnable (or OnDisable) through a subtree whose activity just changed,
        // parents before children.
        internal static void Propagate(GameObject go, bool nowActive)
        {
            if (go.destroyed || !go.activeSelfFlag) return;
            foreach (var c in go.components.ToList())
                if (c is MonoBehaviour mb && !mb.destroyed)
                {
                    if (nowActive) mb.Wake(); else mb.Sleep();
                }
            foreach (var child in go.tr.children.ToList()) Propagate(child.gameObject, nowActive);
        }

        internal void MoveToScene(int handle)
        {
            sceneHandle = handle;
            foreach (var child in tr.children) child.gameObject.MoveToScene(handle);
        }

        internal static void DestroyTree(GameObject go)
        {
            if (go.destroyed) return;
            bool active = go.activeInHierarchy;
            foreach (var child in go.tr.children.ToList()) DestroyTree(child.gameObject);
            foreach (var c in go.components.ToList())
            {
                if (c is MonoBehaviour mb) mb.Retire(active);
                c.destroyed = true;
            }
            go.tr.AttachTo(null);
            go.destroyed = true;
            All.Remove(go);
        }

        // A deep copy of a tree with its components; a copied field that pointed into the
        // source tree points into the copy.
        internal static GameObject CloneTree(GameObject source)
        {
            var map = new Dictionary<Object, Object>();
            var pairs = new List<(Component from, Component to)>();
            var copy = CopyNode(source, null, map, pairs);
            copy.name = source.name + "(Clone)";
            // A copy made as a root stands where the original stands in the world, at its local scale.
            copy.transform.position = source.transform.position;
            copy.transform.rotation = source.transform.rotation;
            foreach (var (from, to) in pairs) Remap(to, map);
            if (copy.activeInHierarchy) Propagate(copy, true);
            return copy;
        }

        static GameObject CopyNode(GameObject source, Transform parent, Dictionary<Object, Object> map, List<(Component, Component)> pairs)
        {
            var copy = new GameObject(source, parent);
            map[source] = copy;
            map[source.tr] = copy.tr;
            foreach (var c in source.components)
            {
                if (c is Transform || c.destroyed) continue;
                // MemberwiseClone carries every field of the component, including private and
                // non-serialized ones, into the copy. Unity copies only serialized fields on
                // Instantiate and leaves the others at their initial values.
                var clone = (Component)c.ShallowCopy();
                clone.go = copy;
                if (clone is MonoBehaviour mb) mb.ResetClone();
                copy.components.Add(clone);
                map[c] = clone;
                pairs.Add((c, clone));
            }
            foreach (var child in source.tr.children) CopyNode(child.gameObject, copy.tr, map, pairs);
            return copy;
        }

        static void Remap(Component c, Dictionary<Object, Object> map)
        {
            for (var t = c.GetType(); t != null && t != typeof(Component); t = t.BaseType)
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    var v = f.GetValue(c);
                    if (v is Object o) { if (map.TryGetValue(o, out var m)) f.SetValue(c, m); }
                    else if (v is Array a)
                    {
                        // Arrays are copied, so the copy never edits the source's array.
                        var na = (Array)a.Clone();
                        for (int i = 0; i < na.Length; i++)
                            if (na.GetValue(i) is Object e && map.TryGetValue(e, out var me)) na.SetValue(me, i);
                        f.SetValue(c, na);
                    }
                    else if (v is IList list && v.GetType().IsGenericType)
                    {
                        var nl = (IList)Activator.CreateInstance(v.GetType());
                        foreach (var e in list) nl.Add(e is Object eo && map.TryGetValue(eo, out var me) ? me : e);
                        f.SetValue(c, nl);
                    }
                }
        }
    }


    public class Transform : Component, IEnumerable
    {
        internal readonly List<Transform> children = new List<Transform>();
        Transform parentT;
        Vector3 localPos;
        Quaternion localRot = Quaternion.identity;
        Vector3 localScl = Vector3.one;

        internal virtual Transform CopyShape()
        {
            var t = this is RectTransform ? new RectTransform() : new Transform();
            t.localPos = localPos; t.localRot = localRot; t.localScl = localScl;
            if (this is RectTransform rt) ((RectTransform)t).CopyRect(rt);
            return t;
        }

        public Transform parent { get { return parentT; } set { SetParent(value, true); } }
        public Transform root { get { var t = this; while (t.parentT != null) t = t.parentT; return t; } }
        public int childCount { get { return children.Count; } }
        public Transform GetChild(int index) { return children[index]; }

        public Vector3 localPosition { get { return LocalPos; } set { LocalPos = value; } }
        // What the parent sees as this transform's local position; a RectTransform derives it
        // from its anchors.
        internal virtual Vector3 LocalPos { get { return localPos; } set { localPos = value; } }
        public Quaternion localRotation { get { return localRot; } set { localRot = value; } }
        public Vector3 localScale { get { return localScl; } set { localScl = value; } }

        public Vector3 position
        {
            get { return parentT != null ? parentT.TransformPoint(LocalPos) : LocalPos; }
            set { LocalPos = parentT != null ? parentT.InverseTransformPoint(value) : value; }
        }

        public Quaternion rotation
        {
            get { return parentT != null ? parentT.rotation * localRot : localRot; }
            set { localRot = parentT != null ? Quaternion.Inverse(parentT.rotation) * value : value; }
        }

        public Vector3 eulerAngles { get { return rotation.eulerAngles; } set { rotation = Quaternion.Euler(value); } }

        // Scale along the parents' axes, as the engine approximates it under rotation.
        public Vector3 lossyScale { get { return parentT != null ? Vector3.Scale(parentT.lossyScale, localScl) : localScl; } }

        public Vector3 TransformPoint(Vector3 p)
        {
            var local = LocalPos + localRot * Vector3.Scale(localScl, p);
            return parentT != null ? parentT.TransformPoint(local) : local;
        }

        public Vector3 InverseTransformPoint(Vector3 p)
        {
            var inParent = parentT != null ? parentT.InverseTransformPoint(p) : p;
            var v = Quaternion.Inverse(localRot) * (inParent - LocalPos);
            return new Vector3(Div(v.x, localScl.x), Div(v.y, localScl.y), Div(v.z, localScl.z));
        }

        static float Div(float a, float b) { return b != 0f ? a / b : 0f; }

        public void Rotate(float x, float y, float z) { localRot = localRot * Quaternion.Euler(x, y, z); }

        public void SetParent(Transform p) { SetParent(p, true); }

        public void SetParent(Transform p, bool worldPositionStays)
        {
            if (p == parentT) return;
            Vector3 pos = position, scale = lossyScale;
            Quaternion rot = rotation;
            bool before = gameObject.activeInHierarchy;
            AttachTo(p);
            // A child joins its parent's scene; a root stays in the scene it was in.
            if (p != null) gameObject.MoveToScene(p.gameObject.sceneHandle);
            if (worldPositionStays)
            {
                position = pos;
                rotation = rot;
                var ps = p != null ? p.lossyScale : Vector3.one;
                localScl = new Vector3(Div(scale.x, ps.x), Div(scale.y, ps.y), Div(scale.z, ps.z));
            }
            if (gameObject.activeInHierarchy != before) GameObject.Propagate(gameObject, !before);
        }

        internal void AttachTo(Transform p)
        {
            parentT?.children.Remove(this);
            parentT = p;
            p?.children.Add(this);
        }

        public Transform Find(string path)
        {
            var t = this;
            foreach (var part in path.Split('/'))
            {
                t = t.children.FirstOrDefault(c => c.name == part);
                if (t == null) return null;
            }
            return t;
        }

        // Enumerates a copy, so callers may move children while walking them.
        public IEnumerator GetEnumerator() { return children.ToList().GetEnumerator(); }
    }

    public class RectTransform : Transform
    {
        Vector3 anchored;

        public Vector2 sizeDelta { get; set; } = new Vector2(100f, 100f);
        public Vector2 pivot { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 anchorMin { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 anchorMax { get; set; } = new Vector2(0.5f, 0.5f);

        // Under a RectTransform the anchors are fractions of the parent's rect: the rect spans the
        // anchors plus sizeDelta, and the position is anchoredPosition from the anchors' point
        // under the pivot, so a stretched child follows its parent's size.
        internal override Vector3 LocalPos { get { return AnchorPoint() + anchored; } set { anchored = value - AnchorPoint(); } }

        Vector2 ParentSize { get { return parent is RectTransform p ? p.rect.size : Vector2.zero; } }

        Vector3 AnchorPoint()
        {
            if (!(parent is RectTransform p)) return Vector3.zero;
            Rect r = p.rect;
            return new Vector3(r.xMin + r.width * (anchorMin.x + (anchorMax.x - anchorMin.x) * pivot.x),
                r.yMin + r.height * (anchorMin.y + (anchorMax.y - anchorMin.y) * pivot.y), 0f);
        }

        public Rect rect
        {
            get
            {
                Vector2 ps = ParentSize;
                var size = new Vector2(sizeDelta.x + (anchorMax.x - anchorMin.x) * ps.x, sizeDelta.y + (anchorMax.y - anchorMin.y) * ps.y);
                return new Rect(-pivot.x * size.x, -pivot.y * size.y, size.x, size.y);
            }
        }

        internal void CopyRect(RectTransform from)
        {
            sizeDelta = from.sizeDelta; pivot = from.pivot; anchorMin = from.anchorMin; anchorMax = from.anchorMax; anchored = from.anchored;
        }

        public void GetWorldCorners(Vector3[] corners)
        {
            var r = rect;
            corners[0] = TransformPoint(new Vector3(r.xMin, r.yMin, 0f));
            corners[1] = TransformPoint(new Vector3(r.xMin, r.yMax, 0f));
            corners[2] = TransformPoint(new Vector3(r.xMax, r.yMax, 0f));
            corners[3] = TransformPoint(new Vector3(r.xMax, r.yMin, 0f));
        }
    }

    public static class Time
    {
        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; } = EngineLoop.FrameTime;
        public static float fixedDeltaTime { get; set; } = EngineLoop.FrameTime;
        public static float unscaledTime { get { return time; } }
        public static float unscaledDeltaTime { get { return deltaTime; } }
        // Simulated like the rest, so a wait in real seconds passes with the host's frames.
        public static float realtimeSinceStartup { get { return time; } }
        public static int frameCount { get; internal set; }
    }

    public enum KeyCode
    {
        None = 0, Escape = 27, Space = 32, Tab = 9, Return = 13,
        F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12
    }

    public static class Input
    {
        internal static readonly HashSet<KeyCode> pressed = new HashSet<KeyCode>();
        internal static readonly HashSet<KeyCode> down = new HashSet<KeyCode>();

        // Host side: the key reads as pressed down during the next frame.
        public static void Press(KeyCode key) { pressed.Add(key); }
        public static bool GetKeyDown(KeyCode key) { return down.Contains(key); }
    }

    public static class Application
    {
        /// <summary>
        /// This always reads true in this stub, unlike Unity, where it follows whether the player
        /// window has focus.
        /// </summary>
        public static bool isFocused { get { return true; } }
    }

    public static class Resources
    {
        // Every live object of the type, inactive ones and prefabs included.
        public static T[] FindObjectsOfTypeAll<T>() where T : Object
        {
            // Only game objects and their components are scanned here. Unity's
            // FindObjectsOfTypeAll also returns loaded assets that are not game objects, such as
            // materials or ScriptableObjects, and this stub never finds those.
            var found = new List<T>();
            foreach (var go in GameObject.All.ToList())
            {
                if (go.destroyed) continue;
                if (go is T g) found.Add(g);
                foreach (var c in go.components) if (!c.destroyed && c is T t) found.Add(t);
            }
            return found.ToArray();
        }
    }

    public static class ScreenCapture
    {
        // Nothing is rendered here, so the shot is a blank placeholder image, written at the
        // end of the frame as the engine does.
        public static void CaptureScreenshot(string filename) { EngineLoop.QueueScreenshot(filename); }
    }

    public static class Debug
    {
        public static void Log(object message) { Console.Out.WriteLine("[Unity] " + message); }
        public static void LogWarning(object message) { Console.Out.WriteLine("[Unity warning] " + message); }
        public static void LogError(object message) { Console.Out.WriteLine("[Unity error] " + message); }
        public static void LogException(Exception e) { Console.Out.WriteLine("[Unity exception] " + e); }
    }
}
