/*
 * Writes a JSON snapshot of a loaded scene to a dump file in the dev folder, built through a
 * chained Json writer where every BeginObj or BeginArr is matched by an End call. Dump records the
 * named physics layers, the sorting layers, every GameObject reached from the scene roots and the
 * public fields of each Level component in that scene. DumpObject walks the hierarchy recursively.
 * DumpFields and WriteValue turn field values into JSON, reducing Unity references to paths and
 * names. PathOf gives the slash-separated hierarchy path used throughout.
 */
using System;
using System.IO;
using System.Reflection;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.SceneManagement;

namespace EvenMoreMaps
{
    public static class SceneDumper
    {
        public static string Dump(Scene scene)
        {
            var j = new Json();
            j.BeginObj();
            j.Prop("scene", scene.name).Prop("buildIndex", scene.buildIndex);

            j.Key("layers").BeginObj();
            // Unity has 32 layers; only those with a name are written, keyed by their index as a
            // string.
            for (int i = 0; i < 32; i++)
            {
                string n = LayerMask.LayerToName(i);
                if (!string.IsNullOrEmpty(n)) j.Prop(i.ToString(), n);
            }
            j.EndObj();

            j.Key("sortingLayers").BeginArr();
            foreach (var sl in SortingLayer.layers)
                j.BeginObj().Prop("id", sl.id).Prop("name", sl.name).Prop("value", sl.value).EndObj();
            j.EndArr();

            j.Key("objects").BeginArr();
            foreach (GameObject root in scene.GetRootGameObjects())
                DumpObject(j, root.transform, root.name);
            j.EndArr();

            j.Key("levels").BeginArr();
            // FindObjectsOfTypeAll also returns inactive objects and loaded assets, so the scene
            // check keeps only Level components that live in this scene.
            foreach (var lv in Resources.FindObjectsOfTypeAll<Level>())
            {
                if (lv.gameObject.scene != scene) continue;
                DumpFields(j, lv, PathOf(lv.transform));
            }
            j.EndArr();

            j.EndObj();
            // Plugin.DevDir is created in Awake only in DevMode; dumping the same scene again
            // overwrites its file.
            string path = Path.Combine(Plugin.DevDir, "dump_" + scene.name + ".json");
            File.WriteAllText(path, j.ToString());
            Plugin.Log.LogInfo("Dumped scene " + scene.name + " -> " + path);
            return path;
        }

        public static string PathOf(Transform t)
        {
            var sb = t.name;
            // Prepends each ancestor's name, so Leaf under Root/Mid yields "Root/Mid/Leaf";
            // siblings with equal names get equal paths.
            while (t.parent != null) { t = t.parent; sb = t.name + "/" + sb; }
            return sb;
        }

        static void DumpObject(Json j, Transform t, string path)
        {
            var go = t.gameObject;
            j.BeginObj();
            j.Prop("path", path);
            j.Prop("active", go.activeInHierarchy).Prop("activeSelf", go.activeSelf);
            j.Prop("layer", go.layer).Prop("tag", go.tag);
            // Only x and y of the world position go under pos, with z written on its own; lpos and
            // scale are 2D as well.
            j.Key("pos").Vec(t.position.x, t.position.y);
            j.Prop("z", t.position.z);
            j.Key("lpos").Vec(t.localPosition.x, t.localPosition.y);
            j.Prop("rotZ", t.eulerAngles.z);
            j.Key("scale").Vec(t.lossyScale.x, t.lossyScale.y);

            // components
            j.Key("comps").BeginArr();
            foreach (var c in go.GetComponents<Component>())
            {
                // A null entry from GetComponents stands for a component whose script is missing,
                // written as "<missing>".
                if (c == null) { j.Val("<missing>"); continue; }
                string tn = c.GetType().Name;
                // Disabled Behaviours get a suffix, for example "Animator(off)".
                if (c is Behaviour b && !b.enabled) tn += "(off)";
                j.Val(tn);
            }
            j.EndArr();

            var ct = go.GetComponent<CollisionTag>();
            // The mask is written both as its integer value and as its enum text.
            if (ct != null) j.Prop("ctag", (int)ct.bitMask).Prop("ctagName", ct.bitMask.ToString());

            var pm = go.GetComponent<PlaceableMetadata>();
            if (pm != null) j.Prop("placeableGeom", pm.isLevelGeometry).Prop("placeableIdx", pm.blockSerializeIndex);

            var ni = go.GetComponent<NetworkIdentity>();
            if (ni != null) j.Prop("netSceneId", (long)ni.sceneId.Value);

            var cols = go.GetComponents<Collider2D>();
            if (cols.Length > 0)
            {
                j.Key("colliders").BeginArr();
                foreach (var col in cols)
                {
                    j.BeginObj().Prop("type", col.GetType().Name).Prop("trigger", col.isTrigger).Prop("enabled", col.enabled);
                    j.Key("min").Vec(col.bounds.min.x, col.bounds.min.y).Key("max").Vec(col.bounds.max.x, col.bounds.max.y);
                    if (col is BoxCollider2D box)
                    {
                        j.Key("size").Vec(box.size.x, box.size.y).Key("offset").Vec(box.offset.x, box.offset.y);
                    }
                    if (col is PolygonCollider2D poly)
                    {
                        j.Prop("paths", poly.pathCount);
                        j.Key("pts").BeginArr();
                        for (int p = 0; p < poly.pathCount; p++)
                        {
                            j.BeginArr();
                            foreach (var pt in poly.GetPath(p))
                            {
                                // Path points are local to the collider, so the offset is added
                                // before TransformPoint turns them into world coordinates,
                                // matching the world-space min and max above.
                                var w = t.TransformPoint(pt + poly.offset);
                                j.Vec(w.x, w.y);
                            }
                            j.EndArr();
                        }
                        j.EndArr();
                    }
                    if (col is EdgeCollider2D edge)
                    {
                        j.Key("pts").BeginArr();
                        foreach (var pt in edge.points)
                        {
                            var w = t.TransformPoint(pt + edge.offset);
                            j.Vec(w.x, w.y);
                        }
                        j.EndArr();
                    }
                    // The effector flag is written only when true, like flipX and flipY below.
                    if (col.usedByEffector) j.Prop("effector", true);
                    j.EndObj();
                }
                j.EndArr();
            }

            var rends = go.GetComponents<Renderer>();
            if (rends.Length > 0)
            {
                j.Key("renderers").BeginArr();
                foreach (var r in rends)
                {
                    j.BeginObj().Prop("type", r.GetType().Name).Prop("enabled", r.enabled)
                        .Prop("sortingLayer", r.sortingLayerName).Prop("order", r.sortingOrder);
                    j.Key("min").Vec(r.bounds.min.x, r.bounds.min.y).Key("max").Vec(r.bounds.max.x, r.bounds.max.y);
                    if (r.sharedMaterial != null)
                        j.Prop("material", r.sharedMaterial.name).Prop("shader", r.sharedMaterial.shader != null ? r.sharedMaterial.shader.name : null);
                    if (r is SpriteRenderer sr)
                    {
                        j.Prop("drawMode", sr.drawMode.ToString());
                        if (sr.sprite != null)
                        {
                            j.Prop("sprite", sr.sprite.name).Prop("ppu", sr.sprite.pixelsPerUnit);
                            if (sr.sprite.texture != null) j.Prop("tex", sr.sprite.texture.name).Prop("texW", sr.sprite.texture.width).Prop("texH", sr.sprite.texture.height);
                            // The sprite rect is in texture pixels, written as x, y, width,
                            // height.
                            j.Key("rect").BeginArr().Val(sr.sprite.rect.x).Val(sr.sprite.rect.y).Val(sr.sprite.rect.width).Val(sr.sprite.rect.height).EndArr();
                        }
                        var c2 = sr.color;
                        j.Key("color").BeginArr().Val(c2.r).Val(c2.g).Val(c2.b).Val(c2.a).EndArr();
                        if (sr.flipX) j.Prop("flipX", true);
                        if (sr.flipY) j.Prop("flipY", true);
                    }
                    j.EndObj();
                }
                j.EndArr();
            }

            // The object's entry is closed before its children are visited, so objects is a flat
            // pre-order list and nesting shows only in the path strings.
            j.EndObj();

            for (int i = 0; i < t.childCount; i++)
            {
                var c = t.GetChild(i);
                DumpObject(j, c, path + "/" + c.name);
            }
        }

        public static void DumpFields(Json j, Component comp, string path)
        {
            j.BeginObj();
            j.Prop("path", path).Prop("type", comp.GetType().Name);
            j.Key("fields").BeginObj();
            // Only public instance fields are read; properties and private fields are not.
            foreach (var f in comp.GetType().GetFields(BindingFlags.Public | BindingFlags.Instance))
            {
                object v;
                // A field read that throws is written as a string holding the message, and the
                // dump carries on.
                try { v = f.GetValue(comp); } catch (Exception e) { j.Prop(f.Name, "<err " + e.Message + ">"); continue; }
                WriteValue(j.Key(f.Name), v);
            }
            j.EndObj();
            j.EndObj();
        }

        static void WriteValue(Json j, object v)
        {
            // Case order matters. Unity's overloaded == makes a destroyed object equal to null, so
            // it is caught before the typed cases. Transform and Collider2D come before the
            // general Component case. String comes before IEnumerable because a string enumerates
            // its chars.
            switch (v)
            {
                case null: j.Val((string)null); break;
                case UnityEngine.Object uo when uo == null: j.Val("<destroyed/null>"); break;
                case Transform tr: j.BeginObj().Prop("path", PathOf(tr)).Key("pos").Vec(tr.position.x, tr.position.y).EndObj(); break;
                case Collider2D col: j.BeginObj().Prop("path", PathOf(col.transform)).Prop("type", col.GetType().Name).Key("min").Vec(col.bounds.min.x, col.bounds.min.y).Key("max").Vec(col.bounds.max.x, col.bounds.max.y).EndObj(); break;
                case Component cp: j.Val(cp.GetType().Name + "@" + PathOf(cp.transform)); break;
                case GameObject go: j.Val("GO@" + PathOf(go.transform)); break;
                case UnityEngine.Object uo: j.Val(uo.GetType().Name + ":" + uo.name); break;
                case string s: j.Val(s); break;
                case float f: j.Val(f); break;
                // Ints are widened to long; doubles and other types fall through to the ToString
                // default.
                case int i: j.Val((long)i); break;
                case bool b: j.Val(b); break;
                case Vector2 v2: j.Vec(v2.x, v2.y); break;
                // A Vector3 keeps only x and y.
                case Vector3 v3: j.Vec(v3.x, v3.y); break;
                case System.Collections.IEnumerable en:
                    j.BeginArr();
                    int n = 0;
                    // Writes at most 65 elements: n is tested before it is incremented, so the
                    // 66th element, reached with n at 65, is replaced by a "..." marker and the
                    // loop stops.
                    foreach (var e in en) { if (n++ > 64) { j.Val("..."); break; } WriteValue(j, e); }
                    j.EndArr();
                    break;
                default: j.Val(v.ToString()); break;
            }
        }
    }
}
