// Stand-in for the engine's physics: colliders, rigidbodies and scene queries (rays, sphere casts, overlaps).
using System.Collections.Generic;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public struct LayerMask
    {
        public int value;
        public static implicit operator int(LayerMask m) => m.value;
        public static implicit operator LayerMask(int v) => new LayerMask { value = v };
    }

    public struct RaycastHit
    {
        public Vector3 point { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
        public Collider collider { get; set; }
    }

    /// <summary>
    /// Only holds the two flags: nothing in this stub moves a body or applies gravity to it, unlike
    /// Unity, which simulates rigidbodies every physics step.
    /// </summary>
    public class Rigidbody : Component
    {
        public bool useGravity = true;
        public bool isKinematic;
    }

    public class Collider : Component
    {
        public bool isTrigger;
        public bool enabled = true;
        // Ray (unit direction) against the shape grown by `grow`; misses when the origin is inside.
        internal virtual bool Cast(Vector3 o, Vector3 d, float grow, out float t, out Vector3 n) { t = 0f; n = Vector3.zero; return false; }
        /// <summary>
        /// Collider types other than SphereCollider and BoxCollider keep these base members here,
        /// so queries never hit or overlap them, while Unity tests every collider shape.
        /// </summary>
        internal virtual float DistanceTo(Vector3 p) => float.PositiveInfinity;
    }

    public class SphereCollider : Collider
    {
        public Vector3 center;
        public float radius = 0.5f;
        internal Vector3 WorldCenter => transform.position + transform.rotation * Vector3.Scale(transform.lossyScale, center);
        internal float WorldRadius
        {
            get { Vector3 s = transform.lossyScale; return radius * Mathf.Max(Mathf.Abs(s.x), Mathf.Max(Mathf.Abs(s.y), Mathf.Abs(s.z))); }
        }
        internal override float DistanceTo(Vector3 p) => Mathf.Max(0f, (p - WorldCenter).magnitude - WorldRadius);
        internal override bool Cast(Vector3 o, Vector3 d, float grow, out float t, out Vector3 n)
        {
            t = 0f; n = Vector3.zero;
            Vector3 c = WorldCenter, m = o - c;
            float r = WorldRadius + grow, b = Vector3.Dot(m, d), k = Vector3.Dot(m, m) - r * r;
            if (k <= 0f || b > 0f) return false;
            float disc = b * b - k;
            if (disc < 0f) return false;
            t = Mathf.Max(0f, -b - Mathf.Sqrt(disc));
            n = (o + d * t - c).normalized;
            return true;
        }
    }

    public class BoxCollider : Collider
    {
        public Vector3 center;
        public Vector3 size = Vector3.one;
        /// <summary>
        /// The box stays axis-aligned in this stub: neither the centre offset nor the extents
        /// follow transform.rotation, unlike Unity, where a box collider turns with its object.
        /// </summary>
        internal Vector3 WorldCenter => transform.position + Vector3.Scale(transform.lossyScale, center);
        internal Vector3 HalfExtents
        {
            get { Vector3 s = Vector3.Scale(size, transform.lossyScale); return new Vector3(Mathf.Abs(s.x), Mathf.Abs(s.y), Mathf.Abs(s.z)) * 0.5f; }
        }
        internal override float DistanceTo(Vector3 p)
        {
            Vector3 q = p - WorldCenter, h = HalfExtents;
            Vector3 e = new Vector3(Mathf.Max(0f, Mathf.Abs(q.x) - h.x), Mathf.Max(0f, Mathf.Abs(q.y) - h.y), Mathf.Max(0f, Mathf.Abs(q.z) - h.z));
            return e.magnitude;
        }
        internal override bool Cast(Vector3 o, Vector3 d, float grow, out float t, out Vector3 n)
        {
            t = 0f; n = Vector3.zero;
            Vector3 c = WorldCenter, h = HalfExtents + Vector3.one * grow;
            float[] oo = { o.x - c.x, o.y - c.y, o.z - c.z }, dd = { d.x, d.y, d.z }, hh = { h.x, h.y, h.z };
            float near = float.NegativeInfinity, far = float.PositiveInfinity;
            int axis = -1; float sign = 0f;
            for (int i = 0; i < 3; i++)
            {
                if (Mathf.Abs(dd[i]) < 1e-8f)
                {
                    if (oo[i] < -hh[i] || oo[i] > hh[i]) return false;
                    continue;
                }
                float t1 = (-hh[i] - oo[i]) / dd[i], t2 = (hh[i] - oo[i]) / dd[i];
                float tn = Mathf.Min(t1, t2), tf = Mathf.Max(t1, t2);
                if (tn > near) { near = tn; axis = i; sign = dd[i] > 0f ? -1f : 1f; }
                if (tf < far) far = tf;
                if (near > far) return false;
            }
            if (axis < 0 || near < 0f || far < 0f) return false;
            t = near;
            n = new Vector3(axis == 0 ? sign : 0f, axis == 1 ? sign : 0f, axis == 2 ? sign : 0f);
            return true;
        }
    }

    public static class Physics
    {
        public const int DefaultRaycastLayers = -5;
        public static Vector3 gravity = new Vector3(0f, -9.81f, 0f);

        static IEnumerable<Collider> Candidates(int layerMask, QueryTriggerInteraction q)
        {
            foreach (Collider c in Engine.Live<Collider>())
            {
                if (c == null || !c.enabled) continue;
                if ((layerMask & (1 << c.gameObject.layer)) == 0) continue;
                if (c.isTrigger && q == QueryTriggerInteraction.Ignore) continue;
                yield return c;
            }
        }

        static List<RaycastHit> Sweep(Vector3 origin, float radius, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction q, bool all, bool includeStartOverlaps)
        {
            var hits = new List<RaycastHit>();
            Vector3 d = direction.normalized;
            if (d.sqrMagnitude < 0.5f) return hits;
            foreach (Collider c in Candidates(layerMask, q))
            {
                if (radius > 0f && c.DistanceTo(origin) <= radius)
                {
                    // Unity reports such start overlaps from SphereCastAll with a zero vector as
                    // the point, while this stub puts the cast origin there.
                    if (includeStartOverlaps) hits.Add(new RaycastHit { point = origin, normal = -d, distance = 0f, collider = c });
                    continue;
                }
                if (!c.Cast(origin, d, radius, out float t, out Vector3 n) || t > maxDistance) continue;
                var hit = new RaycastHit { point = origin + d * t - n * radius, normal = n, distance = t, collider = c };
                if (all || hits.Count == 0) hits.Add(hit);
                else if (t < hits[0].distance) hits[0] = hit;
            }
            return hits;
        }

        static bool First(List<RaycastHit> hits, out RaycastHit hit)
        {
            hit = hits.Count > 0 ? hits[0] : default;
            return hits.Count > 0;
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => First(Sweep(origin, 0f, direction, maxDistance, layerMask, queryTriggerInteraction, false, false), out hitInfo);

        public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Raycast(ray.origin, ray.direction, out hitInfo, maxDistance, layerMask, queryTriggerInteraction);

        public static RaycastHit[] RaycastAll(Ray ray, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Sweep(ray.origin, 0f, ray.direction, maxDistance, layerMask, queryTriggerInteraction, true, false).ToArray();

        public static bool SphereCast(Vector3 origin, float radius, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => First(Sweep(origin, radius, direction, maxDistance, layerMask, queryTriggerInteraction, false, false), out hitInfo);

        public static RaycastHit[] SphereCastAll(Vector3 origin, float radius, Vector3 direction, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Sweep(origin, radius, direction, maxDistance, layerMask, queryTriggerInteraction, true, true).ToArray();

        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            var found = new List<Collider>();
            foreach (Collider c in Candidates(layerMask, queryTriggerInteraction))
                if (c.DistanceTo(position) <= radius) found.Add(c);
            return found.ToArray();
        }

        public static bool Linecast(Vector3 start, Vector3 end, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            Vector3 d = end - start;
            float length = d.magnitude;
            return length > 0f && Raycast(start, d, out _, length, layerMask, queryTriggerInteraction);
        }
    }
}
