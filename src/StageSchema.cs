/*
 * Data types for stage.json and the loader that fills them field by field from the dictionary
 * MiniJson parses. Load reads stage.json from the given folder and copies scalars and arrays with
 * their defaults. It requires a two-element origin, then builds the colliders, the sprites with
 * optional per-frame files and pivots, and the optional light and gradient. It also keeps the
 * whole parsed dictionary in raw. World and WorldRect convert stage-local coordinates to world
 * coordinates by adding origin.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace EvenMoreMaps
{
    // These classes are what stage.json deserializes into.

    [Serializable]
    public class StageData
    {
        public int version;
        public string name;
        /// <summary>
        /// These initializers only matter for instances made without Load, which passes the same
        /// defaults to MiniJson.
        /// </summary>
        public float ppu = 64f;
        public float[] origin;
        public float[] camera;
        public float[] cursor;
        public float[] thumbnail;
        public float killY;
        public float[] start1;
        public float[] start2;
        public float[] startZone;
        public float[] goal;
        public float[] cursorSpawn;
        public float[] unlockSpawns;
        public bool graybox;
        public ColliderDef[] colliders;
        public SpriteDef[] sprites;
        public LightDef light;
        public GradientDef gradient;

        public string placement = "camera";
        public float[] outside;
        public Dictionary<string, object> raw;  // the whole file, for things outside the schema

        public static StageData Load(string dir)
        {
            var json = File.ReadAllText(Path.Combine(dir, "stage.json"));
            // A top level that is not a JSON object, such as an array, makes the cast return null,
            // and the load throws.
            var d = MiniJson.Parse(json) as Dictionary<string, object>
                    ?? throw new Exception("stage.json: not an object");
            var s = new StageData
            {
                version = MiniJson.I(d, "version", 0),
                name = MiniJson.S(d, "name", null),
                ppu = MiniJson.F(d, "ppu", 64f),
                origin = MiniJson.FA(d, "origin"),
                camera = MiniJson.FA(d, "camera"),
                cursor = MiniJson.FA(d, "cursor"),
                thumbnail = MiniJson.FA(d, "thumbnail"),
                killY = MiniJson.F(d, "killY", 0f),
                start1 = MiniJson.FA(d, "start1"),
                start2 = MiniJson.FA(d, "start2"),
                startZone = MiniJson.FA(d, "startZone"),
                goal = MiniJson.FA(d, "goal"),
                cursorSpawn = MiniJson.FA(d, "cursorSpawn"),
                unlockSpawns = MiniJson.FA(d, "unlockSpawns"),
                graybox = MiniJson.B(d, "graybox", false),
                placement = MiniJson.S(d, "placement", "camera"),
                outside = MiniJson.FA(d, "outside"),
            };
            // Origin is the only field checked here, because World and WorldRect index origin[0]
            // and origin[1] on every call.
            if (s.origin == null || s.origin.Length != 2) throw new Exception("stage.json: missing origin");

            var cs = new List<ColliderDef>();
            // Each collider gets defaults of mask 0, layer 8, tag Solid and no trigger. Ids are
            // not checked for duplicates, so RectOf later takes the first match.
            foreach (var c in MiniJson.OA(d, "colliders"))
                cs.Add(new ColliderDef
                {
                    id = MiniJson.S(c, "id", null),
                    rect = MiniJson.FA(c, "rect"),
                    mask = MiniJson.I(c, "mask", 0),
                    layer = MiniJson.I(c, "layer", 8),
                    tag = MiniJson.S(c, "tag", "Solid"),
                    trigger = MiniJson.B(c, "trigger", false),
                    debugColor = MiniJson.FA(c, "debugColor"),
                    ice = MiniJson.B(c, "ice", false),
                    drown = MiniJson.S(c, "drown", null),
                });
            s.colliders = cs.ToArray();

            var ss = new List<SpriteDef>();
            foreach (var o in MiniJson.OA(d, "sprites"))
            {
                var sp = new SpriteDef
                {
                    file = MiniJson.S(o, "file", null),
                    pos = MiniJson.FA(o, "pos"),
                    pivot = MiniJson.FA(o, "pivot"),
                    layer = MiniJson.S(o, "layer", "Default"),
                    order = MiniJson.I(o, "order", 0),
                    color = MiniJson.FA(o, "color"),
                    anim = MiniJson.S(o, "anim", null),
                    ppu = MiniJson.F(o, "ppu", 0f),
                    pad = MiniJson.I(o, "pad", 0),
                    rot = MiniJson.F(o, "rot", 0f),
                    scale = MiniJson.FA(o, "scale"),
                    fps = MiniJson.F(o, "fps", 12f),
                    play = MiniJson.S(o, "play", null),
                };
                // File names and pivots are collected in parallel, one pair per frames entry, so
                // framePivots[i] belongs to frameFiles[i]. Whatever FA gives for a missing pivot
                // still takes its slot, which keeps the indices aligned.
                var ff = new List<string>(); var fp = new List<float[]>();
                foreach (var f in MiniJson.OA(o, "frames"))
                {
                    ff.Add(MiniJson.S(f, "file", null));
                    fp.Add(MiniJson.FA(f, "pivot"));
                }
                // Without frames entries, frameFiles and framePivots stay null rather than
                // becoming empty arrays.
                if (ff.Count > 0) { sp.frameFiles = ff.ToArray(); sp.framePivots = fp.ToArray(); }
                ss.Add(sp);
            }
            s.sprites = ss.ToArray();

            var l = MiniJson.O(d, "light");
            // Intensity defaults to -1, the same as LightDef's initializer, and a missing light
            // object leaves light null.
            if (l != null) s.light = new LightDef { color = MiniJson.FA(l, "color"), intensity = MiniJson.F(l, "intensity", -1f) };
            var g = MiniJson.O(d, "gradient");
            // Top and bottom default to 0, and a missing gradient object leaves gradient null.
            if (g != null) s.gradient = new GradientDef { tint = MiniJson.FA(g, "tint"), top = MiniJson.F(g, "top", 0), bottom = MiniJson.F(g, "bottom", 0) };

            // Keys outside the schema stay reachable through raw.
            s.raw = d;
            return s;
        }

        // stage-local -> world
        public Vector2 World(float x, float y) { return new Vector2(x + origin[0], y + origin[1]); }
        /// <summary>
        /// The array needs at least two values, or indexing throws.
        /// </summary>
        public Vector2 World(float[] p) { return World(p[0], p[1]); }
        /// <summary>
        /// The array r is read as minX, minY, maxX, maxY in stage space. For example, origin (10,
        /// -5) and rect [0, 0, 4, 2] give a Rect from (10, -5) to (14, -3), 4 wide and 2 high.
        /// </summary>
        public Rect WorldRect(float[] r) { return Rect.MinMaxRect(r[0] + origin[0], r[1] + origin[1], r[2] + origin[0], r[3] + origin[1]); }
    }

    [Serializable]
    public class ColliderDef
    {
        /// <summary>
        /// The defaults match the values Load passes for a collider entry.
        /// </summary>
        public string id; public float[] rect; public int mask; public int layer = 8; public string tag = "Solid";
        public bool trigger; public float[] debugColor;
        public bool ice;
        public string drown;
    }

    [Serializable]
    public class SpriteDef
    {
        public string file; public float[] pos; public float[] pivot; public string layer = "Default"; public int order;
        public float[] color; public string anim; public float ppu; public int pad; public float rot; public float[] scale;
        // per-frame overrides
        public string[] frameFiles; public float[][] framePivots;
        /// <summary>
        /// Fps of 12 here matches the default Load passes.
        /// </summary>
        public string play;
        public float fps = 12f;
    }

    [Serializable]
    public class LightDef { public float[] color; public float intensity = -1f; }

    [Serializable]
    public class GradientDef { public float[] tint; public float top; public float bottom; }
}
