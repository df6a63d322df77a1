using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Controller;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.SceneManagement;

namespace EvenMoreMaps
{
    // Ambience: per-object visual life, simple by design. Kinds:
    //   flicker      torch / lamp brightness
    //   bob          gentle vertical bob
    //   sway         slow sway
    //   spin[:deg/s] slow spin
    //   pulse        opacity pulse
    //   cloud        slow horizontal drift
    //   flutter      butterfly wings and drift
    //   fly          birds crossing the stage with occasional wing beats
    //   flow         water drifting downstream
    //   glide        leaves drifting across
    //   mist         slow fog sway and opacity
    //   fall         leaves gently falling
    //   scroll       endless horizontal scroll (waves, ripples)
    //   swim         fish swimming in place
    //   ember        sparks rising and fading
    //   steam        steam rising from a geyser and dissipating
    //   twinkle      night sparkles fading in and out with a star burst
    //   drip         periodic water drops accelerating downward
    //   drift        dust, pollen, snow set gently drifting
    // Attach takes the kind with an optional parameter after a colon, e.g.
    // "flicker", "spin:20", "fall", "scroll", "ember".
    public class Ambience : MonoBehaviour
    {
        public string kind;
        public float param;

        private Vector3 basePos, baseScale, baseWorld;
        private float fallTop, fallBottom;     // fall band, precomputed in Start
        private float ka, kb;                  // fall sway params from name
        private float tileW;
        private Quaternion baseRot;
        private SpriteRenderer sr;
        private Color baseColor;
        private float seed;

        public static void Attach(GameObject go, string kind)
        {
            Ambience a = go.AddComponent<Ambience>();
            // Only the first colon separates the parameter; an unparseable parameter leaves param
            // at 0, which kinds treat as their default.
            string[] p = kind.Split(':');
            a.kind = p[0];
            if (p.Length > 1)
                float.TryParse(p[1], NumberStyles.Float, CultureInfo.InvariantCulture, out a.param);
        }

        void Start()
        {
            basePos = transform.localPosition;
            baseScale = transform.localScale;
            baseRot = transform.localRotation;
            sr = GetComponent<SpriteRenderer>();
            if (sr != null) baseColor = sr.color;
            // stable per-instance seed, so siblings don't move in unison
            seed = Mathf.Abs(name.GetHashCode() % 1000) * 0.137f;

            if (kind == "scroll")
                tileW = sr != null ? Mathf.Max(0.01f, sr.bounds.size.x) : 1f;

            if (kind == "fall")
            {
                // Fall works in world space: it needs the world start, not the local one.
                baseWorld = transform.position;
                StageData d = StageBuilder.Data;
                if (d != null && d.camera != null)
                {
                    Rect wr = d.WorldRect(d.camera);
                    fallTop = wr.yMax + 2f;
                    fallBottom = wr.yMin - 2f;
                }
                else { fallTop = baseWorld.y + 20f; fallBottom = baseWorld.y - 20f; }
                // Both fall factors come from the seed, so a leaf keeps the same sway each run.
                ka = Mathf.Repeat(seed * 7.31f, 1f);
                kb = Mathf.Repeat(seed * 3.17f, 1f);
            }
        }

        void Update()
        {
            float t = Time.time + seed;
            switch (kind)
            {
                case "flicker":
                {
                    float f = 0.85f + 0.1f * Mathf.PerlinNoise(t * 3.1f, seed)
                                    + 0.05f * Mathf.Sin(t * 17f);
                    if (sr != null) sr.color = new Color(baseColor.r, baseColor.g,
                                                         baseColor.b, baseColor.a * f);
                    transform.localScale = baseScale * (0.97f + 0.05f * f);
                    break;
                }
                case "bob":
                    transform.localPosition = basePos + new Vector3(0f,
                        0.25f * Mathf.Sin(t * 1.3f), 0f);
                    break;
                case "sway":
                    transform.localRotation = baseRot * Quaternion.Euler(0f, 0f,
                        1.2f * Mathf.Sin(t * 0.9f));
                    break;
                case "spin":
                    // The spin angle is wrapped to 0..360 to hold float precision as time grows;
                    // with no parameter it does not turn.
                    transform.localRotation = baseRot * Quaternion.Euler(0f, 0f,
                        Mathf.Repeat(param * t, 360f));
                    break;
                case "pulse":
                    if (sr != null) sr.color = new Color(baseColor.r, baseColor.g,
                        baseColor.b, baseColor.a * (0.65f + 0.35f * Mathf.Sin(t * 1.1f)));
                    break;
                case "cloud":
                    transform.localPosition = basePos + new Vector3(
                        2.5f * Mathf.Sin(t * 0.045f + seed), 0f, 0f);
                    break;
                case "flutter":
                {
                    // wings through rotation and a horizontal squeeze
                    transform.localRotation = baseRot * Quaternion.Euler(0f, 0f,
                        7f * Mathf.Sin(t * 2.3f) + 3f * Mathf.Sin(t * 5.3f + seed));
                    transform.localScale = new Vector3(
                        baseScale.x * (1f + 0.08f * Mathf.Sin(t * 6.1f + seed)),
                        baseScale.y, baseScale.z);
                    break;
                }
                case "fly":
                {
                    // cross the stage left to right, gliding with quick wing
                    // beats and a low altitude arc; wraps around
                    float cx = Mathf.Repeat(basePos.x + 15f + Time.time * 1.6f, 85f) - 15f;
                    transform.localPosition = new Vector3(cx,
                        basePos.y + 0.6f * Mathf.Sin(t * 0.4f)
                                  + 0.15f * Mathf.Sin(t * 2.1f), basePos.z);
                    // wing beat: flap about once per few seconds
                    float beat = Mathf.Repeat(t, 5f) < 1.6f
                        ? Mathf.Cos(t * 9f) : 1f; // rapid flap, then a glide
                    transform.localScale = new Vector3(baseScale.x,
                        baseScale.y * (0.35f + 0.65f * beat), baseScale.z);
                    break;
                }
                case "flow":
                {
                    // water drifting downstream, never stopping
                    float ph = Mathf.Repeat(Time.time / 1.8f + param, 1f);
                    transform.localPosition = basePos + new Vector3(0f, -1.4f * ph, 0f);
                    if (sr != null) sr.color = new Color(baseColor.r, baseColor.g,
                        baseColor.b, baseColor.a * Mathf.Sin(Mathf.PI * ph));
                    break;
                }
                case "glide":
                {
                    // leaves drifting across slowly with a tumbling sway
                    float speed = param > 0f ? param : 1.6f;
                    float gx = Mathf.Repeat(basePos.x + 15f + Time.time * speed, 85f) - 15f;
                    transform.localPosition = new Vector3(gx,
                        basePos.y + 0.7f * Mathf.Sin(t * 0.35f)
                                  + 0.12f * Mathf.Sin(t * 1.7f), basePos.z);
                    transform.localRotation = baseRot * Quaternion.Euler(0f, 0f,
                        4f * Mathf.Cos(t * 0.35f));
                    break;
                }
                case "mist":
                    transform.localPosition = basePos + new Vector3(
                        4f * Mathf.Sin(t * 0.08f), 0.2f * Mathf.Sin(t * 0.3f), 0f);
                    if (sr != null) sr.color = new Color(baseColor.r, baseColor.g,
                        baseColor.b, baseColor.a * (0.6f + 0.4f * Mathf.Sin(t * 0.13f)));
                    break;
                case "fall":
                {
                    // leaves: gentle side to side float while drifting down,
                    // recycled at the camera's bottom edge
                    float speed = param > 0f ? param : 0.8f;
                    // The band is the camera's world rect plus a 2 unit margin each side, so
                    // leaves leave and enter out of view rather than popping.
                    float band = fallTop - fallBottom;
                    // Repeat over the band wraps y back to fallTop once it passes fallBottom, so
                    // each leaf cycles through the whole view; the offset from baseWorld.y keeps
                    // the start height at time zero.
                    float y = fallBottom + Mathf.Repeat(baseWorld.y - fallBottom
                                                        - Time.time * speed, band);
                    // ka and kb lie in [0, 1), giving each leaf a sway of 0.2 to 0.5 units at 0.6
                    // to 1.3 rad/s, so falling leaves keep out of step.
                    float x = baseWorld.x + (0.2f + 0.3f * ka)
                        * Mathf.Sin(t * (0.6f + 0.7f * kb))
                        + 0.06f * Mathf.Sin(t * 2.3f);
                    // World position is set here, unlike the other kinds, because the fall band is
                    // in world units from the camera rect.
                    transform.position = new Vector3(x, y, baseWorld.z);
                    transform.localRotation = baseRot * Quaternion.Euler(0f, 0f,
                        18f * Mathf.Sin(t * (0.8f + kb)));
                    break;
                }
                case "scroll":
                    transform.localPosition = basePos + new Vector3(
                        Mathf.Repeat(Time.time * (param != 0f ? param : 0.5f), tileW), 0f, 0f);
                    break;
                case "ember":
                {
                    // sparks: small bright marks rising off a fire, drifting
                    // as they climb, each with its own rhythm, faded and small
                    // at the top so they vanish in the air
                    float life = 2.2f + 1.8f * Mathf.Repeat(seed * 5.13f, 1f);
                    // The ember cycle lasts 2.2 to 4 s per instance.
                    float ph = Mathf.Repeat(Time.time / life + seed, 1f);
                    float rise = 3.5f + 3f * Mathf.Repeat(seed * 2.71f, 1f); // each climbs a height
                    transform.localPosition = basePos + new Vector3(
                        0.45f * Mathf.Sin(ph * 7f + seed) * ph, rise * ph, 0f);
                    transform.localScale = baseScale * (1f - 0.6f * ph);
                    if (sr != null) sr.color = new Color(baseColor.r, baseColor.g,
                        baseColor.b, baseColor.a * Mathf.Sin(Mathf.PI
                            * Mathf.Min(1f, ph * 1.3f)));
                    break;
                }
                case "steam":
                {
                    // wisps of steam rising, spreading, dissipating
                    float life = 4f + 2.5f * Mathf.Repeat(seed * 6.07f, 1f);
                    float ph = Mathf.Repeat(Time.time / life + seed, 1f);
                    transform.localPosition = basePos + new Vector3(
                        0.6f * Mathf.Sin(ph * 4f + seed) * ph, 3f * ph, 0f);
                    transform.localScale = baseScale * (0.5f + 1.1f * ph);
                    if (sr != null) sr.color = new Color(baseColor.r, baseColor.g,
                        baseColor.b, baseColor.a * Mathf.Sin(Mathf.PI * ph));
                    break;
                }
                case "twinkle":
                {
                    // night stars: fade in, briefly bloom, fade out, gap, repeat
                    float life = 3f + 3f * Mathf.Repeat(seed * 3.37f, 1f);
                    float ph = Mathf.Repeat(Time.time / life + seed, 1f);
                    // The twinkle is seen only in the first 12% of its cycle; the rest is the dark
                    // gap between flashes.
                    float a = ph < 0.12f
                        ? Mathf.Sin(Mathf.PI * ph / 0.12f) : 0f;
                    transform.localScale = baseScale * (0.3f + 0.9f * a);
                    transform.localRotation = baseRot * Quaternion.Euler(0f, 0f,
                        40f * ph); // a tiny turn as it goes
                    if (sr != null) sr.color = new Color(baseColor.r, baseColor.g,
                        baseColor.b, baseColor.a * a);
                    break;
                }
                case "drip":
                {
                    // a drop falls from its spot and falls faster and faster
                    // until it is gone, then a new one starts up top
                    float life = 2.5f + 2f * Mathf.Repeat(seed * 4.19f, 1f);
                    // ph is rescaled to seconds into the cycle (0..life), so fall = life - 0.7
                    // leaves the drop 0.7 s of free fall; e.g. life 3 gives a 2.3 s swell, then d
                    // runs 0..0.7 and the drop sinks 11 * 0.49, about 5.4 units.
                    float ph = Mathf.Repeat(Time.time / life + seed, 1f) * life;
                    float fall = life - 0.7f;              // falls in the last bit
                    float d = Mathf.Max(0f, ph - fall);
                    transform.localPosition = basePos + new Vector3(
                        0f, -11f * d * d, 0f);             // accelerating drop
                    transform.localScale = baseScale
                        * (d > 0f ? 1f : 0.4f + 0.6f * ph / fall); // grows as it detaches
                    if (sr != null) sr.color = new Color(baseColor.r, baseColor.g,
                        baseColor.b, baseColor.a * (1f - Mathf.Clamp01(d / 0.7f)));
                    break;
                }
                case "swim":
                {
                    // a fish: a slow drift with a gentle tail sway and body turn
                    float amp = param > 0f ? param : 0.35f;
                    // the fish themselves are few, but a school is many
                    // instances, and they must not swim in unison
                    float ts = t + basePos.x * 0.73f + basePos.y * 0.41f;
                    transform.localPosition = basePos + new Vector3(
                        amp * Mathf.Sin(ts * 0.4f), 0.07f * Mathf.Sin(ts * 1.3f), 0f);
                    transform.localRotation = baseRot * Quaternion.Euler(0f, 0f,
                        2.5f * Mathf.Sin(ts * 0.4f + 1f));
                    float wag = Mathf.Sin(ts * 4.5f);
                    transform.localScale = new Vector3(
                        baseScale.x * (1f + 0.04f * wag),
                        baseScale.y * (1f - 0.02f * wag), baseScale.z);
                    break;
                }
                case "drift":
                    // dust motes, pollen, snow: a slow gentle float and drift
                    transform.localPosition = basePos + new Vector3(
                        1.5f * Mathf.Sin(t * 0.21f), 0.3f * Mathf.Sin(t * 1.1f), 0f);
                    if (sr != null) sr.color = new Color(baseColor.r, baseColor.g,
                        baseColor.b, baseColor.a * (0.55f + 0.35f * Mathf.Sin(t * 0.37f)));
                    break;
            }
        }
    }

    // Developer aids, to make customization iteration fast:
    //
    //   F5   tour the story maps: sends the host's StartFadingOut RPC
    //        directly for every tour scene and finally the map's host
    //        scene, with screenshots at each stop. The files land in the
    //        dev folder as shot_<scene>_tour_<time>.png.
    //   F6   stage reload: rebuilds the custom stage. stage.json is also
    //        watched, and the stage rebuilt on change, without restarting
    //        the level.
    //   F7   quick launch: has every lobby player without a character pick
    //        the first free one and launches the custom map through its
    //        door. Start the game running on a Treehouse first.
    //   F8   hitbox overlay: wireframe of every tagged collider, colored by
    //        tag (red jump-through, magenta wall jump-through, green climb,
    //        yellow block, white death, orange without hit spots, cyan
    //        everything else). Toggle it instead of guessing from geometry.
    //   F9   dump the current scene.
    //   F10  screenshot to the dev folder as shot_<scene>_key_<time>.png.
    public class DevTools : MonoBehaviour
    {
        /// <summary>
        /// The default tour order; the tour itself reads the configured list.
        /// </summary>
        public static readonly string[] DefaultTourScenes =
            { "Farm", "Iceberg", "JungleTemple", "Waterfall", "WindMill",
              "CrumblingBridge", "Volcano", "Pier", "Raft" };

        public static DevTools Instance;

        float nextPoll;
        string lastStageFile;
        System.DateTime lastStageWrite;
        GameObject overlay;
        Material overlayMat;

        void Awake() { Instance = this; }

        // delayed dump, for anything that happens after load
        public void LogLater(float delay, Func<string> msg)
        {
            StartCoroutine(LogAfter(delay, msg));
        }

        IEnumerator LogAfter(float delay, Func<string> msg)
        {
            yield return new WaitForSecondsRealtime(delay);
            Safe(() => Plugin.Log.LogInfo(msg()));
        }

        // delayed screenshot, for a moment after something starts
        public void Shot(float delay, string tag)
        {
            StartCoroutine(ShotAfter(delay, tag));
        }

        IEnumerator ShotAfter(float delay, string tag)
        {
            yield return new WaitForSecondsRealtime(delay);
            Safe(() => TakeScreenshot(tag));
        }

        public void OnSceneLoaded(Scene scene)
        {
            foreach (string s in Plugin.DevDumpScenes.Value.Split(','))
                if (s.Trim() == scene.name) { StartCoroutine(DumpLater(scene, 2f)); break; }
        }

        IEnumerator DumpLater(Scene scene, float delay)
        {
            yield return new WaitForSecondsRealtime(delay);
            if (scene.isLoaded) Safe(() => SceneDumper.Dump(scene));
        }

        public static void TakeScreenshot(string tag)
        {
            string name = string.Format("shot_{0}_{1}_{2:HHmmss}.png",
                SceneManager.GetActiveScene().name, tag, System.DateTime.Now);
            string path = Path.Combine(Plugin.DevDir, name);
            ScreenCapture.CaptureScreenshot(path);
            File.WriteAllText(Path.Combine(Plugin.DevDir, "last_screenshot.txt"), name);
            Plugin.Log.LogInfo("Screenshot -> " + path);
        }

        void Update()
        {
            if (!Plugin.DevMode.Value) return;

            if (Input.GetKeyDown(KeyCode.F5)) StartCoroutine(Tour());
            if (Input.GetKeyDown(KeyCode.F6)) ReloadStage("key");
            if (Input.GetKeyDown(KeyCode.F7)) StartCoroutine(QuickLaunch());
            if (Input.GetKeyDown(KeyCode.F8)) ToggleOverlay();
            if (Input.GetKeyDown(KeyCode.F9)) Safe(() => SceneDumper.Dump(SceneManager.GetActiveScene()));
            if (Input.GetKeyDown(KeyCode.F10)) TakeScreenshot("key");

            // stage.json is polled every 0.5 s of unscaled time, so a paused game still reloads.
            if (Time.unscaledTime >= nextPoll)
            {
                nextPoll = Time.unscaledTime + 0.5f;
                string f = StageBuilder.StageDir == null ? null
                    : Path.Combine(StageBuilder.StageDir, "stage.json");
                if (f != null && File.Exists(f))
                {
                    System.DateTime w = File.GetLastWriteTimeUtc(f);
                    // A new stage path only takes in its time stamp; only a later change to the
                    // same file reloads.
                    if (f != lastStageFile) { lastStageFile = f; lastStageWrite = w; }
                    else if (w != lastStageWrite)
                    {
                        lastStageWrite = w;
                        if (StageBuilder.Active) ReloadStage("hot");
                    }
                }
            }
        }

        void ReloadStage(string why)
        {
            if (!StageBuilder.Active) return;
            StageBuilder.Rebuild();
            // An open overlay is rebuilt over the new stage's colliders, since the old ones were
            // destroyed.
            if (overlay != null) { Destroy(overlay); overlay = null; ToggleOverlay(); }
        }

        static string[] TourScenes
        {
            get
            {
                return Plugin.DevTourScenes.Value.Split(',')
                    .Select(s => s.Trim()).Where(s => s.Length > 0).ToArray();
            }
        }

        bool touring;

        // Runs the host's StartFadingOut(withoutIntro, toScene) RPC directly
        // for each tour scene in turn, ending at the map's host scene.
        IEnumerator Tour()
        {
            // Only one tour runs at a time; a second F5 is ignored.
            if (touring) yield break;
            touring = true;
            CustomMap home = QuickLaunchTarget();
            if (home == null) { Plugin.Log.LogWarning("Tour: no enabled map"); touring = false; yield break; }

            // off-level: put a party together and load the map's host scene
            // first, so the tour can start where a real co-op group starts
            if (FindObjectOfType<GameControl>() == null
                && FindObjectOfType<LevelSelectController>() != null)
            {
                yield return QuickLaunch();
                float to = Time.realtimeSinceStartup;
                // Wait up to 30 s for the host scene, then 4 s for the level to settle.
                while (SceneManager.GetActiveScene().name != home.HostScene
                       && Time.realtimeSinceStartup - to < 30f) yield return null;
                yield return new WaitForSecondsRealtime(4f);
            }

            var order = TourScenes.Concat(new[] { home.HostScene });
            foreach (string scene in order)
            {
                GameControl gc = FindObjectOfType<GameControl>();
                // The RPC is sent from the server's GameControl, so the tour must run as host; it
                // stops if the new scene lacks one.
                if (gc == null || !gc.isServer)
                {
                    Plugin.Log.LogWarning("Tour: start it from inside a level, as host");
                    break;
                }
                Plugin.Log.LogInfo("Tour: -> " + scene);
                gc.CallRpcStartFadingOut(false, scene);

                float t0 = Time.realtimeSinceStartup;
                while (SceneManager.GetActiveScene().name != scene
                       && Time.realtimeSinceStartup - t0 < 30f) yield return null;
                if (SceneManager.GetActiveScene().name != scene)
                {
                    Plugin.Log.LogWarning("Tour: " + scene + " did not load");
                    break;
                }
                // three stops per scene, each after a further wait. Party
                // boxes and placement cursors are hidden so the shot shows
                // the stage itself.
                foreach (float w in new[] { 2.5f, 3.5f, 5f })
                {
                    yield return new WaitForSecondsRealtime(w);
                    // Only renderers enabled now are hidden, so ones already off stay off
                    // afterwards.
                    var hidden = FindObjectsOfType<PartyBox>()
                        .SelectMany(b => b.GetComponentsInChildren<Renderer>())
                        .Concat(FindObjectsOfType<PiecePlacementCursor>()
                        .SelectMany(c => c.GetComponentsInChildren<Renderer>()))
                        .Where(r => r.enabled).ToList();
                    hidden.ForEach(r => r.enabled = false);
                    TakeScreenshot("tour");
                    // CaptureScreenshot writes at frame end; the renderers are restored only after
                    // that frame has rendered.
                    yield return null;
                    yield return new WaitForEndOfFrame();
                    yield return null;
                    // Renderers may be destroyed while the shot is taken, hence the null check.
                    hidden.ForEach(r => { if (r != null) r.enabled = true; });
                }
            }
            touring = false;
        }

        void ToggleOverlay()
        {
            if (overlay != null) { Destroy(overlay); overlay = null; return; }
            overlay = new GameObject("CS_ColliderOverlay");
            // One material serves every overlay, so toggling or reloading doesn't leak a new one each time.
            var mat = overlayMat != null ? overlayMat : (overlayMat = new Material(Shader.Find("Sprites/Default")));
            int shown = 0;
            // the registry of tagged colliders, rather than every collider
            // in the scene, which draws far too much
            foreach (var kv in CollisionTag.AllTags)
            {
                Collider2D col = kv.Key;
                if (col == null || !col.enabled || !col.gameObject.activeInHierarchy) continue;
                // Characters and placement cursors are skipped so the overlay shows the stage
                // only.
                if (col.GetComponentInParent<Character>() != null) continue; // characters' own
                if (col.GetComponentInParent<PiecePlacementCursor>() != null) continue;
                TagComparer.Tag t = kv.Value.bitMask;
                // The colour follows the first matching tag in this order; a collider with several
                // tags shows the earliest.
                Color c = Color.cyan;
                if ((t & TagComparer.Tag.JUMPTHROUGH) != 0) c = Color.red;
                else if ((t & TagComparer.Tag.WALL_JUMPTHROUGH) != 0) c = Color.magenta;
                else if ((t & TagComparer.Tag.CLIMB) != 0) c = Color.green;
                else if ((t & TagComparer.Tag.BLOCK) != 0) c = Color.yellow;
                else if ((t & TagComparer.Tag.DEATH) != 0) c = Color.white;
                else if ((t & TagComparer.Tag.HITSPOTS) == 0) c = new Color(1f, 0.5f, 0f);

                Bounds b = col.bounds;
                var o = new GameObject("o");
                o.transform.SetParent(overlay.transform, false);
                var lr = o.AddComponent<LineRenderer>();
                lr.sharedMaterial = mat;
                lr.useWorldSpace = true;
                lr.loop = true;
                lr.positionCount = 4;
                lr.SetPositions(new[] {
                    new Vector3(b.min.x, b.min.y), new Vector3(b.max.x, b.min.y),
                    new Vector3(b.max.x, b.max.y), new Vector3(b.min.x, b.max.y) });
                lr.startWidth = lr.endWidth = 0.08f;
                lr.startColor = lr.endColor = c;
                // This sorting layer draws the outlines above the stage sprites.
                lr.sortingLayerName = "UI 1";
                shown++;
            }
            Plugin.Log.LogInfo(string.Format("Collider overlay on ({0} colliders)", shown));
        }

        // The map a quick launch uses: the configured id, else the first enabled
        static CustomMap QuickLaunchTarget()
        {
            string id = Plugin.DevQuickLaunchMap.Value;
            var m = string.IsNullOrEmpty(id) ? null : MapRegistry.Get(id);
            return m ?? MapRegistry.Enabled.FirstOrDefault();
        }

        // Has every lobby player that has no character yet take the first
        // free one, then launches the map through its door.
        IEnumerator QuickLaunch()
        {
            LevelSelectController lsc = FindObjectOfType<LevelSelectController>();
            if (lsc == null || !lsc.HostIsLoaded)
            {
                Plugin.Log.LogWarning("F7: not in a loaded Treehouse (host).");
                yield break;
            }
            Plugin.Log.LogInfo("F7: game mode " + GameSettings.GetInstance().GameMode);

            foreach (var slot in LobbyManager.instance.lobbySlots)
            {
                LobbyPlayer lp = slot as LobbyPlayer;
                // Players who already have a character are left alone.
                if (lp == null || lp.PickedAnimal != Character.Animals.NONE) continue;
                Character free = FindObjectsOfType<Character>()
                    .Where(c => !c.Picked
                           && c.CharacterSprite != Character.Animals.NONE)
                    .OrderBy(c => (int)c.CharacterSprite).FirstOrDefault();
                // With no free character the rest of the players are left without one.
                if (free == null) break;
                Plugin.Log.LogInfo("F7: picking " + free.CharacterSprite + " for lobby player");
                lp.RequestPickCharacter(free);
                float to = 0f;
                // Up to 3 s per player for the pick to land before moving to the next.
                while (!free.Picked && to < 3f) { to += Time.unscaledDeltaTime; yield return null; }
            }

            bool anyone = LobbyManager.instance.lobbySlots.OfType<LobbyPlayer>()
                .Any(p => p != null && p.PickedAnimal != Character.Animals.NONE);
            if (!anyone)
            {
                Plugin.Log.LogWarning("F7: no player with a character — join with a controller/keyboard first.");
                yield break;
            }

            CustomMap map = QuickLaunchTarget();
            // launch through the map's door, as a party walking in would
            LevelPortal door = FindObjectsOfType<CustomMapDoor>()
                .FirstOrDefault(d => d.Map == map)?.GetComponent<LevelPortal>();
            if (door == null)
            {
                Plugin.Log.LogWarning("F7: no door for map " + (map?.Id ?? "(none)"));
                yield break;
            }
            Plugin.Log.LogInfo("F7: launching " + map.Name + " via its door");
            lsc.LaunchLevel(door);
        }

        public static void Safe(Action a)
        {
            try { a(); }
            catch (Exception e) { Plugin.Log.LogError(e); }
        }

    }

    // An ambient sound: a Wwise event posted on its own object, so it plays
    // at its spot, and posted again each time it ends. When the object goes,
    // the stop event is posted, or else all its sounds are stopped.
    public class AmbientSound : MonoBehaviour
    {
        bool alive = true;
        public string sound;
        public string stopSound;
        public float volume;

        void Start()
        {
            if (string.IsNullOrEmpty(sound)) return;
            Play();
            // The volume is set only below full, leaving the default alone.
            if (volume < 0.999f) FxSound.SetVolume(gameObject, volume);
        }

        void Play()
        {
            // The callback may fire after destruction; alive stops a repost then.
            if (!alive) return; // no loops going on after the object is gone
            AkSoundEngine.PostEvent(sound, gameObject, (uint)AkCallbackType.AK_EndOfEvent,
                OnEnd, null);
        }

        // the Wwise end-of-event callback: loop the sound
        void OnEnd(object cookie, AkCallbackType type, AkCallbackInfo info)
        {
            // The this != null check covers a Unity object already destroyed while the callback is
            // still wired.
            if (alive && this != null) Play();
        }

        void OnDestroy()
        {
            alive = false;
            // Without a sound nothing was posted, so there is nothing to stop.
            if (string.IsNullOrEmpty(sound)) return;
            if (!string.IsNullOrEmpty(stopSound)) AkSoundEngine.PostEvent(stopSound, gameObject);
            else AkSoundEngine.StopAll(gameObject);
        }
    }

    public sealed class AmbientFeature : ListFeature
    {
        public override string Key { get { return "ambient"; } }

        protected override void BuildItem(Dictionary<string, object> a, FeatureContext ctx)
        {
            // The sound object sits at the stage point converted to world space, so Wwise plays it
            // from there.
            var go = StageFx.Child(ctx.Fx, "Sound_" + MiniJson.S(a, "name"),
                ctx.Data.World(MiniJson.F(a, "x"), MiniJson.F(a, "y")));
            var s = go.AddComponent<AmbientSound>();
            s.sound = MiniJson.S(a, "sound");
            s.stopSound = MiniJson.S(a, "stopSound");
            // Volume defaults to 1, full.
            s.volume = MiniJson.F(a, "volume", 1f);
        }
    }
}
