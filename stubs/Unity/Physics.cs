// Stand-in for Unity's physics queries (UnityEngine.Physics, Collider and its shapes, RaycastHit): real ray/shape maths, no simulation.
using System;
using System.Collections.Generic;
using System.Linq;
using Stubs;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public partial struct RaycastHit
    {
        public Vector3 point { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
        public Collider collider { get; set; }
        public Transform transform => collider != null ? collider.transform : null;
    }

    public abstract partial class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }

        /// <summary>The world-space bounding box of the shape.</summary>
        public abstract Bounds bounds { get; }
        /// <summary>The entry distance along a world ray with unit direction, or false (also when the ray starts inside).</summary>
        internal abstract bool Intersect(Vector3 origin, Vector3 dir, out float distance, out Vector3 normal);
        /// <summary>The nearest point of the shape to a world point (the point itself if inside).</summary>
        public abstract Vector3 ClosestPoint(Vector3 position);

        public bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance)
        {
            hitInfo = default;
            var dir = ray.direction.normalized;
            if (!enabled || gameObject == null || !gameObject.activeInHierarchy || dir.sqrMagnitude == 0f
                || !Intersect(ray.origin, dir, out var d, out var n) || d > maxDistance) return false;
            hitInfo = new RaycastHit { point = ray.origin + dir * d, normal = n, distance = d, collider = this };
            return true;
        }

        /// <summary>Ray against a box given in this transform's local space (centre, half-size), through the transform's scale.</summary>
        internal bool IntersectLocalBox(Vector3 center, Vector3 extents, Vector3 origin, Vector3 dir, out float distance, out Vector3 normal)
        {
            distance = 0f; normal = Vector3.zero;
            var t = transform;
            var o = t.InverseTransformPoint(origin) - center;
            var v = t.InverseTransformVector(dir);
            float tmin = float.NegativeInfinity, tmax = float.PositiveInfinity;
            int axis = -1;
            for (int i = 0; i < 3; i++)
            {
                float oi = o[i], vi = v[i], e = extents[i];
                if (Mathf.Abs(vi) < 1e-12f) { if (oi < -e || oi > e) return false; continue; }
                float t1 = (-e - oi) / vi, t2 = (e - oi) / vi;
                if (t1 > t2) (t1, t2) = (t2, t1);
                if (t1 > tmin) { tmin = t1; axis = i; }
                tmax = Mathf.Min(tmax, t2);
                if (tmin > tmax) return false;
            }
            if (axis < 0 || tmin < 0f) return false;
            var ln = Vector3.zero;
            ln[axis] = v[axis] > 0f ? -1f : 1f;
            distance = tmin;
            normal = t.TransformDirection(ln).normalized;
            return true;
        }

        internal Vector3 ClosestOnLocalBox(Vector3 center, Vector3 extents, Vector3 position)
        {
            var p = transform.InverseTransformPoint(position) - center;
            for (int i = 0; i < 3; i++) p[i] = Mathf.Clamp(p[i], -extents[i], extents[i]);
            return transform.TransformPoint(p + center);
        }

        internal Bounds LocalBoxBounds(Vector3 center, Vector3 extents)
        {
            var b = new Bounds(transform.TransformPoint(center), Vector3.zero);
            for (int i = 0; i < 8; i++)
                b.Encapsulate(transform.TransformPoint(center + new Vector3((i & 1) == 0 ? -extents.x : extents.x,
                    (i & 2) == 0 ? -extents.y : extents.y, (i & 4) == 0 ? -extents.z : extents.z)));
            return b;
        }

        internal static float MaxAbs(float a, float b) => Mathf.Max(Mathf.Abs(a), Mathf.Abs(b));

        /// <summary>Ray against a world sphere; entry distance only (no hit when starting inside).</summary>
        internal static bool RaySphere(Vector3 c, float r, Vector3 origin, Vector3 dir, out float distance, out Vector3 normal)
        {
            distance = 0f; normal = Vector3.zero;
            var oc = origin - c;
            float b = Vector3.Dot(oc, dir), q = Vector3.Dot(oc, oc) - r * r;
            if (q <= 0f) return false;
            float disc = b * b - q;
            if (disc < 0f || b > 0f) return false;
            distance = -b - Mathf.Sqrt(disc);
            normal = (origin + dir * distance - c).normalized;
            return true;
        }
    }

    public partial class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;
        public override Bounds bounds => LocalBoxBounds(center, size * 0.5f);
        internal override bool Intersect(Vector3 o, Vector3 d, out float distance, out Vector3 normal) => IntersectLocalBox(center, size * 0.5f, o, d, out distance, out normal);
        public override Vector3 ClosestPoint(Vector3 position) => ClosestOnLocalBox(center, size * 0.5f, position);
    }

    public partial class MeshCollider : Collider
    {
        /// <summary>
        /// Ray tests and ClosestPoint (and so OverlapSphere and CheckSphere) use the box of the
        /// mesh's bounds in this transform's space rather than the mesh's triangles, unlike Unity,
        /// so hits and overlaps can land in front of the real surface or inside holes of the mesh.
        /// </summary>
        public Mesh sharedMesh { get; set; }
        Bounds MeshBounds => sharedMesh != null ? sharedMesh.bounds : default;
        public override Bounds bounds => sharedMesh != null ? LocalBoxBounds(MeshBounds.center, MeshBounds.extents) : new Bounds(transform.position, Vector3.zero);
        internal override bool Intersect(Vector3 o, Vector3 d, out float distance, out Vector3 normal)
        {
            distance = 0f; normal = Vector3.zero;
            return sharedMesh != null && IntersectLocalBox(MeshBounds.center, MeshBounds.extents, o, d, out distance, out normal);
        }
        public override Vector3 ClosestPoint(Vector3 position) => sharedMesh != null ? ClosestOnLocalBox(MeshBounds.center, MeshBounds.extents, position) : transform.position;
    }

    public partial class SphereCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        Vector3 WorldCenter => transform.TransformPoint(center);
        float WorldRadius { get { var s = transform.lossyScale; return radius * MaxAbs(MaxAbs(s.x, s.y), s.z); } }
        public override Bounds bounds => new Bounds(WorldCenter, Vector3.one * (2f * WorldRadius));
        internal override bool Intersect(Vector3 o, Vector3 d, out float distance, out Vector3 normal) => RaySphere(WorldCenter, WorldRadius, o, d, out distance, out normal);
        public override Vector3 ClosestPoint(Vector3 position)
        {
            var c = WorldCenter;
            var off = position - c;
            return off.magnitude <= WorldRadius ? position : c + off.normalized * WorldRadius;
        }
    }

    public partial class CapsuleCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
        /// <summary>The axis of the capsule: 0 x, 1 y, 2 z.</summary>
        public int direction { get; set; } = 1;

        void World(out Vector3 a, out Vector3 b, out float r)
        {
            var s = transform.lossyScale;
            r = radius * (direction == 0 ? MaxAbs(s.y, s.z) : direction == 1 ? MaxAbs(s.x, s.z) : MaxAbs(s.x, s.y));
            var axis = Vector3.zero;
            axis[direction] = 1f;
            var worldAxis = transform.TransformVector(axis);
            float half = Mathf.Max(0f, height * 0.5f * worldAxis.magnitude - r);
            var c = transform.TransformPoint(center);
            var u = worldAxis.normalized;
            a = c - u * half; b = c + u * half;
        }

        static Vector3 OnSegment(Vector3 a, Vector3 b, Vector3 p)
        {
            var ab = b - a;
            float l = ab.sqrMagnitude;
            return l == 0f ? a : a + ab * Mathf.Clamp01(Vector3.Dot(p - a, ab) / l);
        }

        public override Bounds bounds
        {
            get
            {
                World(out var a, out var b, out var r);
                var box = new Bounds(a, Vector3.one * (2f * r));
                box.Encapsulate(new Bounds(b, Vector3.one * (2f * r)));
                return box;
            }
        }

        internal override bool Intersect(Vector3 o, Vector3 d, out float distance, out Vector3 normal)
        {
            distance = 0f; normal = Vector3.zero;
            World(out var a, out var b, out var r);
            if ((o - OnSegment(a, b, o)).sqrMagnitude <= r * r) return false;
            var ab = b - a;
            float len = ab.magnitude;
            bool found = false;
            if (len > 0f)
            {
                // The infinite cylinder around the axis, then keep hits between the caps.
                var u = ab / len;
                var ao = o - a;
                var dp = d - u * Vector3.Dot(d, u);
                var op = ao - u * Vector3.Dot(ao, u);
                float qa = Vector3.Dot(dp, dp), qb = Vector3.Dot(op, dp), qc = Vector3.Dot(op, op) - r * r;
                float disc = qb * qb - qa * qc;
                if (qa > 0f && disc >= 0f)
                {
                    float t = (-qb - Mathf.Sqrt(disc)) / qa;
                    float along = Vector3.Dot(ao + d * t, u);
                    if (t >= 0f && along >= 0f && along <= len)
                    {
                        distance = t; found = true;
                        var p = o + d * t;
                        normal = (p - (a + u * along)).normalized;
                    }
                }
            }
            foreach (var cap in new[] { a, b })
                if (RaySphere(cap, r, o, d, out var t, out var n) && (!found || t < distance)) { distance = t; normal = n; found = true; }
            return found;
        }

        public override Vector3 ClosestPoint(Vector3 position)
        {
            World(out var a, out var b, out var r);
            var s = OnSegment(a, b, position);
            var off = position - s;
            return off.magnitude <= r ? position : s + off.normalized * r;
        }
    }

    public static partial class Physics
    {
        public const int IgnoreRaycastLayer = 1 << 2;
        public const int DefaultRaycastLayers = ~IgnoreRaycastLayer;
        public const int AllLayers = ~0;
        public static bool queriesHitTriggers { get; set; } = true;

        static IEnumerable<Collider> Colliders(int layerMask, QueryTriggerInteraction q)
        {
            bool triggers = q == QueryTriggerInteraction.Collide || q == QueryTriggerInteraction.UseGlobal && queriesHitTriggers;
            foreach (var go in Engine.Objects.ToArray())
            {
                if (!go.activeInHierarchy || (layerMask & (1 << go.layer)) == 0) continue;
                foreach (var c in go.ComponentList.OfType<Collider>())
                    if (c.enabled && !c._destroyed && (triggers || !c.isTrigger)) yield return c;
            }
        }

        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            var ray = new Ray(origin, direction);
            var hits = new List<RaycastHit>();
            foreach (var c in Colliders(layerMask, queryTriggerInteraction))
                if (c.Raycast(ray, out var hit, maxDistance)) hits.Add(hit);
            return hits.ToArray();
        }
        public static RaycastHit[] RaycastAll(Ray ray, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => RaycastAll(ray.origin, ray.direction, maxDistance, layerMask, queryTriggerInteraction);

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            var hits = RaycastAll(origin, direction, maxDistance, layerMask, queryTriggerInteraction);
            hitInfo = hits.Length == 0 ? default : hits.OrderBy(h => h.distance).First();
            return hits.Length > 0;
        }
        public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Raycast(ray.origin, ray.direction, out hitInfo, maxDistance, layerMask, queryTriggerInteraction);

        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask = AllLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Colliders(layerMask, queryTriggerInteraction).Where(c => (c.ClosestPoint(position) - position).sqrMagnitude <= radius * radius).ToArray();
        public static bool CheckSphere(Vector3 position, float radius, int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => OverlapSphere(position, radius, layerMask, queryTriggerInteraction).Length > 0;
    }
}
