using System;
using System.Collections.Generic;
using GameplayEntities;
using UnityEngine;

namespace EvenMoreMaps
{
    /// <summary>
    /// Crusher platform: a kinematic ram lifts by `windup` during the warning, drops from `open` to `closed`
    /// (quadratic ease-in over `slam`), waits `hold`, rises back to `open` over `rise`, and repeats every `period`
    /// seconds. Players on top are carried with it (kinematic body: layer 8 + "Solid" tag). Art in three parts:
    ///   * lampOn / lampOff - a strobe through the warning, solid through slam and hold, fading on the rise
    ///   * steam            - puffs staggered from the moment the slam lands: rise, spread, fade over 0.9s
    ///   * dust             - frame groups shown one after another at dustFps once the slam lands
    /// `shake` shakes the current zoom camera on impact.
    /// </summary>
    public class Press : PhaseClock
    {
        /// <summary>
        /// All times are seconds; x/open/closed/top are world units after the origin shift. Every
        /// timing field is floored above zero by PressFeature, so divisions by warn, slam, rise and
        /// period never divide by zero.
        /// </summary>
        public float cx, width, open, closed, top, period, first, warn, slam, hold, rise, windup, inset, lead, dustFps;
        public bool shake;
        public SpriteRenderer[] lampOn = Array.Empty<SpriteRenderer>(), lampOff = Array.Empty<SpriteRenderer>(),
            steam = Array.Empty<SpriteRenderer>();
        public SpriteRenderer[][] dust = Array.Empty<SpriteRenderer[]>();
        // Sound events posted through FxSound as the cycle changes state.
        public string warnSound, slamSound, impactSound, hitSound, riseSound, restSound;
        public Rigidbody2D ram;
        public BoxCollider2D hit;
        public Transform art;
        public SpriteRenderer debugRam, debugHit;

        /// <summary>
        /// State ids compared by StateAt and Enter; -1 in `state` means no state has been entered
        /// yet.
        /// </summary>
        private const int Rest = 0, Warn = 1, Slam = 2, Hold = 3, Rise = 4;
        private const float SteamLife = 0.9f, KillHold = 0.06f, Steady = 0.15f;
        /// <summary>
        /// Own clock for the physics step, advanced by fixedDeltaTime so ram motion and the kill
        /// box stay in step with FixedUpdate rather than render frames.
        /// </summary>
        private float fixedT;
        private int state = -1;
        private Color[] lampOnColor, lampOffColor, steamColor;
        private Color[][] dustColor;

        protected override void Start()
        {
            base.Start();
            // Remember every renderer's color at full opacity, then hide lamps, steam and dust until the cycle shows them.
            lampOnColor = Opaque(lampOn);
            lampOffColor = Opaque(lampOff);
            steamColor = Opaque(steam);
            dustColor = new Color[dust.Length][];
            for (int i = 0; i < dust.Length; i++) dustColor[i] = Opaque(dust[i]);
            steamHome = new Vector3[steam.Length];
            steamScale = new Vector3[steam.Length];
            for (int i = 0; i < steam.Length; i++) { steamHome[i] = steam[i].transform.position; steamScale[i] = steam[i].transform.localScale; }
            foreach (SpriteRenderer r in lampOn) r.color = Clear(r.color);
            foreach (SpriteRenderer r in steam) r.color = Clear(r.color);
            foreach (SpriteRenderer[] g in dust) foreach (SpriteRenderer r in g) r.color = Clear(r.color);
            // Stroke is open - closed, e.g. open 6 and closed 2 give a stroke of 4.
            Plugin.Log.LogInfo($"Press: {width:0.##} wide, {open - closed:0.##} stroke, slams every {period}s; art lamps "
                + $"{lampOn.Length}/{lampOff.Length}, dust {dust.Length} frames, steam {steam.Length}");
        }

        private bool Cycling => Playing;
        /// <summary>Seconds into the current cycle (starting with the warning), or -1 when not cycling.</summary>
        private float Cycle(float t)
        {
            // The cycle begins `warn` seconds before the first slam, e.g. first 3 and warn 1 put
            // the first warning at t = 2. PressFeature keeps first >= warn, so this start is never
            // negative.
            float c = t - (first - warn);
            // Repeat wraps every `period`. If warn+slam+hold+rise exceeds period, the next warning
            // starts before the rise ends and REST is skipped.
            return Cycling && c >= 0f ? Mathf.Repeat(c, period) : -1f;
        }

        private int StateAt(float c)
        {
            // Before the first warning, or while not cycling, the press rests at `open`.
            if (c < 0f) return Rest;
            if (c < warn) return Warn;
            if (c < warn + slam) return Slam;
            if (c < warn + slam + hold) return Hold;
            if (c < warn + slam + hold + rise) return Rise;
            return Rest;
        }

        private float Face(float c)
        {
            if (c < 0f) return open;
            if (c < warn)   // lifts by `windup` over the second half of the warning
                return open + windup * Smooth(Mathf.Clamp01((c / warn - 0.5f) * 2f));
            if (c < warn + slam)    // quadratic ease-in: the ram accelerates like a guillotine
            {
                float t = (c - warn) / slam;
                // Starts from the wound-up height so the drop is continuous with the warning. With
                // t = 0.5 the ram has covered only a quarter of the drop.
                return (open + windup) - (open + windup - closed) * t * t;
            }
            if (c < warn + slam + hold) return closed;
            if (c < warn + slam + hold + rise)  // smoothstep on the way back up
                return closed + (open - closed) * Smooth((c - warn - slam - hold) / rise);
            return open;
        }

        private static float Smooth(float t) => t * t * (3f - 2f * t);

        protected override void OnPhase(GameControl.GamePhase from, GameControl.GamePhase to)
        {
            // Every phase change restarts the clock, so the first slam is always `first` seconds
            // into the new phase.
            fixedT = 0f;
            state = Rest;
            if (ram != null)
            {
                // Sets both body and transform so the ram teleports instead of being swept by
                // interpolation.
                ram.position = new Vector2(cx, open);
                ram.transform.position = new Vector3(cx, open, ram.transform.position.z);
            }
            if (hit != null) hit.enabled = false;
        }

        private void FixedUpdate()
        {
            if (ram == null || hit == null) return;
            // While paused the clock stops and the lethal box is switched off so a frozen ram
            // cannot kill.
            if (Paused)
            {
                hit.enabled = false;
                if (debugHit != null) debugHit.enabled = false;
                return;
            }
            fixedT += Time.fixedDeltaTime;
            float c = Cycle(fixedT);
            float face = Face(c);
            ram.MovePosition(new Vector2(cx, face));
            int s = StateAt(c);
            // The previous state is passed so Enter can tell a real arrival at REST from the
            // initial pose.
            if (s != state) Enter(s, state);
            // The lethal window: SLAM, plus the first `KillHold` of HOLD.
            // The box spans from just above the face down to where the face will be a little ahead,
            // so no player can slip through between ticks.
            bool kill = s == Slam || (s == Hold && c - warn - slam < KillHold);
            if (kill)
            {
                // Looks at least 2.5 physics steps ahead, e.g. 0.02s steps give 0.05s unless
                // `lead` is larger.
                float dt = Mathf.Max(lead, 2.5f * Time.fixedDeltaTime), ahead = Face(c + dt);
                // The bottom never goes below closed - 0.05. The top sits 0.4 above the face to
                // catch players already pressed into it.
                float bottom = Mathf.Max(closed - 0.05f, ahead - 0.05f), face2 = face + 0.4f;
                hit.transform.position = new Vector3(cx, face2, 0f);
                // The offset moves the box centre halfway down from face2, so it spans face2 down
                // to bottom.
                hit.offset = new Vector2(0f, -(face2 - bottom) * 0.5f);
                hit.size = new Vector2(Mathf.Max(0.1f, width - 2f * inset), Mathf.Max(0.05f, face2 - bottom));
            }
            // The debug box still shows the window outside play, dimmed, but the real trigger only
            // kills while Playing.
            hit.enabled = kill && Playing;
            if (debugHit != null)
            {
                debugHit.enabled = kill;
                debugHit.transform.localPosition = hit.offset;
                debugHit.transform.localScale = new Vector3(hit.size.x, hit.size.y, 1f);
                debugHit.color = new Color(1f, 0.25f, 0.2f, Playing ? 0.85f : 0.35f);
            }
        }

        private void Enter(int s, int from)
        {
            state = s;
            // Out of play the state is still tracked, so returning to play does not replay a stale
            // transition.
            if (!Cycling) return;    // not cycling: no sound or shake
            switch (s)
            {
                case Warn: FxSound.Post(warnSound, gameObject); break;
                case Slam: FxSound.Post(slamSound, gameObject); break;
                case Hold:  // impact: both sounds, and the camera shake
                    FxSound.Post(impactSound, gameObject);
                    FxSound.Post(hitSound, gameObject);
                    // Shake only while Playing. Null-conditional calls skip it when no lobby or
                    // camera exists.
                    if (shake && Playing) LobbyManager.instance?.GetCurrentZoomCamera()?.shakeCamera();
                    break;
                case Rise: FxSound.Post(riseSound, gameObject); break;
                case Rest:  // only the arrival back at `open` sounds; the initial pose (from == -1) is silent
                    if (from == Rise) FxSound.Post(restSound, gameObject);
                    break;
            }
        }

        protected override void Update()
        {
            base.Update();
            // The visuals run on PhaseTime in Update and can differ slightly from fixedT; they are
            // cosmetic only.
            float t = PhaseTime;
            float c = Cycle(t);
            int s = StateAt(c);
            UpdateLamp(c, s);
            UpdateShiver(c, s);
            UpdateDust(c);
            UpdateSteam(c);
        }

        // Lamps: a strobe that speeds up through the warning and turns solid for its last `Steady` seconds, solid
        // through SLAM/HOLD, and a fade to dark over the first half of RISE - mirrored onto lampOff.
        private void UpdateLamp(float c, int s)
        {
            float on;
            if (s == Warn)
                on = c > warn - Steady || Mathf.Repeat(3f * c + 4.5f * c * c / warn, 1f) < 0.5f ? 1f : 0f;
            else if (s == Slam || s == Hold) on = 1f;
            else if (s == Rise) on = Mathf.Clamp01(1f - 2f * (c - warn - slam - hold) / rise);
            else on = 0f;
            for (int i = 0; i < lampOn.Length; i++) lampOn[i].color = WithAlpha(lampOnColor[i], on);
            for (int i = 0; i < lampOff.Length; i++) lampOff[i].color = WithAlpha(lampOffColor[i], 1f - on);
        }

        // During WARN the art shivers sideways, growing to full strength at the end of the warning.
        private void UpdateShiver(float c, int s)
        {
            if (art == null) return;
            // Quadratic ramp: at half the warning the shiver is a quarter of its 0.03-unit peak.
            float k = s == Warn ? c / warn : 0f;
            art.localPosition = new Vector3(0.03f * k * k * Mathf.Sin(c * 70f), 0f, 0f);
        }

        // Dust: one frame group shown at a time at `dustFps`, starting when the slam lands; none outside that run.
        private void UpdateDust(float c)
        {
            float dt = c - warn - slam;
            // With dustFps 12, group 0 shows for the first 1/12s after landing. Past the last
            // group no frame matches and all are hidden.
            int frame = c >= 0f && dt >= 0f ? Mathf.FloorToInt(dt * dustFps) : -1;
            for (int i = 0; i < dust.Length; i++)
                for (int j = 0; j < dust[i].Length; j++)
                    dust[i][j].color = i == frame ? dustColor[i][j] : Clear(dustColor[i][j]);
        }

        // Steam: puff i starts 50ms after the one before it, from when the slam lands; over 0.9s it rises,
        // spreads sideways, grows and fades.
        private void UpdateSteam(float c)
        {
            for (int i = 0; i < steam.Length; i++)
            {
                SpriteRenderer r = steam[i];
                // Puff i is delayed 0.05·i, e.g. puff 3 starts 0.15s after landing.
                float t = c - warn - slam - 0.05f * i;
                if (c < 0f || t < 0f || t > SteamLife) { r.color = Clear(steamColor[i]); continue; }
                float p = t / SteamLife;
                // Puffs drift away from the ram centre; one exactly at cx gets Sign(0) = 1 and
                // drifts right.
                float side = Mathf.Sign(steamHome[i].x - cx);
                r.transform.position = steamHome[i] + new Vector3(side * 0.8f * Mathf.Sqrt(p), 1.2f * p, 0f);
                r.transform.localScale = steamScale[i] * (0.6f + 0.9f * Mathf.Sqrt(p));
                // Fades in over 0.08s, then out with 1 - p², so it is still 75% visible at half
                // its life.
                r.color = WithAlpha(steamColor[i], steamColor[i].a * Mathf.Clamp01(t / 0.08f) * (1f - p * p));
            }
        }

        private Vector3[] steamHome = Array.Empty<Vector3>(), steamScale = Array.Empty<Vector3>();

        protected override void OnDestroy()
        {
            base.OnDestroy();
            // Stop any sound still playing on this object.
            if (!string.IsNullOrEmpty(warnSound + slamSound + impactSound + hitSound + riseSound + restSound))
                AkSoundEngine.StopAll(gameObject);
        }

        private static Color[] Opaque(SpriteRenderer[] rs)
        {
            Color[] cs = new Color[rs.Length];
            for (int i = 0; i < rs.Length; i++) cs[i] = new Color(rs[i].color.r, rs[i].color.g, rs[i].color.b, 1f);
            return cs;
        }
        private static Color WithAlpha(Color c, float a) => new Color(c.r, c.g, c.b, a);
        private static Color Clear(Color c) => new Color(c.r, c.g, c.b, 0f);
    }

    /// <summary>"Press" feature: one kinematic crushing platform per entry, with a warn/slam/hold/rise cycle, a
    /// visual warning and optional impact shake. x/open/closed/top are stage-local and shifted by the origin.</summary>
    public sealed class PressFeature : ObjectFeature
    {
        public override string Key => "press";

        protected override void Build(Dictionary<string, object> d, FeatureContext ctx)
        {
            StageData data = ctx.Data;
            float[] xs = MiniJson.FA(d, "x");
            if (xs == null || xs.Length != 2) return;
            Dictionary<string, object> art = MiniJson.O(d, "art") ?? new Dictionary<string, object>();
            float x0 = Mathf.Min(xs[0], xs[1]) + data.origin[0], x1 = Mathf.Max(xs[0], xs[1]) + data.origin[0];
            float open = MiniJson.F(d, "open", 0f) + data.origin[1], closed = MiniJson.F(d, "closed", 0f) + data.origin[1],
                top = MiniJson.F(d, "top", 0f) + data.origin[1];
            if (!(closed < open && open < top) || x1 - x0 < 0.5f)
            {
                Plugin.Log.LogWarning($"Press: needs closed < open < top and a ram wider than 0.5 "
                    + $"(got {MiniJson.F(d, "closed", 0f)}, {MiniJson.F(d, "open", 0f)}, {MiniJson.F(d, "top", 0f)})");
                return;
            }
            float cx = 0.5f * (x0 + x1), width = x1 - x0, height = top - closed;
            GameObject press = new GameObject("Press");
            press.transform.SetParent(ctx.Root, false);
            press.transform.position = new Vector3(cx, closed, 0f);
            // Layer 8 with the Solid tag makes the ram a standable platform.
            GameObject ramGo = new GameObject("PressRam") { layer = 8, tag = "Solid" };
            ramGo.transform.SetParent(press.transform, false);
            ramGo.transform.position = new Vector3(cx, open, 0f);
            Rigidbody2D ram = ramGo.AddComponent<Rigidbody2D>();
            // A kinematic body moved by MovePosition carries players standing on it.
            ram.bodyType = RigidbodyType2D.Kinematic;   // players stand on it exactly like a moving platform
            ram.interpolation = RigidbodyInterpolation2D.Interpolate;   // physics-step moves must not render in steps
            ram.sleepMode = RigidbodySleepMode2D.NeverSleep;
            BoxCollider2D ramCol = ramGo.AddComponent<BoxCollider2D>();
            ramCol.size = new Vector2(width, height);
            // The collider spans from the ram's face up to `top`.
            ramCol.offset = new Vector2(0f, height * 0.5f);
            ramGo.AddComponent<CollisionTag>().bitMask = (TagComparer.Tag)MiniJson.I(d, "mask", 262272);
            // The lethal hazard is a child trigger that is only enabled during impact.
            GameObject hitGo = new GameObject("PressHit") { layer = 18, tag = "Hazard" };
            hitGo.transform.SetParent(press.transform, false);
            hitGo.transform.position = new Vector3(cx, open, 0f);
            BoxCollider2D box = hitGo.AddComponent<BoxCollider2D>();
            box.isTrigger = true;
            // Starts disabled; Press enables it only in the kill window.
            box.enabled = false;
            box.size = new Vector2(Mathf.Max(0.1f, width - 2f * MiniJson.F(d, "inset", 0f)), 0.1f);
            hitGo.AddComponent<CollisionTag>().bitMask = TagComparer.Tag.Hazard;

            Transform artRoot = new GameObject("PressArt").transform;
            artRoot.SetParent(ramGo.transform, false);
            SpriteRenderer[] ramR = StageFx.Renderers(MiniJson.S(art, "ram"));
            // Sprites are reparented under the ram so they follow its motion.
            foreach (SpriteRenderer r in ramR) r.transform.SetParent(artRoot, true);   // keep the sprite's world pose
            Press press2 = press.AddComponent<Press>();
            press2.cx = cx; press2.width = width; press2.open = open; press2.closed = closed; press2.top = top;
            press2.period = Mathf.Max(0.5f, MiniJson.F(d, "period", 0f));
            press2.warn = Mathf.Max(0.05f, MiniJson.F(d, "warn", 0f));
            // Forces first >= warn so the first warning never starts before the phase does.
            press2.first = Mathf.Max(press2.warn, MiniJson.F(d, "first", 0f));
            press2.slam = Mathf.Max(0.06f, MiniJson.F(d, "slam", 0f));
            press2.hold = Mathf.Max(0.1f, MiniJson.F(d, "hold", 0f));
            press2.rise = Mathf.Max(0.05f, MiniJson.F(d, "rise", 0f));
            press2.windup = Mathf.Max(0f, MiniJson.F(d, "windup", 0f));
            // Inset is capped at 40% of width so the kill box keeps at least 20% of it.
            press2.inset = Mathf.Clamp(MiniJson.F(d, "inset", 0f), 0f, width * 0.4f);
            press2.lead = Mathf.Max(0f, MiniJson.F(d, "lead", 0f));
            press2.dustFps = Mathf.Max(1f, MiniJson.F(d, "dustFps", 0f));
            press2.shake = MiniJson.B(d, "shake", false);
            press2.warnSound = MiniJson.S(d, "warnSound");
            press2.slamSound = MiniJson.S(d, "slamSound");
            press2.impactSound = MiniJson.S(d, "impactSound");
            press2.hitSound = MiniJson.S(d, "hitSound");
            press2.riseSound = MiniJson.S(d, "riseSound");
            press2.restSound = MiniJson.S(d, "restSound");
            press2.ram = ram;
            press2.hit = box;
            press2.art = artRoot;
            press2.lampOn = StageFx.Renderers(MiniJson.S(art, "lampOn"));
            press2.lampOff = StageFx.Renderers(MiniJson.S(art, "lampOff"));
            press2.steam = StageFx.Renderers(MiniJson.S(art, "steam"));
            press2.dust = StageBuilder.FrameGroups(MiniJson.S(art, "dust"));
            if (data.graybox || MiniJson.B(d, "debug", false))
            {
                press2.debugRam = StageBuilder.DebugBox(ramGo.transform, new Vector2(0f, height * 0.5f), new Vector2(width, height),
                    new Color(0.55f, 0.6f, 0.7f, data.graybox ? 1f : 0.45f));
                press2.debugHit = StageBuilder.DebugBox(hitGo.transform, Vector2.zero, Vector2.one, new Color(1f, 0.25f, 0.2f, 0.85f));
            }
            if (ramR.Length == 0 && !data.graybox)
                Plugin.Log.LogWarning($"Press: no sprite file starts with '{MiniJson.S(art, "ram")}'");
        }
    }
}
