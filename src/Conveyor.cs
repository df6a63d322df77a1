using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace EvenMoreMaps
{
    // A belt that drags whoever is standing on it: every physics step, each grounded player whose feet
    // find the belt gets a PhysicsModifier of MovementSpeedSet along it.
    // The belt itself isn't moved at all - the surface stays put under his feet, so he slides off
    // the ends once the belt runs out from under him.
    public class Conveyor : MonoBehaviour
    {
        public Collider2D belt;     // the Solid collider he stands on
        public float speed;         // world units/s along the belt
        public float direction;     // +1 to the right, -1 to the left

        // Rollers turn with the belt, so it reads as moving.
        public Transform[] rollers = new Transform[0];
        public float rollerRadius;

        void FixedUpdate()
        {
            GameControl gc = LobbyManager.instance != null ? LobbyManager.instance.CurrentGameController : null;
            if (belt == null || gc == null || gc.CurrentPlayerQueue == null) return;
            // Read live, so the power-up and the item perk apply straight away.
            Modifiers m = Modifiers.GetInstance();
            float d = speed * (m != null ? m.RotatorSpeed : 1f);
            foreach (GamePlayer p in gc.CurrentPlayerQueue)
            {
                Character c = p != null ? p.CharacterInstance : null;
                // Only players standing on the belt itself are dragged; a player in the air or on
                // other ground is left alone.
                if (c == null || c.Waiting || !c.OnGround || !OnBelt(c)) continue;
                // MovementSpeedSet is reapplied every physics step, so the drag stops as soon as
                // he leaves the belt.
                c.ApplyPhysicsModifier(new PhysicsModifier(PhysicsModifier.ModType.MovementSpeedSet, d, new Vector2(direction, 0f), gameObject));
            }
        }

        // Ground is judged by the feet rays: three of them across the feet, cast along the character's own
        // ray direction a little further than his own reach, ignoring triggers.
        bool OnBelt(Character c)
        {
            CharacterRaycaster f = c.Feet;
            if (f == null || f.raycastStartAnchor == null || f.raycastEndAnchor == null) return false;
            // The 0.05 margin reaches slightly past the character's own feet rays, so a player
            // resting on the belt still registers.
            Modifiers m = Modifiers.GetInstance();
            float back = f.raycastLength * (m != null ? m.CharacterRelativeScale : 1f) + 0.05f;
            const int rays = 3;
            // The global trigger flag is saved and restored in finally, so the override never
            // leaks into other raycasts, even on an early return.
            bool hit = Physics2D.queriesHitTriggers;
            Physics2D.queriesHitTriggers = false;
            try
            {
                for (int i = 0; i < rays; i++)
                {
                    // The rays are spread evenly from the start anchor to the end anchor:
                    // fractions 0, 0.5 and 1.
                    Vector2 start = Vector3.Lerp(f.raycastStartAnchor.position, f.raycastEndAnchor.position, (float)i / (rays - 1));
                    RaycastHit2D h = Physics2D.Raycast(start, f.raycastDirection, back, f.layerMask.value);
                    if (h.collider == belt) return true;
                }
            }
            finally { Physics2D.queriesHitTriggers = hit; }
            return false;
        }

        void Update()
        {
            // Angular speed is belt speed over roller radius, in degrees; for example 6 units/s
            // over a 0.5 radius is 12 rad/s, about 688 degrees/s. It is negated so a belt moving
            // right turns its rollers clockwise.
            float step = -direction * speed / rollerRadius * Mathf.Rad2Deg * Time.deltaTime;
            foreach (Transform rl in rollers) if (rl != null) rl.Rotate(0f, 0f, step);
        }
    }

    // "conveyors": [{ "collider": "SolidShapes:id", "speed": 6, "direction": 1, "rollers": ["Artists:id", ...], "rollerRadius": 0.5 }]
    // The collider is the authored Solid collider the platform is made of.
    public sealed class ConveyorsFeature : ListFeature
    {
        public override string Key { get { return "conveyors"; } }
        protected override void BuildItem(Dictionary<string, object> c, FeatureContext ctx)
        {
            Transform col = StageFx.Collider(ctx.Colliders, MiniJson.S(c, "collider"));
            Conveyor v = StageFx.Child(ctx.Fx, "Conveyor_" + col.name, col.position).AddComponent<Conveyor>();
            v.belt = col.GetComponent<Collider2D>();
            v.speed = MiniJson.F(c, "speed", 0f);
            // Only the sign is kept, so any positive value reads as right and any negative one as
            // left; a missing or zero direction gives 0 and the belt drags nothing.
            v.direction = Mathf.Sign(MiniJson.F(c, "direction", 0f));
            v.rollers = MiniJson.SA(c, "rollers").SelectMany(StageFx.Art).Select(g => g.transform).ToArray();
            // The 0.05 floor keeps a missing or zero radius from dividing by zero in Update.
            v.rollerRadius = Mathf.Max(0.05f, MiniJson.F(c, "rollerRadius", 0f));
        }
    }
}
