using FistVR;
using UnityEngine;

namespace ThrowAssist
{
    /// <summary>Shared ballistics used by marker leading and arc throws.</summary>
    public static class Ballistic
    {
        const int Buffer = 16;
        static readonly RaycastHit[] Hits = new RaycastHit[Buffer];

        /// <summary>Vertical distance from point down to the nearest non-self
        /// collider within maxDrop. Returns 0 when the point is on/through
        /// geometry and float.MaxValue when nothing is below.</summary>
        public static float ClearanceBelow(Vector3 point, float maxDrop, Sosig selfSosig, Transform selfRoot)
        {
            float best = float.MaxValue;
            // The ray starts 2 cm above the point, so a point resting on a surface still hits it.
            // The 2 cm are subtracted again and a negative result is clamped to 0. Layer 2 is
            // excluded and triggers are ignored.
            int n = Physics.RaycastNonAlloc(point + Vector3.up * 0.02f, Vector3.down,
                Hits, maxDrop + 0.02f, ~(1 << 2), QueryTriggerInteraction.Ignore);
            // Non-alloc results are unordered, so every hit is scanned for the minimum. At most 16
            // hits are kept in the shared static buffer.
            for (int i = 0; i < n; i++)
            {
                Collider c = Hits[i].collider;
                if (c == null || IsSelf(c, selfSosig, selfRoot)) continue;
                float d = Hits[i].distance - 0.02f;
                if (d < best) best = d;
            }
            return best < 0f ? 0f : best;
        }

        static bool IsSelf(Collider c, Sosig s, Transform root)
        {
            if (s != null)
            {
                SosigLink l = c.GetComponentInParent<SosigLink>();
                if (l != null && l.S == s) return true;
                SosigWearable w = c.GetComponentInParent<SosigWearable>();
                if (w != null && w.S == s) return true;
            }
            return root != null && (c.transform == root || c.transform.IsChildOf(root));
        }

        /// <summary>Time (seconds) for an object moving at verticalSpeed to drop
        /// clearance metres under gravity. Returns float.MaxValue when there is
        /// no gravity or no ground.</summary>
        public static float TimeToGround(float verticalSpeed, float clearance)
        {
            float a = Mathf.Abs(Physics.gravity.y);
            if (a < 0.01f || clearance >= float.MaxValue) return float.MaxValue;
            float disc = verticalSpeed * verticalSpeed + 2f * a * Mathf.Max(clearance, 0f);
            if (disc <= 0f) return 0f;
            // Solves for the positive root of the drop equation, with upward speed positive. From
            // rest, 1.962 m of clearance under 9.81 gravity gives about 0.632 s.
            return Mathf.Max(0f, (verticalSpeed + Mathf.Sqrt(disc)) / a);
        }
    }
}
