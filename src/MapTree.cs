using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace EvenMoreMaps
{
    // The custom maps tree: a copy of the stock Treehouse tree standing `dx` to its right, with a
    // spot for each custom door. Its layout is maptree.json, embedded in the plugin.
    public static class MapTree
    {
        public class Result
        {
            public Vector2[] Spots;
            public float Dx;
        }

        static Dictionary<string, object> layout;
        public static Dictionary<string, object> Layout
        {
            get
            {
                if (layout != null) return layout;
                // Parsed once and cached, as Features.Spec reads features.json.
                using (Stream s = typeof(MapTree).Assembly.GetManifestResourceStream("maptree.json"))
                using (StreamReader r = new StreamReader(s))
                    layout = MiniJson.Parse(r.ReadToEnd()) as Dictionary<string, object> ?? new Dictionary<string, object>();
                return layout;
            }
        }

        public static Result Build(Scene scene, int count)
        {
            var a = Layout;
            var doors = MiniJson.O(a, "doors");
            if (doors == null) { Plugin.Log.LogWarning("Treehouse: maptree.json has no doors - no custom maps tree"); return null; }
            float dx = MiniJson.F(a, "dx", 0f);

            foreach (string name in MiniJson.SA(a, "copy"))
            {
                GameObject source = scene.GetRootGameObjects().FirstOrDefault(g => g.name == name);
                if (source == null) { Plugin.Log.LogWarning("Treehouse: no " + name + " in the lobby to copy"); continue; }
                GameObject copy = Object.Instantiate(source);
                SceneManager.MoveGameObjectToScene(copy, scene);
                copy.name = "EvenMoreMaps_Tree_" + name;
                copy.transform.position = source.transform.position + new Vector3(dx, 0f, 0f);
                // The stock tree's material and colour change with the lobby's light, so each copied
                // sprite follows its original rather than keeping the colour it was copied with.
                SpriteRenderer[] from = source.GetComponentsInChildren<SpriteRenderer>(true);
                SpriteRenderer[] to = copy.GetComponentsInChildren<SpriteRenderer>(true);
                for (int i = 0; i < from.Length && i < to.Length; i++) TreeColour.Follow(to[i], from[i]);
            }

            // Rows of perRow doors from `at`, `step` apart, shifted onto the copy.
            float[] at = MiniJson.FA(doors, "at"), step = MiniJson.FA(doors, "step");
            int perRow = MiniJson.I(doors, "perRow", 1);
            var spots = new Vector2[count];
            for (int i = 0; i < count; i++)
                spots[i] = new Vector2(at[0] + dx + (i % perRow) * step[0], at[1] + (i / perRow) * step[1]);
            return new Result { Spots = spots, Dx = dx };
        }
    }
}
