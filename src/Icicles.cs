/*
 * Icicles runs a repeating drop cycle from the time reported by PhaseClock. Update turns PhaseTime
 * minus first into a cycle index k and an offset c inside that cycle. A new k resets the previous
 * icicle and hashes seed, phase count and k to pick the next one. The picked icicle then shakes,
 * falls with a downward ray sweep, shatters and regrows, all driven by c, while crumbs, shards and
 * shatter frames are posed from the same c. Start must run first, because it caches each icicle's
 * home pose and hit trigger in arrays indexed like icicles.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace EvenMoreMaps
{
    // Icicles hanging over the stage. Each cycle one of them is picked: it shakes
    // during the warning, falls until its tip meets the ground (or drops below
    // killY), shatters into shards with a short shatter animation, and grows back
    // in its place after a while. Crumbs trickle down from it during the warning.
    public class Icicles : PhaseClock
    {
        public string warnSound;
        public string fallSound;
        public string shatterSound;

        public float period = 10f;
        public float first = 3f;
        public float warn = 1.2f;
        public float gravity = 30f;
        public float regrow = 3f;
        public float length = 1.2f;
        public float width = 0.7f;
        /// <summary>
        /// Floor for a fall that hits no ground: the fall ends here with no shatter sound, shards
        /// or shatter frames. IciclesDef has no matching field.
        /// </summary>
        public float killY = -100f;
        public int seed = 1;
        /// <summary>
        /// Parallel to home, homeScale, homeRot and hits, which Start fills by the same index.
        /// </summary>
        public SpriteRenderer[] icicles = new SpriteRenderer[0];
        /// <summary>
        /// Shards, crumbs and shatter frames are reused for whichever icicle is active, and their
        /// colours are cached by index in Start.
        /// </summary>
        public SpriteRenderer[] shards = new SpriteRenderer[0];
        public SpriteRenderer[] crumbs = new SpriteRenderer[0];
        public SpriteRenderer[] shatter = new SpriteRenderer[0];
        public float shatterFps = 12f;

        /// <summary>
        /// Seconds for a regrowing icicle to reach full size.
        /// </summary>
        const float GrowTime = 0.8f;
        /// <summary>
        /// Lifetime of each shard and crumb; their alpha fades linearly to zero over it.
        /// </summary>
        const float ShardTime = 0.7f;

        Vector3[] home;
        Vector3[] homeScale;
        Quaternion[] homeRot;
        Collider2D[] hits;
        Color[] shardColor;
        Color[] crumbColor;
        Color[] shatterColor;
        /// <summary>
        /// Mixed into Hash, so the sequence of picks changes after every phase change.
        /// </summary>
        int phaseCount;
        bool impacted;
        float impactAt;
        float lastY;
        Vector2 impactPoint;
        /// <summary>
        /// cycle and active are -1 when no cycle is running. mask is -1 until a character's foot
        /// mask has been read.
        /// </summary>
        int cycle = -1;
        int active = -1;
        int mask = -1;

        protected override void Start()
        {
            base.Start();
            // Home poses are captured once. Rest and every animation step place the icicle
            // relative to them.
            home = icicles.Select(r => r.transform.position).ToArray();
            homeScale = icicles.Select(r => r.transform.localScale).ToArray();
            homeRot = icicles.Select(r => r.transform.rotation).ToArray();
            hits = new Collider2D[icicles.Length];
            for (int i = 0; i < icicles.Length; i++)
            {
                hits[i] = MakeHit(icicles[i].transform);
            }
            // Colours are cached fully opaque, so fades run from alpha 1 whatever alpha the art
            // starts with. The renderers themselves are hidden until used.
            shardColor = shards.Select(r => Opaque(r.color)).ToArray();
            crumbColor = crumbs.Select(r => Opaque(r.color)).ToArray();
            shatterColor = shatter.Select(r => Opaque(r.color)).ToArray();
            foreach (SpriteRenderer r in shards.Concat(crumbs).Concat(shatter))
            {
                r.color = Clear(r.color);
            }
            Plugin.Log.LogInfo(string.Format("Icicles: {0} hanging, one falls every {1}s; art shards {2}, crumbs {3}",
                icicles.Length, period, shards.Length, crumbs.Length));
        }

        // A triangular trigger along the icicle, pointing down, that hurts players.
        Collider2D MakeHit(Transform icicle)
        {
            GameObject hit = new GameObject("IcicleHit");
            hit.layer = 18;
            hit.tag = "Hazard";
            hit.transform.SetParent(icicle, false);
            Vector3 scale = icicle.lossyScale;
            // Points are local to the icicle, so they are divided by its world scale to give a
            // triangle of width by length in world units. With width 0.7 and scale.x 2, halfWidth
            // is 0.175 locally, which is 0.35 in the world. The 0.01 floor avoids dividing by a
            // zero scale.
            float halfWidth = width * 0.5f / Mathf.Max(0.01f, Mathf.Abs(scale.x));
            float depth = length / Mathf.Max(0.01f, Mathf.Abs(scale.y));
            PolygonCollider2D shape = hit.AddComponent<PolygonCollider2D>();
            // The apex sits at 95% of the length, just short of the tip.
            shape.points = new[]
            {
                new Vector2(-halfWidth, 0f), new Vector2(halfWidth, 0f), new Vector2(0f, -depth * 0.95f)
            };
            shape.isTrigger = true;
            // The trigger starts off; SetHit turns it on.
            shape.enabled = false;
            hit.AddComponent<CollisionTag>().bitMask = TagComparer.Tag.Hazard;
            return shape;
        }

        protected override void OnPhase(GameControl.GamePhase from, GameControl.GamePhase to)
        {
            // Any phase change counts, whatever the from and to phases are.
            phaseCount++;
        }

        bool Cycling
        {
            // Cycles also run during block placement, but SetHit keeps the triggers off unless
            // Playing.
            get { return Playing || Phase == GameControl.GamePhase.Place_Blocks; }
        }

        // The icicle that falls in cycle k; never the same one twice in a row.
        int Pick(int k)
        {
            int n = icicles.Length;
            if (n == 0) return -1;
            // Hash is never negative, so the modulo always gives an index from 0 to n-1.
            int pick = Hash(k) % n;
            // The raw pick moves on by one when it equals the previous cycle's pick.
            if (n > 1 && k > 0 && pick == Pick(k - 1))
            {
                pick = (pick + 1) % n;
            }
            return pick;
        }

        int Hash(int k)
        {
            // Multiplication wraps on overflow, and * binds tighter than ^, so each term is scaled
            // before the three are combined.
            int h = seed * 73856093 ^ phaseCount * 19349663 ^ (k + 1) * 83492791;
            int m = (h ^ (int)((uint)h >> 13)) * 1540483477;
            // The shift-xor steps spread the high bits, and the final mask clears the sign bit.
            return (m ^ (int)((uint)m >> 15)) & int.MaxValue;
        }

        protected override void Update()
        {
            base.Update();
            // Example: first 3, period 10 and PhaseTime 25 give t 22, k 2 and c 2.
            float t = PhaseTime - first;
            // k is -1 when not cycling or before the first drop.
            int k = Cycling && t >= 0f ? Mathf.FloorToInt(t / period) : -1;
            float c = k >= 0 ? t - k * period : 0f;
            if (k != cycle)
            {
                // The previous icicle goes back to its home pose, scale and alpha before a new one
                // is picked. When cycling stops, k becomes -1 and no icicle stays active.
                if (active >= 0) Rest(active);
                cycle = k;
                active = k >= 0 ? Pick(k) : -1;
                impacted = false;
                if (active >= 0)
                {
                    // Seeds the sweep, so the first falling frame casts from the hanging position.
                    lastY = home[active].y;
                    FxSound.Post(warnSound, icicles[active].gameObject);
                }
            }

            for (int i = 0; i < icicles.Length; i++)
            {
                // Icicles still hanging can hurt players while Playing.
                if (i != active) SetHit(i, true);
            }
            // These run before the active check, so all effects are hidden once no icicle is
            // active.
            UpdateCrumbs(c);
            UpdateShards(c);
            UpdateShatter(c);
            if (active < 0) return;

            Transform icicle = icicles[active].transform;
            SpriteRenderer sprite = icicles[active];

            // warning: shake and sag a little
            if (c < warn)
            {
                float w = c / warn;
                // Shake and sag grow with w from 0 to 1. The sag ends at 0.12, which matches the
                // 0.12 offset the fall starts from.
                icicle.position = home[active] + new Vector3(0.04f * w * Mathf.Sin(c * 61f), -0.12f * w * w, 0f);
                icicle.rotation = homeRot[active] * Quaternion.Euler(0f, 0f, 7f * w * Mathf.Sin(c * 43f));
                SetAlpha(sprite, 1f);
                SetHit(active, true);
                return;
            }

            // falling: sweep the tip down since the last frame and stop at the ground
            if (!impacted)
            {
                float fall = c - warn;
                // Example: gravity 30 and fall 0.2 put the icicle 0.12 + 0.6 below home.
                float y = home[active].y - 0.12f - 0.5f * gravity * fall * fall;
                // True only on the first frame after the warning ends, so the fall sound plays
                // once.
                if (fall > 0f && fall - Time.deltaTime <= 0f)
                {
                    FxSound.Post(fallSound, sprite.gameObject);
                }
                // The tip is taken as length below the icicle's position. Casting over the whole
                // span moved since the last frame keeps a fast fall from passing through thin
                // ground.
                float tipFrom = lastY - length;
                float tipTo = y - length;
                // The 0.01 floor keeps the ray length positive on a frame with no movement.
                Vector2? ground = CastDown(new Vector2(home[active].x, tipFrom), Mathf.Max(0.01f, tipFrom - tipTo));
                if (ground.HasValue || tipTo < killY)
                {
                    impacted = true;
                    impactAt = c;
                    // With no ground hit, the impact is placed at killY and no shatter sound
                    // plays.
                    impactPoint = ground ?? new Vector2(home[active].x, killY);
                    if (ground.HasValue)
                    {
                        FxSound.Post(shatterSound, sprite.gameObject);
                    }
                    // The icicle is snapped so its tip rests on the impact point.
                    y = impactPoint.y + length;
                }
                lastY = y;
                icicle.position = new Vector3(home[active].x, y, home[active].z);
                icicle.rotation = homeRot[active];
                // The icicle hides on impact, and the shards and shatter frames take its place.
                SetAlpha(sprite, impacted ? 0f : 1f);
                SetHit(active, !impacted);
                return;
            }

            // shattered: grow back at home after regrow seconds
            float grow = (c - impactAt - regrow) / GrowTime;
            icicle.position = home[active];
            icicle.rotation = homeRot[active];
            float g = Mathf.Clamp01(grow);
            // Width grows from 40% of home and height from zero. Rest restores the full scale at
            // the next cycle.
            icicle.localScale = new Vector3(homeScale[active].x * (0.4f + 0.6f * g), homeScale[active].y * g, homeScale[active].z);
            SetAlpha(sprite, grow > 0f ? 1f : 0f);
            // The regrowing icicle only hurts once it is more than 60% grown.
            SetHit(active, g > 0.6f);
        }

        // The first solid ground the players stand on below from, within dist.
        Vector2? CastDown(Vector2 from, float dist)
        {
            // The mask is copied from the first character found with feet. Until one exists, each
            // call retries and falls back to mask 256.
            if (mask < 0)
            {
                GameControl game = LobbyManager.instance != null ? LobbyManager.instance.CurrentGameController : null;
                Queue<GamePlayer> queue = (object)game == null ? null : game.CurrentPlayerQueue;
                Character character = queue == null
                    ? null
                    : queue.Select(p => (object)p == null ? null : p.CharacterInstance)
                        .FirstOrDefault(x => x != null && x.Feet != null);
                if (character != null)
                {
                    mask = character.Feet.layerMask.value;
                }
            }
            int layers = mask >= 0 ? mask : 256;
            bool hitTriggers = Physics2D.queriesHitTriggers;
            // Triggers, including the icicle hit shapes, are left out so only solid colliders stop
            // the fall. The finally block restores the global setting even if the raycast throws.
            Physics2D.queriesHitTriggers = false;
            try
            {
                RaycastHit2D hit = Physics2D.Raycast(from, Vector2.down, dist, layers);
                return hit.collider != null ? hit.point : (Vector2?)null;
            }
            finally
            {
                Physics2D.queriesHitTriggers = hitTriggers;
            }
        }

        void UpdateCrumbs(float c)
        {
            for (int i = 0; i < crumbs.Length; i++)
            {
                SpriteRenderer crumb = crumbs[i];
                // Start times spread across the warning. With warn 1.2 and 4 crumbs, crumb 0
                // starts at 0.12s and crumb 3 at 0.795s.
                float start = warn * (0.1f + 0.75f * i / Mathf.Max(1, crumbs.Length));
                float age = c - start;
                if (active < 0 || age < 0f || age > ShardTime)
                {
                    crumb.color = Clear(crumbColor[i]);
                }
                else
                {
                    Vector3 at = home[active];
                    // Crumbs alternate sides, at offsets of 0.12, 0.20 or 0.28 chosen by i % 3.
                    float side = (i % 2 == 0 ? -1f : 1f) * (0.12f + 0.08f * (i % 3));
                    // Crumbs fall at 60% of the icicle's gravity.
                    crumb.transform.position = new Vector3(at.x + side, at.y - 0.1f - 0.5f * gravity * 0.6f * age * age, at.z);
                    crumb.color = new Color(crumbColor[i].r, crumbColor[i].g, crumbColor[i].b, 1f - age / ShardTime);
                }
            }
        }

        void UpdateShards(float c)
        {
            for (int i = 0; i < shards.Length; i++)
            {
                SpriteRenderer shard = shards[i];
                float age = c - impactAt;
                // Shards are hidden before impact, after ShardTime, and when the fall ended at
                // killY.
                if (active < 0 || !impacted || impactPoint.y <= killY + 0.01f || age > ShardTime)
                {
                    shard.color = Clear(shardColor[i]);
                }
                else
                {
                    // Horizontal speeds spread evenly from -4.5 to 4.5 across the shards. A single
                    // shard gets 0.
                    float vx = ((shards.Length > 1 ? (float)i / (shards.Length - 1) : 0.5f) * 2f - 1f) * 4.5f;
                    // i*7%3 cycles 0, 2, 1, giving upward speeds of 3.5, 6 or 4.75.
                    float vy = 3.5f + 2.5f * (i * 7 % 3) / 2f;
                    // Shards use a fixed pull of 14, not the gravity field.
                    shard.transform.position = new Vector3(impactPoint.x + vx * age, impactPoint.y + 0.1f + vy * age - 14f * age * age, 0f);
                    shard.transform.rotation = Quaternion.Euler(0f, 0f, (i % 2 == 0 ? 1f : -1f) * 540f * age + i * 40f);
                    shard.color = new Color(shardColor[i].r, shardColor[i].g, shardColor[i].b, 1f - age / ShardTime);
                }
            }
        }

        void UpdateShatter(float c)
        {
            float age = c - impactAt;
            // Each shatter renderer is one animation frame, shown when its index equals floor(age
            // * shatterFps). At 12 fps and age 0.2 that is frame 2. Past the last index, all
            // frames are hidden.
            int frame = active >= 0 && impacted && impactPoint.y > killY + 0.01f && age >= 0f
                ? Mathf.FloorToInt(age * shatterFps) : -1;
            for (int i = 0; i < shatter.Length; i++)
            {
                SpriteRenderer piece = shatter[i];
                bool shown = i == frame;
                if (shown)
                {
                    Vector3 scale = homeScale[active];
                    piece.transform.position = new Vector3(impactPoint.x, impactPoint.y + length * 0.4f, 0f);
                    // Absolute scale keeps a mirrored icicle from flipping the shatter art.
                    piece.transform.localScale = new Vector3(Mathf.Abs(scale.x), Mathf.Abs(scale.y), 1f);
                }
                piece.color = shown ? shatterColor[i] : Clear(shatterColor[i]);
            }
        }

        void Rest(int i)
        {
            Transform icicle = icicles[i].transform;
            icicle.position = home[i];
            icicle.rotation = homeRot[i];
            icicle.localScale = homeScale[i];
            SetAlpha(icicles[i], 1f);
        }

        void SetHit(int i, bool on)
        {
            if (hits[i] != null)
            {
                // Even when asked to turn on, a trigger stays off unless Playing.
                hits[i].enabled = on && Playing;
            }
        }

        static void SetAlpha(SpriteRenderer r, float a)
        {
            r.color = new Color(r.color.r, r.color.g, r.color.b, a);
        }

        static Color Opaque(Color c)
        {
            return new Color(c.r, c.g, c.b, 1f);
        }

        static Color Clear(Color c)
        {
            return new Color(c.r, c.g, c.b, 0f);
        }
    }

    [Serializable]
    public class IciclesDef
    {
        /// <summary>
        /// Serializable settings matching the Icicles fields of the same names, plus art names for
        /// the icicles, shards, crumbs and shatter frames.
        /// </summary>
        public string icicleArt;
        public string shardArt;
        public string crumbArt;
        public string shatterArt;
        public string warnSound;
        public string fallSound;
        public string shatterSound;
        public float period = 10f;
        public float first = 3f;
        public float warn = 1.2f;
        public float gravity = 30f;
        public float regrow = 3f;
        public float length = 1.2f;
        public float width = 0.7f;
        public int seed = 1;
    }
}
