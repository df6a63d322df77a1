/*
 * Serializable settings for an avalanche: two float arrays for its end points, art and sound
 * names, and sizes and timings with defaults. The code that reads them is not in this file.
 */
using System;

namespace EvenMoreMaps
{
    [Serializable]
    public class AvalancheDef
    {
        public float[] from;
        public float[] to;
        public string warnArt;
        public string massArt;
        public string streamArt;
        public string powderArt;
        public string warnSound;
        public string runSound;
        public float width = 2f;
        public float length = 6f;
        public float tail = 6f;
        public float period = 10f;
        public float first = 4f;
        public float warn = 2f;
        public float run = 1.5f;
        public float settle = 2.5f;
        public float accel = 0.5f;
    }
}
