using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace EvenMoreMaps;

/// <summary>
/// Lava fireballs from the surface between x0 and x1. Every `period` a slot launches one with probability
/// `chance`, after a boil rises through the surface during `warn`. Launch point, angle and speed come from the
/// seed and the phase count, so every client computes the same shots. A ball flies a ballistic arc carrying a
/// hazard trigger. It bursts into sparks where it hits a platform, or splashes back into the surface.
/// </summary>
public class Fireballs : PhaseClock
{
    public float period = 1.6f, chance = 0.55f, first = 2f, warn = 0.7f;
    public float speedMin = 9f, speedMax = 13f, angle = 25f, gravity = 9.81f, radius = 0.27f, fps = 12f, killY = -100f;
    public int seed = 7;
    public Sprite[] frames = new Sprite[0];
    public Sprite[] boilFrames = new Sprite[0];
    public float boilDepth = 1.4f, boilRise = 0.8f;
    public float x0, x1, surface;
    public string launchSound, hitSound, splashSound;
    public SpriteRenderer ball, spark, boil;
    const int SparksPer = 6;
    const float BurstTime = 0.6f;
    const float Emerge = 0.2f;      //  launch depth below the surface
    const float SinkTime = 0.35f;   //  how long the boil takes to sink after launch
    SpriteRenderer[] balls, sparks, boils;
    Collider2D[] hits;
    Color ballColor, sparkColor, boilColor;
    readonly Dictionary<int, Shot> shots = new Dictionary<int, Shot>();
    int mask = -1, pool, back, phaseCount;
    protected override void Start()
    {
        base.Start();
        //  The pool must outlive the oldest shot still on screen: the warning, a period,
        //  the longest arc plus the hit puff.
        var flight = 2f * speedMax / Mathf.Max(0.1f, gravity) + 1f;
        // With the defaults, (0.7+1.6+3.65+0.6)/1.6 rounds up to 5, plus 1 gives 6, so the pool is
        // 7. Slots n-back..n are 7 consecutive k, so `k % pool` never gives two of them the same
        // objects.
        back = Mathf.CeilToInt((warn + period + flight + BurstTime) / Mathf.Max(0.1f, period)) + 1;
        pool = back + 1;
        balls = new SpriteRenderer[ball != null ? pool : 0];
        hits = new Collider2D[balls.Length];
        sparks = new SpriteRenderer[spark != null ? pool * SparksPer : 0];
        // Boil indexes `boilFrames`, so no boils are made without frames.
        boils = new SpriteRenderer[boil != null && boilFrames.Length != 0 ? pool : 0];
        if (ball != null) ballColor = Opaque(ball.color);
        if (spark != null) sparkColor = Opaque(spark.color);
        if (boil != null) boilColor = Opaque(boil.color);
        for (var i = 0; i < balls.Length; i++)
        {
            balls[i] = Clone(ball, "Fireball");
            hits[i] = MakeHit(balls[i].transform);
        }
        for (var i = 0; i < sparks.Length; i++)
            sparks[i] = Clone(spark, "FireballSpark");
        for (var i = 0; i < boils.Length; i++)
            boils[i] = Clone(boil, "FireballBoil");
        Plugin.Log.LogInfo($"Fireballs: x {x0:0.#}-{x1:0.#} at y {surface:0.#}, a slot every {period}s ({chance:P0}), " +
            $"speed {speedMin}-{speedMax}; art frames {frames.Length}, pool {pool}");
    }
    //  A hidden copy of the template under this module.
    SpriteRenderer Clone(SpriteRenderer template, string name)
    {
        var go = UnityEngine.Object.Instantiate(template.gameObject, transform, true);
        go.name = name;
        var r = go.GetComponent<SpriteRenderer>();
        r.color = Clear(r.color);                               //  hidden until shown
        return r;
    }
    //  A disabled trigger circle on layer 18, tagged as a hazard; enabled while its ball flies.
    Collider2D MakeHit(Transform fb)
    {
        var hit = new GameObject("FireballHit");
        hit.layer = 18;
        hit.tag = "Hazard";
        hit.transform.SetParent(fb, false);
        var col = hit.AddComponent<CircleCollider2D>();
        // Divided by the parent's scale so the world radius equals `radius`.
        col.radius = radius / Mathf.Max(0.01f, Mathf.Abs(fb.lossyScale.x));   //  `radius` is in world units
        col.isTrigger = true;
        col.enabled = false;
        hit.AddComponent<CollisionTag>().bitMask = (TagComparer.Tag)0x100;
        return col;
    }
    /// <summary>
    /// `phaseCount` feeds Rand, so cached shots belong to the old phase. Shots match across clients
    /// only if every client counts the same phase changes.
    /// </summary>
    protected override void OnPhase(GameControl.GamePhase from, GameControl.GamePhase to) { phaseCount++; shots.Clear(); }

    bool Cycling => Playing || Phase == GameControl.GamePhase.RoundEnd;
    //  Uniform [0,1) from (seed, event phase, index, salt) through a 32-bit mix,
    //  so a slot's outcome depends only on the shared seed and phase, never on call order.
    float Rand(int k, int salt)
    {
        var h = (seed * 73856093) ^ (phaseCount * 19349663) ^ ((k + 1) * 83492791) ^ ((salt + 1) * unchecked((int)0x9E3779B1));
        h = unchecked(((h ^ (int)((uint)h >> 13)) * 1540483477));
        // 24 bits fit a float exactly, so the result stays below 1.
        return (float)((uint)(h ^ (int)((uint)h >> 15)) & 0xFFFFFF) / 16777216f;
    }
    Shot Get(int k)
    {
        if (shots.TryGetValue(k, out var s)) return s;
        s = new Shot { fires = Rand(k, 0) < chance };
        // Example with first 2, k 3, period 1.6, warn 0.7 and Rand 0.5: 2+4.8+0.7+0.4 = 7.9s.
        s.launch = first + k * period + warn + Rand(k, 1) * period * 0.5f;   //  staggered after the warning
        var sx = Mathf.Lerp(x0, x1, Rand(k, 2));
        // With v = (sin, cos), th=0 is straight up, and the spread is ±`angle` from vertical.
        var th = (Rand(k, 3) * 2f - 1f) * angle * Mathf.Deg2Rad;
        var speed = Mathf.Lerp(speedMin, speedMax, Rand(k, 4));
        s.p0 = new Vector2(sx, surface - Emerge);
        s.v = new Vector2(Mathf.Sin(th), Mathf.Cos(th)) * speed;
        shots[k] = s;
        // Slots older than 2*pool lie outside the drawn window of `back` slots, so dropping them
        // hides nothing.
        if (shots.Count > 4 * pool)
            foreach (var q in shots.Keys.Where(q => q < k - 2 * pool).ToList()) shots.Remove(q);
        return s;
    }
    protected override void Update()
    {
        base.Update();
        // Everything is hidden and disarmed each frame, then shown again only by live slots, so
        // unused pool entries stay off.
        for (var i = 0; i < balls.Length; i++) Show(balls[i], false, ballColor);
        for (var i = 0; i < sparks.Length; i++) Show(sparks[i], false, sparkColor);
        for (var i = 0; i < boils.Length; i++) Show(boils[i], false, boilColor);
        for (var i = 0; i < hits.Length; i++) hits[i].enabled = false;
        if (!Cycling) return;
        // Negative before `first`, and then the loop below does not run.
        var n = Mathf.FloorToInt((PhaseTime - first) / period);
        //  Every slot of the last `back` that could still overlap a current flight, burst or warning.
        for (var k = Mathf.Max(0, n - back); k <= n; k++)
        {
            var s = Get(k);
            if (!s.fires) continue;
            var tau = PhaseTime - s.launch;
            // The boil starts `warn` before the staggered launch time.
            if (tau < -warn) continue;    //  before its warning: unseen
            var i = k % pool;
            if (boils.Length != 0 && tau < SinkTime) Boil(i, s, tau, k);
            if (tau < 0) continue;        //  only the boil is up
            if (!s.done) Fly(i, s, tau);
            // A ball that ends this frame starts its burst on the same frame, with a=0.
            if (s.done) Burst(i, s, tau - s.doneAt, k);
        }
    }
    //  One boil clip rising through the surface before the launch and sinking after it.
    void Boil(int slot, Shot s, float tau, int k)
    {
        var r = boils[slot];
        var e = tau < 0f ? Smooth(Mathf.Clamp01((tau + warn) / (0.5f * warn))) : 1f - Smooth(tau / SinkTime);   //  rises over half the warning, sinks after launch
        r.transform.position = new Vector3(s.p0.x, surface - boilDepth + (boilDepth + boilRise) * e, r.transform.position.z);
        var f = Mathf.FloorToInt((tau + warn) * fps) + k * 5;   //  per-slot frame phase
        r.sprite = boilFrames[((f % boilFrames.Length) + boilFrames.Length) % boilFrames.Length];
        Show(r, e > 0.01f, boilColor);
    }
    static float Smooth(float t) { return t * t * (3f - 2f * t); }
    //  One ball's arc: swept against platforms, else dropped past the surface or the kill height.
    void Fly(int slot, Shot s, float tau)
    {
        var g = new Vector2(0, -gravity);
        // Closed-form position from launch time, so the arc does not depend on frame rate.
        var p = s.p0 + s.v * tau + 0.5f * g * tau * tau;
        var v = s.v + g * tau;
        if (!s.launched)
        {
            s.launched = true;
            FxSound.Post(launchSound, balls.Length != 0 ? balls[slot].gameObject : gameObject);
        }
        if (!s.seen)
        {
            s.seen = true;
            s.last = p;
        }
        // Skipping the first 0.02s stops the ball, which starts below the surface, from hitting
        // ground at its own launch point.
        if (tau > 0.02f && Sweep(s.last, p) is Vector2 hitAt)
        {
            Finish(s, tau, hitAt, true);
            FxSound.Post(hitSound, balls.Length != 0 ? balls[slot].gameObject : gameObject);
        }
        else if (v.y < 0 && p.y < surface - Emerge)
        {
            Finish(s, tau, new Vector2(p.x, surface), false);
            FxSound.Post(splashSound, balls.Length != 0 ? balls[slot].gameObject : gameObject);
        }
        else if (p.y < killY)
        {
            Finish(s, tau, p, false);
        }
        else
        {
            s.last = p;
            if (balls.Length == 0) { return; }
            var r = balls[slot];
            r.transform.position = new Vector3(p.x, p.y, r.transform.position.z);
            r.transform.rotation = Quaternion.Euler(0, 0, Mathf.Atan2(v.y, v.x) * Mathf.Rad2Deg - 90);   //  long axis along motion
            if (frames.Length != 0)
                r.sprite = frames[Mathf.FloorToInt(tau * fps) % frames.Length];
            Show(r, true, ballColor);
            // Arms the hazard only during play, though the ball still shows in RoundEnd.
            hits[slot].enabled = Playing;
        }
    }
    static void Finish(Shot s, float tau, Vector2 at, bool solid) { s.done = true; s.doneAt = tau; s.point = at; s.solid = solid; }
    //  A short burst of sparks where the ball ended: six around a hit, a fan of four for a splash.
    void Burst(int slot, Shot s, float a, int k)
    {
        // Balls dropped past the kill height leave no sparks.
        if (a > BurstTime || sparks.Length == 0 || s.point.y <= killY) return;
        for (var j = 0; j < SparksPer; j++)
        {
            if (!s.solid && j >= 4) break;                  //  a miss throws four
            var r = sparks[slot * SparksPer + j];
            var f = (j + 0.5f) / SparksPer;
            // Up to ±0.3 radians per jet.
            var w = (Rand(k, 10 + j) - 0.5f) * BurstTime;   //  each jet's own wobble
            // A hit spreads six jets over ±150° from straight up, and a splash fans four within
            // ±35°.
            var th = s.solid ? (Mathf.Lerp(-150f, 150f, f) * Mathf.Deg2Rad + w)
                             : (Mathf.Lerp(-35f, 35f, j / 3f) * Mathf.Deg2Rad);
            var spd = s.solid ? (4.5f + (2f * Rand(k, 20 + j))) : (3f + Rand(k, 20 + j));
            var q = new Vector2(Mathf.Sin(th), Mathf.Cos(th)) * spd;
            // Sparks drop under a constant pull of 16 units/s².
            r.transform.position = new Vector3(s.point.x + q.x * a, s.point.y + q.y * a - 8f * a * a, 0);
            Show(r, true, sparkColor, 1f - a / BurstTime);
        }
    }
    //  First hit of the ball's circle along its path since the last frame, triggers excluded.
    Vector2? Sweep(Vector2 from, Vector2 to)
    {
        if (mask < 0)
        {
            //  Take the ground mask of the first character with feet; -1 retries next time.
            var c = (LobbyManager.instance != null ? LobbyManager.instance.CurrentGameController : null)?.CurrentPlayerQueue?
                .Select(p => p?.CharacterInstance).FirstOrDefault(x => x != null && x.Feet != null);
            if (c != null) mask = c.Feet.layerMask.value;
        }
        // Until a character with feet is found, a fixed mask is used.
        var queryMask = mask >= 0 ? mask : 0x100;
        var d = to - from; var len = d.magnitude;
        if (len < 0.0001f) return null;
        // Restored in `finally` so other casts keep their setting even if this one throws.
        var restore = Physics2D.queriesHitTriggers;   //  scoped to the one cast
        Physics2D.queriesHitTriggers = false;
        try
        {
            var hit = Physics2D.CircleCast(from, radius, d / len, len, queryMask);
            return hit.collider != null ? (Vector2?)hit.point : null;
        }
        finally { Physics2D.queriesHitTriggers = restore; }
    }
    static void Show(SpriteRenderer r, bool on, Color c, float alpha = 1f) =>
        r.color = new Color(c.r, c.g, c.b, on ? Mathf.Clamp01(alpha) : 0);
    static Color Opaque(Color c) => new Color(c.r, c.g, c.b, 1f);
    static Color Clear(Color c) => new Color(c.r, c.g, c.b, 0f);
    /// <summary>
    /// A class, so changes made through `Get`'s result persist in `shots`.
    /// </summary>
    class Shot { public bool fires, done, solid; public float launch, doneAt; public Vector2 p0, v, last, point; public bool launched, seen; }
}
