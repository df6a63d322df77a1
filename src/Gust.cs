using System;
using GameEvent;
using UnityEngine;

namespace EvenMoreMaps
{
    // A gust that blows only while the round is running, on a repeating cycle, and
    // ramps in and out instead of switching on and off.
    //
    //   period    seconds between gusts
    //   duration  how long each one blows for
    //   ramp      seconds to build to full strength and to taper off again
    //   power     peak strength of the push
    //   dir       blow direction
    public class Gust : MonoBehaviour, IGameEventListener
    {
        /// <summary>
        /// Defaults match GustDef, so the Gust and its map data describe the same gust when nothing
        /// overrides them.
        /// </summary>
        public float period = 10f;
        public float duration = 2f;
        public float ramp = 0.35f;
        public float power = 0.2f;
        public Vector2 dir = Vector2.right;

        // the gust's area in world space
        public Rect area;

        // The gust's current strength, area and direction, for other hazards to read.
        public static float Strength { get; private set; }
        public static Rect Area { get; private set; }
        public static Vector2 Dir { get; private set; }
        float clock;
        bool playing;
        ParticleSystem particles;

        void Start()
        {
            // These are static, so with more than one Gust the last one to start sets Area and Dir
            // for every reader.
            Area = area;
            Dir = dir;
            GameEventManager.ChangeListener<StartPhaseEvent>(this);
            // The particles are only visual; the push in FixedUpdate does not depend on them being
            // built.
            DevTools.Safe(BuildParticles);
        }

        void OnDestroy()
        {
            GameEventManager.ChangeListener<StartPhaseEvent>(this, false);
            // Cleared so readers of Strength don't keep seeing a gust after this one is gone.
            Strength = 0f;
        }

        public void handleEvent(GameEvent.GameEvent e)
        {
            if (e is StartPhaseEvent phase)
            {
                // Every phase change restarts the cycle, so the first gust of a phase comes period
                // - duration seconds into it.
                clock = 0f;
                playing = phase.Phase == GameControl.GamePhase.Running ||
                          phase.Phase == GameControl.GamePhase.Sudden_Death;
            }
        }

        float StrengthAt(float t)
        {
            // The gust fills the last duration seconds of each period. With the defaults it blows
            // from 8 s to 10 s, is at 0.1 / 0.35 ≈ 0.29 strength 0.1 s in, and is full from 0.35 s
            // until 0.35 s before the end.
            float within = Mathf.Repeat(t, period) - (period - duration);
            if (within < 0f) return 0f; // still in the quiet part of the cycle
            return Mathf.Clamp01(Mathf.Min(within, duration - within) / ramp);
        }

        void FixedUpdate()
        {
            GameControl game;

            // The clock and the published Strength keep running outside play, so the particles and
            // readers of Strength follow the cycle in every phase; only the push below needs the
            // round to be running.
            clock += Time.deltaTime;
            float strength = StrengthAt(clock);
            Strength = strength;

            if (particles != null)
            {
                var emission = particles.emission;
                // The threshold keeps particles off during the first part of the ramp up and the
                // last part of the ramp down.
                emission.enabled = strength > 0.1f;
            }

            if (!playing || strength <= 0f) return;

            game = LobbyManager.instance != null ? LobbyManager.instance.CurrentGameController : null;
            if (game == null || game.CurrentPlayerQueue == null) return;

            foreach (GamePlayer player in game.CurrentPlayerQueue)
            {
                Character character = player != null ? player.CharacterInstance : null;
                if (character == null || character.Waiting) continue;
                // Only the character's transform position is tested, so a player whose body
                // overlaps the area but whose position is outside it is not pushed.
                if (!area.Contains(character.transform.position)) continue;

                // The push scales with the ramped strength, so it builds and fades with the ramp.
                character.ApplyPhysicsModifier(new PhysicsModifier(
                    PhysicsModifier.ModType.PLAYER_BLOWER, power * strength, dir, gameObject));
            }
        }

        // Copies the fan block's particles and sets them streaming along the blow
        // direction across the part of the area the camera sees; they emit only
        // while the gust blows.
        void BuildParticles()
        {
            PlaceableMetadataList allBlocks = PlaceableMetadataList.Instance;
            UpblowerParticleControl source = null;
            if (allBlocks != null && allBlocks.allBlockPrefabs != null)
            {
                foreach (GameObject block in allBlocks.allBlockPrefabs)
                {
                    if (block == null || block.GetComponent<UpBlower>() == null) continue;
                    source = block.GetComponentInChildren<UpblowerParticleControl>(true);
                    if (source != null) break;
                }
            }

            if (source == null)
            {
                Plugin.Log.LogWarning("Gust: no Fan particles found - the gust blows without them");
                return;
            }

            GameObject holder = UnityEngine.Object.Instantiate(source.gameObject, transform);
            holder.name = "GustParticles";
            // Every script on the copy is removed so nothing from the fan block drives these
            // particles; the copy is reconfigured in the same frame.
            foreach (MonoBehaviour script in holder.GetComponentsInChildren<MonoBehaviour>(true))
            {
                UnityEngine.Object.DestroyImmediate(script);
            }

            particles = holder.GetComponent<ParticleSystem>();
            // Stopped and cleared before its modules are changed; it is started again at the end.
            particles.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);

            Vector2 d = dir.normalized;
            // the area's extent across the blow direction and along it
            float span = Mathf.Abs(d.x) >= Mathf.Abs(d.y) ? area.height : area.width;
            float across = Mathf.Abs(d.x) >= Mathf.Abs(d.y) ? area.width : area.height;
            // the part of the area inside the camera's view; the particles start at its
            // upwind edge
            Rect view = StageBuilder.Data != null
                ? StageBuilder.Data.WorldRect(StageBuilder.Data.camera) : area;
            Rect covered = Rect.MinMaxRect(Mathf.Max(area.xMin, view.xMin), Mathf.Max(area.yMin, view.yMin),
                Mathf.Min(area.xMax, view.xMax), Mathf.Min(area.yMax, view.yMax));
            // The emitter sits at the upwind edge of the covered rect. For dir right over a
            // covered x range of 0 to 20, it sits at x = 0, halfway up.
            holder.transform.position = new Vector3(covered.center.x - d.x * covered.width / 2f,
                covered.center.y - d.y * covered.height / 2f, 0f);
            holder.transform.rotation = Quaternion.identity;
            holder.transform.localScale = Vector3.one;

            float speedGuess = 22f;                // particle speed
            var main = particles.main;
            var colourGrad = new ParticleSystem.MinMaxGradient(source.runmodeParticlaGradient) { mode = ParticleSystemGradientMode.RandomColor };
            main.startColor = colourGrad;
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.startSpeed = 0f;                     // velocity comes from the module below
            // a particle lives as long as it takes to cross the band
            main.startLifetime = Mathf.Min(across, (Mathf.Abs(d.x) >= Mathf.Abs(d.y)
                ? covered.width : covered.height)) / speedGuess;
            // Radians, so for dir right (1, 0) the particles start rotated by -π/2.
            main.startRotation = Mathf.Atan2(-d.x, d.y);
            // Raised to at least 1500 so a wide band's emission rate is not cut off by the copied
            // fan's particle cap.
            main.maxParticles = Mathf.Max(main.maxParticles, 1500);
            main.loop = true;

            var shape = particles.shape;
            shape.enabled = true;
            shape.shapeType = ParticleSystemShapeType.Box;
            shape.position = Vector3.zero;
            shape.rotation = Vector3.zero;
            // A thin box along the upwind edge that spans the covered extent across the flow.
            shape.scale = Mathf.Abs(d.x) >= Mathf.Abs(d.y)
                ? new Vector3(0.1f, covered.height, 0.1f)
                : new Vector3(covered.width, 0.1f, 0.1f);

            var vel = particles.velocityOverLifetime;
            vel.enabled = true;
            vel.space = ParticleSystemSimulationSpace.World;
            // a little spread in speed and a light vertical drift, so the stream
            // doesn't read as a rigid sheet
            vel.x = new ParticleSystem.MinMaxCurve(speedGuess * d.x * 0.85f, speedGuess * d.x * 1.15f);
            vel.y = new ParticleSystem.MinMaxCurve(speedGuess * d.y * 0.85f - 0.6f, speedGuess * d.y * 1.15f + 0.6f);
            vel.z = new ParticleSystem.MinMaxCurve(0f, 0f);

            var emission = particles.emission;
            // The emission rate grows with the band's width across the flow, up to 20 units: a
            // span of 12 gives 108 per second, and any span of 20 or more gives 180.
            emission.rateOverTime = 9f * Mathf.Min(span, 20f);
            // Emission starts off; FixedUpdate turns it on once strength passes 0.1.
            emission.enabled = false;

            var renderer = holder.GetComponent<ParticleSystemRenderer>();
            if (renderer != null)
            {
                renderer.sortingLayerName = "Effects";
                renderer.sortingOrder = 5;
            }

            particles.Play(true);
            Plugin.Log.LogInfo(string.Format("Gust: fan particles across {0} blowing {1}", covered, d));
        }
    }

    [Serializable]
    public class GustDef
    {
        public float[] rect;
        public float[] dir;
        public float period = 10f;
        public float duration = 2f;
        public float ramp = 0.35f;
        public float power = 0.2f;
    }
}
