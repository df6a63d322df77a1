using System;
using System.Collections.Generic;
using System.Linq;
using GameplayEntities;
using UnityEngine;

namespace EvenMoreMaps
{
    /// <summary>
    /// Rising water: while playing, after `delay` the water rises with `speed` and `accel` up to `maxRise`, moving
    /// the water collider, this object, its art and its bubble streams together. Outside play it drains back down
    /// at `drainSpeed`. The rise resets at the start of the intro and play phases. While the water climbs, `sound`
    /// is posted every `soundEvery` seconds.
    /// </summary>
    public class RisingWater : PhaseClock
    {
        /// <summary>
        /// Its start position is read in Start, so this must be set before Start runs.
        /// </summary>
        public Transform water;           // the water collider moved by the rise
        public Transform[] art = Array.Empty<Transform>();   // art that moves with the water
        public float delay, speed, accel, maxRise, drainSpeed, soundEvery;
        public Bubbles[] bubbles = Array.Empty<Bubbles>();    // bubble streams that move with the water
        public string sound;              // optional: routed through FxSound.Post

        /// <summary>Current vertical rise of the water.</summary>
        public float Rise { get; private set; }

        private Vector3 waterBase, selfBase;
        private Vector3[] artBase = Array.Empty<Vector3>();
        private float flood, nextSound;

        protected override void Start()
        {
            base.Start();
            waterBase = water.position;
            selfBase = transform.position;
            artBase = new Vector3[art.Length];
            for (int i = 0; i < art.Length; i++) artBase[i] = art[i].localPosition;
        }

        protected override void OnPhase(GameControl.GamePhase from, GameControl.GamePhase to)
        {
            // Other phases keep Rise so the water drains from where it stood.
            if (to == GameControl.GamePhase.INTRO || to == GameControl.GamePhase.SIM) { flood = 0f; Rise = 0f; nextSound = delay; }
        }

        // Outside the play phase the flood clock always runs; during it, a versus round only counts once its run
        // has started.
        private static bool RunStarted(GameControl.GamePhase phase)
        {
            if (phase != GameControl.GamePhase.SIM) return true;
            VersusControl vc = LobbyManager.instance != null ? LobbyManager.instance.CurrentGameController as VersusControl : null;
            // Without a versus controller the flood counts at once.
            return vc == null || vc.runStarted;
        }

        protected override void Update()
        {
            base.Update();
            if (Paused) return;
            if (Playing)
            {
                if (RunStarted(Phase)) flood += Time.deltaTime;
                float t = flood - delay;
                // Rise = speed·t + ½·accel·t², e.g. speed 0.5, accel 0.1 at t 4 gives 2.8, capped
                // at maxRise.
                Rise = t <= 0f ? 0f : Mathf.Min(maxRise, speed * t + 0.5f * accel * t * t);
                // The rising sound is re-posted every `soundEvery` seconds while the water climbs.
                if (t > 0f && Rise < maxRise && flood >= nextSound)
                {
                    FxSound.Post(sound, gameObject);
                    // nextSound starts at `delay`, so the first post comes as the water starts
                    // moving.
                    nextSound = flood + soundEvery;
                }
            }
            else Rise = Mathf.Max(0f, Rise - drainSpeed * Time.deltaTime);
            Vector3 shift = new Vector3(0f, Rise, 0f);
            if (water != null) water.position = waterBase + shift;
            transform.position = selfBase + shift;
            for (int i = 0; i < art.Length; i++) if (art[i] != null) art[i].localPosition = artBase[i] + shift;
            foreach (Bubbles b in bubbles) if (b != null) b.offsetY = Rise;
        }
    }

    /// <summary>"Rising" feature: makes a named water collider deadly and drives it up after a delay. Its art and,
    /// with "moveBubbles", the bubble streams whose top lies within 1 unit of the surface rise with it.</summary>
    public sealed class RisingFeature : ObjectFeature
    {
        public override string Key => "rising";

        protected override void Build(Dictionary<string, object> r, FeatureContext ctx)
        {
            StageData data = ctx.Data;
            Transform water = StageFx.Collider(ctx.Colliders, MiniJson.S(r, "collider"));
            if (water.GetComponent<DrownComponent>() == null) water.gameObject.AddComponent<DrownComponent>();
            // The default surface is the collider rect's top, in stage-local units.
            float surface = MiniJson.F(r, "surface", StageFx.RectOf(data, water.name).yMax - data.origin[1]);
            Rect cam = data.WorldRect(data.camera);
            RisingWater ramp = StageFx.Child(ctx.Fx, "RisingWater", new Vector2(cam.center.x, surface + data.origin[1])).AddComponent<RisingWater>();
            ramp.water = water;
            // The art objects named for this entry rise with the water.
            ramp.art = StageFx.Art(MiniJson.S(r, "art")).Select(g => g.transform).ToArray();
            ramp.delay = MiniJson.F(r, "delay", 0f);
            ramp.speed = MiniJson.F(r, "speed", 0f);
            ramp.accel = MiniJson.F(r, "accel", 0f);
            ramp.maxRise = MiniJson.F(r, "maxRise", 0f);
            ramp.drainSpeed = Mathf.Max(0.1f, MiniJson.F(r, "drainSpeed", 0f));
            ramp.sound = MiniJson.S(r, "sound");
            ramp.soundEvery = Mathf.Max(0.5f, MiniJson.F(r, "soundEvery", 0f));
            if (MiniJson.B(r, "moveBubbles", false))
                ramp.bubbles = ctx.Vessels.Where(v => v != null && Mathf.Abs(v.top - (surface + data.origin[1])) < 1f).ToArray();
        }
    }
}
