using System.Linq;
using UnityEngine;

namespace EvenMoreMaps
{
    // One prop turning about its own GO origin on the round clock. The art must sit around 0,0. No
    // physics of its own, so use it only where nothing rides it.
    // "speed" in degrees per second, negative for clockwise.
    // "tick" turns it in beats instead: [period, move], as Escapement reads it.
    public class Spin : RoundTimer
    {
        public float speed;
        public float[] tick;

        protected override void Update()
        {
            base.Update();
            Tick(Time.deltaTime);
            // The angle is recomputed from RoundTime every frame, so it is not added up from frame
            // steps.
            transform.localRotation = Quaternion.Euler(0f, 0f, speed * Escapement.At(RoundTime, tick, out float a));
        }
    }

    public sealed class SpinFeature : ListFeature
    {
        public override string Key { get { return "spin"; } }
        protected override void BuildItem(System.Collections.Generic.Dictionary<string, object> s, FeatureContext ctx)
        {
            string art = MiniJson.S(s, "art");
            float[] p = MiniJson.FA(s, "pivot");
            // Without a two-value pivot the prop turns about the stage origin.
            GameObject pivot = StageFx.Child(ctx.Fx, "Spin_" + art, p != null && p.Length == 2 ? ctx.Data.World(p) : ctx.Data.World(0f, 0f));
            foreach (GameObject o in StageFx.Art(art).ToList()) o.transform.SetParent(pivot.transform, true);
            Spin r = pivot.AddComponent<Spin>();
            r.speed = MiniJson.F(s, "speed", 0f);
            r.tick = MiniJson.FA(s, "tick");
        }
    }
}
