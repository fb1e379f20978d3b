// Stand-in for the engine's 3D physics: box, sphere and capsule colliders (mesh colliders by
// their bounds), raycasts and sphere overlaps against them, trigger messages by overlap, and
// Rigidbody as a body that moves by its velocity, gravity and damping. Contacts are kept simple:
// a body sinking into a solid collider is pushed back out of the other's box, without bounce.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum ForceMode { Force = 0, Impulse = 1, VelocityChange = 2, Acceleration = 5 }

    public struct Ray
    {
        internal Ray(Vector3 origin, Vector3 direction) { this.origin = origin; this.direction = direction.normalized; }

        public Vector3 origin { get; }

        public Vector3 direction { get; }
    }

    public struct RaycastHit
    {
        public Vector3 point { get; internal set; }
        public Vector3 normal { get; internal set; }
        public Collider collider { get; internal set; }
    }

    public struct Bounds
    {
        public Bounds(Vector3 center, Vector3 size) { this.center = center; extents = size * 0.5f; }

        public Vector3 center { get; set; }
        public Vector3 extents { get; set; }
        internal Vector3 min => center - extents;
        public Vector3 max => center + extents;

        internal static Bounds FromPoints(IEnumerable<Vector3> points)
        {
            Vector3 lo = new Vector3(float.MaxValue, float.MaxValue, float.MaxValue), hi = -lo;
            foreach (var p in points)
            {
                lo = new Vector3(Math.Min(lo.x, p.x), Math.Min(lo.y, p.y), Math.Min(lo.z, p.z));
                hi = new Vector3(Math.Max(hi.x, p.x), Math.Max(hi.y, p.y), Math.Max(hi.z, p.z));
            }
            return new Bounds((lo + hi) * 0.5f, hi - lo);
        }

        /// <summary>The eight corners of a box of this size around a local centre, in the world.</summary>
        internal static IEnumerable<Vector3> Corners(Transform t, Vector3 center, Vector3 extents)
        {
            for (int i = 0; i < 8; i++)
            {
                var local = center + new Vector3((i & 1) == 0 ? -extents.x : extents.x, (i & 2) == 0 ? -extents.y : extents.y, (i & 4) == 0 ? -extents.z : extents.z);
                yield return t.TransformPoint(local);
            }
        }

        /// <summary>The distance along a ray (unit direction) where it enters the box, or false.</summary>
        internal bool IntersectRay(Vector3 o, Vector3 d, out float distance, out Vector3 normal)
        {
            float tMin = 0f, tMax = float.MaxValue;
            normal = Vector3.zero;
            Vector3 lo = min, hi = max;
            for (int axis = 0; axis < 3; axis++)
            {
                float oa = Get(o, axis), da = Get(d, axis), la = Get(lo, axis), ha = Get(hi, axis);
                distance = 0f;
                if (Math.Abs(da) < 1e-12f)
                {
                    if (oa < la || oa > ha) return false;
                    continue;
                }
                float t1 = (la - oa) / da, t2 = (ha - oa) / da;
                float sign = -1f;
                if (t1 > t2) { (t1, t2) = (t2, t1); sign = 1f; }
                if (t1 > tMin) { tMin = t1; normal = Axis(axis) * sign; }
                tMax = Math.Min(tMax, t2);
                if (tMin > tMax) return false;
            }
            distance = tMin;
            return true;
        }

        internal Vector3 Clamp(Vector3 p)
        {
            Vector3 lo = min, hi = max;
            return new Vector3(Mathf.Clamp(p.x, lo.x, hi.x), Mathf.Clamp(p.y, lo.y, hi.y), Mathf.Clamp(p.z, lo.z, hi.z));
        }

        internal static float Get(Vector3 v, int axis) => axis == 0 ? v.x : axis == 1 ? v.y : v.z;

        internal static Vector3 Axis(int axis) => axis == 0 ? Vector3.right : axis == 1 ? Vector3.up : Vector3.forward;
    }

    public struct LayerMask
    {
        private int mask;

        public static implicit operator int(LayerMask mask) => mask.mask;

        public static implicit operator LayerMask(int mask) => new LayerMask { mask = mask };
    }

    public abstract class Collider : Component
    {
        public bool enabled { get; set; } = true;

        public bool isTrigger { get; set; }

        /// <summary>The world-space box around the collider.</summary>
        public Bounds bounds => WorldBounds();

        internal abstract Bounds WorldBounds();

        /// <summary>The point of the collider nearest to p: p itself when p is inside.</summary>
        internal abstract Vector3 ClosestPoint(Vector3 p);

        /// <summary>Where a ray (unit direction, starting outside) first meets the collider.</summary>
        internal abstract bool Intersect(Vector3 o, Vector3 d, out float distance, out Vector3 normal);

        internal bool IsLive => enabled && !destroyed && gameObject.activeInHierarchy;

        internal Rigidbody Body => GetComponentInParent<Rigidbody>();
    }

    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; } = Vector3.zero;
        public Vector3 size { get; set; } = Vector3.one;

        private Bounds Local => new Bounds(center, size);

        internal override Bounds WorldBounds() => Bounds.FromPoints(Bounds.Corners(transform, center, size * 0.5f));

        internal override Vector3 ClosestPoint(Vector3 p) => transform.TransformPoint(Local.Clamp(transform.InverseTransformPoint(p)));

        internal override bool Intersect(Vector3 o, Vector3 d, out float distance, out Vector3 normal)
        {
            // The box test runs in local space; the ray parameter is the same in both spaces. A box
            // scaled to nothing on an axis is not hit.
            Vector3 s = transform.lossyScale;
            distance = 0f;
            normal = Vector3.zero;
            if (s.x * size.x == 0f || s.y * size.y == 0f || s.z * size.z == 0f) return false;
            Vector3 lo = transform.InverseTransformPoint(o), ld = transform.InverseTransformPoint(o + d) - lo;
            bool hit = Local.IntersectRay(lo, ld, out distance, out normal);
            normal = (transform.rotation * new Vector3(normal.x / NonZero(s.x), normal.y / NonZero(s.y), normal.z / NonZero(s.z))).normalized;
            return hit;
        }

        private static float NonZero(float f) => f == 0f ? 1e-6f : f;
    }

    public class SphereCollider : Collider
    {
        public Vector3 center { get; set; } = Vector3.zero;
        public float radius { get; set; } = 0.5f;

        internal Vector3 WorldCenter => transform.TransformPoint(center);

        internal float WorldRadius
        {
            get
            {
                Vector3 s = transform.lossyScale;
                return radius * Math.Max(Math.Abs(s.x), Math.Max(Math.Abs(s.y), Math.Abs(s.z)));
            }
        }

        internal override Bounds WorldBounds() => new Bounds(WorldCenter, Vector3.one * (2f * WorldRadius));

        internal override Vector3 ClosestPoint(Vector3 p) => Physics.ClosestToSegment(p, WorldCenter, WorldCenter, WorldRadius);

        internal override bool Intersect(Vector3 o, Vector3 d, out float distance, out Vector3 normal) =>
            Physics.IntersectSphere(o, d, WorldCenter, WorldRadius, out distance, out normal);
    }

    public class CapsuleCollider : Collider
    {
        public Vector3 center { get; set; } = Vector3.zero;
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
        /// <summary>The axis of the capsule: 0 x, 1 y, 2 z.</summary>
        public int direction { get; set; } = 1;

        private void Segment(out Vector3 a, out Vector3 b, out float r)
        {
            Vector3 s = transform.lossyScale;
            float axisScale = Math.Abs(Bounds.Get(s, direction));
            r = radius * Math.Max(Math.Abs(Bounds.Get(s, (direction + 1) % 3)), Math.Abs(Bounds.Get(s, (direction + 2) % 3)));
            float half = Math.Max(0f, height * axisScale * 0.5f - r);
            Vector3 c = transform.TransformPoint(center), axis = transform.rotation * Bounds.Axis(direction);
            a = c - axis * half;
            b = c + axis * half;
        }

        internal override Bounds WorldBounds()
        {
            Segment(out var a, out var b, out float r);
            Vector3 e = Vector3.one * r;
            return Bounds.FromPoints(new[] { a - e, a + e, b - e, b + e });
        }

        internal override Vector3 ClosestPoint(Vector3 p)
        {
            Segment(out var a, out var b, out float r);
            return Physics.ClosestToSegment(p, a, b, r);
        }

        internal override bool Intersect(Vector3 o, Vector3 d, out float distance, out Vector3 normal)
        {
            Segment(out var a, out var b, out float r);
            distance = float.MaxValue;
            normal = Vector3.zero;
            foreach (var end in new[] { a, b })
            {
                if (Physics.IntersectSphere(o, d, end, r, out float t, out var n) && t < distance) { distance = t; normal = n; }
            }
            Vector3 ab = b - a;
            float abab = Vector3.Dot(ab, ab);
            if (abab > 0f)
            {
                Vector3 ao = o - a;
                Vector3 dp = d - ab * (Vector3.Dot(d, ab) / abab), op = ao - ab * (Vector3.Dot(ao, ab) / abab);
                float qa = Vector3.Dot(dp, dp), qb = 2f * Vector3.Dot(dp, op), qc = Vector3.Dot(op, op) - r * r, disc = qb * qb - 4f * qa * qc;
                if (qa > 1e-12f && disc >= 0f)
                {
                    float t = (-qb - Mathf.Sqrt(disc)) / (2f * qa);
                    Vector3 p = o + d * t;
                    float s = Vector3.Dot(p - a, ab) / abab;
                    if (t >= 0f && s >= 0f && s <= 1f && t < distance) { distance = t; normal = (p - (a + ab * s)).normalized; }
                }
            }
            return distance < float.MaxValue;
        }
    }

    /// <summary>A mesh collider, tested as the box of the renderer on its object (a unit cube without one).</summary>
    public class MeshCollider : Collider
    {
        internal override Bounds WorldBounds()
        {
            var renderer = GetComponent<Renderer>();
            return renderer != null ? renderer.bounds : Bounds.FromPoints(Bounds.Corners(transform, Vector3.zero, Vector3.one * 0.5f));
        }

        internal override Vector3 ClosestPoint(Vector3 p) => WorldBounds().Clamp(p);

        internal override bool Intersect(Vector3 o, Vector3 d, out float distance, out Vector3 normal) => WorldBounds().IntersectRay(o, d, out distance, out normal);
    }

    public class Rigidbody : Component
    {
        private bool sleeping;

        public Vector3 linearVelocity { get; set; }
        public Vector3 angularVelocity { get; set; }
        public bool useGravity { get; set; } = true;
        public bool isKinematic { get; set; }
        public float mass { get; set; } = 1f;
        public float linearDamping { get; set; }

        public void AddForce(Vector3 force, ForceMode mode)
        {
            sleeping = false;
            switch (mode)
            {
                case ForceMode.Impulse: linearVelocity += force / mass; break;
                case ForceMode.VelocityChange: linearVelocity += force; break;
                case ForceMode.Force: linearVelocity += force / mass * Time.fixedDeltaTime; break;
                default: linearVelocity += force * Time.fixedDeltaTime; break;
            }
        }

        public void AddForceAtPosition(Vector3 force, Vector3 position, ForceMode mode)
        {
            AddForce(force, mode);
            AddTorque(Vector3.Cross(position - transform.position, force), mode);
        }

        /// <summary>Turns the angular velocity as a unit-inertia body would.</summary>
        public void AddTorque(Vector3 torque, ForceMode mode)
        {
            sleeping = false;
            float scale = mode == ForceMode.Impulse ? 1f / mass : mode == ForceMode.VelocityChange ? 1f : mode == ForceMode.Force ? Time.fixedDeltaTime / mass : Time.fixedDeltaTime;
            angularVelocity += torque * scale;
        }

        public void Sleep()
        {
            sleeping = true;
            linearVelocity = angularVelocity = Vector3.zero;
        }

        public void WakeUp() => sleeping = false;

        internal void Integrate(float dt)
        {
            if (isKinematic || sleeping) return;
            if (useGravity) linearVelocity += Physics.gravity * dt;
            linearVelocity *= 1f / (1f + linearDamping * dt);
            transform.position += linearVelocity * dt;
            // Angular velocity is never damped in this stub, so a spin keeps its speed until
            // changed. In the engine a body's angular damping is 0.05 by default, which slows the
            // spin.
            float turn = angularVelocity.magnitude * dt * Mathf.Rad2Deg;
            if (turn > 0f) transform.rotation = Quaternion.AngleAxis(turn, angularVelocity) * transform.rotation;
        }
    }

    public static class Physics
    {
        /// <summary>The mask bit of the built-in "Ignore Raycast" layer (layer 2).</summary>
        public const int IgnoreRaycastLayer = 4;
        private const int DefaultRaycastLayers = ~IgnoreRaycastLayer;

        private static HashSet<(Collider, Collider)> touching = new HashSet<(Collider, Collider)>();

        public static Vector3 gravity { get; set; } = new Vector3(0f, -9.81f, 0f);

        public static bool Raycast(Ray ray, out RaycastHit hitInfo) => Raycast(ray.origin, ray.direction, out hitInfo, float.PositiveInfinity, DefaultRaycastLayers);

        public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance, int layerMask) => Raycast(ray.origin, ray.direction, out hitInfo, maxDistance, layerMask);

        /// <summary>The nearest collider (triggers included) on the layers of the mask that the ray enters.</summary>
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask)
        {
            hitInfo = default;
            Vector3 d = direction.normalized;
            float best = maxDistance;
            foreach (var c in LiveColliders())
            {
                if ((layerMask & (1 << c.gameObject.layer)) == 0) continue;
                if ((c.ClosestPoint(origin) - origin).sqrMagnitude < 1e-10f) continue;
                if (!c.Intersect(origin, d, out float t, out var n) || t < 0f || t > best) continue;
                best = t;
                hitInfo = new RaycastHit { point = origin + d * t, normal = n, collider = c };
            }
            return hitInfo.collider != null;
        }

        /// <summary>The colliders (triggers included) that touch or lie in the sphere.</summary>
        public static Collider[] OverlapSphere(Vector3 position, float radius) =>
            LiveColliders().Where(c => (c.ClosestPoint(position) - position).sqrMagnitude <= radius * radius).ToArray();

        internal static IEnumerable<Collider> LiveColliders() => EngineLoop.FindComponents(typeof(Collider), false).Cast<Collider>().Where(c => c.IsLive);

        internal static Vector3 ClosestToSegment(Vector3 p, Vector3 a, Vector3 b, float r)
        {
            Vector3 ab = b - a;
            float abab = Vector3.Dot(ab, ab);
            Vector3 q = abab > 0f ? a + ab * Mathf.Clamp01(Vector3.Dot(p - a, ab) / abab) : a;
            Vector3 off = p - q;
            return off.sqrMagnitude <= r * r ? p : q + off.normalized * r;
        }

        internal static bool IntersectSphere(Vector3 o, Vector3 d, Vector3 c, float r, out float distance, out Vector3 normal)
        {
            Vector3 oc = o - c;
            float b = Vector3.Dot(oc, d), disc = b * b - (Vector3.Dot(oc, oc) - r * r);
            distance = disc >= 0f ? -b - Mathf.Sqrt(disc) : -1f;
            normal = (o + d * distance - c).normalized;
            return distance >= 0f;
        }

        /// <summary>Whether two convex colliders share a point, by alternating nearest points.</summary>
        internal static bool Overlap(Collider a, Collider b)
        {
            Vector3 p = a.WorldBounds().center;
            for (int i = 0; i < 32; i++)
            {
                Vector3 q = b.ClosestPoint(p), next = a.ClosestPoint(q);
                if ((next - q).sqrMagnitude < 1e-8f) return true;
                if ((next - p).sqrMagnitude < 1e-12f) return false;
                p = next;
            }
            return false;
        }

        /// <summary>
        /// Pushes each moving body out of the solid colliders its boxes overlap, along the axis of
        /// least overlap. Two moving bodies share the push and move on together along that axis
        /// (by mass); the other axes slow down by sliding friction.
        /// </summary>
        private static void ResolveContacts(float dt)
        {
            const float friction = 0.6f;
            var solids = LiveColliders().Where(c => !c.isTrigger).Select(c => (collider: c, body: c.Body)).ToArray();
            foreach (var (a, body) in solids)
            {
                if (body == null || body.isKinematic) continue;
                foreach (var (b, other) in solids)
                {
                    if (other == body) continue;
                    Bounds ba = a.WorldBounds(), bb = b.WorldBounds();
                    int axis = -1;
                    float least = float.MaxValue, sign = 0f;
                    for (int i = 0; i < 3; i++)
                    {
                        float below = Bounds.Get(ba.max, i) - Bounds.Get(bb.min, i), above = Bounds.Get(bb.max, i) - Bounds.Get(ba.min, i);
                        if (below <= 0f || above <= 0f) { axis = -1; break; }
                        if (Math.Min(below, above) < least) { least = Math.Min(below, above); axis = i; sign = below < above ? -1f : 1f; }
                    }
                    if (axis < 0) continue;
                    bool shared = other != null && !other.isKinematic;
                    Vector3 normal = Bounds.Axis(axis) * sign;
                    body.transform.position += normal * (shared ? least / 2f : least);
                    float va = Vector3.Dot(body.linearVelocity, normal), vb = shared ? Vector3.Dot(other.linearVelocity, normal) : 0f;
                    if (va - vb >= 0f) continue;
                    float common = shared ? (body.mass * va + other.mass * vb) / (body.mass + other.mass) : 0f;
                    body.linearVelocity = Slide(body.linearVelocity + normal * (common - va), normal, friction * gravity.magnitude * dt);
                    if (!shared) continue;
                    other.transform.position -= normal * (least / 2f);
                    other.linearVelocity = Slide(other.linearVelocity + normal * (common - vb), normal, friction * gravity.magnitude * dt);
                }
            }
        }

        private static Vector3 Slide(Vector3 velocity, Vector3 normal, float loss)
        {
            Vector3 along = normal * Vector3.Dot(velocity, normal), tangent = velocity - along;
            float speed = tangent.magnitude;
            return along + (speed > loss ? tangent * ((speed - loss) / speed) : Vector3.zero);
        }

        /// <summary>
        /// One physics step: moves the bodies, then sends OnTriggerEnter/Stay/Exit for pairs where
        /// one collider is a trigger and one side has a Rigidbody.
        /// </summary>
        internal static void Simulate(float dt)
        {
            foreach (Rigidbody body in EngineLoop.FindComponents(typeof(Rigidbody), false).ToArray()) body.Integrate(dt);
            // Solid contacts are resolved here but never send OnCollisionEnter, OnCollisionStay or
            // OnCollisionExit, unlike the engine, which sends them to colliding objects when one
            // of them has a non-kinematic Rigidbody.
            ResolveContacts(dt);
            var colliders = LiveColliders().Select(c => (collider: c, body: c.Body)).ToArray();
            var now = new HashSet<(Collider, Collider)>();
            for (int i = 0; i < colliders.Length; i++)
            {
                for (int j = i + 1; j < colliders.Length; j++)
                {
                    var (a, ra) = colliders[i];
                    var (b, rb) = colliders[j];
                    if (!(a.isTrigger || b.isTrigger) || (ra == null && rb == null) || (ra != null && ra == rb)) continue;
                    if (Overlap(a, b)) now.Add((a, b));
                }
            }
            foreach (var pair in now) Send(pair, touching.Contains(pair) ? "OnTriggerStay" : "OnTriggerEnter");
            foreach (var pair in touching.Where(p => !now.Contains(p) && p.Item1.IsLive && p.Item2.IsLive).ToArray()) Send(pair, "OnTriggerExit");
            touching = now;
        }

        internal static void Reset()
        {
            touching.Clear();
            gravity = new Vector3(0f, -9.81f, 0f);
        }

        // Trigger messages go to every script of both objects and of their bodies' objects, disabled
        // scripts too, as in the engine.
        private static void Send((Collider a, Collider b) pair, string message)
        {
            Send(pair.a, pair.b, message);
            Send(pair.b, pair.a, message);
        }

        private static void Send(Collider to, Collider other, string message)
        {
            var body = to.Body;
            var targets = to.GetComponents<MonoBehaviour>().AsEnumerable();
            if (body != null && body.gameObject != to.gameObject) targets = targets.Concat(body.GetComponents<MonoBehaviour>());
            foreach (var mb in targets.ToArray()) EngineLoop.SendMessage(mb, message, other);
        }
    }
}
