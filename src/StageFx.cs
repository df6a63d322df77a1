/*
 * Static helpers that map effect code uses to reach stage data. Load parses an optional fx.json
 * from the stage folder. Art and Renderers pick built art objects by key prefix, Collider and
 * RectOf find a collider by id, and Child makes a positioned child object.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace EvenMoreMaps
{
    // The map's own behavior, read from fx.json next to stage.json.

    public static class StageFx
    {
        public static Dictionary<string, object> Load()
        {
            var file = Path.Combine(StageBuilder.StageDir, "fx.json");
            // A missing fx.json gives null rather than an error, but a file that parses to
            // anything other than a JSON object throws.
            if (!File.Exists(file)) return null;
            return MiniJson.Parse(File.ReadAllText(file)) as Dictionary<string, object>
                   ?? throw new Exception("fx.json: not an object");
        }

        internal static IEnumerable<GameObject> Art(string prefix)
        {
            // A null or empty prefix yields nothing rather than matching every key.
            if (string.IsNullOrEmpty(prefix)) yield break;
            foreach (var kv in StageBuilder.ArtObjects)
                if (kv.Key.StartsWith(prefix, StringComparison.Ordinal) && kv.Value != null) yield return kv.Value;
        }

        internal static SpriteRenderer[] Renderers(string prefix)
        {
            // Objects without a SpriteRenderer are dropped, so the array can be shorter than the
            // sequence Art returns.
            return Art(prefix).Select(g => g.GetComponent<SpriteRenderer>()).Where(r => r != null).ToArray();
        }

        internal static Transform Collider(Transform colliders, string id)
        {
            var t = colliders != null && id != null ? colliders.Find(id) : null;
            if (t == null) throw new Exception("fx.json: no collider '" + id + "' in stage.json");
            return t;
        }

        internal static Rect RectOf(StageData data, string id)
        {
            // First throws InvalidOperationException when no collider has this id; when ids
            // repeat, the first match wins.
            var c = data.colliders.First(x => x.id == id);
            return data.WorldRect(c.rect);
        }

        internal static GameObject Child(Transform parent, string name, Vector2 at)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent, false);
            // The world position is set after parenting, with z fixed at 0.
            go.transform.position = new Vector3(at.x, at.y, 0f);
            return go;
        }
    }
}
