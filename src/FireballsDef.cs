/*
 * Serializable settings for a fireball hazard: float arrays for x positions and speeds, a shared
 * y, art and sound names, and timing, launch, motion and random-seed values with defaults. Nothing
 * here acts on them.
 */
using System;

namespace EvenMoreMaps
{
    [Serializable]
    public class FireballsDef
    {
        public float[] x;
        public float[] speed;
        public float y;
        public string ballArt;
        public string sparkArt;
        public string boilArt;
        public string launchSound;
        public string hitSound;
        public string splashSound;
        public float period = 1.6f;
        public float chance = 0.55f;
        public float first = 2f;
        public float warn = 0.7f;
        public float angle = 25f;
        public float gravity = 9.81f;
        public float radius = 0.27f;
        public float fps = 12f;
        public float boilDepth = 1.4f;
        public float boilRise = 0.8f;
        public int seed = 7;
    }
}
