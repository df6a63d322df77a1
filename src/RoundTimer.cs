using UnityEngine;

namespace EvenMoreMaps
{
    // Base for the motions driven by a round clock. RoundTime counts up while Playing and not Paused, and
    // goes back to 0 whenever the phase moves into or out of play, so every round starts from the
    // starting pose.
    public abstract class RoundTimer : PhaseClock
    {
        protected float RoundTime;   // this round's own clock, from 0

        /// <summary>
        /// Sudden death and End count as play, so the clock is not reset when a round moves from
        /// Play into sudden death or to End.
        /// </summary>
        protected static bool IsPlay(GameControl.GamePhase p) { return p == GameControl.GamePhase.Play || p == GameControl.GamePhase.SuddenDeath || p == GameControl.GamePhase.End; }

        protected override void OnPhase(GameControl.GamePhase from, GameControl.GamePhase to)
        {
            if (IsPlay(from) != IsPlay(to)) RoundTime = 0f;
        }

        protected void Tick(float dt)
        {
            if (Playing && !Paused) RoundTime += dt;
        }
    }

    // Stepped time for a once-a-beat mechanism, "tick": [period, move]. Each period the returned time
    // advances by one whole period, eased in and out over the first `move` seconds and then held, so over
    // a beat it keeps pace with a steady clock. `rate` is its derivative. Without a valid tick the time
    // passes straight through at rate 1.
    public static class Escapement
    {
        public static float At(float t, float[] tick, out float rate)
        {
            rate = 1f;
            if (tick == null || tick.Length != 2 || tick[0] <= 0f || tick[1] <= 0f) return t;
            float period = tick[0], move = Mathf.Min(tick[1], period);
            // For example, tick [2, 0.5] at t = 4.25 gives n = 2 and u = 0.5, so the time is 2
            // times 2.5 = 5 and the rate is 2 times 1.5 over 0.5 = 6.
            float n = Mathf.Floor(t / period), u = Mathf.Clamp01((t - n * period) / move);
            // The rate is the derivative of the smoothstep u²(3 − 2u), scaled by period/move, and
            // it is 0 while the beat holds.
            rate = u < 1f ? period * (6f * u - 6f * u * u) / move : 0f;
            return period * (n + u * u * (3f - 2f * u));
        }
    }
}
