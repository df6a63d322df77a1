using System.Linq;
using UnityEngine;

namespace EvenMoreMaps;

/// <summary>
/// A recurring avalanche down the chute from `release` to `end`. After `first` seconds it cycles every `period`
/// seconds. First come `warn` seconds of warning art that spreads along the chute. Then come `run` seconds of a
/// snow mass rushing down, with a hazard strip at its front. Last come `settle` seconds in which the stream behind
/// the mass pulls together and fades, while powder clouds grow and fade where the front passed.
/// </summary>
public class Avalanche : PhaseClock
{
    public float width = 2f, length = 6f, tail = 6f, period = 10f, first = 4f, warn = 2f, run = 1.5f;
    public float settle = 2.5f;
    public float accel = 0.5f;
    public Vector2 release, end;
    public SpriteRenderer[] warnArt = new SpriteRenderer[0], massArt = new SpriteRenderer[0];
    public SpriteRenderer[] streamArt = new SpriteRenderer[0], powderArt = new SpriteRenderer[0];
    public string warnSound, runSound;
    public BoxCollider2D hit;
    public SpriteRenderer debug;
    const int Idle = 0, Warn = 1, Run = 2, Settle = 3;
    const float EndFade = 0.6f;
    float chute;
    Vector2 dir;
    Transform head;
    Color[] warnColor, massColor, streamColor, powderColor;
    float[] warnAlong, massAlong, powderAt;
    Vector3[] warnBase, powderScale;
    Quaternion[] massRot;
    float[] streamWidth, streamBaseY;
    float warnReach;
    int state = -1;
    protected override void Start()
    {
        base.Start();
        // Clamped so that `dir` never divides by zero when `release` and `end` coincide.
        chute = Mathf.Max(0.01f, Vector2.Distance(release, end));
        dir = (end - release) / chute;
        var rot = Mathf.Atan2(dir.y, dir.x) * Mathf.Rad2Deg;
        // Turns the hit box's local x axis along the chute, so `hit.size.x` is its length along
        // the chute.
        hit.transform.rotation = Quaternion.Euler(0, 0, rot);
        warnColor = Opaque(warnArt);
        massColor = Opaque(massArt);
        streamColor = Opaque(streamArt);
        powderColor = Opaque(powderArt);
        warnAlong = warnArt.Select(r => Along(r.transform.position)).ToArray();
        warnBase = warnArt.Select(r => r.transform.position).ToArray();
        // The warning spreads at least 0.5 units, even when there is no warning art.
        warnReach = Mathf.Max(0.5f, warnAlong.DefaultIfEmpty(0f).Max());
        //  The whole mass sits under `head`, which is moved along the chute with the front.
        head = new GameObject("AvalancheHead").transform;
        head.SetParent(transform, false);
        head.position = release;
        foreach (var r in massArt)
            r.transform.SetParent(head, true);    //  keep world pose
        //  Along-chute coordinate of each mass part.
        massAlong = massArt.Select(r => Vector2.Dot((Vector2)r.transform.position - release, dir)).ToArray();
        massRot = massArt.Select(r => r.transform.localRotation).ToArray();
        streamWidth = streamArt.Select(r => r.sprite == null ? 1f : Mathf.Max(0.01f, r.sprite.bounds.size.x)).ToArray();
        streamBaseY = streamArt.Select(r => r.transform.localScale.y).ToArray();
        foreach (var r in streamArt)
            r.transform.rotation = Quaternion.Euler(0, 0, rot);
        //  Where along the chute each powder clip sits and when the snow front reaches it during the run.
        powderAt = powderArt.Select(r => FrontReaches(Mathf.Clamp(Along(r.transform.position), 0f, chute))).ToArray();
        powderScale = powderArt.Select(r => r.transform.localScale).ToArray();
        Enter(Idle);
        Plugin.Log.LogInfo($"Avalanche: chute {chute:0.#} long at {rot:0}°, every {period}s; art warn {warnArt.Length}, " +
            $"mass {massArt.Length}, stream {streamArt.Length}, powder {powderArt.Length}");
    }
    float Along(Vector3 p) => Vector2.Dot((Vector2)p - release, dir);
    //  Front position s = (chute+length) * u * (1-A+A*u) over run progress u, with acceleration A.
    float Front(float u) => (chute + length) * u * (1 - accel + accel * u);
    //  u where the front reaches clip position s (solve the same quadratic).
    float FrontReaches(float s)
    {
        var a = s / (chute + length);
        // Near zero the quadratic term vanishes, and dividing by 2*accel would blow up, so use the
        // linear inverse.
        if (accel < 0.0001f)
            return Mathf.Clamp01(a);
        var b = 1 - accel;
        // Example with chute+length=12, A=0.5 and s=4.5: a=0.375 and b=0.5, so
        // u=(-0.5+sqrt(0.25+0.75))/1 = 0.5, which matches Front(0.5).
        return Mathf.Clamp01((-b + Mathf.Sqrt(b * b + 4 * accel * a)) / (2 * accel));
    }

    bool Cycling => Playing || Phase == GameControl.GamePhase.RoundEnd; //  settle the pile through the fade
    protected override void Update()
    {
        base.Update();
        var t = PhaseTime - first;
        // If warn+run+settle exceeds `period`, the later phases are cut off. The defaults use 6 of
        // 10 seconds, leaving 4 idle.
        var cyc = Mathf.Repeat(t, period);
        var s = !Cycling || t < 0f ? Idle
            : cyc < warn ? Warn
            : cyc < warn + run ? Run
            : cyc < warn + run + settle ? Settle : Idle;
        // Enter runs only on a change, so each sound is posted once per phase.
        if (s != state)
            Enter(s);
        // During the settle u stays at 1, so the front stays frozen past the chute end.
        var u = s == Settle ? 1f : s == Run ? (cyc - warn) / run : 0f;
        var settleU = s == Settle ? (cyc - warn - run) / settle : 0f;   //  0 at freeze, 1 once settled
        var front = s == Run || s == Settle ? Front(u) : 0f;
        // The hazard strip is the part of [front-length, front] inside the chute. With chute 10
        // and length 6, front 3 gives 0..3, and front 16 gives an empty strip.
        var segFrom = Mathf.Max(0f, front - length);
        var segTo = Mathf.Min(chute, front);
        var live = s == Run && segTo - segFrom > 0.05f;
        if (live)
        {
            hit.transform.position = release + dir * ((segFrom + segTo) * 0.5f);
            hit.size = new Vector2(segTo - segFrom, width);
        }
        // The debug strip still shows during RoundEnd, dimmed, but the collider hurts only while
        // Playing.
        hit.enabled = live && Playing;
        if (debug != null)
        {
            debug.enabled = live;
            debug.transform.localScale = new Vector3(Mathf.Max(0.01f, segTo - segFrom), width, 1f);
            debug.color = new Color(1f, 0.25f, 0.2f, Playing ? 0.85f : 0.35f);   //  reddish tint while live
        }
        var now = Time.time;
        UpdateWarn(s, cyc, now);
        //  The mass rides on `head` at the front.
        head.position = release + dir * front;
        for (var i = 0; i < massArt.Length; i++)      //  fades in and out within EndFade of either end of the chute
        {
            var r = massArt[i];
            // `massAlong` was measured with the head at `release`, so adding `front` gives each
            // part's current position along the chute.
            var along = front + massAlong[i];
            var a = s == Run ? Mathf.Clamp01(along / EndFade) * Mathf.Clamp01((chute - along) / EndFade) : 0f;
            Set(r, massColor[i], a);
            var spin = (i % 2 == 0 ? 1 : -1) * (220f + 140f * Mathf.Repeat(i * 0.618f, 1f));   //  220-360 deg/s
            r.transform.localRotation = massRot[i] * Quaternion.Euler(0, 0, spin * (cyc - warn));
        }
        //  Stream: sheet from `tail` behind the mass up to the front, pulled together during the settle.
        var streamHead = Mathf.Max(0f, front - length - tail);
        var streamTail = segTo;
        if (s == Settle)
            streamHead = Mathf.Lerp(streamHead, streamTail, settleU);
        // The stream fades in over 0.08s at release and fades out linearly through the settle.
        var streamAlpha = s == Settle ? 1f - settleU : s == Run ? Mathf.Clamp01((cyc - warn) / 0.08f) : 0f;
        for (var i = 0; i < streamArt.Length; i++)
        {
            var r = streamArt[i];
            var along = streamTail - streamHead;
            Set(r, streamColor[i], along > 0.05f ? streamAlpha : 0f);
            r.transform.position = release + dir * streamHead;
            var s3 = r.transform.localScale;
            // X scale is length over sprite width. A sprite 2 wide spanning 8 units gets scale 4,
            // and the floor avoids a zero scale.
            r.transform.localScale = new Vector3(Mathf.Max(0.001f, along) / streamWidth[i], streamBaseY[i], s3.z);
        }
        //  Powder behind the front: appears when the front reaches a clip and decays over the time left.
        for (var i = 0; i < powderArt.Length; i++)
        {
            var r = powderArt[i];
            // Cycle time at which the front reaches this clip. With warn 2, run 1.5 and powderAt
            // 0.5 this is 2.75, leaving 3.25s to the end of the settle.
            var tPow = warn + powderAt[i] * run;
            var remain = warn + run + settle - tPow;
            var elapsed = s == Run || s == Settle ? cyc - tPow : -1f;
            // A clip reached only at the very end has no time left, and is hidden rather than
            // dividing by zero.
            if (elapsed < 0f || remain <= 0f)
                Set(r, powderColor[i], 0f);
            else
            {
                var f = Mathf.Clamp01(elapsed / remain);
                Set(r, powderColor[i], Mathf.Clamp01(elapsed / 0.12f) * (1f - f * f));
                // Grows from 0.7 to 1.5 times its authored scale as it fades.
                var grow = 0.7f + 0.8f * Mathf.Sqrt(f);
                r.transform.localScale = new Vector3(powderScale[i].x * grow, powderScale[i].y * grow, powderScale[i].z);
            }
        }
    }
    void UpdateWarn(int s, float c, float now)
    {
        var wind = s == Warn ? c / warn : 0f;    //  0 at the start of the warning, 1 just before release
        //  During the run the warning art fades out over its first 0.3s.
        var gone = s == Run ? Mathf.Clamp01(1f - (c - warn) / 0.3f) : 0f;
        for (var i = 0; i < warnArt.Length; i++)
        {
            var r = warnArt[i];
            var a = 0f;
            if (s == Warn)
            {               //  the warning spreads along the chute
                // Reach hits its maximum at about 71% of the warning. Each part then ramps in over
                // 0.8 units past it: with reach 5 and wind 0.5, a part at 3.1 gets (3.5-3.1)/0.8 =
                // 0.5.
                var reveal = Mathf.Clamp01((Mathf.Clamp01(wind * 1.4f) * warnReach - warnAlong[i]) / 0.8f + 0.001f);
                a = Mathf.Sqrt(wind) * reveal * (0.75f + 0.25f * Mathf.PerlinNoise(now * 6f, i * 1.7f));
            }
            else if (s == Run) a = gone;
            Set(r, warnColor[i], a);
            var shake = s == Warn && c > warn - 0.5f ? 0.06f : 0f;  //  fast buzz for the last half second
            // Always offset from the stored base, so the shake never accumulates.
            r.transform.position = warnBase[i] + new Vector3(shake * Mathf.Sin(now * 53f + i), shake * Mathf.Sin(now * 41f + i * 2f), 0f);
        }
    }
    void Enter(int s)
    {
        if (s == Warn)
            FxSound.Post(warnSound, gameObject);
        if (s == Run)
            FxSound.Post(runSound, gameObject);
        state = s;
    }
    /// <summary>
    /// Authored alpha is dropped, and alpha is always written fresh over the authored colour.
    /// </summary>
    static Color[] Opaque(SpriteRenderer[] rs) => rs.Select(r => new Color(r.color.r, r.color.g, r.color.b, 1f)).ToArray();
    static void Set(SpriteRenderer r, Color c, float alpha)
    { if (r != null) r.color = new Color(c.r, c.g, c.b, alpha); }
    protected override void OnDestroy()
    {
        base.OnDestroy();
        // Stops sounds only when this module has any to post.
        if (!string.IsNullOrEmpty(warnSound) || !string.IsNullOrEmpty(runSound))
            AkSoundEngine.StopAll(gameObject);
    }
}
