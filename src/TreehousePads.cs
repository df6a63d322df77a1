/*
 * Places two linked teleporter pads in the Treehouse lobby, cloned from the game's teleporter
 * prefab. Build reads the first pad's position from the pads entry of MapTree's layout and puts
 * the second pad tree.Dx further along x. It creates both through TreehousePad.Create with
 * optional painting sprites and makes each pad the other's Partner. Art caches painting textures
 * by file name, reading them from the dev folder in dev mode and from an embedded resource
 * otherwise.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.Networking;

namespace EvenMoreMaps
{
    public static class TreehousePads
    {
        static readonly Dictionary<string, Texture2D> textures = new Dictionary<string, Texture2D>();
        static readonly Dictionary<string, DateTime> stamps = new Dictionary<string, DateTime>();

        // The placement comes from the "pads" entry of the MapTree layout.
        public static void Build(Scene scene, MapTree.Result tree)
        {
            var a = MapTree.Layout;
            var pads = a != null ? MiniJson.O(a, "pads") : null;
            var at = pads != null ? MiniJson.FA(pads, "at") : null;
            // Without a two-number at value, no pads are built. For example, at [10, 2] with Dx 40
            // gives pads at (10, 2) and (50, 2).
            if (at == null || at.Length != 2) return;
            var pos = new[] { new Vector2(at[0], at[1]), new Vector2(at[0] + tree.Dx, at[1]) };

            var donor = PlaceableMetadataList.Instance?.teleporterPrefabMetadata?.GetComponent<Teleporter>();
            if (donor == null) { Plugin.Log.LogWarning("Treehouse: no teleporter prefab to copy - no teleporters to the custom maps tree"); return; }
            // The first art entry paints the first pad and the second paints the other. A missing
            // entry passes null, and Art then returns null.
            var artList = MiniJson.OA(pads, "art").ToList();
            var active = TreehousePad.Create(scene, donor, pos[0], pads, "EvenMoreMaps_Pad_Treehouse", Art(artList.ElementAtOrDefault(0)));
            var maps = TreehousePad.Create(scene, donor, pos[1], pads, "EvenMoreMaps_Pad_Maps", Art(artList.ElementAtOrDefault(1)));
            // If either pad could not be created, no Partner is set on either one.
            if (active == null || maps == null) return;
            active.Partner = maps;
            maps.Partner = active;
            Plugin.Log.LogInfo($"Treehouse: teleporters at {pos[0]} and {pos[1]}");
        }

        // The pad's painting: from the dev folder in dev mode (reloaded when it changes), else embedded in the DLL.
        static Sprite Art(Dictionary<string, object> art)
        {
            var name = art != null ? MiniJson.S(art, "file", null) : null;
            if (string.IsNullOrEmpty(name)) return null;
            try
            {
                var dev = Path.Combine(Plugin.DevDir, name);
                textures.TryGetValue(name, out var tex);
                byte[] bytes = null;
                if (Plugin.DevMode.Value && File.Exists(dev))
                {
                    var stamp = File.GetLastWriteTimeUtc(dev);
                    // In dev mode, the dev file is read again when nothing is cached, no stamp is
                    // stored, or the stamp differs.
                    if (tex == null || !stamps.TryGetValue(name, out var seen) || seen != stamp)
                    { stamps[name] = stamp; bytes = File.ReadAllBytes(dev); }
                }
                else if (tex == null)
                {
                    // Outside dev mode, or when the dev file is missing, the resource named
                    // exactly by file is read once, and later calls reuse the cached texture.
                    using (var stream = typeof(TreehousePads).Assembly.GetManifestResourceStream(name))
                    {
                        if (stream == null) { Plugin.Log.LogWarning($"Treehouse: no {name} in the DLL"); return null; }
                        var ms = new MemoryStream();
                        stream.CopyTo(ms);
                        bytes = ms.ToArray();
                    }
                }
                // Bytes stays null when the cache is current, so the cached texture is reused as
                // it is.
                if (bytes != null)
                {
                    if (tex != null) UnityEngine.Object.Destroy(tex);
                    // The texture has mipmaps and uses trilinear filtering. Apply(true, true)
                    // builds the mipmaps and then makes the texture non-readable.
                    tex = new Texture2D(2, 2, TextureFormat.RGBA32, true) { name = "EMM_" + name };
                    ImageConversion.LoadImage(tex, bytes, false);
                    tex.wrapMode = TextureWrapMode.Clamp;
                    tex.filterMode = FilterMode.Trilinear;
                    tex.Apply(true, true);
                    textures[name] = tex;
                }

                // A new Sprite is made on every call, even from a cached texture. The pivot
                // defaults to the centre and ppu to 64.
                var pivot = MiniJson.FA(art, "pivot");
                return Sprite.Create(tex, new Rect(0, 0, tex.width, tex.height),
                    pivot != null && pivot.Length == 2 ? new Vector2(pivot[0], pivot[1]) : new Vector2(0.5f, 0.5f),
                    MiniJson.F(art, "ppu", 64f));
            }
            catch (Exception e)
            {
                // On any failure the pad gets no painting sprite, and null is returned.
                Plugin.Log.LogWarning($"Treehouse: teleporter painting {name} failed - the stock frame stands there: {e.Message}");
                return null;
            }
        }
    }
}
