using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using BepInEx.Logging;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace EvenMoreMaps
{
    // Assembles a playable stage from a StageData file: colliders, decorative
    // sprites with optional frame animation, start/goal/cursor markers, outside
    // masks, graph paper, lighting and the camera setup, reusing the host level's
    // stock components.
    public static class StageBuilder
    {
        public const string RootName = "EvenMoreMaps";

        public static bool Active { get; private set; }
        public static Scene ActiveScene { get; private set; }
        public static CustomMap ActiveMap { get; private set; }
        public static StageData Data { get; private set; }

        // The stage directory of the active map, for hot reload.
        public static string StageDir
        {
            get
            {
                CustomMap map = ActiveMap;
                return map == null ? null : map.Dir;
            }
        }

        // The boundary of the camera for the stage being played, in world space
        public static Rect View
        {
            get
            {
                StageData data = Data;
                // Without stage data this returns an empty rectangle at the origin.
                return data == null ? new Rect() : data.WorldRect(data.camera);
            }
        }

        // The selection rectangle for the stage being played, in world space
        public static Rect PlaceArea
        {
            get
            {
                StageData data = Data;
                if (data == null) return new Rect();
                // When placement is "cursor" and a cursor rectangle is given, that rectangle is
                // used. Otherwise the camera view is used.
                return data.placement == "cursor" && data.cursor != null
                    ? data.WorldRect(data.cursor) : View;
            }
        }

        private static Sprite whiteSprite;
        // Every loaded image, cached across builds and keyed by path and modification
        // time so an edited image still reloads. The whole set is released once no
        // custom map is active, and replaced textures are destroyed as they are refreshed.
        private static readonly Dictionary<string, Texture2D> textures = new Dictionary<string, Texture2D>();
        // The live sprite objects, kept so the previous build's can be destroyed when
        // the map is left or its stage is rebuilt.
        private static readonly List<Sprite> sprites = new List<Sprite>();
        private const double MiB = 1024.0 * 1024.0;

        // The art objects of the stage being played, keyed by their image file and
        // kept in build order.
        public static readonly List<KeyValuePair<string, GameObject>> ArtObjects = new List<KeyValuePair<string, GameObject>>();
        internal static SpriteRenderer DebugBox(Transform parent, Vector2 offset,
        Vector2 size, Color color)
        {
            GameObject box = new GameObject("gb");
            box.transform.SetParent(parent, false);
            box.transform.localPosition = offset;
            box.transform.localScale = new Vector3(size.x, size.y, 1f);
            SpriteRenderer sr = box.AddComponent<SpriteRenderer>();
            sr.sprite = WhiteSprite();
            sr.color = color;
            sr.sortingLayerName = "Effects";
            sr.sortingOrder = 50;
            return sr;
        }
        internal static SpriteRenderer[][] FrameGroups(string prefix)
        {
            // Entries for the same file are grouped together, one group per file, in ordinal file
            // order. A null or empty prefix matches nothing.
            return ArtObjects
                .Where(kv => !string.IsNullOrEmpty(prefix)
                    && kv.Key.StartsWith(prefix, StringComparison.Ordinal) && kv.Value != null)
                .GroupBy(kv => kv.Key, StringComparer.Ordinal)
                .OrderBy(g => g.Key, StringComparer.Ordinal)
                .Select(g => g.Select(kv => kv.Value.GetComponent<SpriteRenderer>())
                    .Where(r => r != null).ToArray())
                .Where(a => a.Length > 0).ToArray();
        }
        internal static SpriteRenderer[] Frames(string prefix)
        {
            // This returns a flat list ordered by file name. Entries with the same file keep their
            // build order, because OrderBy is stable.
            return ArtObjects
                .Where(kv => !string.IsNullOrEmpty(prefix)
                    && kv.Key.StartsWith(prefix, StringComparison.Ordinal) && kv.Value != null)
                .OrderBy(kv => kv.Key, StringComparer.Ordinal)
                .Select(kv => kv.Value.GetComponent<SpriteRenderer>())
                .Where(r => r != null).ToArray();
        }
        // The template geometry of the host scene, captured before anything is changed
        // so every build starts from the same state.
        private static Bounds origCameraBounds;
        private static readonly Dictionary<Transform, Vector3> origMaskPositions = new Dictionary<Transform, Vector3>();
        private static Vector3 origCanvasScale;
        private static Vector3 origCanvasPos;
        private static Vector2 origCanvasSize;

        // The default distance of the outside masks past the stage edges.
        private const float MaskMargin = 1.5f;

        // Builds the active custom map when its host scene loads, and releases the
        // cached art when a scene without a custom map is loaded.
        public static void OnSceneLoaded(Scene scene, LoadSceneMode mode)
        {
            // Active is cleared before anything else so a failed or skipped build leaves the stage
            // inactive, which also makes Rebuild a no-op.
            Active = false;
            CustomMap session = MapSession.Current;
            bool custom = MapRegistry.Enabled.Any(m => m.HostScene == scene.name);
            if (!custom || session == null || !session.IsEnabled || scene.name != session.HostScene)
            {
                // The cache is released only on Single loads. An additive load does not replace
                // the scene that may still be using the art.
                if (mode == LoadSceneMode.Single && textures.Count > 0)
                {
                    var (n, bytes) = ReleaseArt(null);
                    if (Plugin.DevMode.Value) DevTools.Instance.LogLater(3f,
                        () => MemoryReport("no custom map in " + scene.name, n, bytes));
                }
                return;
            }
            try
            {
                ActiveMap = session;
                Level level = FindLevel(scene);
                if (level == null) throw new Exception("no Level component in the host scene");
                // The template is captured before anything is hidden or built, so the original
                // positions are the host scene's own.
                CaptureTemplate(scene, level);
                HideTemplate(scene, level, session);
                ActiveScene = scene;
                Build(scene, level);
                Active = true;
                Plugin.Log.LogInfo(session.Name + " built in scene " + scene.name);
            }
            catch (Exception e)
            {
                Plugin.Log.LogError("Failed to build " + session.Name + ": " + e);
            }
        }

        // Re-reads the level file of the active map and rebuilds the stage in place.
        public static void Rebuild()
        {
            // A rebuild is possible only after a successful build, in a scene that is still
            // loaded.
            if (!Active || !ActiveScene.isLoaded) return;
            try
            {
                Level level = FindLevel(ActiveScene);
                Build(ActiveScene, level);
                StageData data = Data;
                // The camera and cursor bounds are only read when a game starts, so the
                // live ones are reframed directly for immediate feedback.
                GameControl game = LobbyManager.instance != null ? LobbyManager.instance.CurrentGameController : null;
                if (game != null && game.MainCamera != null)
                {
                    game.MainCamera.SetBounds(level.GetCameraBounds());
                    game.MainCamera.SetUnitBuffer(level);
                }
                Rect cursor = data.WorldRect(data.cursor);
                foreach (Cursor c in UnityEngine.Object.FindObjectsOfType<Cursor>())
                    c.SetBounds(new Bounds(cursor.center, new Vector3(cursor.width, cursor.height, 10f)));
                Plugin.Log.LogInfo(ActiveMap.Name + " rebuilt (hot reload)");
            }
            catch (Exception e)
            {
                Plugin.Log.LogError("Rebuild failed: " + e);
            }
        }

        private static Level FindLevel(Scene scene)
        {
            // FindObjectsOfTypeAll also returns inactive objects, so a disabled Level is still
            // found. The scene check excludes other scenes.
            foreach (Level l in Resources.FindObjectsOfTypeAll<Level>())
                if (l.gameObject.scene == scene) return l;
            return null;
        }

        private static GameObject FindRoot(Scene scene, string name)
        {
            foreach (GameObject g in scene.GetRootGameObjects())
                if (g.name == name) return g;
            return null;
        }

        private static void CaptureTemplate(Scene scene, Level level)
        {
            origCameraBounds = level.CameraBounds.bounds;
            origMaskPositions.Clear();
            GameObject masks = FindRoot(scene, "HideOutsideWorld");
            if (masks != null)
                foreach (Transform t in masks.transform)
                    origMaskPositions[t] = t.position;
            GameObject canvasRoot = FindRoot(scene, "GraphPaperHolder_Puzzle_Canvas");
            Transform canvas = canvasRoot != null ? canvasRoot.transform.Find("Canvas") : null;
            if (canvas != null)
            {
                origCanvasScale = canvas.localScale;
                origCanvasPos = canvas.position;
                RectTransform rt = canvas as RectTransform;
                if (rt != null) origCanvasSize = rt.sizeDelta;
            }
        }

        // Switches off the host scene's own art by root name and by path.
        private static void HideTemplate(Scene scene, Level level, CustomMap map)
        {
            foreach (string name in map.HideRoots)
            {
                GameObject g = FindRoot(scene, name);
                if (g != null) g.SetActive(false);
            }
            foreach (string path in map.Hide)
            {
                Transform t = level.transform.Find(path);
                if (t != null) t.gameObject.SetActive(false);
            }
            // Deactivates every child that is not listed as kept.
            foreach (var entry in map.HideChildren)
            {
                Transform t = level.transform.Find(entry.Key);
                if (t == null) continue;
                foreach (Transform child in t)
                    if (Array.IndexOf(entry.Value, child.name) < 0) child.gameObject.SetActive(false);
            }
        }

        private static void Build(Scene scene, Level level)
        {
            // The stage file is read again on every build, which is what lets Rebuild pick up
            // edits.
            StageData data = StageData.Load(StageDir);
            Data = data;
            IceSurface.Reset();
            // Textures from other map folders are released, but this map's textures stay cached,
            // so unchanged images are reused across rebuilds.
            var (freed, freedBytes) = ReleaseArt(StageDir);
            string built = ActiveMap.Name + " built";
            if (Plugin.DevMode.Value) DevTools.Instance.LogLater(3f,
                () => MemoryReport(built, freed, freedBytes));

            Transform old = level.transform.Find(RootName);
            // Destroy takes effect only at the end of the frame, so the old root is deactivated
            // first. This keeps it from showing or colliding alongside the new root built this
            // frame.
            if (old != null) { old.gameObject.SetActive(false); UnityEngine.Object.Destroy(old.gameObject); }
            GameObject root = new GameObject(RootName);
            root.transform.SetParent(level.transform, false);
            root.transform.position = Vector3.zero;

            BuildColliders(data, root.transform);
            BuildSprites(data, root.transform);
            ApplyLevel(data, level);
            ApplyOutsideMasks(scene, data);
            ApplyGraphPaper(scene, data, level);
            ApplyLighting(scene, data, level);
            // The optional effects are loaded guarded, so a failure there does not
            // abort the stage.
            Dictionary<string, object> fx = null;
            // If the effects fail to load, fx stays null and the features are built without them.
            DevTools.Safe(() => fx = StageFx.Load());
            Features.BuildAll(data, root.transform, fx);
        }

        private static void BuildColliders(StageData data, Transform root)
        {
            Transform parent = new GameObject("Colliders").transform;
            parent.SetParent(root, false);
            foreach (ColliderDef def in data.colliders ?? Array.Empty<ColliderDef>())
            {
                Rect r = data.WorldRect(def.rect);
                GameObject go = new GameObject(def.id);
                go.layer = def.layer;
                go.tag = string.IsNullOrEmpty(def.tag) ? "Untagged" : def.tag;
                go.transform.SetParent(parent, false);
                go.transform.position = new Vector3(r.center.x, r.center.y, 0f);
                BoxCollider2D box = go.AddComponent<BoxCollider2D>();
                box.size = r.size;
                box.isTrigger = def.trigger;
                go.AddComponent<CollisionTag>().bitMask = (TagComparer.Tag)def.mask;
                if (def.ice) go.AddComponent<IceSurface>();
                if (!string.IsNullOrEmpty(def.drown))
                    go.AddComponent<DrownComponent>().isLava = def.drown == "lava";
                if (data.graybox && def.debugColor != null && def.debugColor.Length == 4)
                {
                    GameObject g = new GameObject("gb");
                    g.transform.SetParent(go.transform, false);
                    g.transform.localScale = new Vector3(r.width, r.height, 1f);
                    SpriteRenderer sr = g.AddComponent<SpriteRenderer>();
                    sr.sprite = WhiteSprite();
                    sr.color = ToColor(def.debugColor);
                    sr.sortingLayerName = "Default";
                    sr.sortingOrder = -5;
                }
            }
        }

        private static void BuildSprites(StageData data, Transform root)
        {
            Transform parent = new GameObject("Art").transform;
            parent.SetParent(root, false);
            ArtObjects.Clear();
            foreach (SpriteDef def in data.sprites ?? Array.Empty<SpriteDef>())
            {
                Vector2 pivot = def.pivot != null && def.pivot.Length == 2
                    ? new Vector2(def.pivot[0], def.pivot[1]) : Vector2.zero;
                Sprite sprite = LoadSprite(def.file, pivot, def.ppu > 0 ? def.ppu : data.ppu, def.pad);
                if (sprite == null) continue;
                // The child count suffix keeps names distinct when one image is placed more than
                // once.
                GameObject go = new GameObject(Path.GetFileNameWithoutExtension(def.file) + "_" + parent.childCount);
                go.transform.SetParent(parent, false);
                ArtObjects.Add(new KeyValuePair<string, GameObject>(def.file, go));
                Vector2 p = data.World(def.pos);
                go.transform.position = new Vector3(p.x, p.y, 0f);
                if (def.rot != 0) go.transform.rotation = Quaternion.Euler(0f, 0f, def.rot);
                if (def.scale != null && def.scale.Length == 2)
                    go.transform.localScale = new Vector3(def.scale[0], def.scale[1], 1f);
                SpriteRenderer sr = go.AddComponent<SpriteRenderer>();
                sr.sprite = sprite;
                sr.sortingLayerName = def.layer;
                sr.sortingOrder = def.order;
                if (def.color != null && def.color.Length == 4) sr.color = ToColor(def.color);
                if (!string.IsNullOrEmpty(def.anim)) Ambience.Attach(go, def.anim);
                if (def.frameFiles != null)
                {
                    var frames = new List<Sprite>();
                    for (int f = 0; f < def.frameFiles.Length; f++)
                    {
                        // A frame without its own two-value pivot uses the sprite's pivot.
                        Vector2 fp = def.framePivots[f] != null && def.framePivots[f].Length == 2
                            ? new Vector2(def.framePivots[f][0], def.framePivots[f][1]) : pivot;
                        // Frame images are always loaded without padding.
                        Sprite fs = LoadSprite(def.frameFiles[f], fp, def.ppu > 0 ? def.ppu : data.ppu, 0);
                        if (fs != null) frames.Add(fs);
                    }
                    if (frames.Count > 0)
                    {
                        FrameAnim anim = go.AddComponent<FrameAnim>();
                        anim.frames = frames.ToArray();
                        anim.fps = def.fps;
                        anim.flapGlide = def.play == "flapglide";
                    }
                }
            }
        }

        private static void ApplyLevel(StageData data, Level level)
        {
            Vector2 p1 = data.World(data.start1);
            Vector2 p2 = data.World(data.start2);
            Transform spots = level.StartPoint.parent;
            // The whole start group moves with the first start point.
            spots.position = spots.position + (Vector3)(p1 - (Vector2)level.StartPoint.position);
            level.StartPoint.position = p1;
            if (level.StartPoint2 != null) level.StartPoint2.position = p2;
            Rect sz = data.WorldRect(data.startZone);
            Transform zone = spots.Find("StartZone");
            if (zone != null) SetBoxWorld(zone.GetComponent<BoxCollider2D>(), sz);
            // The spectators are spread with 0.5 of inset from each side of the start zone, just
            // above the first start point.
            Spread(level.SpectatorStart, sz.xMin + 0.5f, sz.xMax - 0.5f, p1.y + 0.05f);

            BoxCollider2D goalBox = level.Goal.GetComponent<BoxCollider2D>();
            Vector2 g = data.World(data.goal);
            Vector2 gOff = goalBox != null ? goalBox.offset : new Vector2(1.24f, 1.73f);
            float gHalf = goalBox != null ? goalBox.size.y * 0.5f : 1.45f;
            // The goal is placed so the bottom of its collider sits 0.05 above the stage goal
            // point and its offset x lines up with the point. Without a collider, the fallback
            // offset and half-height are used.
            level.Goal.position = new Vector3(g.x - gOff.x, g.y + 0.05f - (gOff.y - gHalf), level.Goal.position.z);
            Spread(level.SpectatorGoal, g.x - MaskMargin, g.x + MaskMargin, g.y + 0.1f);

            SetBoxWorld(level.CameraBounds as BoxCollider2D, data.WorldRect(data.camera));
            SetBoxWorld(level.CursorBounds as BoxCollider2D, data.WorldRect(data.cursor));
            SetBoxWorld(level.ThumbnailBounds as BoxCollider2D, data.WorldRect(data.thumbnail ?? data.camera));
            // killY is given relative to the stage origin, like the other coordinates. origin[1]
            // converts it to a world y.
            level.MinimumCharacterPosition = data.killY + data.origin[1];
            Rect frame = data.WorldRect(data.cursor);
            // The area is that of the cursor rectangle. For example, a 30 by 20 cursor gives 600.
            level.TotalArea = frame.width * frame.height;
            // All unit buffers are zeroed so the camera and cursor follow the stage's rectangles
            // exactly, with no template padding added.
            level.LevelUnitTopBuffer = 0f;
            level.LevelUnitBottomBuffer = 0f;
            level.LevelUnitLeftBuffer = 0f;
            level.LevelUnitRightBuffer = 0f;
            level.ExtraCursorBounds = 0f;
            if (level.CursorSpawnPoint != null && data.cursorSpawn != null)
                level.CursorSpawnPoint.position = data.World(data.cursorSpawn);
            if (level.UnlockSpawnLocations != null && data.unlockSpawns != null)
                // The unlock spawns are x, y pairs, reused in turn when there are fewer
                // of them than slots.
                for (int k = 0; k < level.UnlockSpawnLocations.Length; k++)
                {
                    // Slot k reads the pair starting at index 2k, wrapping around the array. With
                    // 4 values (2 pairs) and 3 slots, the slots read indices 0, 2 and 0.
                    int i = (k * 2) % data.unlockSpawns.Length;
                    level.UnlockSpawnLocations[k].position =
                        data.World(data.unlockSpawns[i], data.unlockSpawns[i + 1]);
                }
        }

        // Moves the template's outside masks so that they frame the stage's camera
        // instead of the template's.
        private static void ApplyOutsideMasks(Scene scene, StageData data)
        {
            Rect view = data.WorldRect(data.camera);
            // An optional per-axis override of the distance past the camera edges.
            bool overridden = data.outside != null && data.outside.Length == 2;
            float overX = overridden ? data.outside[0] : MaskMargin;
            float overY = overridden ? data.outside[1] : MaskMargin;
            // Each mask is classified by where it sat against the template's camera and
            // placed at the same side of the new one.
            foreach (var kv in origMaskPositions)
            {
                Transform t = kv.Key;
                if (t == null) continue;
                Renderer r = t.GetComponent<Renderer>();
                if (r == null) continue;
                // Each mask is first reset to its captured template position, so the correction is
                // measured from the template layout and repeated rebuilds do not drift.
                t.position = kv.Value;
                Bounds tb = r.bounds;
                Vector3 correction = Vector3.zero;
                // The tests run in this order and the first match wins, so a corner mask that is
                // both below and left of the template camera is moved only vertically. The 0.01
                // slack absorbs float noise at a shared edge. The "above" test allows 5 units of
                // overlap and also requires the mask to reach past the camera's right edge.
                if (tb.max.y <= origCameraBounds.min.y + 0.01f)
                    // Below the camera.
                    correction.y = view.yMin - overY - tb.max.y;
                else if (tb.min.y >= origCameraBounds.max.y - 5f && tb.max.x > origCameraBounds.max.x)
                    // Above the camera.
                    correction.y = view.yMax + overY - tb.min.y;
                else if (tb.max.x <= origCameraBounds.min.x + 0.01f)
                    // Left of the camera.
                    correction.x = view.xMin - overX - tb.max.x;
                else if (tb.min.x >= origCameraBounds.center.x)
                    // Right of the camera.
                    correction.x = view.xMax + overX - tb.min.x;
                else
                    continue;
                t.position = kv.Value + correction;
            }
        }

        // Resizes the graph paper to cover the stage: the canvas is reset to the
        // template's geometry, then grown so the fill covers the cursor area on the
        // template's grid, and the start and goal markers are fitted to the stage.
        private static void ApplyGraphPaper(Scene scene, StageData data, Level level)
        {
            GameObject holderRoot = FindRoot(scene, "GraphPaperHolder_Puzzle_Canvas");
            Transform canvas = holderRoot != null ? holderRoot.transform.Find("Canvas") : null;
            RectTransform rt = canvas as RectTransform;
            RectTransform tile = canvas != null
                ? canvas.Find("Grid/FillTile") as RectTransform : null;
            if (rt == null || tile == null) return;

            // Back to the template's geometry each time, so a rebuild starts clean.
            canvas.localScale = origCanvasScale;
            canvas.position = origCanvasPos;
            rt.sizeDelta = origCanvasSize;

            // The world size of one tile of a sliced fill image, for the log.
            float tileW = 1f, tileH = 1f;
            Image tileImage = tile.GetComponent<Image>();
            if (tileImage != null && tileImage.sprite != null && tileImage.type == Image.Type.Sliced)
            {
                float ppu = tileImage.pixelsPerUnit * tileImage.pixelsPerUnitMultiplier;
                tileW = tileImage.sprite.rect.width / ppu * Mathf.Abs(canvas.lossyScale.x);
                tileH = tileImage.sprite.rect.height / ppu * Mathf.Abs(canvas.lossyScale.y);
            }

            Rect oldFill = WorldRectOf(tile);
            Rect canvasRect = WorldRectOf(rt);
            // The fill is snapped to whole units from the template's fill corner, and
            // the canvas keeps its padding around the fill.
            Rect cursor = data.WorldRect(data.cursor ?? data.camera);
            // The fill keeps the template's fill corner on the whole-unit grid. With oldFill.xMin
            // = 0.3 and cursor.xMin = -4.2, x0 = 0.3 + Floor(-4.49) = -4.7, which sits just
            // outside the cursor. The 0.01 keeps an edge that already lies on the grid from
            // snapping a whole unit further out.
            float x0 = oldFill.xMin + Mathf.Floor(cursor.xMin - oldFill.xMin + 0.01f);
            float y0 = oldFill.yMin + Mathf.Floor(cursor.yMin - oldFill.yMin + 0.01f);
            // The width is rounded up to whole units so the fill reaches at least cursor.xMax.
            // With x0 = -4.7 and cursor.xMax = 5, x1 = -4.7 + Ceil(9.69) = 5.3.
            float x1 = x0 + Mathf.Ceil(cursor.xMax - x0 - 0.01f);
            float y1 = y0 + Mathf.Ceil(cursor.yMax - y0 - 0.01f);
            float paddingL = oldFill.xMin - canvasRect.xMin;
            float paddingB = oldFill.yMin - canvasRect.yMin;
            float paddingR = canvasRect.xMax - oldFill.xMax;
            float paddingT = canvasRect.yMax - oldFill.yMax;
            Rect newCanvas = Rect.MinMaxRect(x0 - paddingL, y0 - paddingB,
                x1 + paddingR, y1 + paddingT);
            Vector3 cs = canvas.lossyScale;
            // sizeDelta is in canvas units, so the world size is divided by the canvas scale. A
            // 20-unit width at a lossy scale of 0.01 gives 2000.
            rt.sizeDelta = new Vector2(newCanvas.width / Mathf.Abs(cs.x), newCanvas.height / Mathf.Abs(cs.y));
            // The position is the canvas pivot, so it is offset from the minimum corner by pivot
            // times size.
            canvas.position = new Vector3(
                newCanvas.xMin + rt.pivot.x * newCanvas.width,
                newCanvas.yMin + rt.pivot.y * newCanvas.height,
                canvas.position.z);

            // Active is still false while a scene's first build runs and true during a hot
            // rebuild, so this diagnostic is logged once per scene load.
            if (!Active)
            {
                Rect fill = WorldRectOf(tile);
                Plugin.Log.LogInfo(string.Format(
                    "Graph paper: image={0} tile={1:0.###}x{2:0.###} ",
                    tileImage != null ? tileImage.type.ToString() : "none", tileW, tileH)
                    + string.Format("old fill={0} new fill={1} (off the block grid by {2:0.###}, ",
                        oldFill, fill, Mathf.Repeat(fill.xMin - oldFill.xMin + 0.5f, 1f) - 0.5f)
                    + string.Format("{0:0.###})", Mathf.Repeat(fill.yMin - oldFill.yMin + 0.5f, 1f) - 0.5f));
            }

            // The start and goal zone markers on the paper.
            Transform grid = canvas.Find("Grid");
            FitMarker(grid != null ? grid.Find("StartZone") : null, data.WorldRect(data.startZone));
            Vector2 g = data.World(data.goal);
            FitMarker(grid != null ? grid.Find("EndZone") : null,
                Rect.MinMaxRect(g.x - MaskMargin, g.y, g.x + MaskMargin, g.y + 3f));
        }

        // Scales and moves a marker so that its sprite covers the target rectangle.
        private static void FitMarker(Transform marker, Rect target)
        {
            if (marker == null) return;
            SpriteRenderer sr = marker.GetComponentInChildren<SpriteRenderer>(true);
            if (sr == null) return;
            Bounds b = sr.bounds;
            // Bounds this small would make the scale factors blow up, so the marker is left as is.
            if (b.size.x < 0.01f || b.size.y < 0.01f) return;
            Vector3 s = marker.localScale;
            marker.localScale = new Vector3(
                s.x * target.width / b.size.x, s.y * target.height / b.size.y, s.z);
            // The bounds are read again after scaling, because scaling about the marker's pivot
            // moves the sprite's centre.
            b = sr.bounds;
            marker.position += new Vector3(target.center.x - b.center.x, target.center.y - b.center.y, 0f);
        }

        // Applies the stage's light color and intensity to the host light, and its
        // gradient tint and extents to the scene's light gradients.
        private static void ApplyLighting(Scene scene, StageData data, Level level)
        {
            Transform path = string.IsNullOrEmpty(ActiveMap.LightPath) ? null : level.transform.Find(ActiveMap.LightPath);
            Light bulb = path != null ? path.GetComponent<Light>() : null;
            if (bulb != null)
            {
                if (!Active)
                    Plugin.Log.LogInfo(string.Format("Host light: type={0} color={1} intensity={2} rot={3}",
                        bulb.type, bulb.color, bulb.intensity, path.eulerAngles));
                // At least three components are needed. Alpha defaults to 1.
                if (data.light?.color != null && data.light.color.Length >= 3)
                    bulb.color = ToColor(data.light.color);
                // A negative intensity leaves the host value unchanged.
                if (data.light != null && data.light.intensity >= 0)
                    bulb.intensity = data.light.intensity;
            }
            if (data.gradient?.tint != null)
                foreach (LightGradientControl lg in UnityEngine.Object.FindObjectsOfType<LightGradientControl>())
                {
                    // Only gradients in this scene are changed, because FindObjectsOfType can
                    // return objects from other loaded scenes.
                    if (lg.gameObject.scene != scene) continue;
                    lg.lightGradientTint = ToColor(data.gradient.tint);
                    lg.GradientTop.position = new Vector3(lg.GradientTop.position.x, data.gradient.top + data.origin[1], 0f);
                    lg.GradientBottom.position = new Vector3(lg.GradientBottom.position.x, data.gradient.bottom + data.origin[1], 0f);
                    lg.SetAllmaterials();
                }
        }

        private static void Spread(Transform[] points, float x0, float x1, float y)
        {
            if (points == null || points.Length == 0) return;
            for (int i = 0; i < points.Length; i++)
            {
                if (points[i] == null) continue;
                // The points are spaced evenly from x0 to x1 inclusive, and a single point is
                // centred. For example, 3 points over 0..10 land at 0, 5 and 10.
                float t = points.Length == 1 ? 0.5f : (float)i / (points.Length - 1);
                points[i].position = new Vector3(Mathf.Lerp(x0, x1, t), y, points[i].position.z);
            }
        }

        // Sets a collider's world extents while leaving its own transform untouched,
        // converting for objects that are scaled themselves.
        public static void SetBoxWorld(BoxCollider2D box, Rect r)
        {
            if (box == null) return;
            Transform t = box.transform;
            Vector3 s = t.lossyScale;
            // The offset is local, so the world delta is divided by the signed scale, while the
            // size uses the absolute scale. At lossyScale.x = 2, a 6-wide rectangle whose centre
            // lies 4 right of the transform gives offset 2 and size 3.
            box.offset = new Vector2((r.center.x - t.position.x) / s.x, (r.center.y - t.position.y) / s.y);
            box.size = new Vector2(r.width / Mathf.Abs(s.x), r.height / Mathf.Abs(s.y));
        }

        private static Rect WorldRectOf(RectTransform rt)
        {
            Vector3[] corners = new Vector3[4];
            rt.GetWorldCorners(corners);
            // Corners 0 and 2 are opposite corners. Min and max keep the rectangle valid under
            // negative scale.
            float minX = Mathf.Min(corners[0].x, corners[2].x);
            float maxX = Mathf.Max(corners[0].x, corners[2].x);
            float minY = Mathf.Min(corners[0].y, corners[2].y);
            float maxY = Mathf.Max(corners[0].y, corners[2].y);
            return Rect.MinMaxRect(minX, minY, maxX, maxY);
        }

        public static Color ToColor(float[] c)
        {
            return new Color(c[0], c[1], c[2], c.Length > 3 ? c[3] : 1f);
        }

        public static Sprite WhiteSprite()
        {
            if (whiteSprite != null) return whiteSprite;
            Texture2D tex = new Texture2D(4, 4, TextureFormat.RGBA32, false);
            Color32[] px = new Color32[16];
            for (int i = 0; i < 16; i++) px[i] = new Color32(255, 255, 255, 255);
            tex.SetPixels32(px);
            tex.Apply();
            // Four pixels at 4 pixels per unit make a 1x1 unit sprite, so a localScale equal to a
            // rectangle's size covers that rectangle.
            whiteSprite = Sprite.Create(tex, new Rect(0, 0, 4, 4), new Vector2(0.5f, 0.5f), 4f);
            return whiteSprite;
        }

        // Loads an image from the map folder as a sprite, caching the texture so
        // sprites that reuse the same image share one copy.
        public static Sprite LoadSprite(string file, Vector2 pivot, float ppu, int pad = 0, bool unitWide = false)
        {
            string path = Path.Combine(StageDir, file);
            if (!File.Exists(path))
            {
                Plugin.Log.LogWarning("Missing sprite file " + path);
                return null;
            }
            // Keyed by path and modification time, so an image edited since a cached build
            // decoded it reloads instead of showing the stale texture.
            string key = path + "|" + File.GetLastWriteTimeUtc(path).Ticks;
            Texture2D tex;
            if (!textures.TryGetValue(key, out tex))
            {
                // LoadImage replaces the format and the dimensions.
                tex = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                ImageConversion.LoadImage(tex, File.ReadAllBytes(path), true);
                tex.wrapMode = TextureWrapMode.Clamp;
                tex.filterMode = FilterMode.Bilinear;
                tex.name = "EMM_" + Path.GetFileNameWithoutExtension(file);
                // Destroy what this path held at its previous modification time, so a live
                // edit replaces the texture rather than accumulating one per save.
                var stale = new List<string>();
                foreach (string k in textures.Keys)
                    if (k.StartsWith(path + "|")) stale.Add(k);
                foreach (string k in stale) { UnityEngine.Object.Destroy(textures[k]); textures.Remove(k); }
                textures[key] = tex;
            }
            // The pad is trimmed from every edge of the image.
            Rect r = new Rect(pad, pad, tex.width - pad * 2, tex.height - pad * 2);
            // A unit-wide sprite is one world unit across, whatever its pixel width.
            Sprite s = Sprite.Create(tex, r, pivot, unitWide ? r.width : ppu, 0, SpriteMeshType.FullRect);
            sprites.Add(s);
            return s;
        }

        // Destroys the previous build's sprite objects, and then every cached texture
        // outside keepDir. The released count and byte total go to the dev report.
        private static (int freed, long bytes) ReleaseArt(string keepDir)
        {
            // Sprites reference the cached textures, so the previous build's sprites are destroyed
            // first, and always, even when their textures are kept.
            foreach (Sprite s in sprites)
                if (s != null) UnityEngine.Object.Destroy(s);
            sprites.Clear();
            // The separator is appended so that a sibling folder sharing a name prefix (Map1
            // against Map10) is not treated as kept. A null keepDir releases every cached texture.
            string keep = keepDir == null ? null
                : keepDir.TrimEnd('/', '\\') + Path.DirectorySeparatorChar;
            var doomed = new List<string>();
            foreach (string k in textures.Keys)
                if (keep == null || !k.StartsWith(keep, StringComparison.Ordinal)) doomed.Add(k);
            long bytes = 0;
            foreach (string k in doomed)
            {
                Texture2D tx = textures[k];
                if (tx != null)
                {
                    // This is an estimate at 4 bytes per pixel for RGBA32. For example, 1024x1024
                    // is 4 MiB.
                    bytes += 4L * tx.width * tx.height;
                    UnityEngine.Object.Destroy(tx);
                }
                textures.Remove(k);
            }
            return (doomed.Count, bytes);
        }

        // What the image cache holds after a build or a release, for checking by hand
        // that switching maps does not keep one alive per map visited.
        private static string MemoryReport(string what, int freed, long freedBytes)
        {
            long held = 0;
            foreach (Texture2D t in textures.Values)
                if (t != null) held += 4L * t.width * t.height;
            return string.Format("memory ({0}): {1} map images held ({2:F0} MiB decoded), {3} freed "
                    + "({4:F0} MiB, other maps or the last build), {5} sprites",
                    what, textures.Count, held / MiB, freed, freedBytes / MiB, sprites.Count);
        }
    }
}
