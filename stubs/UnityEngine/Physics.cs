// A stand-in for Unity's physics, plain, written for these add-ons: ray casts against box and
// sphere colliders (others by their box), bodies that move by their velocity and stop on what is
// under them, grounded wheels. No collisions between bodies sideways, no joint solving: joints
// only hold their settings.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal = 0, Ignore = 1, Collide = 2 }
    public enum ForceMode { Force = 0, Impulse = 1, VelocityChange = 2, Acceleration = 5 }
    public enum ConfigurableJointMotion { Locked = 0, Limited = 1, Free = 2 }

    public struct RaycastHit
    {
        Collider hitCollider;
        public Vector3 point { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
        public Collider collider => hitCollider;
        public Transform transform => hitCollider == null ? null : hitCollider.transform;
        public Rigidbody rigidbody => hitCollider == null ? null : hitCollider.attachedRigidbody;
        internal RaycastHit(Collider c, Vector3 p, Vector3 n, float d) { hitCollider = c; point = p; normal = n; distance = d; }
    }

    public class Collision
    {
        public Vector3 impulse { get; internal set; }
        public Vector3 relativeVelocity { get; internal set; }
        public Collider collider { get; internal set; }
        public GameObject gameObject => collider == null ? null : collider.gameObject;
        public Transform transform => collider == null ? null : collider.transform;
        public Rigidbody rigidbody => collider == null ? null : collider.attachedRigidbody;
    }

    public static class Physics
    {
        const int DefaultRaycastLayers = ~4;    // all but Ignore Raycast, as Unity's default
        public static Vector3 gravity { get; set; } = new Vector3(0f, -9.81f, 0f);

        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            List<RaycastHit> hits = new List<RaycastHit>();
            Cast(Object.FindObjectsOfType<Collider>(), origin, direction, maxDistance, layerMask,
                 queryTriggerInteraction != QueryTriggerInteraction.Ignore, null, hits);
            return hits.ToArray();
        }

        // One fixed step for every moving body; the engine core calls it after FixedUpdate.
        public static void Simulate(float step)
        {
            if (step <= 0f) return;
            Collider[] world = Object.FindObjectsOfType<Collider>();
            foreach (Rigidbody rb in Object.FindObjectsOfType<Rigidbody>())
                if (rb != null && rb.gameObject.activeInHierarchy) rb.Step(step, world);
        }

        // Every hit of a ray on the live colliders, skipping wheels, the mask's missing layers,
        // triggers unless asked, and the colliders of the body skip.
        internal static void Cast(Collider[] world, Vector3 origin, Vector3 direction, float maxDistance, int layerMask,
            bool triggers, Rigidbody skip, List<RaycastHit> into)
        {
            if (direction.sqrMagnitude < 1e-12f || maxDistance < 0f) return;
            Vector3 d = direction.normalized;
            foreach (Collider c in world)
            {
                if (c == null || !c.enabled || c is WheelCollider || !c.gameObject.activeInHierarchy) continue;
                if ((layerMask & (1 << c.gameObject.layer)) == 0 || (c.isTrigger && !triggers)) continue;
                if (skip != null && c.attachedRigidbody == skip) continue;
                if (c.Intersect(origin, d, maxDistance, out float t, out Vector3 n))
                    into.Add(new RaycastHit(c, origin + d * t, n, t));
            }
        }

        internal static bool Nearest(Collider[] world, Vector3 origin, Vector3 direction, float maxDistance, Rigidbody skip, out RaycastHit hit)
        {
            List<RaycastHit> hits = new List<RaycastHit>();
            Cast(world, origin, direction, maxDistance, ~0, false, skip, hits);
            hit = default(RaycastHit);
            bool found = false;
            foreach (RaycastHit h in hits)
                if (!found || h.distance < hit.distance) { hit = h; found = true; }
            return found;
        }

        // Ray against an axis-aligned box: the entry distance and the outward normal of the face
        // entered. A ray starting inside hits nothing, as in Unity.
        internal static bool Slab(Vector3 o, Vector3 d, Vector3 min, Vector3 max, float maxT, out float t, out Vector3 n)
        {
            float near = float.NegativeInfinity, far = float.PositiveInfinity;
            int axis = 0; float sign = 0f;
            t = 0f; n = Vector3.zero;
            for (int i = 0; i < 3; ++i)
            {
                float oi = i == 0 ? o.x : i == 1 ? o.y : o.z, di = i == 0 ? d.x : i == 1 ? d.y : d.z;
                float lo = i == 0 ? min.x : i == 1 ? min.y : min.z, hi = i == 0 ? max.x : i == 1 ? max.y : max.z;
                if (Mathf.Abs(di) < 1e-12f) { if (oi < lo || oi > hi) return false; continue; }
                float a = (lo - oi) / di, b = (hi - oi) / di, s = -1f;
                if (a > b) { float x = a; a = b; b = x; s = 1f; }
                if (a > near) { near = a; axis = i; sign = s; }
                if (b < far) far = b;
                if (near > far) return false;
            }
            if (near < 0f || near > maxT) return false;
            t = near;
            n = axis == 0 ? new Vector3(sign, 0f, 0f) : axis == 1 ? new Vector3(0f, sign, 0f) : new Vector3(0f, 0f, sign);
            return true;
        }

        // The box, in the frame at origin turned by inv, around the eight corners of a local box.
        internal static Bounds Around(Transform tr, Vector3 center, Vector3 size, Vector3 origin, Quaternion inv)
        {
            Vector3 h = size * 0.5f;
            Bounds b = new Bounds(inv * (tr.TransformPoint(center - h) - origin), Vector3.zero);
            for (int k = 1; k < 8; ++k)
                b.Encapsulate(inv * (tr.TransformPoint(center + new Vector3((k & 1) == 0 ? -h.x : h.x, (k & 2) == 0 ? -h.y : h.y, (k & 4) == 0 ? -h.z : h.z)) - origin));
            return b;
        }

        internal static float MaxAbs(Vector3 v) { return Mathf.Max(Mathf.Abs(v.x), Mathf.Max(Mathf.Abs(v.y), Mathf.Abs(v.z))); }
    }

    public class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }
        public Rigidbody attachedRigidbody => GetComponentInParent<Rigidbody>();
        public Bounds bounds => BoxIn(Vector3.zero, Quaternion.identity);

        // The shape's box in the frame at origin turned by inv (identity and zero: the world box).
        internal virtual Bounds BoxIn(Vector3 origin, Quaternion inv) { return new Bounds(inv * (transform.position - origin), Vector3.zero); }

        /// <summary>
        /// Every collider type without its own test here is hit on its world bounding box. This
        /// covers capsules and mesh colliders. Unity instead tests a capsule's rounded shape and a
        /// mesh collider's triangles.
        /// </summary>
        internal virtual bool Intersect(Vector3 o, Vector3 d, float max, out float t, out Vector3 n)
        {
            Bounds b = bounds;
            return Physics.Slab(o, d, b.min, b.max, max, out t, out n);
        }

        internal Mesh FittedMesh() { MeshFilter mf = GetComponent<MeshFilter>(); return mf == null ? null : mf.sharedMesh; }
    }

    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;

        internal override void OnAdded()
        {
            Mesh m = FittedMesh();
            if (m != null) { center = m.bounds.center; size = m.bounds.size; }
        }

        internal override Bounds BoxIn(Vector3 origin, Quaternion inv) { return Physics.Around(transform, center, size, origin, inv); }

        internal override bool Intersect(Vector3 o, Vector3 d, float max, out float t, out Vector3 n)
        {
            Transform tr = transform;
            Vector3 s = tr.lossyScale;
            if (Mathf.Abs(s.x) < 1e-6f || Mathf.Abs(s.y) < 1e-6f || Mathf.Abs(s.z) < 1e-6f) return base.Intersect(o, d, max, out t, out n);
            // In the box's own space the ray keeps its parameter, so t is still the world distance.
            Vector3 lo = tr.InverseTransformPoint(o), ld = tr.InverseTransformPoint(o + d) - lo;
            Vector3 h = new Vector3(Mathf.Abs(size.x), Mathf.Abs(size.y), Mathf.Abs(size.z)) * 0.5f;
            if (!Physics.Slab(lo, ld, center - h, center + h, max, out t, out Vector3 ln)) { n = Vector3.zero; return false; }
            n = tr.TransformDirection(new Vector3(ln.x / s.x, ln.y / s.y, ln.z / s.z)).normalized;
            return true;
        }
    }

    public class SphereCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;

        internal override void OnAdded()
        {
            Mesh m = FittedMesh();
            if (m != null) { center = m.bounds.center; radius = Physics.MaxAbs(m.bounds.extents); }
        }

        internal float WorldRadius => Mathf.Abs(radius) * Physics.MaxAbs(transform.lossyScale);

        internal override Bounds BoxIn(Vector3 origin, Quaternion inv)
        {
            return new Bounds(inv * (transform.TransformPoint(center) - origin), Vector3.one * (2f * WorldRadius));
        }

        internal override bool Intersect(Vector3 o, Vector3 d, float max, out float t, out Vector3 n)
        {
            Vector3 c = transform.TransformPoint(center), m = o - c;
            float r = WorldRadius, b = Vector3.Dot(m, d), cc = Vector3.Dot(m, m) - r * r;
            t = 0f; n = Vector3.zero;
            if (cc < 0f || (b > 0f && cc > 0f)) return false;    // starts inside, or points away
            float disc = b * b - cc;
            if (disc < 0f) return false;
            t = Mathf.Max(0f, -b - Mathf.Sqrt(disc));
            if (t > max) return false;
            n = (o + d * t - c).normalized;
            return true;
        }
    }

    public class CapsuleCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
        public int direction { get; set; } = 1;

        internal override void OnAdded()
        {
            Mesh m = FittedMesh();
            if (m == null) return;
            Bounds b = m.bounds;
            center = b.center; radius = Mathf.Max(b.extents.x, b.extents.z); height = b.size.y; direction = 1;
        }

        internal override Bounds BoxIn(Vector3 origin, Quaternion inv)
        {
            float d = 2f * radius, h = Mathf.Max(height, d);
            Vector3 size = direction == 0 ? new Vector3(h, d, d) : direction == 2 ? new Vector3(d, d, h) : new Vector3(d, h, d);
            return Physics.Around(transform, center, size, origin, inv);
        }
    }

    public class MeshCollider : Collider
    {
        public Mesh sharedMesh { get; set; }

        internal override void OnAdded() { sharedMesh = FittedMesh(); }

        internal override Bounds BoxIn(Vector3 origin, Quaternion inv)
        {
            if (sharedMesh == null) return base.BoxIn(origin, inv);
            Bounds m = sharedMesh.bounds;
            return Physics.Around(transform, m.center, m.size, origin, inv);
        }
    }

    public class WheelCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        public float suspensionDistance { get; set; } = 0.3f;

        internal float Scale => Mathf.Abs(transform.lossyScale.y);
        internal Vector3 WorldCenter => transform.TransformPoint(center);

        internal override Bounds BoxIn(Vector3 origin, Quaternion inv)
        {
            return new Bounds(inv * (WorldCenter - origin), Vector3.one * (2f * radius * Scale));
        }

        // Wheels are never hit by rays.
        internal override bool Intersect(Vector3 o, Vector3 d, float max, out float t, out Vector3 n) { t = 0f; n = Vector3.zero; return false; }

        public bool isGrounded
        {
            get
            {
                if (!enabled || !gameObject.activeInHierarchy) return false;
                // The wheel is tested by a fresh ray straight down in world space each time this
                // property is read. In Unity, isGrounded reports the last physics step's
                // suspension contact, cast along the wheel's own down direction.
                return Physics.Nearest(Object.FindObjectsOfType<Collider>(), WorldCenter, Vector3.down,
                                       (radius + suspensionDistance) * Scale, attachedRigidbody, out _);
            }
        }
    }

    public class Rigidbody : Component
    {
        const float MaxSpin = 7f;       // Unity's default maxAngularVelocity, rad/s
        const float Rise = 1f;          // how far above its bottom a body looks for what it stands on (sunk less, it rises onto it)
        const float Skin = 0.01f;

        Vector3 accel, kick, spinAccel, spinKick;    // forces waiting for the next step
        Vector3? com, inertia;
        Collider touching;

        public Vector3 velocity { get; set; }
        public Vector3 angularVelocity { get; set; }
        public float mass { get; set; } = 1f;
        public float drag { get; set; }
        public float angularDrag { get; set; } = 0.05f;
        public bool useGravity { get; set; } = true;
        public bool isKinematic { get; set; }
        public Quaternion inertiaTensorRotation { get; set; } = Quaternion.identity;

        public Vector3 position { get => transform.position; set => transform.position = value; }
        public Quaternion rotation { get => transform.rotation; set => transform.rotation = value; }

        public Vector3 centerOfMass
        {
            get
            {
                if (com.HasValue) return com.Value;
                // The centre of mass is the centre of the box around the body's solid colliders.
                // Unity weights each collider by its real volume.
                return Frame(out Bounds b) ? b.center : Vector3.zero;
            }
            set => com = value;
        }
        public Vector3 worldCenterOfMass => position + rotation * centerOfMass;

        public Vector3 inertiaTensor
        {
            get
            {
                if (inertia.HasValue) return inertia.Value;
                // The inertia is that of a solid box of the body's mass, sized to the colliders'
                // box. Unity derives it from the actual collider shapes.
                Vector3 s = Frame(out Bounds b) ? b.size : Vector3.one;
                float k = mass / 12f;
                return new Vector3(Mathf.Max(1e-4f, k * (s.y * s.y + s.z * s.z)), Mathf.Max(1e-4f, k * (s.x * s.x + s.z * s.z)),
                                   Mathf.Max(1e-4f, k * (s.x * s.x + s.y * s.y)));
            }
            set => inertia = value;
        }

        public void AddForce(Vector3 force, ForceMode mode = ForceMode.Force)
        {
            switch (mode)
            {
                case ForceMode.Force: accel += force / Mathf.Max(mass, 1e-6f); break;
                case ForceMode.Acceleration: accel += force; break;
                case ForceMode.Impulse: kick += force / Mathf.Max(mass, 1e-6f); break;
                case ForceMode.VelocityChange: kick += force; break;
            }
        }

        public void AddTorque(Vector3 torque, ForceMode mode = ForceMode.Force)
        {
            switch (mode)
            {
                case ForceMode.Force: spinAccel += ByInertia(torque); break;
                case ForceMode.Acceleration: spinAccel += torque; break;
                case ForceMode.Impulse: spinKick += ByInertia(torque); break;
                case ForceMode.VelocityChange: spinKick += torque; break;
            }
        }

        /// <summary>
        /// The body is placed at once. In Unity, MovePosition takes effect during the next physics
        /// step.
        /// </summary>
        public void MovePosition(Vector3 p) { position = p; }
        public void MoveRotation(Quaternion q) { rotation = q; }
        /// <summary>
        /// This does nothing here, because bodies never sleep. Unity wakes a sleeping body.
        /// </summary>
        public void WakeUp() { }

        // A world torque divided by the inertia about the principal axes.
        Vector3 ByInertia(Vector3 torque)
        {
            Quaternion r = rotation * inertiaTensorRotation;
            Vector3 l = Quaternion.Inverse(r) * torque, i = inertiaTensor;
            return r * new Vector3(l.x / i.x, l.y / i.y, l.z / i.z);
        }

        // The enabled colliders that move with this body.
        List<Collider> Own(bool wheels)
        {
            List<Collider> own = new List<Collider>();
            foreach (Collider c in GetComponentsInChildren<Collider>())
                if (c != null && c.enabled && !c.isTrigger && (wheels || !(c is WheelCollider)) && c.attachedRigidbody == this) own.Add(c);
            return own;
        }

        // The box of the body's solid colliders in its own frame (position and rotation, no scale).
        bool Frame(out Bounds b)
        {
            b = default(Bounds);
            bool any = false;
            Vector3 p = position; Quaternion inv = Quaternion.Inverse(rotation);
            foreach (Collider c in Own(false))
            {
                Bounds cb = c.BoxIn(p, inv);
                if (any) b.Encapsulate(cb); else { b = cb; any = true; }
            }
            return any;
        }

        internal void Step(float dt, Collider[] world)
        {
            Vector3 a = accel, k = kick, sa = spinAccel, sk = spinKick;
            accel = kick = spinAccel = spinKick = Vector3.zero;
            if (isKinematic) { touching = null; return; }

            if (useGravity) a += Physics.gravity;
            velocity = (velocity + a * dt + k) * Mathf.Max(0f, 1f - drag * dt);
            Vector3 w = (angularVelocity + sa * dt + sk) * Mathf.Max(0f, 1f - angularDrag * dt);
            if (w.magnitude > MaxSpin) w = w.normalized * MaxSpin;
            angularVelocity = w;

            Transform tr = transform;
            float spin = w.magnitude;
            if (spin > 1e-6f)
            {
                Vector3 c = worldCenterOfMass;
                Quaternion dq = Quaternion.AngleAxis(spin * dt * Mathf.Rad2Deg, w / spin);
                tr.rotation = (dq * tr.rotation).normalized;
                tr.position = c + dq * (tr.position - c);
            }

            Vector3 move = velocity * dt;
            if (move.y < 0f && Land(world, ref move, out RaycastHit hit))
            {
                tr.position += move;
                Vector3 v = velocity;
                float speed = Mathf.Max(0f, -Vector3.Dot(v, hit.normal));
                Rigidbody other = hit.collider.attachedRigidbody;
                Collision col = new Collision
                {
                    impulse = hit.normal * (mass * speed), collider = hit.collider,
                    relativeVelocity = (other != null ? other.velocity : Vector3.zero) - v,
                };
                if (v.y < 0f) { v.y = 0f; velocity = v; }
                angularVelocity = hit.normal * Vector3.Dot(angularVelocity, hit.normal);   // resting stops the tumbling
                bool fresh = touching != hit.collider;
                touching = hit.collider;
                // The message goes only to this body's object, only on landing from above, and
                // never as Stay or Exit. Unity also sends OnCollisionEnter to the other body
                // involved, and reports contacts from any side.
                if (fresh) Engine.Send(gameObject, "OnCollisionEnter", col);
            }
            else
            {
                tr.position += move;
                touching = null;
            }
        }

        // Looks straight down from the middle and four corners of the body's footprint (where it is
        // going this step) for the highest top that its bottom reaches within this step's fall.
        bool Land(Collider[] world, ref Vector3 move, out RaycastHit best)
        {
            best = default(RaycastHit);
            bool any = false;
            Bounds b = default(Bounds);
            foreach (Collider c in Own(true))
            {
                if (any) b.Encapsulate(c.bounds); else { b = c.bounds; any = true; }
            }
            if (!any) return false;
            float bottom = b.min.y, fall = -move.y, rise = Mathf.Min(b.extents.y, Rise) + Skin;
            Vector3 mid = b.center + new Vector3(move.x, 0f, move.z), e = b.extents * 0.98f;
            bool found = false;
            for (int k = 0; k < 5; ++k)
            {
                float x = k == 0 ? 0f : (k & 1) == 0 ? -e.x : e.x, z = k == 0 ? 0f : k < 3 ? -e.z : e.z;
                Vector3 from = new Vector3(mid.x + x, bottom + rise, mid.z + z);
                if (Physics.Nearest(world, from, Vector3.down, rise + fall + Skin, this, out RaycastHit h)
                    && (!found || h.point.y > best.point.y)) { best = h; found = true; }
            }
            if (!found) return false;
            float gap = bottom - best.point.y;
            if (gap > fall) return false;
            move.y = -gap;
            return true;
        }
    }

    public class Joint : Component
    {
        public Rigidbody connectedBody { get; set; }
        public Vector3 anchor { get; set; }
        public Vector3 connectedAnchor { get; set; }
        public bool autoConfigureConnectedAnchor { get; set; } = true;
        public Vector3 axis { get; set; } = Vector3.right;
    }

    public class HingeJoint : Joint { }

    public struct SoftJointLimit
    {
        public float limit { get; set; }
    }

    public class ConfigurableJoint : Joint
    {
        public ConfigurableJointMotion xMotion { get; set; } = ConfigurableJointMotion.Free;
        public ConfigurableJointMotion yMotion { get; set; } = ConfigurableJointMotion.Free;
        public ConfigurableJointMotion zMotion { get; set; } = ConfigurableJointMotion.Free;
        public SoftJointLimit linearLimit { get; set; }
    }
}
