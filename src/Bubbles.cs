using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace EvenMoreMaps
{
    // A vessel of bubbles: round sprites rising from `bottom` to `top` over x0..x1, recycled once they
    // reach the top. Runs locally on every client.
    public class Bubbles : MonoBehaviour
    {
        public Sprite sprite;
        public string layer;
        public int order;
        public Color color;
        public float x0, x1; // span, absolute world units
        public float bottom, top; // absolute world units
        public float rate;
        public float sizeMin, sizeMax;
        public float speedMin, speedMax;
        public float offsetY; // applied at draw time only

        readonly List<Bubble> live = new List<Bubble>();
        readonly Stack<SpriteRenderer> spare = new Stack<SpriteRenderer>();
        float due;

        void Start()
        {
            // Without a sprite, a positive rate and a top above bottom there is nothing to draw,
            // so the component switches itself off and never updates.
            if (sprite == null || rate <= 0f || top <= bottom)
            {
                enabled = false;
                return;
            }
            // Fill the column once so the stage doesn't open on an empty bottom.
            float time = (top - bottom) / Mathf.Max(0.05f, (speedMin + speedMax) / 2f);
            // Time is the average rise time across the column, so rate times time is about how
            // many bubbles would be in flight; for example 10 bubbles/s over 4 units at 2 units/s
            // gives 20, capped at 200.
            int n = Mathf.Min(200, Mathf.RoundToInt(rate * time));
            for (int i = 0; i < n; i++) Spawn(Random.Range(bottom, top));
        }

        void Update()
        {
            float dt = Time.deltaTime;
            // Fractional spawns carry over between frames, so a rate of 2.5 spawns every 0.4
            // seconds on average whatever the frame rate.
            due += rate * dt;
            // The live cap of 400 keeps a very high rate or a long frame from piling up renderers;
            // the owed spawns stay in `due`.
            while (due >= 1f && live.Count < 400)
            {
                due -= 1f;
                Spawn(bottom);
            }
            // Walking backwards lets RemoveAt drop a bubble without skipping the next one.
            for (int i = live.Count - 1; i >= 0; i--)
            {
                Bubble b = live[i];
                b.age += dt;
                b.y += b.speed * dt;
                // A bubble is recycled once its upper edge reaches `top`, so a bubble never draws
                // above the column.
                if (b.y + b.size / 2f >= top)
                {
                    b.r.gameObject.SetActive(false);
                    // Hidden renderers go to the spare stack and are reused by Spawn instead of
                    // making new GameObjects.
                    spare.Push(b.r);
                    live.RemoveAt(i);
                    continue;
                }
                float s = 0.04f * Mathf.Sin(b.age * 5f + b.phase); // gentle wobble
                b.r.transform.position = new Vector3(b.x + s, b.y + offsetY, 0f);
                // New bubbles fade in over their first 0.25 seconds of age.
                b.r.color = new Color(color.r, color.g, color.b, color.a * Mathf.Clamp01(b.age / 0.25f));
            }
        }

        void Spawn(float y)
        {
            float size = Random.Range(sizeMin, sizeMax);
            float lo = x0 + size / 2f;
            float hi = x1 - size / 2f;
            // When a bubble is wider than the span, it is centred in the span instead of taking a
            // random x from an inverted range.
            if (hi < lo) hi = lo = (x0 + x1) / 2f;
            SpriteRenderer r = spare.Count > 0 ? spare.Pop() : NewRenderer();
            r.gameObject.SetActive(true);
            r.transform.localScale = new Vector3(size, size, 1f);
            Bubble b = new Bubble
            {
                r = r,
                x = Random.Range(lo, hi),
                y = y,
                size = size,
                speed = Random.Range(speedMin, speedMax),
                phase = Random.value * 6.3f
            };
            // Only bubbles seeded mid-column by Start have y above bottom, so only they appear at
            // full alpha at once.
            b.age = y > bottom ? 1f : 0f; // bubbles already in the air don't fade in
            r.transform.position = new Vector3(b.x, b.y + offsetY, 0f);
            r.color = new Color(color.r, color.g, color.b, b.age > 0f ? color.a : 0f);
            live.Add(b);
        }

        SpriteRenderer NewRenderer()
        {
            GameObject o = new GameObject("bubble");
            o.transform.SetParent(transform, false);
            SpriteRenderer r = o.AddComponent<SpriteRenderer>();
            r.sprite = sprite;
            r.sortingLayerName = layer;
            r.sortingOrder = order;
            return r;
        }

        sealed class Bubble
        {
            public SpriteRenderer r;
            public float x, y, size, speed, phase, age;
        }
    }

    // "vessels": [{ "name": "laughing_gas", "poly": [...world units...],
    //               "layer": "Liquid", "order": 11, "color": [r,g,b,a],
    //               "rate": <bubbles/s>, "size": [min,max], "speed": [min,max],
    //               "top": <world Y the column reaches>, "bottom": <world Y it starts at> }]
    // with "bubbleSprite": "x.png" beside the list. `poly` is the vessel's outline; its horizontal extent
    // is the span bubbles rise in. `top`/`bottom` default to 0, and a bubble is recycled once it clears `top`.
    public sealed class VesselsFeature : ListFeature
    {
        public override string Key { get { return "vessels"; } }
        protected override void BuildItem(Dictionary<string, object> v, FeatureContext ctx)
        {
            StageData d = ctx.Data;
            string sprite = MiniJson.S(ctx.Source, "bubbleSprite");
            float[] poly = MiniJson.FA(v, "poly");
            if (poly == null || poly.Length < 4) throw new System.Exception("fx.json: vessel " + MiniJson.S(v, "name") + " has no poly");
            if (string.IsNullOrEmpty(sprite)) throw new System.Exception("fx.json: vessels need a bubbleSprite");
            // Only the even indices are read, since poly holds x,y pairs and the vessel's
            // horizontal extent is all the bubbles need.
            float minX = float.MaxValue, maxX = float.MinValue;
            for (int i = 0; i < poly.Length; i += 2)
            {
                minX = Mathf.Min(minX, poly[i]);
                maxX = Mathf.Max(maxX, poly[i]);
            }
            Bubbles b = StageFx.Child(ctx.Fx, "Bubbles_" + MiniJson.S(v, "name"), d.World(0f, 0f)).AddComponent<Bubbles>();
            b.sprite = StageBuilder.LoadSprite(sprite, new Vector2(0.5f, 0.5f), 1f, 0, true);
            // Poly, top and bottom are given relative to the stage origin and shifted into
            // absolute world units here.
            b.x0 = minX + d.origin[0];
            b.x1 = maxX + d.origin[0];
            b.top = MiniJson.F(v, "top", 0f) + d.origin[1];
            b.bottom = MiniJson.F(v, "bottom", 0f) + d.origin[1];
            b.layer = MiniJson.S(v, "layer");
            b.order = MiniJson.I(v, "order", 0);
            float[] c = MiniJson.FA(v, "color");
            b.color = c != null && c.Length >= 3 ? StageBuilder.ToColor(c) : Color.white;
            b.rate = MiniJson.F(v, "rate", 0f);
            float[] s = MiniJson.FA(v, "size");
            if (s != null && s.Length == 2) { b.sizeMin = s[0]; b.sizeMax = s[1]; }
            float[] sp = MiniJson.FA(v, "speed");
            if (sp != null && sp.Length == 2) { b.speedMin = sp[0]; b.speedMax = sp[1]; }
            ctx.Vessels.Add(b);
        }
    }
}
