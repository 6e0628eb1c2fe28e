// Stand-in for Unity's physics queries, answered against the colliders that exist (each a capsule: a segment and a radius).
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal = 0, Collide = 2 }

    [Serializable]
    public struct Bounds
    {
        public Vector3 center, extents;
        public Bounds(Vector3 center, Vector3 size) { this.center = center; extents = size * 0.5f; }
    }

    public struct RaycastHit
    {
        public Collider collider { get; internal set; }
        public Vector3 point { get; internal set; }
    }

    public struct LayerMask
    {
        // Unity's built-in layers; other names get the next free layer from 8 on first use.
        private static readonly List<string> _names = new List<string> { "Default", "TransparentFX", "Ignore Raycast", "", "Water", "UI", "", "" };

        /// <summary>
        /// An unknown name is given the next free layer from 8 on, so this returns -1, and GetMask
        /// skips a name, only once all 32 layers are taken; Unity's NameToLayer returns -1 for any
        /// undefined name, and its GetMask skips such names.
        /// </summary>
        internal static int NameToLayer(string name)
        {
            int i = _names.IndexOf(name);
            if (i >= 0 || string.IsNullOrEmpty(name)) return i;
            if (_names.Count >= 32) return -1;
            _names.Add(name);
            return _names.Count - 1;
        }

        public static int GetMask(params string[] layerNames)
        {
            int mask = 0;
            foreach (var n in layerNames) { int l = NameToLayer(n); if (l >= 0) mask |= 1 << l; }
            return mask;
        }
    }

    public class Rigidbody : Component
    {
    }

    /// <summary>A collider of no size at its transform's position; the shaped colliders derive from it.</summary>
    public class Collider : Component
    {
        public Collider() { Physics.m_colliders.Add(this); }

        public bool enabled { get; set; } = true;

        // The world shape: the segment a-b swept by radius r.
        internal virtual void Shape(out Vector3 a, out Vector3 b, out float r) { a = b = transform.position; r = 0f; }

        public Bounds bounds
        {
            get
            {
                Shape(out var a, out var b, out var r);
                Vector3 min = Vector3.Min(a, b) - Vector3.one * r, max = Vector3.Max(a, b) + Vector3.one * r;
                return new Bounds((min + max) * 0.5f, max - min);
            }
        }

        public Vector3 ClosestPointOnBounds(Vector3 position)
        {
            var bo = bounds;
            Vector3 min = bo.center - bo.extents, max = bo.center + bo.extents;
            return new Vector3(Math.Clamp(position.x, min.x, max.x), Math.Clamp(position.y, min.y, max.y), Math.Clamp(position.z, min.z, max.z));
        }
    }

    /// <summary>Unity's default capsule: height 2 along the local Y axis, centred on the transform.</summary>
    public class CapsuleCollider : Collider
    {
        public float radius = 0.5f;
        /// <summary>
        /// The capsule here always lies along local Y with no centre offset; Unity's
        /// CapsuleCollider also has center and direction.
        /// </summary>
        internal float m_height = 2f;

        internal override void Shape(out Vector3 a, out Vector3 b, out float r)
        {
            var s = transform.lossyScale;
            r = radius * Math.Max(Math.Abs(s.x), Math.Abs(s.z));
            float half = Math.Max(0f, m_height * Math.Abs(s.y) * 0.5f - r);
            Vector3 p = transform.position, up = transform.rotation * Vector3.up;
            a = p - up * half;
            b = p + up * half;
        }
    }

    public static class Physics
    {
        internal static readonly List<Collider> m_colliders = new List<Collider>();

        private static List<Collider> Live(int layerMask)
        {
            m_colliders.RemoveAll(c => c.m_destroyed);
            return m_colliders.FindAll(c => c.enabled && c.gameObject.activeInHierarchy && (layerMask & (1 << c.gameObject.layer)) != 0);
        }

        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask)
        {
            var hits = new List<Collider>();
            foreach (var c in Live(layerMask))
            {
                c.Shape(out var a, out var b, out var r);
                if (SegmentDistance(position, a, b) <= radius + r) hits.Add(c);
            }
            return hits.ToArray();
        }

        /// <summary>As OverlapSphere, into <paramref name="results"/>; the count is capped at its length.</summary>
        public static int OverlapSphereNonAlloc(Vector3 position, float radius, Collider[] results, int layerMask, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            // queryTriggerInteraction is ignored, so every live collider counts; Unity uses it to
            // include or leave out trigger colliders.
            var hits = OverlapSphere(position, radius, layerMask);
            int n = Math.Min(hits.Length, results.Length);
            Array.Copy(hits, results, n);
            return n;
        }

        public static bool CheckCapsule(Vector3 start, Vector3 end, float radius, int layerMask)
        {
            foreach (var c in Live(layerMask))
            {
                c.Shape(out var a, out var b, out var r);
                if (SegmentsDistance(start, end, a, b) <= radius + r) return true;
            }
            return false;
        }

        /// <summary>A sphere moved from origin along direction up to maxDistance: every collider it touches, where it first touches.</summary>
        public static RaycastHit[] SphereCastAll(Vector3 origin, float radius, Vector3 direction, float maxDistance, int layerMask)
        {
            var hits = new List<RaycastHit>();
            var dir = direction.normalized;
            foreach (var c in Live(layerMask))
            {
                c.Shape(out var a, out var b, out var r);
                // Sphere tracing: the distance to a convex shape is a safe step.
                float t = 0f;
                // After 128 steps the march gives up, so a sweep that only grazes a collider can
                // miss where Unity's exact sweep reports a hit.
                for (int i = 0; i < 128 && t <= maxDistance; i++)
                {
                    var p = origin + dir * t;
                    float d = SegmentDistance(p, a, b) - r - radius;
                    if (d <= 1e-4f)
                    {
                        var q = ClosestOnSegment(p, a, b);
                        var toP = p - q;
                        // A collider the sphere already overlaps at the start gets a surface point
                        // here; Unity returns a zero point for such hits.
                        hits.Add(new RaycastHit { collider = c, point = q + (toP.sqrMagnitude > 0f ? toP.normalized * r : Vector3.zero) });
                        break;
                    }
                    t += d;
                }
            }
            return hits.ToArray();
        }

        private static Vector3 ClosestOnSegment(Vector3 p, Vector3 a, Vector3 b)
        {
            var ab = b - a;
            float len2 = ab.sqrMagnitude;
            if (len2 < 1e-12f) return a;
            return a + ab * Math.Clamp(Vector3.Dot(p - a, ab) / len2, 0f, 1f);
        }

        private static float SegmentDistance(Vector3 p, Vector3 a, Vector3 b) => (p - ClosestOnSegment(p, a, b)).magnitude;

        // The closest distance between segments p1-q1 and p2-q2.
        private static float SegmentsDistance(Vector3 p1, Vector3 q1, Vector3 p2, Vector3 q2)
        {
            Vector3 d1 = q1 - p1, d2 = q2 - p2, r = p1 - p2;
            float a = d1.sqrMagnitude, e = d2.sqrMagnitude, f = Vector3.Dot(d2, r);
            float s, t;
            if (a < 1e-12f && e < 1e-12f) return r.magnitude;
            if (a < 1e-12f) { s = 0f; t = Math.Clamp(f / e, 0f, 1f); }
            else
            {
                float c = Vector3.Dot(d1, r);
                if (e < 1e-12f) { t = 0f; s = Math.Clamp(-c / a, 0f, 1f); }
                else
                {
                    float b = Vector3.Dot(d1, d2), denom = a * e - b * b;
                    s = denom > 1e-12f ? Math.Clamp((b * f - c * e) / denom, 0f, 1f) : 0f;
                    t = (b * s + f) / e;
                    if (t < 0f) { t = 0f; s = Math.Clamp(-c / a, 0f, 1f); }
                    else if (t > 1f) { t = 1f; s = Math.Clamp((b - c) / a, 0f, 1f); }
                }
            }
            return ((p1 + d1 * s) - (p2 + d2 * t)).magnitude;
        }
    }
}
