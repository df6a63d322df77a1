/*
 * Builds doors for the custom maps in the Treehouse lobby each time that scene loads.
 * OnSceneLoaded clears the map session and gets one spot per enabled map from MapTree. For each
 * map it clones a stock LevelPortal that targets the map's host level and places the clone on its
 * spot. It then builds the teleporter pads and starts a coroutine that relabels the doors a little
 * later. Each clone carries a CustomMapDoor, which excludes it from donor and label-color lookups
 * and tells Skin its map. Sign textures are cached by map id and reloaded when the PNG's write
 * time changes.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.Networking;

namespace EvenMoreMaps
{
    /// <summary>
    /// Added to each cloned door. Skin reads its map here, and its presence keeps the clone from
    /// being chosen as a donor or as a stock label.
    /// </summary>
    public class CustomMapDoor : MonoBehaviour
    {
        public CustomMap Map;
    }

    // The doors are copies of a stock level door, created after the lobby is loaded.
    public static class TreehouseDoors
    {
        public const string Scene = "TreeHouseLobby";
        /// <summary>
        /// A map with Index i gets PortalID 1000 + i, for example 1003 for index 3, cast into the
        /// game's PortalID enum.
        /// </summary>
        const int PortalIdBase = 1000;
        // loaded sign textures by map id, with the file time they were read at
        static readonly Dictionary<string, Texture2D> signs = new Dictionary<string, Texture2D>();
        /// <summary>
        /// This holds the write time each cached sign was read at; when it equals the file's
        /// current time, the cache is reused.
        /// </summary>
        static readonly Dictionary<string, DateTime> signStamps = new Dictionary<string, DateTime>();

        public static void OnSceneLoaded(Scene scene, MonoBehaviour runner)
        {
            if (scene.name != Scene) return;
            MapSession.Clear();  // every load of the lobby - including the return from a custom level
            var maps = MapRegistry.Enabled.ToList();
            // With no enabled maps, nothing is built, not even the pads.
            if (maps.Count == 0) return;

            MapTree.Result tree;
            // An exception or a null tree stops the whole method here, so neither doors nor pads
            // are built.
            try { tree = MapTree.Build(scene, maps.Count); }
            catch (Exception e) { Plugin.Log.LogError($"Custom maps tree failed: {e}"); return; }
            if (tree == null) return;

            var doors = new List<LevelPortal>();
            // Spot i goes to the i-th enabled map, so the tree must hold at least maps.Count
            // spots, the count passed to Build.
            for (int i = 0; i < maps.Count; i++)
            {
                var map = maps[i];
                try
                {
                    var donor = FindDonor(scene, map.HostLevel);
                    if (donor == null)
                    {
                        Plugin.Log.LogWarning($"No {map.HostLevel} door in the Treehouse to copy for {map.Name}");
                        // A missing donor skips only this map, and its spot stays empty.
                        continue;
                    }
                    doors.Add(CreateDoor(scene, donor, map, tree.Spots[i]));
                }
                catch (Exception e) { Plugin.Log.LogError($"Door for {map.Name} failed: {e}"); }
            }

            DevTools.Safe(() => TreehousePads.Build(scene, tree));  // independent of doors: the pair stands either way
            // The coroutine needs a MonoBehaviour to run on, so the caller's runner is used.
            if (doors.Count > 0) runner.StartCoroutine(SkinLater(doors));
        }

        static LevelPortal FindDonor(Scene scene, GameState.LevelName level)
        {
            // FindObjectsOfTypeAll also returns inactive objects and assets, so the scene check
            // limits the search to this lobby. CustomLevelPortal instances and earlier clones are
            // excluded.
            return Resources.FindObjectsOfTypeAll<LevelPortal>().FirstOrDefault(p =>
                p.gameObject.scene == scene && p.TargetLevel == level &&
                !(p is CustomLevelPortal) && p.GetComponent<CustomMapDoor>() == null);
        }

        static LevelPortal CreateDoor(Scene scene, LevelPortal donor, CustomMap map, Vector2 pos)
        {
            var go = UnityEngine.Object.Instantiate(donor.gameObject);
            // Instantiate places the copy in the active scene, so it is moved explicitly into the
            // lobby scene.
            SceneManager.MoveGameObjectToScene(go, scene);
            go.name = "EvenMoreMaps_Door_" + map.Id;
            go.transform.position = new Vector3(pos.x, pos.y, donor.transform.position.z);
            // The clone has no parent, so setting its local scale to the donor's world scale keeps
            // the same size even if the donor sits under a scaled parent.
            go.transform.localScale = donor.transform.lossyScale;

            // a copied scene object still carries the donor's scene id, so this would refuse to spawn online
            ClearSceneIds(go);

            var portal = go.GetComponent<LevelPortal>();
            portal.TargetLevel = map.HostLevel;
            portal.PortalID = (GameState.PortalID)(PortalIdBase + map.Index);
            portal.neverNew = true;
            if (portal.NewSign != null) portal.NewSign.SetActive(false);

            var door = go.AddComponent<CustomMapDoor>();
            door.Map = map;

            // remove the level's title labels so the map name is shown instead
            foreach (var label in go.GetComponentsInChildren<TabletTextLabel>(true))
                UnityEngine.Object.DestroyImmediate(label);

            // The donor may have been inactive, since the search includes inactive portals, so the
            // clone is activated only after its setup is done.
            go.SetActive(true);
            Plugin.Log.LogInfo($"Treehouse door for {map.Name} at {pos}");
            return portal;
        }

        static void ClearSceneIds(GameObject go)
        {
            // The private field is reached by reflection, and if it is not found, f is null and
            // the loop changes nothing.
            var f = typeof(NetworkIdentity).GetField("m_SceneId", BindingFlags.NonPublic | BindingFlags.Instance);
            foreach (var id in go.GetComponentsInChildren<NetworkIdentity>(true))
                f?.SetValue(id, Activator.CreateInstance(f.FieldType));
        }

        // after the scene starts, some controller resets the doors' labels back to the level names
        static IEnumerator SkinLater(List<LevelPortal> doors)
        {
            // The coroutine waits two frames, applies Skin to every door, then waits one real-time
            // second and applies it again. The real-time wait still runs when timeScale is zero.
            yield return null;
            yield return null;
            foreach (var d in doors) DevTools.Safe(() => Skin(d));
            yield return new WaitForSecondsRealtime(1f);
            foreach (var d in doors) DevTools.Safe(() => Skin(d));
        }

        static void Skin(LevelPortal door)
        {
            if (door == null) return;
            // This throws on a portal without CustomMapDoor, so only doors made by CreateDoor may
            // be passed in.
            var map = door.GetComponent<CustomMapDoor>().Map;

            var sr = door.transform.Find("Sign")?.GetComponent<SpriteRenderer>();
            var tex = SignTexture(map);
            // The sprite is rebuilt only when the sign has a sprite and shows a different texture,
            // so repeated passes keep the sprite they already made.
            if (sr != null && sr.sprite != null && tex != null && sr.sprite.texture != tex)
            {
                var old = sr.sprite;
                // Size is the old sprite's width in world units, and dividing the new width by it
                // keeps that width. For example, 128 px at 64 ppu is 2 units, so a 512 px sign
                // gets 256 ppu and still spans 2 units.
                var size = old.rect.width / old.pixelsPerUnit;
                // pivot as a fraction of the rect, as Sprite.Create expects it
                var pivot = new Vector2(old.pivot.x / old.rect.width, old.pivot.y / old.rect.height);
                var sprite = Sprite.Create(tex, new Rect(0, 0, tex.width, tex.height), pivot, tex.width / size);
                sprite.name = "EMM_sign_" + map.Id;
                sr.sprite = sprite;
            }

            var label = door.transform.Find("Canvas/Text");
            if (label != null)
            {
                foreach (var c in label.GetComponents<MonoBehaviour>())
                    if (c.GetType().Name == "Localize") c.enabled = false;  // map text is verbatim, not a key
                var text = label.GetComponent<UnityEngine.UI.Text>();
                if (text != null)
                {
                    text.text = map.Name;
                    // A LabelColor with at least three components is used; otherwise the label
                    // takes a stock door's label color.
                    text.color = map.LabelColor != null && map.LabelColor.Length >= 3
                        ? StageBuilder.ToColor(map.LabelColor) : StockLabelColor();
                }
            }
        }

        static Color StockLabelColor()
        {
            // FindObjectsOfType sees only active objects. Custom doors and labels with
            // TabletTextLabel are skipped, the first remaining Text color wins, and the fallback
            // is black.
            foreach (var d in UnityEngine.Object.FindObjectsOfType<LevelPortal>())
            {
                if (d.GetComponent<CustomMapDoor>() != null) continue;
                var lab = d.transform.Find("Canvas/Text");
                if (lab == null || lab.GetComponent<TabletTextLabel>() != null) continue;
                var txt = lab.GetComponent<UnityEngine.UI.Text>();
                if (txt != null) return txt.color;
            }
            return Color.black;
        }

        // the map's own portal_sign.png, reloaded when it changes on disk
        static Texture2D SignTexture(CustomMap map)
        {
            var file = Path.Combine(map.Dir, "portal_sign.png");
            signs.TryGetValue(map.Id, out var tex);
            // Without the file on disk, any texture cached earlier is still returned, or null if
            // there is none.
            if (!File.Exists(file)) return tex;
            var stamp = File.GetLastWriteTimeUtc(file);
            if (tex != null && signStamps.TryGetValue(map.Id, out var seen) && seen == stamp) return tex;
            // Destroying the old texture makes Skin see a different texture on its next pass, so
            // it builds a new sprite.
            if (tex != null) UnityEngine.Object.Destroy(tex);
            // LoadImage resizes the 2x2 texture to the PNG's dimensions, and this texture has no
            // mipmaps.
            tex = new Texture2D(2, 2, TextureFormat.RGBA32, false);
            ImageConversion.LoadImage(tex, File.ReadAllBytes(file));
            tex.wrapMode = TextureWrapMode.Clamp;
            tex.name = "EMM_sign_" + map.Id;
            signs[map.Id] = tex;
            signStamps[map.Id] = stamp;
            return tex;
        }
    }
}
