using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;
using BepInEx.Configuration;
using FistVR;
using ThrowAssist;
using UnityEngine;
using Xunit;

// The plugin's state is static and its patches are applied once, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ThrowAssist.Tests
{
    [CollectionDefinition("Plugin")]
    public class PluginCollection : ICollectionFixture<Host> { }

    /// <summary>
    /// Plays the host's part: loads the plugin once per test run, as the loader does, and builds the
    /// stand-in world each test throws in.
    /// </summary>
    public class Host
    {
        public static readonly StringBuilder Log = new StringBuilder();
        public static GameObject PluginObject;
        /// <summary>What the plugin logged while it loaded.</summary>
        public static string LoadLog;
        static readonly Dictionary<FieldInfo, object> Defaults = new Dictionary<FieldInfo, object>();

        public Host()
        {
            if (PluginObject != null) return;
            Console.SetOut(new StringWriter(Log));
            PluginObject = new GameObject("BepInEx_Manager");
            PluginObject.AddComponent<Plugin>();
            LoadLog = Log.ToString();
            foreach (FieldInfo f in typeof(Plugin).GetFields(BindingFlags.Public | BindingFlags.Static))
                if (f.FieldType.IsGenericType && f.FieldType.GetGenericTypeDefinition() == typeof(ConfigEntry<>))
                    Defaults[f] = Value(f);
        }

        static PropertyInfo ValueOf(FieldInfo f) { return f.FieldType.GetProperty("Value"); }
        static object Value(FieldInfo f) { return ValueOf(f).GetValue(f.GetValue(null)); }

        /// <summary>Empties the world but for the plugin and puts every setting back to its default.</summary>
        public static void Reset()
        {
            foreach (KeyValuePair<FieldInfo, object> d in Defaults) ValueOf(d.Key).SetValue(d.Key.GetValue(null), d.Value);
            GM.CurrentPlayerBody = null;
            GM.CurrentMovementManager = null;
            foreach (Transform t in UnityEngine.Object.FindObjectsOfType<Transform>())
                if (t.parent == null && t.gameObject != PluginObject) UnityEngine.Object.Destroy(t.gameObject);
            UnityEngine.Physics.gravity = new Vector3(0f, -9.81f, 0f);
            Step(2);
            Log.Clear();
        }

        public static void Step(int frames)
        {
            for (int i = 0; i < frames; i++) World.Step(0.02f);
        }

        public static GameObject Make(string name, Vector3 at, Transform parent = null)
        {
            GameObject go = new GameObject(name);
            if (parent != null) go.transform.SetParent(parent, false);
            go.transform.position = at;
            return go;
        }

        public static BoxCollider Box(GameObject go, Vector3 size, string layer)
        {
            go.layer = LayerMask.NameToLayer(layer);
            BoxCollider box = go.AddComponent<BoxCollider>();
            box.size = size;
            return box;
        }

        /// <summary>The player at the origin looking down +z, both hands, and the layer manager.</summary>
        public static FVRViveHand[] Player()
        {
            GameObject im = new GameObject("IM");
            im.AddComponent<IM>();
            IM.LM_Env = 1 << LayerMask.NameToLayer("Environment");

            GameObject bodyGo = Make("Player", Vector3.zero);
            FVRPlayerBody body = bodyGo.AddComponent<FVRPlayerBody>();
            body.Head = Make("Head", new Vector3(0f, 1.6f, 0f), bodyGo.transform).transform;
            FVRMovementManager mgr = bodyGo.AddComponent<FVRMovementManager>();
            FVRViveHand left = Hand(bodyGo, "LeftHand", new Vector3(-0.3f, 1.3f, 0.3f));
            FVRViveHand right = Hand(bodyGo, "RightHand", new Vector3(0.3f, 1.3f, 0.3f));
            right.IsThisTheRightHand = true;
            left.OtherHand = right;
            right.OtherHand = left;
            mgr.Hands = new[] { left, right };
            GM.CurrentPlayerBody = body;
            GM.CurrentMovementManager = mgr;
            return mgr.Hands;
        }

        static FVRViveHand Hand(GameObject body, string name, Vector3 at)
        {
            GameObject go = Make(name, at, body.transform);
            FVRViveHand hand = go.AddComponent<FVRViveHand>();
            hand.PointingTransform = Make("Pointer", at, go.transform).transform;
            return hand;
        }

        /// <summary>A standing Sosig facing the player, started by a frame step: head, torso and legs.</summary>
        public static Sosig Sosig(Vector3 feet, string name = "Sosig")
        {
            GameObject root = Make(name, feet);
            Sosig s = root.AddComponent<Sosig>();
            root.AddComponent<AIEntity>().IFFCode = 1;
            Limb(s, "Head", new Vector3(0f, 1.6f, 0f), new Vector3(0.25f, 0.3f, 0.25f));
            SosigLink torso = Limb(s, "Torso", new Vector3(0f, 1.15f, 0f), new Vector3(0.4f, 0.55f, 0.25f));
            Limb(s, "Legs", new Vector3(0f, 0.45f, 0f), new Vector3(0.35f, 0.85f, 0.25f));
            s.CoreRB = torso.R;
            Step(1);
            return s;
        }

        static SosigLink Limb(Sosig s, string name, Vector3 local, Vector3 size)
        {
            GameObject go = Make(name, s.transform.position + local, s.transform);
            Box(go, size, "AgentBody");
            SosigLink link = go.AddComponent<SosigLink>();
            link.S = s;
            link.R = go.AddComponent<Rigidbody>();
            link.R.isKinematic = true;
            s.Links.Add(link);
            return link;
        }

        /// <summary>A wearable under the limb with its own collider, tied to the link.</summary>
        public static SosigWearable Wear(SosigLink link, string name, Vector3 centre, Vector3 size, float piercing)
        {
            GameObject go = Make(name, centre, link.transform);
            Box(go, size, "AgentBody");
            SosigWearable w = go.AddComponent<SosigWearable>();
            w.S = link.S;
            w.L = link;
            w.MeleeDamMult_Piercing = piercing;
            return w;
        }

        /// <summary>A blade 30 cm long along its local z, thin across x, as the game's prefab would have it.</summary>
        public static T Weapon<T>(string name) where T : FVRPhysicalObject
        {
            GameObject go = new GameObject(name);
            Box(go, new Vector3(0.01f, 0.04f, 0.3f), "Interactable");
            Rigidbody rb = go.AddComponent<Rigidbody>();
            rb.mass = 0.3f;
            rb.drag = 0.05f;
            rb.inertiaTensor = new Vector3(0.0023f, 0.0022f, 0.00004f);
            rb.maxAngularVelocity = 40f;
            T obj = go.AddComponent<T>();
            obj.MP.IsMeleeWeapon = typeof(FVRMeleeWeapon).IsAssignableFrom(typeof(T));
            obj.MP.CanNewStab = obj.MP.IsMeleeWeapon;
            return obj;
        }

        /// <summary>Puts the object in the hand, grip at its back end, then lets go with that velocity.</summary>
        public static Vector3 Release(FVRPhysicalObject obj, FVRViveHand hand, Vector3 velocity, Vector3 spin = default(Vector3))
        {
            obj.transform.position = hand.transform.position + Vector3.forward * 0.12f;
            obj.transform.rotation = Quaternion.LookRotation(velocity);
            Grab(obj, hand);
            hand.Input.VelLinearWorld = velocity;
            hand.Input.VelAngularWorld = spin;
            obj.EndInteraction(hand);
            return obj.RootRigidbody.velocity;
        }

        public static void Grab(FVRPhysicalObject obj, FVRViveHand hand)
        {
            hand.CurrentInteractable = obj;
            obj.IsHeld = true;
        }

        /// <summary>The chest of a Sosig standing 6 m ahead.</summary>
        public static readonly Vector3 Chest = new Vector3(0f, 1.2f, 6f);

        /// <summary>Lets go of the object 3 degrees off that chest at 5 m/s, with the hand's spin.</summary>
        public static Vector3 ThrowAtChest(FVRPhysicalObject obj, FVRViveHand hand, Vector3 spin = default(Vector3))
        {
            return Release(obj, hand, Toward(hand, Chest, 5f, 3f), spin);
        }

        /// <summary>A throw of the given speed toward the point, turned the given degrees to the right.</summary>
        public static Vector3 Toward(FVRViveHand hand, Vector3 point, float speed, float degreesOff)
        {
            Vector3 dir = (point - hand.transform.position).normalized;
            return Quaternion.AngleAxis(degreesOff, Vector3.up) * (dir * speed) + Vector3.up * 1.5f;
        }

        /// <summary>
        /// Steps the flight for the given frames (running the host's move first, if any) and gives how
        /// close the object's centre came to the target, as gap measures it.
        /// </summary>
        public static float ClosestApproach(FVRPhysicalObject obj, Func<Vector3, float> gap, int frames, Action move = null)
        {
            float best = float.MaxValue;
            for (int i = 0; i < frames; i++)
            {
                if (move != null) move();
                World.Step(0.02f);
                best = Math.Min(best, gap(obj.transform.position));
            }
            return best;
        }

        /// <summary>How far a point is from the nearest limb of the Sosig.</summary>
        public static float GapToSosig(Vector3 p, Sosig s)
        {
            float best = float.MaxValue;
            foreach (SosigLink l in s.Links) best = Math.Min(best, Gap(p, l.GetComponent<Collider>()));
            return best;
        }

        /// <summary>Steps the flight until the object passes the plane z = const, and gives where it crossed.</summary>
        public static Vector3 Crossing(FVRPhysicalObject obj, float z)
        {
            for (int i = 0; i < 200; i++)
            {
                Vector3 before = obj.transform.position;
                World.Step(0.02f);
                Vector3 after = obj.transform.position;
                if (after.z >= z) return Vector3.Lerp(before, after, (z - before.z) / (after.z - before.z));
            }
            throw new Xunit.Sdk.XunitException("never reached z = " + z);
        }

        public static float Gap(Vector3 p, Collider c)
        {
            return Gap(p, c.bounds);
        }

        public static float Gap(Vector3 p, Bounds b)
        {
            return Vector3.Distance(p, Vector3.Min(Vector3.Max(p, b.min), b.max));
        }
    }
}
