// Stand-in for the game the plugin runs in (namespace FistVR, and its global class fts), which can't be
// had here. Written from src/'s calls: the player, the hands, the throwable objects, the Sosigs and the
// layer manager. The game's own behaviour past what src/ reads (its AI, its melee auto-aim, haptics) is
// not rebuilt; the host sets the values.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.AI;

/// <summary>The game's ballistics helper.</summary>
public static class fts
{
    /// <summary>
    /// Launch velocities of the given speed that carry a projectile from proj_pos to target under
    /// gravity: how many there are (0, 1 or 2), the flatter one in s0.
    /// </summary>
    public static int solve_ballistic_arc(Vector3 proj_pos, float proj_speed, Vector3 target, float gravity, out Vector3 s0, out Vector3 s1)
    {
        s0 = Vector3.zero;
        s1 = Vector3.zero;
        Vector3 diff = target - proj_pos;
        Vector3 ground = new Vector3(diff.x, 0f, diff.z);
        float x = ground.magnitude;
        float y = diff.y;
        float v2 = proj_speed * proj_speed;
        // From x = v cos(a) t and y = v sin(a) t - g t^2 / 2: tan(a) = (v^2 -+ root) / (g x).
        float under = v2 * v2 - gravity * (gravity * x * x + 2f * y * v2);
        if (under < 0f || proj_speed <= 0f) return 0;
        float root = Mathf.Sqrt(under);
        float gx = gravity * x;
        double low = System.Math.Atan2(v2 - root, gx);
        double high = System.Math.Atan2(v2 + root, gx);
        Vector3 dir = x > 1e-6f ? ground / x : Vector3.zero;
        s0 = dir * ((float)System.Math.Cos(low) * proj_speed) + Vector3.up * ((float)System.Math.Sin(low) * proj_speed);
        s1 = dir * ((float)System.Math.Cos(high) * proj_speed) + Vector3.up * ((float)System.Math.Sin(high) * proj_speed);
        return root > 0f ? 2 : 1;
    }
}

namespace FistVR
{
    /// <summary>The game's global state; the host sets it.</summary>
    public static class GM
    {
        public static FVRPlayerBody CurrentPlayerBody;
        public static FVRMovementManager CurrentMovementManager;
    }

    public class FVRPlayerBody : MonoBehaviour
    {
        public Transform Head;
        public int PlayerIFF;

        public int GetPlayerIFF() { return PlayerIFF; }
    }

    public class FVRMovementManager : MonoBehaviour
    {
        public FVRViveHand[] Hands;
    }

    /// <summary>One frame of a controller's input; the host sets it each frame.</summary>
    public class HandInput
    {
        public bool TriggerDown;
        public bool TriggerPressed;
        public bool TriggerUp;
        public Vector3 VelLinearWorld;
        public Vector3 VelAngularWorld;
    }

    /// <summary>A haptic pattern; there is no device to play it on.</summary>
    public class FVRHapticBuzzProfile { }

    public class FVRHapticBuzzer
    {
        public FVRHapticBuzzProfile Buzz_BeginInteraction = new FVRHapticBuzzProfile();
    }

    public class FVRViveHand : MonoBehaviour
    {
        public HandInput Input = new HandInput();
        public FVRInteractiveObject CurrentInteractable;
        public FVRViveHand OtherHand;
        public Transform PointingTransform;
        public bool IsThisTheRightHand;
        public FVRHapticBuzzer Buzzer = new FVRHapticBuzzer();

        /// <summary>Haptics: there is no controller to vibrate.</summary>
        public void Buzz(FVRHapticBuzzProfile profile) { }
    }

    public class FVRHealthBar : MonoBehaviour { }

    public class FVRQuickBeltSlot : MonoBehaviour { }

    public class FVRInteractiveObject : MonoBehaviour
    {
        public bool IsHeld;

        /// <summary>The hand lets go.</summary>
        public virtual void EndInteraction(FVRViveHand hand)
        {
            IsHeld = false;
            if (hand != null && (object)hand.CurrentInteractable == (object)this) hand.CurrentInteractable = null;
        }
    }

    public class FVRPhysicalObject : FVRInteractiveObject
    {
        public MeleeParams MP = new MeleeParams();
        public FVRQuickBeltSlot QuickbeltSlot;

        public Rigidbody RootRigidbody { get { return GetComponent<Rigidbody>(); } }

        /// <summary>The release: the object leaves the hand with the hand's motion.</summary>
        public override void EndInteraction(FVRViveHand hand)
        {
            base.EndInteraction(hand);
            Rigidbody rb = RootRigidbody;
            if (rb != null && hand != null)
            {
                rb.velocity = hand.Input.VelLinearWorld;
                rb.angularVelocity = hand.Input.VelAngularWorld;
            }
            if (MP != null && MP.IsMeleeWeapon) MP.MeleeEndInteraction(hand);
        }

        public void SetQuickBeltSlot(FVRQuickBeltSlot slot)
        {
            QuickbeltSlot = slot;
        }

        public class MeleeParams
        {
            public bool IsMeleeWeapon;
            public bool CanNewStab;
            public bool CanNewLodge;
            public bool IsLongThrowable;
            public Transform StabDirection;
            public bool IsJointedToObject;
            public bool IsLodgedToObject;
            bool m_readyToAim;

            public bool GetReadyToAim() { return m_readyToAim; }
            public void SetReadyToAim(bool ready) { m_readyToAim = ready; }

            /// <summary>Lets go of whatever the weapon is stuck in or jointed to.</summary>
            public void DeJoint()
            {
                IsJointedToObject = false;
                IsLodgedToObject = false;
            }

            /// <summary>The game's melee release, whose auto-aim is not rebuilt here.</summary>
            // Not inlined, or the release would run this body past the plugin's prefix.
            [MethodImpl(MethodImplOptions.NoInlining)]
            public void MeleeEndInteraction(FVRViveHand hand) { }
        }
    }

    public class FVRMeleeWeapon : FVRPhysicalObject { }
    public class FVRFireArmAttachment : FVRPhysicalObject { }
    public class AttachableMeleeWeapon : FVRFireArmAttachment { }
    public class FVRFireArm : FVRPhysicalObject { }
    public class Handgun : FVRFireArm { }
    public class Revolver : FVRFireArm { }
    public class FVRFireArmMagazine : FVRPhysicalObject { }
    public class FVRFireArmClip : FVRPhysicalObject { }
    public class FVRFireArmRound : FVRPhysicalObject { }
    public class Speedloader : FVRPhysicalObject { }
    public class FVRGrenade : FVRPhysicalObject { }
    public class PinnedGrenade : FVRPhysicalObject { }
    public class FVRCappedGrenade : FVRPhysicalObject { }

    public class AIEntity : MonoBehaviour
    {
        public int IFFCode;
    }

    /// <summary>Whom a Sosig counts as a friend: those of its own IFF.</summary>
    public class SosigPriority
    {
        readonly Sosig m_sosig;

        public SosigPriority(Sosig sosig) { m_sosig = sosig; }

        public bool IsFriend(int iff) { return iff == m_sosig.GetIFF(); }
    }

    public class Sosig : MonoBehaviour
    {
        public enum SosigBodyState
        {
            InControl = 0,
            Ballistic = 1,
            Dead = 2,
        }

        public SosigBodyState BodyState;
        public Rigidbody CoreRB;
        public Transform CoreTarget;
        public List<SosigLink> Links = new List<SosigLink>();
        public AIEntity E;
        public SosigPriority Priority;
        public NavMeshAgent Agent;

        public int GetIFF() { return E != null ? E.IFFCode : -1; }

        /// <summary>True once every limb is gone.</summary>
        public bool IsBodyCompletelyDestroyed()
        {
            for (int i = 0; i < Links.Count; i++)
                if (Links[i] != null) return false;
            return true;
        }

        public Vector3 GetMostRelevantPoint() { return transform.position; }

        // The Sosig takes up its AI entity and its sense of friend and foe.
        private void Start()
        {
            if (E == null) E = GetComponent<AIEntity>();
            if (Priority == null) Priority = new SosigPriority(this);
        }

        public void SosigDies()
        {
            BodyState = SosigBodyState.Dead;
        }
    }

    public class SosigLink : MonoBehaviour
    {
        public Sosig S;
        public Rigidbody R;

        /// <summary>Whether the ray meets one of this link's wearables within dist; the nearest goes in wearable.</summary>
        public bool HitsWearable(Vector3 from, Vector3 dir, float dist, ref SosigWearable wearable)
        {
            RaycastHit[] hits = Physics.RaycastAll(from, dir, dist, ~0, QueryTriggerInteraction.Collide);
            float nearest = float.MaxValue;
            bool found = false;
            for (int i = 0; i < hits.Length; i++)
            {
                SosigWearable w = hits[i].collider.GetComponentInParent<SosigWearable>();
                if (w == null || (object)w.L != (object)this || hits[i].distance >= nearest) continue;
                nearest = hits[i].distance;
                wearable = w;
                found = true;
            }
            return found;
        }
    }

    public class SosigWearable : MonoBehaviour
    {
        public Sosig S;
        public SosigLink L;
        public float MeleeDamMult_Piercing = 1f;
    }

    /// <summary>A manager that makes itself the one instance when it wakes.</summary>
    public class ManagerSingleton<T> : MonoBehaviour where T : ManagerSingleton<T>
    {
        public static T Instance { get; private set; }

        protected void Awake()
        {
            Instance = (T)this;
        }
    }

    /// <summary>The layer manager: LM_Env holds the environment layers.</summary>
    public class IM : ManagerSingleton<IM>
    {
        public static LayerMask LM_Env;
    }
}
