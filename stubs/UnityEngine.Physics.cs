// Stand-in for the Unity engine's physics (UnityEngine), which can't be had outside the game: ray,
// sphere and line casts against box and sphere colliders, and rigidbodies moved under gravity by
// World.Step. There are no contacts: bodies pass through each other.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// A query sends the normalised direction to each collider that passes the enabled, active,
    /// layer and trigger checks. Each collider shape works out its own first touch, and the hits
    /// come back unsorted.
    /// </summary>
    public enum QueryTriggerInteraction
    {
        UseGlobal = 0,
        Ignore = 1,
        Collide = 2,
    }

    public struct RaycastHit
    {
        internal Collider m_Collider;
        internal Vector3 m_Point;
        internal Vector3 m_Normal;
        internal float m_Distance;

        public Collider collider { get { return m_Collider; } }
        public Vector3 point { get { return m_Point; } }
        public Vector3 normal { get { return m_Normal; } }
        public float distance { get { return m_Distance; } }
    }

    public struct LayerMask
    {
        // Unity's built-in layers, then the game's that src/ names.
        static readonly string[] Names = new string[32];

        static LayerMask()
        {
            Names[0] = "Default";
            Names[1] = "TransparentFX";
            Names[2] = "Ignore Raycast";
            Names[4] = "Water";
            Names[5] = "UI";
            Names[8] = "Environment";
            Names[9] = "AgentBody";
            Names[10] = "Interactable";
            Names[11] = "AIEntity";
        }

        int m_Mask;

        public static implicit operator int(LayerMask mask) { return mask.m_Mask; }
        public static implicit operator LayerMask(int mask) { return new LayerMask { m_Mask = mask }; }

        /// <summary>The layer's index, or -1 for a name no layer has.</summary>
        public static int NameToLayer(string layerName)
        {
            return Array.IndexOf(Names, layerName);
        }
    }

    public class Collider : Component
    {
        public bool enabled = true;
        public bool isTrigger;

        /// <summary>The world-space box around the shape.</summary>
        public virtual Bounds bounds { get { return new Bounds(transform.position, Vector3.zero); } }

        /// <summary>
        /// The first point where a sphere of the given radius, moving from o along the unit d, touches the
        /// shape within max. A ray (radius 0) that starts inside does not hit; a sphere that overlaps the
        /// shape at its start hits at distance 0 with point (0,0,0).
        /// </summary>
        internal virtual bool Cast(Vector3 o, Vector3 d, float max, float radius, out RaycastHit hit)
        {
            hit = default(RaycastHit);
            return false;
        }

        internal bool Overlapping(float radius, out RaycastHit hit, Vector3 d)
        {
            hit = default(RaycastHit);
            if (radius <= 0f) return false;
            hit.m_Collider = this;
            hit.m_Normal = -d;
            return true;
        }
    }

    public class BoxCollider : Collider
    {
        public Vector3 center;
        public Vector3 size = Vector3.one;

        Vector3 Half { get { return Vector3.Scale(size, transform.lossyScale).Abs() * 0.5f; } }

        public override Bounds bounds
        {
            get
            {
                Vector3 h = Half;
                Quaternion r = transform.rotation;
                Vector3 world = (r * new Vector3(h.x, 0f, 0f)).Abs() + (r * new Vector3(0f, h.y, 0f)).Abs() + (r * new Vector3(0f, 0f, h.z)).Abs();
                return new Bounds(transform.TransformPoint(center), world * 2f);
            }
        }

        internal override bool Cast(Vector3 o, Vector3 d, float max, float radius, out RaycastHit hit)
        {
            hit = default(RaycastHit);
            Vector3 h = Half;
            Vector3 c = transform.TransformPoint(center);
            Quaternion toLocal = Quaternion.Inverse(transform.rotation);
            Vector3 lo = toLocal * (o - c);
            Vector3 ld = toLocal * d;

            if (Outside(lo, h) < radius) return Overlapping(radius, out hit, d);

            // Slabs of the box grown by the radius give where the sweep can first touch.
            float enter = float.MinValue, exit = float.MaxValue;
            int axis = 0;
            for (int i = 0; i < 3; i++)
            {
                float e = h[i] + radius;
                if (Math.Abs(ld[i]) < 1e-9f)
                {
                    if (Math.Abs(lo[i]) > e) return false;
                    continue;
                }
                float t1 = (-e - lo[i]) / ld[i];
                float t2 = (e - lo[i]) / ld[i];
                if (t1 > t2) { float s = t1; t1 = t2; t2 = s; }
                if (t1 > enter) { enter = t1; axis = i; }
                if (t2 < exit) exit = t2;
            }
            if (enter > exit || exit < 0f || enter > max) return false;

            // Near an edge or a corner the grown box is rounded: march on by the distance to the box.
            float t = Math.Max(enter, 0f);
            Vector3 p = lo + ld * t;
            for (int k = 0; k < 200; k++)
            {
                p = lo + ld * t;
                float gap = Outside(p, h) - radius;
                if (gap < 1e-5f) break;
                t += gap;
                if (t > max || t > exit) return false;
            }
            if (t > max) return false;

            Vector3 touch = Vector3.Min(Vector3.Max(p, -h), h);
            Vector3 n;
            if (radius > 0f) n = (p - touch).normalized;
            else n = new Vector3(axis == 0 ? -Math.Sign(ld.x) : 0f, axis == 1 ? -Math.Sign(ld.y) : 0f, axis == 2 ? -Math.Sign(ld.z) : 0f);
            Quaternion toWorld = transform.rotation;
            hit.m_Collider = this;
            hit.m_Distance = t;
            hit.m_Point = c + toWorld * touch;
            hit.m_Normal = (toWorld * n).normalized;
            return true;
        }

        // Distance from a local point to the box, negative inside.
        static float Outside(Vector3 p, Vector3 h)
        {
            Vector3 q = p.Abs() - h;
            Vector3 outer = Vector3.Max(q, Vector3.zero);
            return outer.magnitude + Math.Min(Math.Max(q.x, Math.Max(q.y, q.z)), 0f);
        }
    }

    public class SphereCollider : Collider
    {
        public Vector3 center;
        public float radius = 0.5f;

        float WorldRadius
        {
            get
            {
                Vector3 s = transform.lossyScale.Abs();
                return radius * Math.Max(s.x, Math.Max(s.y, s.z));
            }
        }

        public override Bounds bounds
        {
            get { return new Bounds(transform.TransformPoint(center), Vector3.one * (WorldRadius * 2f)); }
        }

        internal override bool Cast(Vector3 o, Vector3 d, float max, float sweep, out RaycastHit hit)
        {
            hit = default(RaycastHit);
            Vector3 c = transform.TransformPoint(center);
            float r = WorldRadius;
            float reach = r + sweep;
            Vector3 oc = o - c;
            float cc = Vector3.Dot(oc, oc) - reach * reach;
            if (cc < 0f) return Overlapping(sweep, out hit, d);
            float b = Vector3.Dot(oc, d);
            float disc = b * b - cc;
            if (disc < 0f) return false;
            float t = -b - (float)Math.Sqrt(disc);
            if (t < 0f || t > max) return false;
            Vector3 n = (o + d * t - c).normalized;
            hit.m_Collider = this;
            hit.m_Distance = t;
            hit.m_Point = c + n * r;
            hit.m_Normal = n;
            return true;
        }
    }

    public class Collision { }

    public class Rigidbody : Component
    {
        public Vector3 velocity;
        public Vector3 angularVelocity;
        /// <summary>
        /// Mass, centre of mass and the inertia fields are stored, but no motion here reads them.
        /// </summary>
        public float mass = 1f;
        public float drag;
        public float angularDrag = 0.05f;
        public bool isKinematic;
        public bool useGravity = true;
        public Vector3 centerOfMass;
        public Vector3 inertiaTensor = Vector3.one;
        public Quaternion inertiaTensorRotation = Quaternion.identity;
        public float maxAngularVelocity = 7f;

        public Vector3 position
        {
            get { return transform.position; }
            set { transform.position = value; }
        }

        public Quaternion rotation
        {
            get { return transform.rotation; }
            set { transform.rotation = value; }
        }

        /// <summary>
        /// Always false here, whereas Unity puts bodies at rest to sleep.
        /// </summary>
        public bool IsSleeping() { return false; }

        public void MoveRotation(Quaternion rot)
        {
            // The turn is applied at once, whereas Unity moves a kinematic body there during the
            // next physics step.
            transform.rotation = rot;
        }

        // One time step: exact under constant gravity, then drag, then the turn.
        internal void Integrate(float dt)
        {
            // Called once per World.Step with the frame's dt, whereas Unity steps bodies by
            // fixedDeltaTime.
            if (isKinematic) return;
            Vector3 g = useGravity ? Physics.gravity : Vector3.zero;
            position = position + velocity * dt + g * (0.5f * dt * dt);
            velocity = (velocity + g * dt) * Math.Max(0f, 1f - drag * dt);
            angularVelocity = Vector3.ClampMagnitude(angularVelocity, maxAngularVelocity) * Math.Max(0f, 1f - angularDrag * dt);
            float w = angularVelocity.magnitude;
            if (w > 0f) rotation = Quaternion.AngleAxis(w * dt / Mathf.Deg2Rad, angularVelocity) * rotation;
        }
    }

    public static class Physics
    {
        public static Vector3 gravity = new Vector3(0f, -9.81f, 0f);

        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            return Cast(origin, direction, maxDistance, 0f, layerMask, queryTriggerInteraction).ToArray();
        }

        public static int RaycastNonAlloc(Vector3 origin, Vector3 direction, RaycastHit[] results, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            List<RaycastHit> hits = Cast(origin, direction, maxDistance, 0f, layerMask, queryTriggerInteraction);
            int n = Math.Min(hits.Count, results.Length);
            for (int i = 0; i < n; i++) results[i] = hits[i];
            return n;
        }

        public static RaycastHit[] SphereCastAll(Vector3 origin, float radius, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            return Cast(origin, direction, maxDistance, radius, layerMask, queryTriggerInteraction).ToArray();
        }

        public static bool Linecast(Vector3 start, Vector3 end, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            Vector3 d = end - start;
            return Cast(start, d, d.magnitude, 0f, layerMask, queryTriggerInteraction).Count > 0;
        }

        // Every enabled collider of an active object on the mask, in no particular order.
        static List<RaycastHit> Cast(Vector3 origin, Vector3 direction, float maxDistance, float radius, int layerMask, QueryTriggerInteraction triggers)
        {
            List<RaycastHit> hits = new List<RaycastHit>();
            Vector3 d = direction.normalized;
            if (d.sqrMagnitude == 0f) return hits;
            foreach (Component c in World.Components.ToArray())
            {
                Collider col = c as Collider;
                if (col == null || !col.enabled || !col.gameObject.activeInHierarchy) continue;
                if ((layerMask & (1 << col.gameObject.layer)) == 0) continue;
                if (col.isTrigger && triggers == QueryTriggerInteraction.Ignore) continue;
                RaycastHit hit;
                if (col.Cast(origin, d, maxDistance, radius, out hit)) hits.Add(hit);
            }
            return hits;
        }
    }
}
