// Stand-in for Unity's physics queries. Colliders are tested as their world-space axis-aligned boxes, and a sphere
// cast as a ray against each box grown by the radius (a slightly generous shape at the box's corners). Hits come back
// unordered, like Unity's *All queries. BoxCollider is the one shape a runner can place.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// Both public queries share one loop over the colliders that FindObjectsOfType returns, which
    /// are only those on active objects. Each collider is then filtered by its own enabled flag,
    /// its trigger flag and its layer bit.
    /// </summary>
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public struct Ray
    {
        public Ray(Vector3 origin, Vector3 direction) { this.origin = origin; this.direction = direction.normalized; }
        public Vector3 origin { get; set; }
        public Vector3 direction { get; set; }
        public Vector3 GetPoint(float distance) => origin + direction * distance;
    }

    public struct RaycastHit
    {
        public Collider collider { get; internal set; }
        public float distance { get; internal set; }
        public Vector3 point { get; internal set; }
        public Vector3 normal { get; internal set; }
        public Transform transform => collider != null ? collider.transform : null;
    }

    public class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }
        public virtual Bounds bounds => new Bounds(transform.position, Vector3.zero);
    }

    public sealed class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;
        public override Bounds bounds
        {
            get
            {
                var m = transform.LocalToWorld; var half = size * 0.5f;
                var b = new Bounds(m.MultiplyPoint3x4(center - half), Vector3.zero);
                for (int i = 1; i < 8; i++)
                    b.Encapsulate(m.MultiplyPoint3x4(center + new Vector3((i & 1) == 0 ? -half.x : half.x, (i & 2) == 0 ? -half.y : half.y, (i & 4) == 0 ? -half.z : half.z)));
                return b;
            }
        }
    }

    public static class Physics
    {
        public static RaycastHit[] RaycastAll(Ray ray, float maxDistance, int layerMask, QueryTriggerInteraction triggers) =>
            Cast(ray.origin, ray.direction, 0f, maxDistance, layerMask, triggers);
        public static RaycastHit[] SphereCastAll(Vector3 origin, float radius, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction triggers) =>
            Cast(origin, direction, radius, maxDistance, layerMask, triggers);

        static RaycastHit[] Cast(Vector3 origin, Vector3 direction, float radius, float maxDistance, int layerMask, QueryTriggerInteraction triggers)
        {
            var hits = new List<RaycastHit>();
            var dir = direction.normalized;
            if (dir == Vector3.zero) return hits.ToArray();
            bool withTriggers = triggers != QueryTriggerInteraction.Ignore; // UseGlobal: Unity's default hits triggers
            foreach (var c in Object.FindObjectsOfType<Collider>())
            {
                if (!c.enabled || (c.isTrigger && !withTriggers) || (layerMask & (1 << c.gameObject.layer)) == 0) continue;
                var b = c.bounds; b.Expand(radius * 2f);
                if (!Slab(origin, dir, b, out float t, out Vector3 normal) || t > maxDistance) continue;
                hits.Add(new RaycastHit { collider = c, distance = t, point = t == 0f ? origin : origin + dir * t - normal * radius, normal = normal });
            }
            return hits.ToArray();
        }

        // Ray against box: entry distance (0 when starting inside) and the face normal there.
        static bool Slab(Vector3 o, Vector3 d, Bounds b, out float tEnter, out Vector3 normal)
        {
            tEnter = 0f; normal = -d;
            float tMin = float.NegativeInfinity, tMax = float.PositiveInfinity; int axis = -1;
            Vector3 mn = b.min, mx = b.max;
            for (int i = 0; i < 3; i++)
            {
                if (Mathf.Abs(d[i]) < 1e-9f) { if (o[i] < mn[i] || o[i] > mx[i]) return false; continue; }
                float t1 = (mn[i] - o[i]) / d[i], t2 = (mx[i] - o[i]) / d[i];
                if (t1 > t2) (t1, t2) = (t2, t1);
                if (t1 > tMin) { tMin = t1; axis = i; }
                tMax = Mathf.Min(tMax, t2);
                if (tMin > tMax) return false;
            }
            if (tMax < 0f) return false;
            // A ray that starts inside a box reports it at distance zero here, while Unity's
            // Raycast queries skip colliders that contain the origin.
            if (tMin <= 0f) return true;
            tEnter = tMin;
            normal = Vector3.zero; normal[axis] = d[axis] > 0f ? -1f : 1f;
            return true;
        }
    }
}
