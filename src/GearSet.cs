using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace EvenMoreMaps
{
    // Gears in a row. Each is a kinematic rigidbody with a polygon outline carrying the Solid tag,
    // turning about its own origin, so its art must sit around 0,0.
    // A player within `carry` of a single gear is carried by it; one touching several is pushed along
    // their combined surface velocity.
    public sealed class GearsFeature : ListFeature
    {
        GearSet set;
        public override string Key { get { return "gears"; } }
        public override void Build(object cfg, FeatureContext ctx)
        {
            // Every gear in the list shares one GearSet, which is created before the entries are
            // built.
            set = StageFx.Child(ctx.Fx, "Gears", Vector2.zero).AddComponent<GearSet>();
            base.Build(cfg, ctx);
        }

        protected override void BuildItem(Dictionary<string, object> d, FeatureContext ctx)
        {
            float[] outline = MiniJson.FA(d, "outline");
            string art = MiniJson.S(d, "art");
            if (outline == null || outline.Length < 6) throw new System.Exception("fx.json gear '" + art + "': needs an outline of at least 3 points");
            float[] c = MiniJson.FA(d, "center");
            Vector2 at = c != null && c.Length == 2 ? ctx.Data.World(c) : ctx.Data.World(0f, 0f);

            GearSet.Part p = new GearSet.Part
            {
                // Named after its art, or its index when it has none.
                name = art ?? set.Parts.Count.ToString(),
                speed = MiniJson.F(d, "speed", 0f),
                carry = MiniJson.F(d, "carry", 0f),
                // An intermittent gear: every `tick[0]` seconds it turns that period's worth within the
                // first `tick[1]` seconds and then holds still, clicking once per beat. Left out, the
                // wheel turns steadily.
                tick = MiniJson.FA(d, "tick"),
                tickSound = MiniJson.S(d, "tickSound"),
                sign = MiniJson.B(d, "clockwise", true) ? -1f : 1f
            };

            p.go = StageFx.Child(set.transform, "Gear_" + p.name, at);
            // The gear's body goes on layer 8.
            p.go.layer = 8;
            p.go.tag = "Solid";
            p.body = p.go.AddComponent<Rigidbody2D>();
            p.body.bodyType = RigidbodyType2D.Kinematic;
            // Rotation is driven through MoveRotation on a kinematic body, so the physics engine
            // sees the gear moving and not teleporting.
            p.body.interpolation = RigidbodyInterpolation2D.Interpolate;
            // NeverSleep keeps the kinematic gear live in contacts even while it is only holding
            // still between ticks.
            p.body.sleepMode = RigidbodySleepMode2D.NeverSleep;
            p.body.useFullKinematicContacts = true;
            p.shape = p.go.AddComponent<PolygonCollider2D>();
            Vector2[] path = new Vector2[outline.Length / 2];
            for (int i = 0; i < path.Length; i++) path[i] = new Vector2(outline[2 * i], outline[2 * i + 1]);
            p.shape.SetPath(0, path);
            p.go.AddComponent<CollisionTag>().bitMask = TagComparer.Tag.Solid;

            List<GameObject> art2 = StageFx.Art(art).ToList();
            // The art keeps its world placement but is reparented under the gear, so it turns with
            // it.
            foreach (GameObject o in art2) o.transform.SetParent(p.go.transform, true);

            // An optional no-build zone around the gear: a trigger circle of radius `noBuild`.
            float nb = MiniJson.F(d, "noBuild", 0f);
            if (nb > 0f)
            {
                GameObject z = StageFx.Child(set.transform, "GearNoBuild_" + p.name, at);
                CircleCollider2D cc = z.AddComponent<CircleCollider2D>();
                cc.radius = nb;
                cc.isTrigger = true;
                z.AddComponent<CollisionTag>().bitMask = TagComparer.Tag.GearNoBuild;
            }

            set.Parts.Add(p);
            string how = p.tick != null && p.tick.Length == 2 ? string.Format("ticking every {0}s", p.tick[0]) : "smoothly";
            Plugin.Log.LogInfo("Gear " + p.name + " at " + at.x + ", " + at.y + ": " + (outline.Length / 2) + " outline points, "
                + p.speed + " deg/s " + (p.sign < 0f ? "clockwise" : "anticlockwise") + " " + how + ", " + art2.Count + " art piece(s)");
        }
    }

    // Turns the gears off the round clock and moves the players touching them.
    public class GearSet : RoundTimer
    {
        public class Part
        {
            public string name;
            public string tickSound;
            public float speed, carry;
            public float[] tick;
            public GameObject go;
            public Rigidbody2D body;
            public PolygonCollider2D shape;
            public float sign, omega;
            public int lastTick = -1;
        }
        public readonly List<Part> Parts = new List<Part>();

        int carried, squeezed;

        void FixedUpdate()
        {
            if (Parts.Count == 0) return;
            Tick(Time.fixedDeltaTime);
            // The gear only pushes once the round clock has moved past 0, so it stays still at the
            // starting pose.
            bool run = Playing && RoundTime > 0f;
            foreach (Part p in Parts)
            {
                float a = Escapement.At(RoundTime, p.tick, out float rate);
                // The angle comes straight from RoundTime, so every client shows the same pose
                // rather than summing its own frame steps.
                p.body.MoveRotation(p.sign * p.speed * a);
                p.omega = run ? p.sign * p.speed * rate : 0f;
                // The click of a tick clock, read off RoundTime, so every client beats at the same moment.
                float period = p.tick != null && p.tick.Length == 2 ? p.tick[0] : 0f;
                if (run && period > 0f)
                {
                    int n = Mathf.FloorToInt(RoundTime / period);
                    // lastTick is reset to -1 outside play, so the first beat of a new round
                    // clicks again.
                    if (n != p.lastTick) { p.lastTick = n; FxSound.Post(p.tickSound, p.go); }
                }
                else p.lastTick = -1;
            }
            if (!run) return;

            GameControl gc = LobbyManager.instance != null ? LobbyManager.instance.CurrentGameController : null;
            if (gc == null || gc.CurrentPlayerQueue == null) return;
            // A player touching one gear is carried by it; one touching several is squeezed out along
            // their summed surface velocity.
            List<Part> touching = new List<Part>();
            foreach (GamePlayer p in gc.CurrentPlayerQueue)
            {
                Character c = p != null ? p.CharacterInstance : null;
                if (c == null || c.Waiting) continue;
                touching.Clear();
                // deepest is filled by Touching for this player only.
                ColliderDistance2D deepest = new ColliderDistance2D();
                foreach (Part g in Parts) if (Touching(c, g, ref deepest)) touching.Add(g);
                if (touching.Count == 0) continue;

                Vector2 c0 = c.transform.position;
                if (touching.Count == 1)
                {
                    // A rotating platform's force: the gear's angular speed about its centre.
                    Part p0 = touching[0];
                    if (p0.omega != 0f) c.ApplyPhysicsModifier(new PhysicsModifier(PhysicsModifier.ModType.RotationSpeedSet, p0.omega, p0.go.transform.position, p0.go));
                    if (++carried <= 3) Plugin.Log.LogInfo(string.Format("Gear {0} carries a player at {1:0.0}, {2:0.0}", p0.name, c0.x, c0.y));
                    // Only overlaps deeper than 0.3 units are corrected; shallower ones are left
                    // to the carry modifier.
                    if (deepest.isValid && deepest.isOverlapped && deepest.distance < -0.3f)
                        c.transform.position += (Vector3)(deepest.pointA - deepest.pointB); // step him out of a deep overlap
                    continue;
                }

                // The surface's velocity at where he is, summed over the gears he touches - each is
                // (his - its) turned one quarter.
                Vector2 v = Vector2.zero;
                // The vector (−dy, dx) is the offset turned a quarter, so times ω in radians it
                // gives the surface velocity at his position.
                foreach (Part g in touching) { Vector2 d = c0 - (Vector2)g.go.transform.position; v += new Vector2(-d.y, d.x) * (g.omega * Mathf.Deg2Rad); }
                if (v.sqrMagnitude < 1e-4f) continue;
                // He is pushed by at least 0.12 units a step, or by 1.5 times the surface step
                // when that is larger.
                c.transform.position += (Vector3)(v.normalized * Mathf.Max(0.12f, v.magnitude * Time.fixedDeltaTime * 1.5f));
                if (++squeezed <= 3) Plugin.Log.LogInfo(string.Format("Gears squeeze a player out at {0:0.0}, {1:0.0}", c0.x, c0.y));
            }
        }

        // Whether either body trigger is within `carry` of the gear; the deepest overlap found is kept.
        static bool Touching(Character ch, Part p, ref ColliderDistance2D deepest)
        {
            bool near = false;
            foreach (Collider2D col in new Collider2D[] { ch.LowerBodyTrigger, ch.UpperBodyTrigger })
            {
                if (col == null || !col.enabled || !col.gameObject.activeInHierarchy) continue;
                ColliderDistance2D d = col.Distance(p.shape);
                if (!d.isValid) continue;
                // The gear counts as touched within `carry`, even when the shapes are not
                // overlapping.
                if (d.distance <= p.carry) near = true;
                if (d.isOverlapped && (!deepest.isValid || d.distance < deepest.distance))
                {
                    deepest = d;
                    // Swapped so pointA is on the gear and pointB on him.
                    Vector2 t = d.pointA; deepest.pointA = d.pointB; deepest.pointB = t;
                }
            }
            return near;
        }
    }
}
