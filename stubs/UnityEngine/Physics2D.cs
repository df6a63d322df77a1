// Stand-in for the Unity engine (UnityEngine physics 2D), which can't be had here: colliders
// with their shapes and world bounds, kinematic bodies that move their transform at once, and
// ray and circle casts that really test the colliders in the loaded scenes. There is no
// simulation: nothing falls, collides or pushes by itself.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum RigidbodyType2D { Dynamic = 0, Kinematic = 1, Static = 2 }

    public enum RigidbodyInterpolation2D { None = 0, Interpolate = 1, Extrapolate = 2 }

    public enum RigidbodySleepMode2D { NeverSleep = 0, StartAwake = 1, StartAsleep = 2 }

    // A body the plug-in only moves by hand (kinematic rams and gears). With no simulation here,
    // MovePosition and MoveRotation move the transform at once rather than at the next physics
    // step, which is where a kinematic body would stand after that step anyway.
    public class Rigidbody2D : Component
    {
        public RigidbodyType2D bodyType { get; set; } = RigidbodyType2D.Dynamic;
        public RigidbodyInterpolation2D interpolation { get; set; }
        public RigidbodySleepMode2D sleepMode { get; set; } = RigidbodySleepMode2D.StartAwake;
        public bool useFullKinematicContacts { get; set; }

        // The body's position is its transform's x and y.
        public Vector2 position
        {
            get { return transform.position; }
            set { transform.position = new Vector3(value.x, value.y, transform.position.z); }
        }

        public void MovePosition(Vector2 position) { this.position = position; }

        // The body's angle is its transform's z rotation.
        public void MoveRotation(float angle) { transform.rotation = Quaternion.Euler(0f, 0f, angle); }
    }

    public abstract class Collider2D : Behaviour
    {
        public bool isTrigger { get; set; }
        public Vector2 offset { get; set; }
        public bool usedByEffector { get; set; }

        // The world-space axis-aligned box around the shape, from the current transform.
        public Bounds bounds
        {
            get
            {
                float z = transform.position.z;
                if (this is CircleCollider2D c)
                {
                    Vector2 centre = c.WorldCentre;
                    float r = c.WorldRadius;
                    return new Bounds(new Vector3(centre.x, centre.y, z), new Vector3(2f * r, 2f * r, 0f));
                }
                bool any = false;
                Vector2 min = Vector2.zero, max = Vector2.zero;
                foreach (Vector2[] path in WorldPaths())
                    foreach (Vector2 p in path)
                    {
                        if (!any) { min = max = p; any = true; continue; }
                        min = new Vector2(Math.Min(min.x, p.x), Math.Min(min.y, p.y));
                        max = new Vector2(Math.Max(max.x, p.x), Math.Max(max.y, p.y));
                    }
                // A shape with no points is an empty box where its transform is.
                if (!any) min = max = (Vector2)transform.TransformPoint(offset);
                Vector2 mid = (min + max) * 0.5f;
                return new Bounds(new Vector3(mid.x, mid.y, z), new Vector3(max.x - min.x, max.y - min.y, 0f));
            }
        }

        // The shape's outline in world coordinates: local points plus offset, through the
        // transform (position, rotation and scale). Circles have none; they use WorldCentre.
        internal abstract IEnumerable<Vector2[]> WorldPaths();

        // Closed outlines have an inside; an edge collider's line has none.
        internal virtual bool Closed => true;

        internal Vector2[] ToWorld(Vector2[] local)
        {
            Transform t = transform;
            Vector2[] w = new Vector2[local.Length];
            for (int i = 0; i < local.Length; i++) w[i] = t.TransformPoint(local[i] + offset);
            return w;
        }

        // Measured between the two colliders' world AABBs, not their exact shapes: plain, and
        // enough for the callers, which only ask how near or how deep. pointA lies on this
        // collider's box, pointB on the other's, and the distance is negative when the boxes
        // overlap (then pointA - pointB backs this one out of the other along the shallowest
        // axis).
        public ColliderDistance2D Distance(Collider2D collider)
        {
            var d = new ColliderDistance2D();
            if (collider == null || !isActiveAndEnabled || !collider.isActiveAndEnabled) return d;
            Bounds a = bounds, b = collider.bounds;
            d.isValid = true;

            // Per axis: the gap between the boxes, positive when apart.
            float gapX = Math.Max(b.min.x - a.max.x, a.min.x - b.max.x);
            float gapY = Math.Max(b.min.y - a.max.y, a.min.y - b.max.y);
            if (gapX < 0f && gapY < 0f)
            {
                // Overlapped: back out along the axis and side that needs the shortest move.
                float right = a.max.x - b.min.x, left = b.max.x - a.min.x;
                float up = a.max.y - b.min.y, down = b.max.y - a.min.y;
                float penX = Math.Min(right, left), penY = Math.Min(up, down);
                float midX = 0.5f * (Math.Max(a.min.x, b.min.x) + Math.Min(a.max.x, b.max.x));
                float midY = 0.5f * (Math.Max(a.min.y, b.min.y) + Math.Min(a.max.y, b.max.y));
                if (penX <= penY)
                {
                    bool toRight = right <= left;
                    d.pointA = new Vector2(toRight ? a.max.x : a.min.x, midY);
                    d.pointB = new Vector2(toRight ? b.min.x : b.max.x, midY);
                    d.distance = -penX;
                }
                else
                {
                    bool toTop = up <= down;
                    d.pointA = new Vector2(midX, toTop ? a.max.y : a.min.y);
                    d.pointB = new Vector2(midX, toTop ? b.min.y : b.max.y);
                    d.distance = -penY;
                }
                return d;
            }

            // Apart (or touching): the nearest points of the two boxes; on an axis where they
            // overlap, both points sit in the middle of the shared span.
            float ax, bx, ay, by;
            NearestOnAxis(a.min.x, a.max.x, b.min.x, b.max.x, out ax, out bx);
            NearestOnAxis(a.min.y, a.max.y, b.min.y, b.max.y, out ay, out by);
            d.pointA = new Vector2(ax, ay);
            d.pointB = new Vector2(bx, by);
            d.distance = (d.pointB - d.pointA).magnitude;
            return d;
        }

        static void NearestOnAxis(float aMin, float aMax, float bMin, float bMax, out float onA, out float onB)
        {
            if (bMin >= aMax) { onA = aMax; onB = bMin; }
            else if (aMin >= bMax) { onA = aMin; onB = bMax; }
            else onA = onB = 0.5f * (Math.Max(aMin, bMin) + Math.Min(aMax, bMax));
        }
    }

    public class BoxCollider2D : Collider2D
    {
        public Vector2 size { get; set; } = Vector2.one;

        internal override IEnumerable<Vector2[]> WorldPaths()
        {
            Vector2 h = size * 0.5f;
            yield return ToWorld(new[]
            {
                new Vector2(-h.x, -h.y), new Vector2(h.x, -h.y), new Vector2(h.x, h.y), new Vector2(-h.x, h.y)
            });
        }
    }

    public class CircleCollider2D : Collider2D
    {
        public float radius { get; set; } = 0.5f;

        // A circle stays a circle under non-uniform scale: the larger of the two scales counts.
        internal Vector2 WorldCentre => transform.TransformPoint(offset);

        internal float WorldRadius
        {
            get
            {
                Vector3 s = transform.lossyScale;
                return Math.Abs(radius) * Math.Max(Math.Abs(s.x), Math.Abs(s.y));
            }
        }

        internal override IEnumerable<Vector2[]> WorldPaths() { yield break; }
    }

    // Paths are closed outlines in the collider's local space; the stand-in starts with one
    // empty path and grows when a path past the end is set.
    public class PolygonCollider2D : Collider2D
    {
        readonly List<Vector2[]> paths = new List<Vector2[]> { new Vector2[0] };

        public int pathCount => paths.Count;

        // The first path.
        public Vector2[] points
        {
            get { return (Vector2[])paths[0].Clone(); }
            set { SetPath(0, value); }
        }

        public Vector2[] GetPath(int index) => (Vector2[])paths[index].Clone();

        public void SetPath(int index, Vector2[] points)
        {
            if (index < 0) throw new ArgumentOutOfRangeException(nameof(index));
            if (points == null) throw new ArgumentNullException(nameof(points));
            while (paths.Count <= index) paths.Add(new Vector2[0]);
            paths[index] = (Vector2[])points.Clone();
        }

        internal override IEnumerable<Vector2[]> WorldPaths()
        {
            foreach (Vector2[] p in paths) yield return ToWorld(p);
        }
    }

    // An open line of points in the collider's local space.
    public class EdgeCollider2D : Collider2D
    {
        Vector2[] line = { new Vector2(-0.5f, 0f), new Vector2(0.5f, 0f) };

        public Vector2[] points
        {
            get { return (Vector2[])line.Clone(); }
            set { line = value == null ? new Vector2[0] : (Vector2[])value.Clone(); }
        }

        internal override bool Closed => false;

        internal override IEnumerable<Vector2[]> WorldPaths() { yield return ToWorld(line); }
    }

    public struct ColliderDistance2D
    {
        public bool isValid { get; set; }
        public float distance { get; set; }
        public Vector2 pointA { get; set; }
        public Vector2 pointB { get; set; }
        public bool isOverlapped => distance < 0f;
    }

    public struct RaycastHit2D
    {
        public Collider2D collider { get; set; }
        public Vector2 point { get; set; }
        public float distance { get; set; }

        public static implicit operator bool(RaycastHit2D hit) => hit.collider != null;
    }

    public struct LayerMask
    {
        // Layer names: Unity's built-in ones, plus those the plug-in and the stand-in game put
        // things on (8: solid ground the characters stand on, 18: hazards that hurt them).
        // Every other layer is unnamed.
        static readonly Dictionary<int, string> names = new Dictionary<int, string>
        {
            { 0, "Default" }, { 1, "TransparentFX" }, { 2, "Ignore Raycast" }, { 4, "Water" }, { 5, "UI" },
            { 8, "Ground" }, { 9, "Player" }, { 18, "Hazard" },
        };

        public int value { get; set; }

        public static implicit operator int(LayerMask mask) => mask.value;
        public static implicit operator LayerMask(int bits) => new LayerMask { value = bits };

        public static string LayerToName(int layer) => names.TryGetValue(layer, out string n) ? n : "";
    }

    public static class Physics2D
    {
        // Every layer except "Ignore Raycast" (2), the default mask of a query.
        const int DefaultRaycastLayers = ~(1 << 2);

        public static bool queriesHitTriggers { get; set; } = true;

        public static RaycastHit2D Raycast(Vector2 origin, Vector2 direction,
            float distance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers)
            => Cast(origin, 0f, direction, distance, layerMask);

        public static RaycastHit2D CircleCast(Vector2 origin, float radius, Vector2 direction,
            float distance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers)
            => Cast(origin, Math.Max(0f, radius), direction, distance, layerMask);

        // A circle of radius R swept along the ray meets a shape where the ray meets the shape
        // grown by R, so a ray cast is the R = 0 case. The growth is exact: each edge pushed out
        // by R along its normal, plus a circle of radius R at each corner. The nearest hit over
        // every active, enabled collider on the mask wins; a start already inside (or within R)
        // is a hit at distance 0, at the start. The point of a hit is where the circle touches
        // the shape.
        static RaycastHit2D Cast(Vector2 origin, float radius, Vector2 direction, float maxDistance, int layerMask)
        {
            var best = new RaycastHit2D();
            float len = direction.magnitude;
            if (len < 1e-8f || maxDistance < 0f) return best;
            Vector2 dir = direction / len;
            float bestT = float.PositiveInfinity;
            foreach (Collider2D col in Object.FindObjectsOfType<Collider2D>())
            {
                if (col == null || !col.isActiveAndEnabled) continue;
                if ((layerMask & (1 << col.gameObject.layer)) == 0) continue;
                if (col.isTrigger && !queriesHitTriggers) continue;
                if (!CastOne(col, origin, radius, dir, out float t, out Vector2 point)) continue;
                if (t > maxDistance || t >= bestT) continue;
                bestT = t;
                best.collider = col;
                best.distance = t;
                best.point = point;
            }
            return best;
        }

        static bool CastOne(Collider2D col, Vector2 o, float r, Vector2 dir, out float t, out Vector2 point)
        {
            t = float.PositiveInfinity; point = o;
            if (col is CircleCollider2D circle)
            {
                Vector2 c = circle.WorldCentre;
                float reach = circle.WorldRadius + r;
                if (!RayCircle(o, dir, c, reach, out t, out bool inside)) return false;
                if (inside) { t = 0f; return true; }
                Vector2 at = o + dir * t;
                point = c + (at - c).normalized * circle.WorldRadius;
                return true;
            }

            var paths = new List<Vector2[]>(col.WorldPaths());
            if (col.Closed && Inside(paths, o) || r > 0f && NearerThan(paths, col.Closed, o, r))
            {
                t = 0f;
                return true;
            }
            bool hit = false;
            foreach (Vector2[] p in paths)
            {
                int n = p.Length;
                int edges = col.Closed ? n : n - 1;
                for (int i = 0; i < edges && n > 1; i++)
                {
                    Vector2 a = p[i], b = p[(i + 1) % n];
                    Vector2 along = b - a;
                    if (along.sqrMagnitude < 1e-12f) continue;
                    // The edge's normal on the side the ray comes from; the swept circle touches
                    // the edge R out along it.
                    Vector2 side = new Vector2(-along.y, along.x).normalized;
                    if (Vector2.Dot(side, dir) > 0f) side = -side;
                    if (RaySegment(o, dir, a + side * r, b + side * r, out float te) && te < t)
                    {
                        t = te; point = o + dir * te - side * r; hit = true;
                    }
                }
                if (r <= 0f) continue;
                foreach (Vector2 corner in p)
                {
                    if (RayCircle(o, dir, corner, r, out float tc, out bool _) && tc < t)
                    {
                        t = tc; point = corner; hit = true;
                    }
                }
            }
            return hit;
        }

        // The first t >= 0 at which o + dir * t lies on the circle, or inside when o is already in it.
        static bool RayCircle(Vector2 o, Vector2 dir, Vector2 c, float radius, out float t, out bool inside)
        {
            t = 0f;
            Vector2 m = o - c;
            float cc = Vector2.Dot(m, m) - radius * radius;
            inside = cc <= 0f;
            if (inside) return true;
            float bb = Vector2.Dot(m, dir);
            if (bb > 0f) return false;
            float disc = bb * bb - cc;
            if (disc < 0f) return false;
            t = -bb - (float)Math.Sqrt(disc);
            return t >= 0f;
        }

        static bool RaySegment(Vector2 o, Vector2 dir, Vector2 a, Vector2 b, out float t)
        {
            t = 0f;
            Vector2 e = b - a;
            float den = Cross(dir, e);
            if (Math.Abs(den) < 1e-12f) return false;   // parallel: a neighbouring edge or corner is met first
            Vector2 ao = a - o;
            t = Cross(ao, e) / den;
            float u = Cross(ao, dir) / den;
            return t >= 0f && u >= -1e-6f && u <= 1f + 1e-6f;
        }

        static float Cross(Vector2 a, Vector2 b) => a.x * b.y - a.y * b.x;

        // Even-odd over all the paths, so a path inside another is a hole.
        static bool Inside(List<Vector2[]> paths, Vector2 q)
        {
            bool inside = false;
            foreach (Vector2[] p in paths)
                for (int i = 0, j = p.Length - 1; i < p.Length; j = i++)
                {
                    if ((p[i].y > q.y) != (p[j].y > q.y) &&
                        q.x < (p[j].x - p[i].x) * (q.y - p[i].y) / (p[j].y - p[i].y) + p[i].x)
                        inside = !inside;
                }
            return inside;
        }

        static bool NearerThan(List<Vector2[]> paths, bool closed, Vector2 q, float r)
        {
            foreach (Vector2[] p in paths)
            {
                int n = p.Length;
                if (n == 1 && (p[0] - q).sqrMagnitude <= r * r) return true;
                int edges = closed ? n : n - 1;
                for (int i = 0; i < edges && n > 1; i++)
                {
                    Vector2 a = p[i], b = p[(i + 1) % n], e = b - a;
                    float s = e.sqrMagnitude > 0f ? Mathf.Clamp01(Vector2.Dot(q - a, e) / e.sqrMagnitude) : 0f;
                    if ((a + e * s - q).sqrMagnitude <= r * r) return true;
                }
            }
            return false;
        }
    }
}
