using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace EvenMoreMaps
{
    // A level's extra parts, each built from its own key in stage.json or fx.json.
    public abstract class Feature
    {
        public abstract string Key { get; }
        public abstract void Build(object cfg, FeatureContext ctx);
    }

    // A feature whose settings are one object: "lava": { ... }.
    public abstract class ObjectFeature : Feature
    {
        protected abstract void Build(Dictionary<string, object> d, FeatureContext ctx);
        public override void Build(object cfg, FeatureContext ctx)
        {
            // Settings that are not an object are ignored.
            Dictionary<string, object> d = cfg as Dictionary<string, object>;
            if (d != null) Build(d, ctx);
        }
    }

    // A feature that can have any number of things: "floating": [ {...}, {...} ]. Read defensively, one
    // bad entry doesn't take the rest down.
    public abstract class ListFeature : Feature
    {
        protected abstract void BuildItem(Dictionary<string, object> d, FeatureContext ctx);
        public override void Build(object cfg, FeatureContext ctx)
        {
            List<object> l = cfg as List<object>;
            if (l == null) return;
            foreach (object o in l)
            {
                Dictionary<string, object> d = o as Dictionary<string, object>;
                // DevTools.Safe wraps each entry, so one broken entry doesn't stop the rest of the
                // list from being built.
                if (d != null) DevTools.Safe(() => BuildItem(d, ctx));
            }
        }
    }

    // The features the plugin knows. Their defaults and nested setting names are read from
    // features.json, which is embedded in the plugin.
    public static class Features
    {
        public static readonly Feature[] All = new Feature[]
        {
            new PressFeature(),
            new SyncFramesFeature(),
            new SwayFeature(),
            new VesselsFeature(),
            new ZapFeature(),
            new ConveyorsFeature(),
            new RisingFeature(),
            new AmbientFeature(),
            new SplashFeature(),
            new ShapesFeature(),
            new GearsFeature(),
            new SpinFeature(),
            new MusicStateFeature(),
            new SweepFeature(),
        };

        // Stage settings - read by the scene builder, placement and light, not by Features.All, so they
        // live in their own list or every one of those keys would be logged as unknown on every level.
        static readonly HashSet<string> StageKeys = new HashSet<string>
        {
            "version", "name", "map", "host", "ppu", "origin", "camera", "cursor", "thumbnail", "killY",
            "start1", "start2", "startZone", "goal", "cursorSpawn", "unlockSpawns", "graybox", "colliders",
            "sprites", "sortingOrder", "light", "gradient", "placement", "outside"
        };

        // One entry per feature in features.json: its "defaults", and under "with" the names of the
        // settings it reads besides its own key.
        static Dictionary<string, object> spec;
        static Dictionary<string, object> Spec
        {
            get
            {
                if (spec != null) return spec;
                // The spec is parsed once and cached; when the resource doesn't parse to an object
                // it becomes empty, so every feature simply runs without defaults.
                using (System.IO.Stream s = typeof(Features).Assembly.GetManifestResourceStream("features.json"))
                using (System.IO.StreamReader r = new System.IO.StreamReader(s))
                    spec = MiniJson.Parse(r.ReadToEnd()) as Dictionary<string, object> ?? new Dictionary<string, object>();
                return spec;
            }
        }

        static Dictionary<string, object> SpecOf(string key) { return MiniJson.O(Spec, key) ?? new Dictionary<string, object>(); }

        // The given settings laid over the defaults: a list copies the defaults onto each entry, an object
        // takes its own values on top of them, so nothing given here is ever clobbered.
        public static object Merged(string key, object given)
        {
            Dictionary<string, object> d = MiniJson.O(SpecOf(key), "defaults");
            if (d == null) return given;
            Dictionary<string, object> d1 = given as Dictionary<string, object>;
            if (d1 != null) return Merge(d, d1);
            List<object> l = given as List<object>;
            // Each object entry in a list is merged with the same defaults; entries that are not
            // objects are passed through unchanged.
            if (l != null) return l.Select(o => { Dictionary<string, object> d2 = o as Dictionary<string, object>; return d2 == null ? o : Merge(d, d2); }).ToList();
            return given;
        }

        // A key's defaults underneath a key's given values, with an object's nested sub-objects combined
        // the same way, so a nested setting keeps every default value it doesn't name.
        static Dictionary<string, object> Merge(Dictionary<string, object> d, Dictionary<string, object> g)
        {
            Dictionary<string, object> o = new Dictionary<string, object>(d);
            // Given values replace the defaults at the top level.
            foreach (KeyValuePair<string, object> kv in g) o[kv.Key] = kv.Value;
            // This second pass merges sub-objects one level deep, so a nested setting keeps the
            // defaults it doesn't name; deeper levels are not merged.
            foreach (KeyValuePair<string, object> kv in d)
            {
                Dictionary<string, object> dv = kv.Value as Dictionary<string, object>;
                if (dv == null) continue;
                Dictionary<string, object> sub = new Dictionary<string, object>(dv);
                Dictionary<string, object> gv = MiniJson.O(g, kv.Key);
                // A given value that is not an object, such as null, stays as given.
                if (gv == null && g.ContainsKey(kv.Key)) continue;
                if (gv != null) foreach (KeyValuePair<string, object> x in gv) sub[x.Key] = x.Value;
                o[kv.Key] = sub;
            }
            return o;
        }

        // stage.json first, then fx.json: a feature present in stage.json is never also built from fx.json,
        // so a stage can carry its own effect objects while the generated fx.json keeps working.
        public static void BuildAll(StageData data, Transform root, Dictionary<string, object> fx)
        {
            Dictionary<string, object> stage = data.raw ?? new Dictionary<string, object>();
            FeatureContext ctx = new FeatureContext { Data = data, Root = root, Colliders = root.Find("Colliders") };
            foreach (Feature f in All)
            {
                // stage.json wins whenever it has the key at all, even when fx.json also has it.
                Dictionary<string, object> src = stage.ContainsKey(f.Key) ? stage : fx != null && fx.ContainsKey(f.Key) ? fx : null;
                // A key present with a null value builds nothing.
                if (src == null || src[f.Key] == null) continue;
                ctx.Source = src;
                object cfg = Merged(f.Key, src[f.Key]);
                DevTools.Safe(() => f.Build(cfg, ctx));
            }

            // Report keys in either file that nothing reads - most likely a typo.
            HashSet<string> known = new HashSet<string>(All.Select(f => f.Key));
            // A setting a feature reads besides its own key isn't unknown.
            foreach (Feature f in All) foreach (string k in MiniJson.SA(SpecOf(f.Key), "with")) known.Add(k);
            foreach (string k in stage.Keys.Where(k => !known.Contains(k) && !StageKeys.Contains(k)))
                Plugin.Log.LogWarning("stage.json '" + k + "': not a feature or setting the plugin knows - ignored");
            if (fx == null) return;
            foreach (string k in fx.Keys.Where(k => !known.Contains(k)))
                Plugin.Log.LogWarning("fx.json '" + k + "': not a feature the plugin knows - ignored");
            // Reading ctx.Fx here creates an empty Fx object when no feature made one.
            Plugin.Log.LogInfo(string.Format("fx.json: {0} effect object(s)", ctx.Fx.childCount));
        }
    }
}
