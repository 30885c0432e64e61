using System;
using FistVR;
using ThrowAssist;
using UnityEngine;

// Plays the host's part once: builds a small world on the stand-ins, loads the plugin as the loader
// does, throws a knife at a Sosig and reports what the plugin made of the throw.
static class Program
{
    /// <summary>
    /// Only objects given a layer get a BoxCollider; with a null layer, size is ignored. The parent
    /// is set first and the position afterwards, so at is a world position even under a parent.
    /// </summary>
    static GameObject Make(string name, Vector3 at, Transform parent, string layer, Vector3 size)
    {
        GameObject go = new GameObject(name);
        if (parent != null) go.transform.SetParent(parent, false);
        go.transform.position = at;
        if (layer != null)
        {
            go.layer = LayerMask.NameToLayer(layer);
            go.AddComponent<BoxCollider>().size = size;
        }
        return go;
    }

    static void Main()
    {
        new GameObject("IM").AddComponent<IM>();
        IM.LM_Env = 1 << LayerMask.NameToLayer("Environment");
        Make("Floor", new Vector3(0f, -0.05f, 5f), null, "Environment", new Vector3(20f, 0.1f, 20f));

        // The player: a head and two hands.
        GameObject player = Make("Player", Vector3.zero, null, null, Vector3.zero);
        FVRPlayerBody body = player.AddComponent<FVRPlayerBody>();
        body.Head = Make("Head", new Vector3(0f, 1.6f, 0f), player.transform, null, Vector3.zero).transform;
        FVRViveHand left = Make("LeftHand", new Vector3(-0.3f, 1.3f, 0.3f), player.transform, null, Vector3.zero).AddComponent<FVRViveHand>();
        FVRViveHand right = Make("RightHand", new Vector3(0.3f, 1.3f, 0.3f), player.transform, null, Vector3.zero).AddComponent<FVRViveHand>();
        right.IsThisTheRightHand = true;
        left.OtherHand = right;
        right.OtherHand = left;
        FVRMovementManager movement = player.AddComponent<FVRMovementManager>();
        movement.Hands = new[] { left, right };
        GM.CurrentPlayerBody = body;
        GM.CurrentMovementManager = movement;

        // One Sosig, 6 m ahead: head, torso and legs.
        GameObject root = Make("Sosig", new Vector3(0f, 0f, 6f), null, null, Vector3.zero);
        Sosig sosig = root.AddComponent<Sosig>();
        // IFF 1 against the player's default PlayerIFF of 0, so the Sosig's SosigPriority does not
        // count the player as a friend.
        root.AddComponent<AIEntity>().IFFCode = 1;
        string[] names = { "Head", "Torso", "Legs" };
        float[] heights = { 1.6f, 1.15f, 0.45f };
        Vector3[] sizes = { new Vector3(0.25f, 0.3f, 0.25f), new Vector3(0.4f, 0.55f, 0.25f), new Vector3(0.35f, 0.85f, 0.25f) };
        for (int i = 0; i < names.Length; i++)
        {
            GameObject limb = Make(names[i], new Vector3(0f, heights[i], 6f), root.transform, "AgentBody", sizes[i]);
            SosigLink link = limb.AddComponent<SosigLink>();
            link.S = sosig;
            link.R = limb.AddComponent<Rigidbody>();
            link.R.isKinematic = true;
            sosig.Links.Add(link);
        }
        // Links[1] is the torso, by the order of names above.
        sosig.CoreRB = sosig.Links[1].R;

        // The loader's part.
        new GameObject("BepInEx_Manager").AddComponent<Plugin>();
        Plugin.DebugLog.Value = true;
        World.Step(0.02f);

        // A knife in the right hand, thrown a few degrees right of the Sosig's chest.
        GameObject blade = Make("Knife", right.transform.position + Vector3.forward * 0.12f, null, "Interactable", new Vector3(0.01f, 0.04f, 0.3f));
        Rigidbody rb = blade.AddComponent<Rigidbody>();
        rb.mass = 0.3f;
        // This is the box inertia m(a²+b²)/12 of the 0.01 × 0.04 × 0.3 blade. About z it is 0.3 ×
        // (0.0001 + 0.0016) / 12 ≈ 0.00004, and about x it is 0.3 × (0.0016 + 0.09) / 12 ≈ 0.0023.
        rb.inertiaTensor = new Vector3(0.0023f, 0.0022f, 0.00004f);
        rb.maxAngularVelocity = 40f;
        FVRMeleeWeapon knife = blade.AddComponent<FVRMeleeWeapon>();
        knife.MP.IsMeleeWeapon = true;
        knife.MP.CanNewStab = true;
        right.CurrentInteractable = knife;
        knife.IsHeld = true;
        Vector3 toChest = new Vector3(0f, 1.2f, 6f) - right.transform.position;
        // From the hand to the chest is (-0.3, -0.1, 5.7). Scaled to 5, turned 5° about up toward
        // +x and lifted by 1.5, it becomes about (0.17, 1.41, 5.00), magnitude 5.2.
        Vector3 thrown = Quaternion.AngleAxis(5f, Vector3.up) * toChest.normalized * 5f + Vector3.up * 1.5f;
        right.Input.VelLinearWorld = thrown;
        right.Input.VelAngularWorld = new Vector3(10f, 0f, 0f);
        knife.EndInteraction(right);
        // Read right after the release, so this holds whatever the release path left after the
        // stub copied the hand's velocity into the rigidbody.
        Vector3 solved = rb.velocity;

        float closest = float.MaxValue;
        string limbName = "";
        for (int step = 0; step < 60; step++)
        {
            World.Step(0.02f);
            foreach (SosigLink link in sosig.Links)
            {
                Bounds b = link.GetComponent<Collider>().bounds;
                Vector3 p = knife.transform.position;
                // Clamping p into the box gives the box's nearest point, so gap is 0 inside it.
                // For example, torso bounds (-0.2, 0.875, 5.875) to (0.2, 1.425, 6.125) clamp p =
                // (0.5, 1.2, 6.3) to (0.2, 1.2, 6.125), a gap of about 0.35.
                float gap = Vector3.Distance(p, Vector3.Min(Vector3.Max(p, b.min), b.max));
                // Strict less-than keeps the earlier limb when two limbs tie.
                if (gap < closest) { closest = gap; limbName = link.name; }
            }
        }

        Console.WriteLine("thrown: " + thrown + " (" + thrown.magnitude.ToString("F1") + " m/s)");
        Console.WriteLine("solved: " + solved + " (" + solved.magnitude.ToString("F1") + " m/s)");
        Console.WriteLine("closest approach to the " + limbName + ": " + closest.ToString("F3") + " m");
    }
}
