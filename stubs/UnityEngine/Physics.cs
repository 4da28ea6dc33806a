// Stand-in for Unity's physics: layers, colliders (sphere, capsule, box, terrain height field), Rigidbody and the Physics queries (written from the mod's calls).
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }
    public enum RigidbodyConstraints { None = 0, FreezeRotation = 112, FreezeAll = 126 }

    public partial struct LayerMask
    {
        static readonly string[] names = { "Default", "TransparentFX", "Ignore Raycast", "", "Water", "UI", "", "", "effect", "Default_small", "piece",
            "piece_nonsolid", "terrain", "character", "character_net", "character_ghost", "hitbox", "character_noenv", "vehicle", "static_solid", "item",
            "smoke", "viewblock", "pathblocker", "blocker", "WaterVolume", "character_trigger", "Hidden" };
        public static int NameToLayer(string layerName) => layerName == "" ? -1 : Array.IndexOf(names, layerName);
        public static int GetMask(params string[] layerNames) { int m = 0; foreach (string n in layerNames) { int l = NameToLayer(n); if (l >= 0) m |= 1 << l; } return m; }
    }

    public partial struct RaycastHit
    {
        public Vector3 point, normal;
        public float distance;
        public Collider collider;
    }

    public partial class Collider : Component
    {
        public bool enabled = true;
        public bool isTrigger;
        public Rigidbody attachedRigidbody => GetComponentInParent<Rigidbody>(true);
        public virtual Bounds bounds => new Bounds(transform.position, Vector3.zero);
        // Distance from p to the shape (0 inside) and the outward normal at its surface point nearest p.
        internal virtual float Distance(Vector3 p) => (p - transform.position).magnitude;
        internal virtual Vector3 Normal(Vector3 p) => (p - transform.position).normalized;
        // Sphere tracing along the ray; a ray that starts inside the shape does not hit it.
        public virtual bool Raycast(Ray ray, out RaycastHit hit, float maxDistance)
        {
            hit = default;
            float t = 0, d = Distance(ray.origin);
            if (d <= 0) return false;
            for (int i = 0; i < 128 && t <= maxDistance; i++)
            {
                Vector3 p = ray.GetPoint(t);
                d = Distance(p);
                if (d < 0.001f) { hit = new RaycastHit { point = p, normal = Normal(p), distance = t, collider = this }; return true; }
                t += d;
            }
            return false;
        }
        internal float Scale { get { Vector3 s = transform.lossyScale; return Math.Max(Math.Abs(s.x), Math.Max(Math.Abs(s.y), Math.Abs(s.z))); } }
    }

    public partial class SphereCollider : Collider
    {
        public Vector3 center;
        public float radius = 0.5f;
        Vector3 Center => transform.TransformPoint(center);
        public override Bounds bounds => new Bounds(Center, Vector3.one * (2 * radius * Scale));
        internal override float Distance(Vector3 p) => Math.Max(0, (p - Center).magnitude - radius * Scale);
        internal override Vector3 Normal(Vector3 p) => (p - Center).normalized;
    }

    public partial class CapsuleCollider : Collider
    {
        public Vector3 center;
        public float radius = 0.5f, height = 2f;
        public int direction = 1;
        Vector3 Axis { get { Vector3 a = Vector3.zero; a[direction] = 1; return a; } }
        (Vector3, Vector3) Segment { get { float h = Math.Max(0, height / 2 - radius); return (transform.TransformPoint(center - Axis * h), transform.TransformPoint(center + Axis * h)); } }
        internal Vector3 Core(Vector3 p) { var (a, b) = Segment; Vector3 ab = b - a; float t = ab.sqrMagnitude < 1e-8f ? 0 : Mathf.Clamp01(Vector3.Dot(p - a, ab) / ab.sqrMagnitude); return a + ab * t; }
        public override Bounds bounds { get { var (a, b) = Segment; var box = new Bounds(a, Vector3.zero); box.Encapsulate(b); box.extents += Vector3.one * (radius * Scale); return box; } }
        internal override float Distance(Vector3 p) => Math.Max(0, (p - Core(p)).magnitude - radius * Scale);
        internal override Vector3 Normal(Vector3 p) => (p - Core(p)).normalized;
    }

    public partial class BoxCollider : Collider
    {
        public Vector3 center;
        public Vector3 size = Vector3.one;
        Vector3 Local(Vector3 p) => transform.InverseTransformPoint(p) - center;
        Vector3 Clamp(Vector3 q) => new Vector3(Mathf.Clamp(q.x, -size.x / 2, size.x / 2), Mathf.Clamp(q.y, -size.y / 2, size.y / 2), Mathf.Clamp(q.z, -size.z / 2, size.z / 2));
        public override Bounds bounds
        {
            get
            {
                Quaternion r = transform.rotation; Vector3 s = Vector3.Scale(transform.lossyScale, size) * 0.5f;
                Vector3 ax = r * new Vector3(s.x, 0, 0), ay = r * new Vector3(0, s.y, 0), az = r * new Vector3(0, 0, s.z);
                return new Bounds(transform.TransformPoint(center), 2 * new Vector3(Math.Abs(ax.x) + Math.Abs(ay.x) + Math.Abs(az.x), Math.Abs(ax.y) + Math.Abs(ay.y) + Math.Abs(az.y), Math.Abs(ax.z) + Math.Abs(ay.z) + Math.Abs(az.z)));
            }
        }
        internal override float Distance(Vector3 p) { Vector3 q = Local(p); return (p - transform.TransformPoint(center + Clamp(q))).magnitude; }
        internal override Vector3 Normal(Vector3 p)
        {
            Vector3 q = Local(p), n = Vector3.zero; int axis = 0; float best = -1;
            for (int i = 0; i < 3; i++) { float r = size[i] > 0 ? Math.Abs(q[i]) / size[i] : 0; if (r > best) { best = r; axis = i; } }
            n[axis] = q[axis] < 0 ? -1 : 1;
            return transform.TransformDirection(n).normalized;
        }
    }

    public partial class TerrainCollider : Collider
    {
        public Func<float, float, float> HeightAt;
        /// <summary>
        /// The terrain's bounds are a fixed, very large box in this stub, unlike Unity's, which
        /// follow the terrain's size and position.
        /// </summary>
        public override Bounds bounds => new Bounds(Vector3.zero, new Vector3(1e6f, 1e6f, 1e6f));
        internal override float Distance(Vector3 p) => Math.Max(0, p.y - HeightAt(p.x, p.z));
        internal override Vector3 Normal(Vector3 p)
        {
            const float e = 0.25f;
            float dx = HeightAt(p.x + e, p.z) - HeightAt(p.x - e, p.z), dz = HeightAt(p.x, p.z + e) - HeightAt(p.x, p.z - e);
            return new Vector3(-dx, 2 * e, -dz).normalized;
        }
        // Marches along the ray (steps of half the height above ground, at least 0.5 m) until it passes below the height field, then bisects to the surface.
        public override bool Raycast(Ray ray, out RaycastHit hit, float maxDistance)
        {
            hit = default;
            float Above(float t) { Vector3 p = ray.GetPoint(t); return p.y - HeightAt(p.x, p.z); }
            if (HeightAt == null || Above(0) <= 0) return false;
            // Terrain hits are sought no farther than 10000 units along the ray in this stub,
            // whereas Unity's terrain raycast honours any maxDistance.
            float limit = Math.Min(maxDistance, 10000f);
            for (float prev = 0, t; prev < limit; prev = t)
            {
                t = Math.Min(prev + Math.Max(0.5f, Above(prev) * 0.5f), limit);
                if (Above(t) > 0) continue;
                float lo = prev, hi = t;
                for (int i = 0; i < 24; i++) { float mid = (lo + hi) / 2; if (Above(mid) > 0) lo = mid; else hi = mid; }
                Vector3 p = ray.GetPoint(hi);
                p.y = HeightAt(p.x, p.z);
                hit = new RaycastHit { point = p, normal = Normal(p), distance = hi, collider = this };
                return true;
            }
            return false;
        }
    }

    public partial class Rigidbody : Component
    {
        public Vector3 linearVelocity, angularVelocity;
        public bool isKinematic, useGravity = true;
        public RigidbodyConstraints constraints;
        public Vector3 position { get => transform.position; set => transform.position = value; }
        /// <summary>
        /// Both moves set the transform at once in this stub, whereas Unity applies MovePosition
        /// and MoveRotation in the next physics step.
        /// </summary>
        public void MovePosition(Vector3 position) => transform.position = position;
        public void MoveRotation(Quaternion rotation) => transform.rotation = rotation;
    }

    public static partial class Physics
    {
        public const int DefaultRaycastLayers = ~(1 << 2);
        /// <summary>
        /// Gravity is fixed in this stub, while Unity's Physics.gravity is a settable value.
        /// </summary>
        static readonly Vector3 gravity = new Vector3(0, -9.81f, 0);
        static readonly HashSet<(Collider, Collider)> ignored = new HashSet<(Collider, Collider)>();
        internal static void Clear() => ignored.Clear();

        public static void IgnoreCollision(Collider collider1, Collider collider2, bool ignore = true)
        {
            if (ignore) { ignored.Add((collider1, collider2)); ignored.Add((collider2, collider1)); }
            else { ignored.Remove((collider1, collider2)); ignored.Remove((collider2, collider1)); }
        }

        static List<Collider> Colliders(int layerMask, QueryTriggerInteraction q)
        {
            var found = new List<Collider>();
            foreach (Collider c in Host.colliders)
                if (c.enabled && (layerMask & (1 << c.gameObject.layer)) != 0 && !(c.isTrigger && q == QueryTriggerInteraction.Ignore) && c.gameObject.activeInHierarchy) found.Add(c);
            return found;
        }

        static RaycastHit[] Hits(Vector3 origin, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction q)
        {
            var ray = new Ray(origin, direction);
            var hits = new List<RaycastHit>();
            if (direction.sqrMagnitude < 1e-12f) return hits.ToArray();
            foreach (Collider c in Colliders(layerMask, q))
            {
                if (!(c is TerrainCollider) && (!c.bounds.IntersectRay(ray, out float near) || near > maxDistance)) continue;
                if (c.Raycast(ray, out RaycastHit hit, maxDistance)) hits.Add(hit);
            }
            return hits.ToArray();
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            RaycastHit[] hits = Hits(origin, direction, maxDistance, layerMask, queryTriggerInteraction);
            hitInfo = hits.OrderBy(h => h.distance).FirstOrDefault();
            return hits.Length > 0;
        }
        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Hits(origin, direction, maxDistance, layerMask, queryTriggerInteraction);
        public static int RaycastNonAlloc(Vector3 origin, Vector3 direction, RaycastHit[] results, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            RaycastHit[] hits = Hits(origin, direction, maxDistance, layerMask, queryTriggerInteraction);
            int n = Math.Min(hits.Length, results.Length);
            Array.Copy(hits, results, n);
            return n;
        }
        public static bool Linecast(Vector3 start, Vector3 end, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Hits(start, end - start, (end - start).magnitude, layerMask, queryTriggerInteraction).Length > 0;

        // A capsule touches a collider when some point of its segment lies within radius of the shape.
        static List<Collider> Overlaps(Vector3 p0, Vector3 p1, float radius, int layerMask, QueryTriggerInteraction q)
        {
            var found = new List<Collider>();
            int steps = Math.Max(1, (int)Math.Ceiling((p1 - p0).magnitude / Math.Max(radius * 0.5f, 0.05f)));
            var reach = new Bounds(p0, Vector3.zero); reach.Encapsulate(p1); reach.extents += Vector3.one * radius;
            foreach (Collider c in Colliders(layerMask, q))
            {
                Bounds b = c.bounds;
                if (!(c is TerrainCollider) && (b.max.x < reach.min.x || b.min.x > reach.max.x || b.max.y < reach.min.y || b.min.y > reach.max.y || b.max.z < reach.min.z || b.min.z > reach.max.z)) continue;
                for (int i = 0; i <= steps; i++)
                    if (c.Distance(Vector3.Lerp(p0, p1, (float)i / steps)) <= radius) { found.Add(c); break; }
            }
            return found;
        }
        static int Fill(List<Collider> found, Collider[] results) { int n = Math.Min(found.Count, results.Length); for (int i = 0; i < n; i++) results[i] = found[i]; return n; }

        public static bool CheckCapsule(Vector3 start, Vector3 end, float radius, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Overlaps(start, end, radius, layerMask, queryTriggerInteraction).Count > 0;
        public static int OverlapSphereNonAlloc(Vector3 position, float radius, Collider[] results, int layerMask = ~0, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Fill(Overlaps(position, position, radius, layerMask, queryTriggerInteraction), results);
        public static int OverlapCapsuleNonAlloc(Vector3 point0, Vector3 point1, float radius, Collider[] results, int layerMask = ~0, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Fill(Overlaps(point0, point1, radius, layerMask, queryTriggerInteraction), results);

        // Solid world colliders (not terrain, not other moving bodies) in the way of the body's capsule above its step height.
        static bool Blocked(Collider[] own, Vector3 at)
        {
            CapsuleCollider cap = own.OfType<CapsuleCollider>().FirstOrDefault(c => !c.isTrigger);
            if (cap == null) return false;
            float r = cap.radius * cap.Scale, h = cap.height * cap.Scale, low = Math.Max(0.5f + r, r);
            Vector3 p0 = at + Vector3.up * low, p1 = at + Vector3.up * Math.Max(h - r, low);
            foreach (Collider c in Overlaps(p0, p1, r, LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "vehicle"), QueryTriggerInteraction.Ignore))
            {
                Rigidbody other = c.attachedRigidbody;
                if (!own.Contains(c) && !own.Any(o => ignored.Contains((o, c))) && (other == null || other.isKinematic)) return true;
            }
            return false;
        }

        // One physics step: bodies that are not kinematic fall with gravity, move by their velocity and land on the first solid surface below.
        internal static void Simulate(float dt)
        {
            // This step does far less than Unity's simulation. There is no mass, drag, angular
            // drag, bounce or contact between moving bodies. Bodies only fall, land on a surface
            // found by the step-up probe below them, and slide along or stop at solid walls.
            foreach (GameObject go in Host.objects.ToArray())
            {
                if (go.destroyed || !go.activeInHierarchy) continue;
                Rigidbody body = go.GetComponent<Rigidbody>();
                if (body == null || body.isKinematic) continue;
                if (body.useGravity) body.linearVelocity += gravity * dt;
                Transform t = body.transform;
                Vector3 from = t.position, to = from + body.linearVelocity * dt;
                if (body.angularVelocity.sqrMagnitude > 1e-8f && (body.constraints & RigidbodyConstraints.FreezeRotation) == 0)
                    t.rotation = Quaternion.AngleAxis(body.angularVelocity.magnitude * dt * Mathf.Rad2Deg, body.angularVelocity) * t.rotation;
                Collider[] own = go.GetComponentsInChildren<Collider>(true);
                const float stepUp = 0.5f;
                Vector3 probe = new Vector3(to.x, Math.Max(from.y, to.y) + stepUp, to.z);
                float drop = probe.y - to.y;
                RaycastHit ground = default; bool landed = false;
                // Loose items are nothing to stand on (else drops on one spot climb each other).
                foreach (RaycastHit h in Hits(probe, Vector3.down, drop, ~(1 << 2) & ~LayerMask.GetMask("character_trigger", "WaterVolume", "hitbox", "item"), QueryTriggerInteraction.Ignore))
                {
                    if (own.Contains(h.collider) || own.Any(c => ignored.Contains((c, h.collider))) || (landed && h.distance >= ground.distance)) continue;
                    ground = h; landed = true;
                }
                if (landed && body.linearVelocity.y <= 0) { to.y = ground.point.y; body.linearVelocity = new Vector3(body.linearVelocity.x, 0, body.linearVelocity.z); }
                // A wall in the way: slide along it on one axis, or stop.
                if ((to.x != from.x || to.z != from.z) && Blocked(own, to) && !Blocked(own, from))
                {
                    Vector3 v = body.linearVelocity;
                    if (!Blocked(own, new Vector3(to.x, to.y, from.z))) { to.z = from.z; v.z = 0; }
                    else if (!Blocked(own, new Vector3(from.x, to.y, to.z))) { to.x = from.x; v.x = 0; }
                    else { to.x = from.x; to.z = from.z; v.x = v.z = 0; }
                    body.linearVelocity = v;
                }
                t.position = to;
            }
        }
    }
}
