/*
 * Plays splash effects where characters drop into water. SplashFeature reads the entry, can add a
 * DrownComponent to the named collider, loads the frame sprites, and sets up a Pond with the
 * surface height and x-range shifted by the stage origin. Pond compares each character's feet
 * height with its height on the previous frame. A downward crossing inside the range takes an idle
 * SplashAnim from the pool, or makes a new one, and starts it. SplashAnim picks its frame from
 * elapsed time and clears Playing when it runs out, which lets the pool reuse it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GameplayEntities;
using UnityEngine;

namespace EvenMoreMaps
{
    /// <summary>A pooled one-shot animation: steps through its frames at the given fps, then hides itself and
    /// is free to play again.</summary>
    public class SplashAnim : UnityEngine.MonoBehaviour
    {
        private SpriteRenderer sr;
        private Sprite[] frames = Array.Empty<Sprite>();
        private float fps;
        private float t;
        public bool Playing { get; private set; }

        public void Play(Sprite[] f, float rate, string layer, int order, Color tint)
        {
            // The renderer and AkGameObj are added on the first play only, so a reused pooled
            // object gains no duplicate components.
            if (sr == null)
            {
                sr = gameObject.AddComponent<SpriteRenderer>();
                gameObject.AddComponent<AkGameObj>();
            }
            frames = f;
            fps = rate;
            t = 0f;
            sr.sortingLayerName = layer;
            sr.sortingOrder = order;
            sr.color = tint;
            // Needs at least one frame; Pond returns early when its frame list is empty.
            sr.sprite = frames[0];
            sr.enabled = true;
            Playing = true;
        }

        private void Update()
        {
            if (!Playing) return;
            t += Time.deltaTime;
            // The frame index comes from total elapsed time, so a slow frame skips ahead instead
            // of lagging: at 12 fps, t = 0.25s gives frame 3.
            int i = (int)(t * fps);
            // Past the last frame the sprite hides and Playing turns false, which frees this
            // object for Pond's pool.
            if (i >= frames.Length) { sr.enabled = false; Playing = false; return; }
            sr.sprite = frames[i];
        }
    }

    /// <summary>Watches every character's feet and plays a pooled splash, with its sound, where the feet cross the
    /// surface downward inside [x0, x1]. The character list is rescanned every 0.5s; the splash is mirrored at
    /// random.</summary>
    public class Pond : UnityEngine.MonoBehaviour
    {
        public float surface, x0, x1, fps, scale;
        public Color tint;
        public string sound, layer;
        public int order;
        public Sprite[] frames = Array.Empty<Sprite>();
        private readonly List<SplashAnim> pool = new List<SplashAnim>();
        private readonly Dictionary<Character, float> lastFeet = new Dictionary<Character, float>();
        private Character[] characters = Array.Empty<Character>();
        private float nextScan;

        private void Update()
        {
            if (frames.Length == 0) return;
            if (Time.unscaledTime >= nextScan)
            {
                characters = FindObjectsOfType<Character>();
                nextScan = Time.unscaledTime + 0.5f;
            }
            foreach (Character c in characters)
            {
                if (c == null) continue;
                Vector3 feet = c.Feet != null ? c.Feet.transform.position : c.transform.position;
                float prev;
                // A character seen for the first time only records its height. A splash needs the
                // last sample above the surface and the current one at or below it, with x inside
                // [x0, x1]; staying under the surface does not retrigger it.
                if (lastFeet.TryGetValue(c, out prev) && prev > surface && feet.y <= surface && feet.x >= x0 && feet.x <= x1) Play(feet.x);
                lastFeet[c] = feet.y;
            }
        }

        private void Play(float x)
        {
            // The pool grows only when every splash is busy, so overlapping splashes each get
            // their own object.
            SplashAnim a = pool.Find(k => !k.Playing);
            if (a == null)
            {
                GameObject go = new GameObject("splash");
                go.transform.SetParent(transform, false);
                a = go.AddComponent<SplashAnim>();
                pool.Add(a);
            }
            a.transform.position = new Vector3(x, surface, 0f);
            // A negative x scale mirrors the splash, about half the time.
            a.transform.localScale = new Vector3(scale * (UnityEngine.Random.value < 0.5f ? -1f : 1f), scale, 1f);
            a.Play(frames, fps, layer, order, tint);
            FxSound.Post(sound, a.gameObject);
        }
    }

    /// <summary>"Splash" feature: plays a splash animation where characters fall downward through a surface height
    /// within an x-range. With "drown": true the named collider also gets a (non-lava) DrownComponent if it has none.
    /// One Pond child holds the pool and the character watch.</summary>
    public sealed class SplashFeature : ObjectFeature
    {
        public override string Key => "splash";

        protected override void Build(Dictionary<string,object> d, FeatureContext ctx)
        {
            StageData data = ctx.Data;
            Transform surface = StageFx.Collider(ctx.Colliders, MiniJson.S(d, "collider"));
            if (MiniJson.B(d, "drown", false) && surface.GetComponent<DrownComponent>() == null)
            {
                DrownComponent drown = surface.gameObject.AddComponent<DrownComponent>();
                drown.isLava = false;
            }
            float[] pv = MiniJson.FA(d, "pivot");
            Vector2 pivot = (pv != null && pv.Length == 2) ? new Vector2(pv[0], pv[1]) : new Vector2(0.5f, 0f);
            float ppu = MiniJson.F(d, "ppu", 0f);
            // Frames that fail to load are dropped; if none are left, the Pond does nothing.
            Sprite[] frames = MiniJson.SA(d, "frames").Select(f => StageBuilder.LoadSprite(f, pivot, ppu, 0, false)).Where(f => f != null).ToArray();
            Pond pond = StageFx.Child(ctx.Fx, "Splash_" + surface.name, Vector2.zero).AddComponent<Pond>();
            pond.surface = MiniJson.F(d, "surface", 0f) + data.origin[1];
            // x0 and x1 are not reordered, so an entry with x0 greater than x1 matches no
            // crossing.
            pond.x0 = MiniJson.F(d, "x0", 0f) + data.origin[0];
            pond.x1 = MiniJson.F(d, "x1", 0f) + data.origin[0];
            pond.frames = frames;
            pond.fps = Mathf.Max(1f, MiniJson.F(d, "fps", 0f));
            pond.scale = MiniJson.F(d, "scale", 1f);
            float[] tc = MiniJson.FA(d, "color");
            pond.tint = (tc != null && tc.Length >= 3) ? StageBuilder.ToColor(tc) : Color.white;
            pond.sound = MiniJson.S(d, "sound");
            pond.layer = MiniJson.S(d, "layer");
            pond.order = MiniJson.I(d, "order", 0);
            Plugin.Log.LogInfo($"Splash on '{surface.name}': {frames.Length} frames, surface {pond.surface}, x {pond.x0}..{pond.x1}");
        }
    }
}
