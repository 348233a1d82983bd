// Stand-in of the Unity engine, written from the plug-in's calls: colliders and the physics queries.
// Nothing moves by itself; the queries test the enabled colliders of active objects by their
// shapes (boxes, spheres, capsules, mesh triangles, terrain heights).
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum QueryTriggerInteraction
    {
        UseGlobal = 0,
        Ignore = 1,
        Collide = 2
    }

    public struct RaycastHit
    {
        internal Vector3 hitPoint;
        internal Vector3 hitNormal;
        internal float hitDistance;
        internal Collider hitCollider;

        public Vector3 point => hitPoint;
        public Vector3 normal => hitNormal;
        public float distance => hitDistance;
        public Collider collider => hitCollider;
    }

    public class Collider : Component
    {
        internal static readonly List<Collider> all = new List<Collider>();

        public Collider()
        {
            all.Add(this);
        }

        internal override void OnCloned() => all.Add(this);

        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }

        public Rigidbody attachedRigidbody => GetComponentInParent<Rigidbody>(true);

        public Bounds bounds => WorldBounds();

        internal virtual Bounds WorldBounds() => new Bounds(transform.position, Vector3.zero);

        // The hit of a ray that starts outside the shape, within maxDistance.
        internal virtual bool RayHit(Ray ray, float maxDistance, out RaycastHit hit)
        {
            hit = default;
            return false;
        }

        // Whether the shape meets the box with centre c and half-edge vectors a, b, d (world).
        internal virtual bool OverlapsBox(Vector3 c, Vector3 a, Vector3 b, Vector3 d) => false;

        internal virtual bool OverlapsSphere(Vector3 p, float r) => false;

        internal virtual Vector3 Closest(Vector3 p) => transform.position;

        // The point of the collider nearest the position; a position inside is its own answer.
        public Vector3 ClosestPoint(Vector3 position) => Closest(position);

        public bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance)
        {
            hitInfo = default;
            if (!enabled || go == null || !go.activeInHierarchy)
                return false;
            return RayHit(ray, maxDistance, out hitInfo);
        }

        internal RaycastHit Hit(Ray ray, float t, Vector3 normal)
        {
            return new RaycastHit { hitPoint = ray.GetPoint(t), hitNormal = normal.normalized, hitDistance = t, hitCollider = this };
        }

        // A local normal carried into the world (by the inverse transpose).
        internal static Vector3 WorldNormal(Matrix4x4 worldToLocal, Vector3 n)
        {
            Matrix4x4 m = worldToLocal;
            return new Vector3(m.m00 * n.x + m.m10 * n.y + m.m20 * n.z, m.m01 * n.x + m.m11 * n.y + m.m21 * n.z, m.m02 * n.x + m.m12 * n.y + m.m22 * n.z).normalized;
        }
    }

    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; } = Vector3.zero;
        public Vector3 size { get; set; } = Vector3.one;

        private void WorldBox(out Vector3 c, out Vector3 a, out Vector3 b, out Vector3 d)
        {
            Matrix4x4 m = transform.localToWorldMatrix;
            c = m.MultiplyPoint3x4(center);
            a = m.MultiplyVector(new Vector3(size.x * 0.5f, 0f, 0f));
            b = m.MultiplyVector(new Vector3(0f, size.y * 0.5f, 0f));
            d = m.MultiplyVector(new Vector3(0f, 0f, size.z * 0.5f));
        }

        internal override Bounds WorldBounds() => Renderer.WorldBox(transform, new Bounds(center, size));

        internal override bool RayHit(Ray ray, float maxDistance, out RaycastHit hit)
        {
            hit = default;
            Matrix4x4 toLocal = transform.worldToLocalMatrix;
            Vector3 o = toLocal.MultiplyPoint3x4(ray.origin), dir = toLocal.MultiplyVector(ray.direction);
            Vector3 lo = center - size * 0.5f, hi = center + size * 0.5f;
            if (!Geometry.RayBox(o, dir, lo, hi, out float t, out Vector3 n) || t > maxDistance)
                return false;
            hit = Hit(ray, t, WorldNormal(toLocal, n));
            return true;
        }

        internal override bool OverlapsBox(Vector3 c, Vector3 a, Vector3 b, Vector3 d)
        {
            WorldBox(out Vector3 c2, out Vector3 a2, out Vector3 b2, out Vector3 d2);
            return Geometry.BoxBox(c, a, b, d, c2, a2, b2, d2);
        }

        internal override bool OverlapsSphere(Vector3 p, float r) => (Closest(p) - p).sqrMagnitude <= r * r;

        internal override Vector3 Closest(Vector3 p)
        {
            WorldBox(out Vector3 c, out Vector3 a, out Vector3 b, out Vector3 d);
            return Geometry.ClosestOnBox(p, c, a, b, d);
        }
    }

    public class SphereCollider : Collider
    {
        public Vector3 center { get; set; } = Vector3.zero;
        public float radius { get; set; } = 0.5f;

        private float WorldRadius()
        {
            Vector3 s = transform.lossyScale;
            return radius * Math.Max(Math.Abs(s.x), Math.Max(Math.Abs(s.y), Math.Abs(s.z)));
        }

        internal override Bounds WorldBounds()
        {
            float r = WorldRadius();
            return new Bounds(transform.TransformPoint(center), Vector3.one * (2f * r));
        }

        internal override bool RayHit(Ray ray, float maxDistance, out RaycastHit hit)
        {
            hit = default;
            Vector3 c = transform.TransformPoint(center);
            if (!Geometry.RaySphere(ray.origin, ray.direction, c, WorldRadius(), out float t) || t > maxDistance)
                return false;
            hit = Hit(ray, t, ray.GetPoint(t) - c);
            return true;
        }

        internal override bool OverlapsBox(Vector3 c, Vector3 a, Vector3 b, Vector3 d)
        {
            Vector3 p = transform.TransformPoint(center);
            float r = WorldRadius();
            return (Geometry.ClosestOnBox(p, c, a, b, d) - p).sqrMagnitude <= r * r;
        }

        internal override bool OverlapsSphere(Vector3 p, float r) => (transform.TransformPoint(center) - p).magnitude <= r + WorldRadius();

        internal override Vector3 Closest(Vector3 p)
        {
            Vector3 c = transform.TransformPoint(center);
            float r = WorldRadius();
            return (p - c).magnitude <= r ? p : c + (p - c).normalized * r;
        }
    }

    public class CapsuleCollider : Collider
    {
        public Vector3 center { get; set; } = Vector3.zero;
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
        public int direction { get; set; } = 1;

        internal override Bounds WorldBounds() => Geometry.CapsuleBounds(transform, center, radius, height, direction);
        internal override bool RayHit(Ray ray, float maxDistance, out RaycastHit hit) => Geometry.CapsuleRay(this, center, radius, height, direction, ray, maxDistance, out hit);
        internal override bool OverlapsBox(Vector3 c, Vector3 a, Vector3 b, Vector3 d) => Geometry.CapsuleBox(transform, center, radius, height, direction, c, a, b, d);
        internal override bool OverlapsSphere(Vector3 p, float r) => Geometry.CapsuleSphere(transform, center, radius, height, direction, p, r);
        internal override Vector3 Closest(Vector3 p) => Geometry.CapsuleClosest(transform, center, radius, height, direction, p);
    }

    public class CharacterController : Collider
    {
        public Vector3 center { get; set; } = Vector3.zero;
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;

        internal override Bounds WorldBounds() => Geometry.CapsuleBounds(transform, center, radius, height, 1);
        internal override bool RayHit(Ray ray, float maxDistance, out RaycastHit hit) => Geometry.CapsuleRay(this, center, radius, height, 1, ray, maxDistance, out hit);
        internal override bool OverlapsBox(Vector3 c, Vector3 a, Vector3 b, Vector3 d) => Geometry.CapsuleBox(transform, center, radius, height, 1, c, a, b, d);
        internal override bool OverlapsSphere(Vector3 p, float r) => Geometry.CapsuleSphere(transform, center, radius, height, 1, p, r);
        internal override Vector3 Closest(Vector3 p) => Geometry.CapsuleClosest(transform, center, radius, height, 1, p);
    }

    public class MeshCollider : Collider
    {
        public Mesh sharedMesh { get; set; }
        public bool convex { get; set; }

        internal override Bounds WorldBounds() => sharedMesh != null ? Renderer.WorldBox(transform, sharedMesh.bounds) : base.WorldBounds();

        // Mesh triangles are hit from their front side only, as in Unity.
        internal override bool RayHit(Ray ray, float maxDistance, out RaycastHit hit)
        {
            hit = default;
            if (sharedMesh == null)
                return false;
            Matrix4x4 toLocal = transform.worldToLocalMatrix;
            Vector3 o = toLocal.MultiplyPoint3x4(ray.origin), dir = toLocal.MultiplyVector(ray.direction);
            Vector3[] v = sharedMesh.RawVertices;
            int[] tris = sharedMesh.AllIndices();
            float best = float.MaxValue;
            Vector3 bestN = Vector3.zero;
            for (int i = 0; i + 2 < tris.Length; i += 3)
            {
                Vector3 a = v[tris[i]], b = v[tris[i + 1]], c = v[tris[i + 2]];
                if (Geometry.RayTriangle(o, dir, a, b, c, out float t) && t < best)
                {
                    best = t;
                    bestN = Vector3.Cross(b - a, c - a);
                }
            }
            if (best > maxDistance)
                return false;
            hit = Hit(ray, best, WorldNormal(toLocal, bestN));
            return true;
        }

        internal override bool OverlapsBox(Vector3 c, Vector3 a, Vector3 b, Vector3 d)
        {
            if (sharedMesh == null)
                return false;
            Matrix4x4 toLocal = transform.worldToLocalMatrix;
            Vector3 lc = toLocal.MultiplyPoint3x4(c), la = toLocal.MultiplyVector(a), lb = toLocal.MultiplyVector(b), ld = toLocal.MultiplyVector(d);
            Vector3 reach = Geometry.Abs(la) + Geometry.Abs(lb) + Geometry.Abs(ld);
            Bounds box = new Bounds(lc, reach * 2f);
            Bounds mb = sharedMesh.bounds;
            mb.Expand(1e-4f);
            if (!box.Intersects(mb))
                return false;
            Vector3[] v = sharedMesh.RawVertices;
            int[] tris = sharedMesh.AllIndices();
            for (int i = 0; i + 2 < tris.Length; i += 3)
                if (Geometry.BoxTriangle(lc, la, lb, ld, v[tris[i]], v[tris[i + 1]], v[tris[i + 2]]))
                    return true;
            return false;
        }

        internal override bool OverlapsSphere(Vector3 p, float r)
        {
            if (sharedMesh == null || WorldBounds().SqrDistance(p) > r * r)
                return false;
            return (NearestOnSurface(p) - p).sqrMagnitude <= r * r;
        }

        private Vector3 NearestOnSurface(Vector3 p)
        {
            Matrix4x4 m = transform.localToWorldMatrix;
            Vector3[] v = sharedMesh.RawVertices.Select(x => m.MultiplyPoint3x4(x)).ToArray();
            int[] tris = sharedMesh.AllIndices();
            Vector3 best = transform.position;
            float bestD = float.MaxValue;
            for (int i = 0; i + 2 < tris.Length; i += 3)
            {
                Vector3 q = Geometry.ClosestOnTriangle(p, v[tris[i]], v[tris[i + 1]], v[tris[i + 2]]);
                float d = (q - p).sqrMagnitude;
                if (d < bestD)
                {
                    bestD = d;
                    best = q;
                }
            }
            return best;
        }

        // A point behind every face of the (convex) mesh is inside it.
        internal override Vector3 Closest(Vector3 p)
        {
            if (sharedMesh == null)
                return transform.position;
            Matrix4x4 toLocal = transform.worldToLocalMatrix;
            Vector3 lp = toLocal.MultiplyPoint3x4(p);
            Vector3[] v = sharedMesh.RawVertices;
            int[] tris = sharedMesh.AllIndices();
            bool inside = tris.Length > 0;
            for (int i = 0; i + 2 < tris.Length && inside; i += 3)
            {
                Vector3 a = v[tris[i]];
                if (Vector3.Dot(lp - a, Vector3.Cross(v[tris[i + 1]] - a, v[tris[i + 2]] - a)) > 0f)
                    inside = false;
            }
            return inside ? p : NearestOnSurface(p);
        }
    }

    public class TerrainCollider : Collider
    {
        public TerrainData terrainData { get; set; }

        private bool Ground(Vector3 p, out float y)
        {
            y = 0f;
            if (terrainData == null)
                return false;
            Vector3 at = transform.position, size = terrainData.size;
            float u = (p.x - at.x) / size.x, v = (p.z - at.z) / size.z;
            if (u < 0f || u > 1f || v < 0f || v > 1f)
                return false;
            y = at.y + terrainData.GetInterpolatedHeight(u, v);
            return true;
        }

        internal override Bounds WorldBounds()
        {
            if (terrainData == null)
                return base.WorldBounds();
            Bounds b = default;
            b.SetMinMax(transform.position, transform.position + terrainData.size);
            return b;
        }

        // Walks along the ray in steps finer than the height cells, then closes in on the ground.
        internal override bool RayHit(Ray ray, float maxDistance, out RaycastHit hit)
        {
            hit = default;
            if (terrainData == null)
                return false;
            Vector3 size = terrainData.size;
            int res = Math.Max(2, terrainData.heightmapResolution);
            float step = Math.Max(0.01f, Math.Min(size.x, size.z) / (res - 1) * 0.5f);
            float end = Math.Min(maxDistance, 1e5f);
            float prev = 0f;
            bool prevAbove = !Ground(ray.origin, out float g0) || ray.origin.y > g0;
            for (float t = step; ; t += step)
            {
                float tc = Math.Min(t, end);
                Vector3 p = ray.GetPoint(tc);
                bool inside = Ground(p, out float g);
                if (inside && p.y <= g && prevAbove)
                {
                    float lo = prev, hi = tc;
                    for (int i = 0; i < 24; i++)
                    {
                        float mid = (lo + hi) * 0.5f;
                        Vector3 q = ray.GetPoint(mid);
                        if (Ground(q, out float gq) && q.y <= gq)
                            hi = mid;
                        else
                            lo = mid;
                    }
                    Vector3 hp = ray.GetPoint(hi);
                    Vector3 at = transform.position;
                    Vector3 n = terrainData.GetInterpolatedNormal((hp.x - at.x) / size.x, (hp.z - at.z) / size.z);
                    hit = Hit(ray, hi, n);
                    return true;
                }
                prevAbove = !inside || p.y > g;
                prev = tc;
                if (tc >= end)
                    return false;
            }
        }

        // The ground is solid below its surface.
        internal override bool OverlapsBox(Vector3 c, Vector3 a, Vector3 b, Vector3 d)
        {
            for (int i = 0; i < 9; i++)
            {
                Vector3 p = i == 8 ? c : c + ((i & 1) != 0 ? a : -a) + ((i & 2) != 0 ? b : -b) + ((i & 4) != 0 ? d : -d);
                if (Ground(p, out float g) && p.y <= g)
                    return true;
            }
            return false;
        }

        internal override bool OverlapsSphere(Vector3 p, float r) => Ground(p, out float g) && p.y - r <= g;

        // Below the ground a point is inside; above it, the ground straight beneath is taken.
        internal override Vector3 Closest(Vector3 p)
        {
            if (terrainData == null)
                return transform.position;
            Vector3 lo = transform.position, hi = lo + terrainData.size;
            Vector3 q = new Vector3(Mathf.Clamp(p.x, lo.x, hi.x), p.y, Mathf.Clamp(p.z, lo.z, hi.z));
            Ground(q, out float g);
            return q == p && p.y <= g ? p : new Vector3(q.x, Math.Min(p.y, g), q.z);
        }
    }

    public static class Physics
    {
        private static readonly HashSet<long> ignoredPairs = new HashSet<long>();
        private static readonly bool[,] ignoredLayers = new bool[32, 32];

        private static bool Counts(Collider c, int layerMask, QueryTriggerInteraction q)
        {
            if (c.destroyed || !c.enabled || c.go == null || !c.go.activeInHierarchy)
                return false;
            if (((1 << c.go.layer) & layerMask) == 0)
                return false;
            // UseGlobal is treated here like Collide, so triggers count unless the query asks for
            // Ignore. Unity instead follows Physics.queriesHitTriggers for UseGlobal; that setting
            // defaults to true, so the two agree only while it is left at its default.
            return !c.isTrigger || q != QueryTriggerInteraction.Ignore;
        }

        // The colliders that count and whose world box meets the query's box.
        private static Collider[] Candidates(int layerMask, QueryTriggerInteraction q, Bounds reach)
        {
            Collider.all.RemoveAll(c => c.destroyed);
            reach.Expand(1e-3f);
            return Collider.all.Where(c => Counts(c, layerMask, q) && c.WorldBounds().Intersects(reach)).ToArray();
        }

        private static Bounds BoxReach(Vector3 c, Vector3 a, Vector3 b, Vector3 d) => new Bounds(c, (Geometry.Abs(a) + Geometry.Abs(b) + Geometry.Abs(d)) * 2f);

        private static Bounds SegmentReach(Vector3 p0, Vector3 p1, float r)
        {
            Bounds box = default;
            box.SetMinMax(Vector3.Min(p0, p1) - Vector3.one * r, Vector3.Max(p0, p1) + Vector3.one * r);
            return box;
        }

        public static RaycastHit[] RaycastAll(Ray ray, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            List<RaycastHit> hits = new List<RaycastHit>();
            float reach = Math.Min(maxDistance, 1e6f);
            foreach (Collider c in Candidates(layerMask, queryTriggerInteraction, SegmentReach(ray.origin, ray.GetPoint(reach), 0f)))
                if (c.RayHit(ray, maxDistance, out RaycastHit h))
                    hits.Add(h);
            return hits.ToArray();
        }

        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            return RaycastAll(new Ray(origin, direction), maxDistance, layerMask, queryTriggerInteraction);
        }

        public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance, int layerMask) => Raycast(ray, out hitInfo, maxDistance, layerMask, QueryTriggerInteraction.UseGlobal);

        public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            hitInfo = default;
            bool any = false;
            foreach (RaycastHit h in RaycastAll(ray, maxDistance, layerMask, queryTriggerInteraction))
            {
                if (!any || h.distance < hitInfo.distance)
                    hitInfo = h;
                any = true;
            }
            return any;
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            return Raycast(new Ray(origin, direction), out hitInfo, maxDistance, layerMask, queryTriggerInteraction);
        }

        public static Collider[] OverlapBox(Vector3 center, Vector3 halfExtents, Quaternion orientation, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            Vector3 a = orientation * new Vector3(halfExtents.x, 0f, 0f);
            Vector3 b = orientation * new Vector3(0f, halfExtents.y, 0f);
            Vector3 d = orientation * new Vector3(0f, 0f, halfExtents.z);
            return Candidates(layerMask, queryTriggerInteraction, BoxReach(center, a, b, d)).Where(c => c.OverlapsBox(center, a, b, d)).ToArray();
        }

        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            return Candidates(layerMask, queryTriggerInteraction, SegmentReach(position, position, radius)).Where(c => c.OverlapsSphere(position, radius)).ToArray();
        }

        // The capsule is tested as a row of spheres along its axis, closer than its radius.
        public static Collider[] OverlapCapsule(Vector3 point0, Vector3 point1, float radius, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            Vector3[] spheres = Geometry.SpheresAlong(point0, point1, radius);
            return Candidates(layerMask, queryTriggerInteraction, SegmentReach(point0, point1, radius)).Where(c => spheres.Any(p => c.OverlapsSphere(p, radius))).ToArray();
        }

        // A collider the box already meets where it starts is reported at distance 0, as Unity
        // does; others by the nearest of rays cast from points over the box's leading face.
        public static RaycastHit[] BoxCastAll(Vector3 center, Vector3 halfExtents, Vector3 direction, Quaternion orientation, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            Vector3 dir = direction.normalized;
            Vector3 a = orientation * new Vector3(halfExtents.x, 0f, 0f);
            Vector3 b = orientation * new Vector3(0f, halfExtents.y, 0f);
            Vector3 d = orientation * new Vector3(0f, 0f, halfExtents.z);
            // A leading point is a corner, edge midpoint or face centre on the side facing the
            // travel, plus the centre itself. Unity sweeps the whole box, but here only these rays
            // are cast. So a collider thin enough to pass between these points, and not already
            // overlapping the box at its start, gives no hit.
            List<Vector3> starts = new List<Vector3>();
            for (int i = -1; i <= 1; i++)
                for (int j = -1; j <= 1; j++)
                    for (int k = -1; k <= 1; k++)
                    {
                        Vector3 p = center + a * i + b * j + d * k;
                        // Only points on the side facing the way of travel lead.
                        if (Vector3.Dot(p - center, dir) >= -1e-6f && (i != 0 || j != 0 || k != 0))
                            starts.Add(p);
                    }
            starts.Add(center);
            List<RaycastHit> hits = new List<RaycastHit>();
            Bounds swept = BoxReach(center, a, b, d);
            swept.Encapsulate(BoxReach(center + dir * Math.Min(maxDistance, 1e6f), a, b, d));
            foreach (Collider c in Candidates(layerMask, queryTriggerInteraction, swept))
            {
                if (c.OverlapsBox(center, a, b, d))
                {
                    hits.Add(new RaycastHit { hitPoint = Vector3.zero, hitNormal = -dir, hitDistance = 0f, hitCollider = c });
                    continue;
                }
                bool any = false;
                RaycastHit best = default;
                foreach (Vector3 s in starts)
                {
                    if (c.RayHit(new Ray(s, dir), maxDistance, out RaycastHit h) && (!any || h.distance < best.distance))
                    {
                        best = h;
                        any = true;
                    }
                }
                if (any)
                    hits.Add(best);
            }
            return hits.ToArray();
        }

        // Transforms are read straight from the tree here, so they are always in step.
        public static void SyncTransforms()
        {
        }

        public static void IgnoreCollision(Collider collider1, Collider collider2, bool ignore)
        {
            long key = Math.Min(collider1.GetInstanceID(), collider2.GetInstanceID()) * 4294967296L + Math.Max(collider1.GetInstanceID(), collider2.GetInstanceID());
            if (ignore)
                ignoredPairs.Add(key);
            else
                ignoredPairs.Remove(key);
        }

        /// <summary>
        /// Nothing in this stub ever writes to the table, so this gives false for every pair of
        /// layers in range. In Unity the answer follows the project's layer collision matrix and
        /// calls to Physics.IgnoreLayerCollision.
        /// </summary>
        public static bool GetIgnoreLayerCollision(int layer1, int layer2) => ignoredLayers[layer1, layer2];
    }

    internal static class Geometry
    {
        internal static Vector3 Abs(Vector3 v) => new Vector3(Math.Abs(v.x), Math.Abs(v.y), Math.Abs(v.z));

        // Slab test of a ray against an axis box; only rays that start outside hit.
        internal static bool RayBox(Vector3 o, Vector3 d, Vector3 lo, Vector3 hi, out float tHit, out Vector3 normal)
        {
            tHit = 0f;
            normal = Vector3.zero;
            float tNear = float.NegativeInfinity, tFar = float.PositiveInfinity;
            int axis = -1;
            float sign = 0f;
            for (int i = 0; i < 3; i++)
            {
                if (Math.Abs(d[i]) < 1e-12f)
                {
                    if (o[i] < lo[i] || o[i] > hi[i])
                        return false;
                    continue;
                }
                float t1 = (lo[i] - o[i]) / d[i], t2 = (hi[i] - o[i]) / d[i];
                float s = -1f;
                if (t1 > t2)
                {
                    float tmp = t1;
                    t1 = t2;
                    t2 = tmp;
                    s = 1f;
                }
                if (t1 > tNear)
                {
                    tNear = t1;
                    axis = i;
                    sign = s;
                }
                tFar = Math.Min(tFar, t2);
                if (tNear > tFar)
                    return false;
            }
            if (axis < 0 || tNear < 0f)
                return false;
            tHit = tNear;
            Vector3 n = Vector3.zero;
            n[axis] = sign;
            normal = n;
            return true;
        }

        internal static bool RaySphere(Vector3 o, Vector3 d, Vector3 c, float r, out float t)
        {
            t = 0f;
            Vector3 oc = o - c;
            if (oc.sqrMagnitude < r * r)
                return false;
            float b = Vector3.Dot(oc, d), cc = oc.sqrMagnitude - r * r;
            float disc = b * b - cc;
            if (disc < 0f)
                return false;
            t = -b - (float)Math.Sqrt(disc);
            return t >= 0f;
        }

        // Front faces only: (b - a) x (c - a) faces the ray.
        internal static bool RayTriangle(Vector3 o, Vector3 d, Vector3 a, Vector3 b, Vector3 c, out float t)
        {
            t = 0f;
            Vector3 e1 = b - a, e2 = c - a;
            if (Vector3.Dot(Vector3.Cross(e1, e2), d) >= 0f)
                return false;
            Vector3 p = Vector3.Cross(d, e2);
            float det = Vector3.Dot(e1, p);
            if (Math.Abs(det) < 1e-14f)
                return false;
            float inv = 1f / det;
            Vector3 s = o - a;
            float u = Vector3.Dot(s, p) * inv;
            if (u < 0f || u > 1f)
                return false;
            Vector3 q = Vector3.Cross(s, e1);
            float v = Vector3.Dot(d, q) * inv;
            if (v < 0f || u + v > 1f)
                return false;
            t = Vector3.Dot(e2, q) * inv;
            return t >= 0f;
        }

        private static bool Separated(Vector3 axis, float r1, float r2, float distance)
        {
            return axis.sqrMagnitude > 1e-12f && Math.Abs(distance) > r1 + r2;
        }

        private static float BoxReach(Vector3 axis, Vector3 a, Vector3 b, Vector3 d) => Math.Abs(Vector3.Dot(a, axis)) + Math.Abs(Vector3.Dot(b, axis)) + Math.Abs(Vector3.Dot(d, axis));

        // Separating axes between two boxes given by centre and half-edge vectors.
        internal static bool BoxBox(Vector3 c1, Vector3 a1, Vector3 b1, Vector3 d1, Vector3 c2, Vector3 a2, Vector3 b2, Vector3 d2)
        {
            Vector3[] e1 = { a1, b1, d1 }, e2 = { a2, b2, d2 };
            List<Vector3> axes = new List<Vector3>
            {
                Vector3.Cross(b1, d1), Vector3.Cross(d1, a1), Vector3.Cross(a1, b1),
                Vector3.Cross(b2, d2), Vector3.Cross(d2, a2), Vector3.Cross(a2, b2)
            };
            foreach (Vector3 x in e1)
                foreach (Vector3 y in e2)
                    axes.Add(Vector3.Cross(x, y));
            Vector3 between = c2 - c1;
            foreach (Vector3 axis in axes)
                if (Separated(axis, BoxReach(axis, a1, b1, d1), BoxReach(axis, a2, b2, d2), Vector3.Dot(between, axis)))
                    return false;
            return true;
        }

        internal static bool BoxTriangle(Vector3 c, Vector3 a, Vector3 b, Vector3 d, Vector3 v0, Vector3 v1, Vector3 v2)
        {
            Vector3 p0 = v0 - c, p1 = v1 - c, p2 = v2 - c;
            Vector3[] edges = { p1 - p0, p2 - p1, p0 - p2 };
            Vector3[] box = { a, b, d };
            List<Vector3> axes = new List<Vector3> { Vector3.Cross(b, d), Vector3.Cross(d, a), Vector3.Cross(a, b), Vector3.Cross(edges[0], edges[1]) };
            foreach (Vector3 e in edges)
                foreach (Vector3 x in box)
                    axes.Add(Vector3.Cross(e, x));
            foreach (Vector3 axis in axes)
            {
                if (axis.sqrMagnitude < 1e-12f)
                    continue;
                float q0 = Vector3.Dot(p0, axis), q1 = Vector3.Dot(p1, axis), q2 = Vector3.Dot(p2, axis);
                float r = BoxReach(axis, a, b, d);
                if (Math.Min(q0, Math.Min(q1, q2)) > r || Math.Max(q0, Math.Max(q1, q2)) < -r)
                    return false;
            }
            return true;
        }

        // The point of the box nearest p, clamping in the box's own edge coordinates.
        internal static Vector3 ClosestOnBox(Vector3 p, Vector3 c, Vector3 a, Vector3 b, Vector3 d)
        {
            Matrix4x4 m = Matrix4x4.identity;
            m.m00 = a.x; m.m10 = a.y; m.m20 = a.z;
            m.m01 = b.x; m.m11 = b.y; m.m21 = b.z;
            m.m02 = d.x; m.m12 = d.y; m.m22 = d.z;
            Matrix4x4 inv = m.inverse;
            if (inv.determinant == 0f)
                return c;
            Vector3 k = inv.MultiplyVector(p - c);
            k = new Vector3(Mathf.Clamp(k.x, -1f, 1f), Mathf.Clamp(k.y, -1f, 1f), Mathf.Clamp(k.z, -1f, 1f));
            return c + a * k.x + b * k.y + d * k.z;
        }

        internal static Vector3 ClosestOnTriangle(Vector3 p, Vector3 a, Vector3 b, Vector3 c)
        {
            Vector3 ab = b - a, ac = c - a, ap = p - a;
            float d1 = Vector3.Dot(ab, ap), d2 = Vector3.Dot(ac, ap);
            if (d1 <= 0f && d2 <= 0f)
                return a;
            Vector3 bp = p - b;
            float d3 = Vector3.Dot(ab, bp), d4 = Vector3.Dot(ac, bp);
            if (d3 >= 0f && d4 <= d3)
                return b;
            float vc = d1 * d4 - d3 * d2;
            if (vc <= 0f && d1 >= 0f && d3 <= 0f)
                return a + ab * (d1 / (d1 - d3));
            Vector3 cp = p - c;
            float d5 = Vector3.Dot(ab, cp), d6 = Vector3.Dot(ac, cp);
            if (d6 >= 0f && d5 <= d6)
                return c;
            float vb = d5 * d2 - d1 * d6;
            if (vb <= 0f && d2 >= 0f && d6 <= 0f)
                return a + ac * (d2 / (d2 - d6));
            float va = d3 * d6 - d5 * d4;
            if (va <= 0f && d4 - d3 >= 0f && d5 - d6 >= 0f)
                return b + (c - b) * ((d4 - d3) / ((d4 - d3) + (d5 - d6)));
            float den = 1f / (va + vb + vc);
            return a + ab * (vb * den) + ac * (vc * den);
        }

        internal static Vector3 ClosestOnSegment(Vector3 p, Vector3 s0, Vector3 s1)
        {
            Vector3 s = s1 - s0;
            float l = s.sqrMagnitude;
            if (l < 1e-12f)
                return s0;
            return s0 + s * Mathf.Clamp01(Vector3.Dot(p - s0, s) / l);
        }

        internal static Vector3[] SpheresAlong(Vector3 p0, Vector3 p1, float r)
        {
            int n = Math.Max(1, (int)Math.Ceiling((p1 - p0).magnitude / Math.Max(r * 0.5f, 1e-3f)));
            Vector3[] points = new Vector3[n + 1];
            for (int i = 0; i <= n; i++)
                points[i] = Vector3.Lerp(p0, p1, (float)i / n);
            return points;
        }

        // The world segment and radius of a capsule (direction 0, 1, 2 for the x, y, z axis).
        private static void Capsule(Transform t, Vector3 center, float radius, float height, int direction, out Vector3 p0, out Vector3 p1, out float r)
        {
            Vector3 s = Abs(t.lossyScale);
            float along = s[direction];
            float across = direction == 0 ? Math.Max(s.y, s.z) : direction == 1 ? Math.Max(s.x, s.z) : Math.Max(s.x, s.y);
            r = radius * across;
            float half = Math.Max(0f, height * along * 0.5f - r);
            Vector3 axis = Vector3.zero;
            axis[direction] = 1f;
            Vector3 c = t.TransformPoint(center);
            Vector3 w = t.TransformDirection(axis);
            p0 = c - w * half;
            p1 = c + w * half;
        }

        internal static Bounds CapsuleBounds(Transform t, Vector3 center, float radius, float height, int direction)
        {
            Capsule(t, center, radius, height, direction, out Vector3 p0, out Vector3 p1, out float r);
            Bounds b = default;
            b.SetMinMax(Vector3.Min(p0, p1) - Vector3.one * r, Vector3.Max(p0, p1) + Vector3.one * r);
            return b;
        }

        internal static bool CapsuleSphere(Transform t, Vector3 center, float radius, float height, int direction, Vector3 p, float rs)
        {
            Capsule(t, center, radius, height, direction, out Vector3 p0, out Vector3 p1, out float r);
            return (ClosestOnSegment(p, p0, p1) - p).magnitude <= r + rs;
        }

        internal static Vector3 CapsuleClosest(Transform t, Vector3 center, float radius, float height, int direction, Vector3 p)
        {
            Capsule(t, center, radius, height, direction, out Vector3 p0, out Vector3 p1, out float r);
            Vector3 s = ClosestOnSegment(p, p0, p1);
            return (p - s).magnitude <= r ? p : s + (p - s).normalized * r;
        }

        internal static bool CapsuleBox(Transform t, Vector3 center, float radius, float height, int direction, Vector3 c, Vector3 a, Vector3 b, Vector3 d)
        {
            Capsule(t, center, radius, height, direction, out Vector3 p0, out Vector3 p1, out float r);
            foreach (Vector3 p in SpheresAlong(p0, p1, r))
                if ((ClosestOnBox(p, c, a, b, d) - p).sqrMagnitude <= r * r)
                    return true;
            return false;
        }

        internal static bool CapsuleRay(Collider col, Vector3 center, float radius, float height, int direction, Ray ray, float maxDistance, out RaycastHit hit)
        {
            hit = default;
            Capsule(col.transform, center, radius, height, direction, out Vector3 p0, out Vector3 p1, out float r);
            Vector3 o = ray.origin, dir = ray.direction;
            if ((ClosestOnSegment(o, p0, p1) - o).sqrMagnitude < r * r)
                return false;
            float best = float.MaxValue;
            if (RaySphere(o, dir, p0, r, out float t0))
                best = Math.Min(best, t0);
            if (RaySphere(o, dir, p1, r, out float t1))
                best = Math.Min(best, t1);
            Vector3 axis = p1 - p0;
            float len = axis.magnitude;
            if (len > 1e-6f)
            {
                Vector3 u = axis / len;
                Vector3 dp = dir - u * Vector3.Dot(dir, u), op = (o - p0) - u * Vector3.Dot(o - p0, u);
                float qa = Vector3.Dot(dp, dp), qb = 2f * Vector3.Dot(dp, op), qc = Vector3.Dot(op, op) - r * r;
                float disc = qb * qb - 4f * qa * qc;
                if (qa > 1e-12f && disc >= 0f)
                {
                    float t = (-qb - (float)Math.Sqrt(disc)) / (2f * qa);
                    float along = Vector3.Dot(o + dir * t - p0, u);
                    if (t >= 0f && along >= 0f && along <= len)
                        best = Math.Min(best, t);
                }
            }
            if (best > maxDistance)
                return false;
            Vector3 at = ray.GetPoint(best);
            hit = col.Hit(ray, best, at - ClosestOnSegment(at, p0, p1));
            return true;
        }
    }
}
