/*
 * JumpMeter measures character jumps on the active stage and logs each one. At each physics step
 * it walks all characters. A character must first be seen grounded, then an arc opens when it
 * leaves the ground, grows its bounds while airborne, and is scored and logged on landing. It also
 * calls DevTools shots when the placement and running phases start.
 */
using System.Collections.Generic;
using GameEvent;
using UnityEngine;

namespace EvenMoreMaps
{
    public class JumpMeter : MonoBehaviour, IGameEventListener
    {
        class Arc
        {
            public Vector2 takeoff;
            public float maxY;
            public float minX, maxX;
            public bool touchedWall;
        }

        /// <summary>
        /// A null value means the character is grounded and ready. No entry means it hasn't been
        /// seen grounded yet, so a character first met in the air isn't measured until after it
        /// lands.
        /// </summary>
        readonly Dictionary<Character, Arc> arcs = new Dictionary<Character, Arc>();
        /// <summary>
        /// Best values are never reset by this class.
        /// </summary>
        float bestRise, bestDist;

        void OnEnable()
        {
            GameEventManager.ChangeListener<StartPhaseEvent>(this);
        }

        void OnDisable()
        {
            GameEventManager.ChangeListener<StartPhaseEvent>(this, false);
        }

        public void handleEvent(GameEvent.GameEvent e)
        {
            if (!(e is StartPhaseEvent phase) || !StageBuilder.Active) return;
            if (phase.Phase == GameControl.GamePhase.Place_Blocks)
            {
                DevTools.Instance.Shot(2f, "place");
            }
            if (phase.Phase == GameControl.GamePhase.Running)
            {
                DevTools.Instance.Shot(1f, "play");
                DevTools.Instance.Shot(5f, "play");
            }
        }

        void FixedUpdate()
        {
            float[] origin;

            if (!StageBuilder.Active)
            {
                // Clearing here makes every character re-register on the ground once a stage is
                // active again.
                arcs.Clear();
                return;
            }
            origin = StageBuilder.Data.origin;

            foreach (Character c in FindObjectsOfType<Character>())
            {
                if (c == null || c.Dead)
                {
                    arcs.Remove(c);
                    continue;
                }
                Vector2 pos = c.transform.position;
                bool grounded = c.onGround;

                if (!arcs.TryGetValue(c, out Arc arc))
                {
                    if (grounded) arcs[c] = null;
                    continue;
                }
                if (arc == null)
                {
                    if (!grounded)
                        arcs[c] = new Arc { takeoff = pos, maxY = pos.y, minX = pos.x, maxX = pos.x };
                    continue;
                }

                arc.maxY = Mathf.Max(arc.maxY, pos.y);
                arc.minX = Mathf.Min(arc.minX, pos.x);
                arc.maxX = Mathf.Max(arc.maxX, pos.x);
                if (c.onWall) arc.touchedWall = true;

                if (grounded)
                {
                    // rise is the peak above takeoff, horiz is the net sideways travel, and land
                    // is the net height change.
                    float rise = arc.maxY - arc.takeoff.y;
                    float horiz = Mathf.Abs(pos.x - arc.takeoff.x);
                    float land = pos.y - arc.takeoff.y;

                    // Small hops are skipped. Rise 0.3 with horiz 1.0 logs nothing.
                    if (rise > 0.5f || horiz > 1.5f)
                    {
                        if (!arc.touchedWall)
                        {
                            bestRise = Mathf.Max(bestRise, rise);
                            // Flat distance counts only landings within 0.6 of takeoff height.
                            if (Mathf.Abs(land) < 0.6f) bestDist = Mathf.Max(bestDist, horiz);
                        }
                        // Positions are logged relative to the stage origin's first two values.
                        Plugin.Log.LogInfo(
                            $"JUMP {c.CharacterSprite}: from ({arc.takeoff.x - origin[0]:0.0},{arc.takeoff.y - origin[1]:0.0}) " +
                            $"to ({pos.x - origin[0]:0.0},{pos.y - origin[1]:0.0}) " +
                            $"rise={rise:0.00} dist={horiz:0.00} net={land:+0.00;-0.00} wall={arc.touchedWall} | best rise={bestRise:0.00} flat dist={bestDist:0.00}");
                    }
                    // The character is marked ready for its next takeoff.
                    arcs[c] = null;
                }
            }
        }
    }
}
