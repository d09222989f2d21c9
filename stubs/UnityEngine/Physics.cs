// Stand-in for the host engine (UnityEngine): physics queries against the live box/sphere/capsule colliders, and Rigidbody.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal = 0, Ignore = 1, Collide = 2 }

    public struct RaycastHit
    {
        internal Collider m_Collider;
        public Vector3 point { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
        public Collider collider => m_Collider;
    }

    public class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }
        public virtual Bounds bounds => new Bounds(transform.position, Vector3.zero);

        internal virtual Vector3 Closest(Vector3 p) => transform.position;
        internal float Distance(Vector3 p) => (p - Closest(p)).magnitude;
        // Ray with unit direction; no hit when the origin is inside.
        internal virtual bool RayHit(Vector3 o, Vector3 d, float max, out float t, out Vector3 normal)
        {
            t = 0f;
            normal = -d;
            if (Distance(o) <= 1e-6f) return false;
            for (int i = 0; i < 256 && t <= max; i++)
            {
                float s = Distance(o + d * t);
                if (s < 1e-5f)
                {
                    Vector3 p = o + d * t;
                    normal = Physics.SurfaceNormal(this, p, d);
                    return true;
                }
                t += s;
            }
            return false;
        }
        internal static Vector3 AbsMax(Vector3 s) => new Vector3(Math.Abs(s.x), Math.Abs(s.y), Math.Abs(s.z));
    }

    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;

        public override Bounds bounds
        {
            get
            {
                Transform t = transform;
                Vector3 h = size * 0.5f;
                var b = new Bounds(t.TransformPoint(center), Vector3.zero);
                for (int i = 0; i < 8; i++)
                    b.Encapsulate(t.TransformPoint(center + new Vector3((i & 1) != 0 ? h.x : -h.x, (i & 2) != 0 ? h.y : -h.y, (i & 4) != 0 ? h.z : -h.z)));
                return b;
            }
        }
        internal override Vector3 Closest(Vector3 p)
        {
            Transform t = transform;
            Vector3 q = t.InverseTransformPoint(p) - center, h = AbsMax(size) * 0.5f;
            q = new Vector3(Mathf.Clamp(q.x, -h.x, h.x), Mathf.Clamp(q.y, -h.y, h.y), Mathf.Clamp(q.z, -h.z, h.z));
            return t.TransformPoint(q + center);
        }
        internal override bool RayHit(Vector3 o, Vector3 d, float max, out float t, out Vector3 normal)
        {
            Transform tr = transform;
            Vector3 lo = tr.InverseTransformPoint(o) - center, ld = tr.InverseTransformVector(d), h = AbsMax(size) * 0.5f;
            float tmin = float.NegativeInfinity, tmax = float.PositiveInfinity;
            int axis = -1;
            float sign = 0f;
            t = 0f;
            normal = Vector3.zero;
            for (int i = 0; i < 3; i++)
            {
                if (Math.Abs(ld[i]) < 1e-12f)
                {
                    if (lo[i] < -h[i] || lo[i] > h[i]) return false;
                    continue;
                }
                float t1 = (-h[i] - lo[i]) / ld[i], t2 = (h[i] - lo[i]) / ld[i];
                float s = -1f;
                if (ld[i] < 0f) { float x = t1; t1 = t2; t2 = x; s = 1f; }
                if (t1 > tmin) { tmin = t1; axis = i; sign = s; }
                if (t2 < tmax) tmax = t2;
                if (tmin > tmax) return false;
            }
            if (axis < 0 || tmin < 0f || tmin > max) return false;
            t = tmin;
            Vector3 ln = Vector3.zero, ls = tr.lossyScale;
            ln[axis] = sign / (ls[axis] == 0f ? 1f : ls[axis]);
            normal = tr.TransformDirection(ln).normalized;
            return true;
        }
    }

    public class SphereCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;

        internal Vector3 WorldCenter => transform.TransformPoint(center);
        internal float WorldRadius { get { Vector3 s = AbsMax(transform.lossyScale); return radius * Math.Max(s.x, Math.Max(s.y, s.z)); } }
        public override Bounds bounds => new Bounds(WorldCenter, Vector3.one * (2f * WorldRadius));
        internal override Vector3 Closest(Vector3 p)
        {
            Vector3 c = WorldCenter, v = p - c;
            float r = WorldRadius, m = v.magnitude;
            return m <= r ? p : c + v * (r / m);
        }
        internal override bool RayHit(Vector3 o, Vector3 d, float max, out float t, out Vector3 normal)
        {
            Vector3 c = WorldCenter, m = o - c;
            float r = WorldRadius, b = Vector3.Dot(m, d), cc = Vector3.Dot(m, m) - r * r, disc = b * b - cc;
            t = 0f;
            normal = Vector3.zero;
            if (cc <= 0f || b > 0f || disc < 0f) return false;
            t = -b - (float)Math.Sqrt(disc);
            if (t < 0f || t > max) return false;
            normal = (o + d * t - c).normalized;
            return true;
        }
    }

    internal class CapsuleCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
        public int direction { get; set; } = 1;

        internal void Segment(out Vector3 a, out Vector3 b, out float r)
        {
            Transform t = transform;
            Vector3 s = AbsMax(t.lossyScale), axis = Vector3.zero;
            axis[direction] = 1f;
            float along = s[direction], across = Math.Max(s[(direction + 1) % 3], s[(direction + 2) % 3]);
            r = radius * across;
            float half = Math.Max(0f, height * 0.5f * along - r);
            Vector3 c = t.TransformPoint(center), w = t.TransformDirection(axis);
            a = c - w * half;
            b = c + w * half;
        }
        public override Bounds bounds
        {
            get
            {
                Segment(out Vector3 a, out Vector3 b, out float r);
                var bb = new Bounds(a, Vector3.one * (2f * r));
                bb.Encapsulate(new Bounds(b, Vector3.one * (2f * r)));
                return bb;
            }
        }
        internal override Vector3 Closest(Vector3 p)
        {
            Segment(out Vector3 a, out Vector3 b, out float r);
            Vector3 s = Physics.ClosestOnSegment(a, b, p), v = p - s;
            float m = v.magnitude;
            return m <= r ? p : s + v * (r / m);
        }
    }

    public class Rigidbody : Component
    {
        public Vector3 velocity { get; set; }
        public Vector3 angularVelocity { get; set; }
        internal float drag { get; set; }
        public bool isKinematic { get; set; }
        public bool useGravity { get; set; } = true;
        internal bool freezeRotation { get; set; }
        public Vector3 position { get => transform.position; set => transform.position = value; }

        public void MoveRotation(Quaternion r) => transform.rotation = r;
    }

    public static class Physics
    {
        public const int DefaultRaycastLayers = ~4, AllLayers = ~0;
        public static Vector3 gravity { get; set; } = new Vector3(0f, -9.81f, 0f);
        internal static bool queriesHitTriggers { get; set; } = true;
        internal static bool autoSimulation { get; set; } = true;
        public static void SyncTransforms() { }

        // Moves the non-kinematic rigidbodies by their velocities (no collision response).
        internal static void Simulate(float step)
        {
            foreach (Object o in Engine.FindAll(typeof(Rigidbody), false))
            {
                var rb = (Rigidbody)o;
                if (rb.isKinematic) continue;
                if (rb.useGravity) rb.velocity += gravity * step;
                if (rb.drag > 0f) rb.velocity *= Math.Max(0f, 1f - rb.drag * step);
                rb.transform.position += rb.velocity * step;
                Vector3 w = rb.angularVelocity;
                if (!rb.freezeRotation && w.sqrMagnitude > 0f)
                    rb.transform.rotation = Quaternion.AngleAxis(w.magnitude * step * Mathf.Rad2Deg, w) * rb.transform.rotation;
            }
        }

        internal static Vector3 ClosestOnSegment(Vector3 a, Vector3 b, Vector3 p)
        {
            Vector3 ab = b - a;
            float l = Vector3.Dot(ab, ab);
            return l < 1e-12f ? a : a + ab * Mathf.Clamp01(Vector3.Dot(p - a, ab) / l);
        }
        internal static Vector3 SurfaceNormal(Collider c, Vector3 p, Vector3 dir)
        {
            float e = 1e-3f;
            Vector3 n = new Vector3(c.Distance(p + Vector3.right * e) - c.Distance(p - Vector3.right * e),
                c.Distance(p + Vector3.up * e) - c.Distance(p - Vector3.up * e),
                c.Distance(p + Vector3.forward * e) - c.Distance(p - Vector3.forward * e));
            return n.sqrMagnitude > 1e-12f ? n.normalized : -dir;
        }

        static List<Collider> Candidates(int layerMask, QueryTriggerInteraction q)
        {
            bool triggers = q == QueryTriggerInteraction.Collide || q == QueryTriggerInteraction.UseGlobal && queriesHitTriggers;
            var list = new List<Collider>();
            foreach (Component c in Engine.s_components)
                if (c is Collider col && !c.m_destroyed && col.enabled && (triggers || !col.isTrigger)
                    && (layerMask & (1 << c.m_go.layer)) != 0 && c.m_go.activeInHierarchy) list.Add(col);
            return list;
        }

        // Closest points between a segment (a,b) and a collider, by alternating projection.
        static float SegmentDistance(Collider c, Vector3 a, Vector3 b, out Vector3 onSeg, out Vector3 onCol)
        {
            float best = float.PositiveInfinity;
            onSeg = a;
            onCol = a;
            if ((a - b).sqrMagnitude < 1e-12f) { onCol = c.Closest(a); return (a - onCol).magnitude; }
            for (int s = 0; s < 3; s++)
            {
                Vector3 q = s == 0 ? a : s == 1 ? b : (a + b) * 0.5f, k = c.Closest(q);
                for (int i = 0; i < 24; i++)
                {
                    Vector3 nq = ClosestOnSegment(a, b, k);
                    k = c.Closest(nq);
                    if ((nq - q).sqrMagnitude < 1e-14f) { q = nq; break; }
                    q = nq;
                }
                float d = (q - k).magnitude;
                if (d < best) { best = d; onSeg = q; onCol = k; }
            }
            return best;
        }

        static Bounds SegmentBounds(Vector3 a, Vector3 b, float r)
        {
            var bb = new Bounds(a, Vector3.one * (2f * r));
            bb.Encapsulate(new Bounds(b, Vector3.one * (2f * r)));
            return bb;
        }

        // Sweeps a capsule (a,b) of radius r along unit dir: conservative advancement, then a convex search for grazing paths.
        static bool Sweep(Collider c, Vector3 a, Vector3 b, float r, Vector3 dir, float max, out RaycastHit hit)
        {
            hit = default;
            float F(float x) => SegmentDistance(c, a + dir * x, b + dir * x, out _, out _) - r;
            if (F(0f) <= 0f)
            {
                hit = new RaycastHit { m_Collider = c, point = Vector3.zero, normal = -dir, distance = 0f };
                return true;
            }
            float t = 0f, end = Math.Min(max, 1e5f);
            bool found = false;
            for (int i = 0; i < 64 && !found; i++)
            {
                float d = F(t);
                if (d <= 1e-4f) found = true;
                else if ((t += d) > end) return false;
            }
            if (!found)
            {
                float lo = t, hi = end, g = 0.618034f;
                for (int i = 0; i < 80 && hi - lo > 1e-5f; i++)
                {
                    float m1 = hi - g * (hi - lo), m2 = lo + g * (hi - lo);
                    if (F(m1) < F(m2)) hi = m2; else lo = m1;
                }
                float tm = (lo + hi) * 0.5f;
                if (F(tm) > 1e-4f) return false;
                lo = t;
                hi = tm;
                for (int i = 0; i < 60 && hi - lo > 1e-6f; i++)
                {
                    float mid = (lo + hi) * 0.5f;
                    if (F(mid) > 1e-4f) lo = mid; else hi = mid;
                }
                t = hi;
            }
            if (t > max) return false;
            Vector3 off = dir * t;
            SegmentDistance(c, a + off, b + off, out Vector3 s, out Vector3 k);
            Vector3 n = (s - k).sqrMagnitude > 1e-12f ? (s - k).normalized : SurfaceNormal(c, k, dir);
            hit = new RaycastHit { m_Collider = c, point = k, normal = n, distance = t };
            return true;
        }

        static List<RaycastHit> RayAll(Vector3 origin, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction q)
        {
            var hits = new List<RaycastHit>();
            float len = direction.magnitude;
            if (len < 1e-12f || maxDistance < 0f) return hits;
            Vector3 d = direction / len;
            foreach (Collider c in Candidates(layerMask, q))
                if (c.RayHit(origin, d, maxDistance, out float t, out Vector3 n))
                    hits.Add(new RaycastHit { m_Collider = c, point = origin + d * t, normal = n, distance = t });
            hits.Sort((x, y) => x.distance.CompareTo(y.distance));
            return hits;
        }
        static List<RaycastHit> SweepAll(Vector3 a, Vector3 b, float radius, Vector3 direction, float maxDistance, int layerMask,
            QueryTriggerInteraction q, bool keepInitial)
        {
            var hits = new List<RaycastHit>();
            float len = direction.magnitude;
            if (len < 1e-12f || maxDistance < 0f) return hits;
            Vector3 d = direction / len, reach = d * Math.Min(maxDistance, 1e5f);
            Bounds sweep = SegmentBounds(a, b, radius);
            sweep.Encapsulate(SegmentBounds(a + reach, b + reach, radius));
            foreach (Collider c in Candidates(layerMask, q))
                if (c.bounds.Intersects(sweep) && Sweep(c, a, b, radius, d, maxDistance, out RaycastHit h) && (keepInitial || h.distance > 0f || h.point != Vector3.zero))
                    hits.Add(h);
            hits.Sort((x, y) => x.distance.CompareTo(y.distance));
            return hits;
        }
        static bool First(List<RaycastHit> hits, out RaycastHit hit)
        {
            hit = hits.Count > 0 ? hits[0] : default;
            return hits.Count > 0;
        }
        static int Fill<T>(List<T> items, T[] results)
        {
            int n = Math.Min(items.Count, results.Length);
            for (int i = 0; i < n; i++) results[i] = items[i];
            return n;
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            First(RayAll(origin, direction, maxDistance, layerMask, queryTriggerInteraction), out hitInfo);
        public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Raycast(ray.origin, ray.direction, out hitInfo, maxDistance, layerMask, queryTriggerInteraction);

        public static bool Linecast(Vector3 start, Vector3 end, int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Linecast(start, end, out _, layerMask, queryTriggerInteraction);
        public static bool Linecast(Vector3 start, Vector3 end, out RaycastHit hitInfo, int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Raycast(start, end - start, out hitInfo, (end - start).magnitude, layerMask, queryTriggerInteraction);

        public static bool SphereCast(Vector3 origin, float radius, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            First(SweepAll(origin, origin, radius, direction, maxDistance, layerMask, queryTriggerInteraction, false), out hitInfo);
        public static RaycastHit[] SphereCastAll(Vector3 origin, float radius, Vector3 direction, float maxDistance = float.PositiveInfinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            SweepAll(origin, origin, radius, direction, maxDistance, layerMask, queryTriggerInteraction, true).ToArray();
        public static int SphereCastNonAlloc(Vector3 origin, float radius, Vector3 direction, RaycastHit[] results,
            float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Fill(SweepAll(origin, origin, radius, direction, maxDistance, layerMask, queryTriggerInteraction, true), results);

        public static bool CapsuleCast(Vector3 point1, Vector3 point2, float radius, Vector3 direction, float maxDistance = float.PositiveInfinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            CapsuleCast(point1, point2, radius, direction, out _, maxDistance, layerMask, queryTriggerInteraction);
        public static bool CapsuleCast(Vector3 point1, Vector3 point2, float radius, Vector3 direction, out RaycastHit hitInfo,
            float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            First(SweepAll(point1, point2, radius, direction, maxDistance, layerMask, queryTriggerInteraction, false), out hitInfo);

        static List<Collider> Overlaps(Vector3 a, Vector3 b, float radius, int layerMask, QueryTriggerInteraction q)
        {
            var list = new List<Collider>();
            Bounds region = SegmentBounds(a, b, radius);
            foreach (Collider c in Candidates(layerMask, q))
                if (c.bounds.Intersects(region) && SegmentDistance(c, a, b, out _, out _) <= radius) list.Add(c);
            return list;
        }
        public static bool CheckSphere(Vector3 position, float radius, int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Overlaps(position, position, radius, layerMask, queryTriggerInteraction).Count > 0;
        public static bool CheckCapsule(Vector3 start, Vector3 end, float radius, int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Overlaps(start, end, radius, layerMask, queryTriggerInteraction).Count > 0;
        public static int OverlapSphereNonAlloc(Vector3 position, float radius, Collider[] results, int layerMask = AllLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Fill(Overlaps(position, position, radius, layerMask, queryTriggerInteraction), results);
        public static int OverlapCapsuleNonAlloc(Vector3 point0, Vector3 point1, float radius, Collider[] results, int layerMask = AllLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Fill(Overlaps(point0, point1, radius, layerMask, queryTriggerInteraction), results);
    }
}
