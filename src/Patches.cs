/*
 * Hooks the game's release, melee-release, quickbelt and Sosig lifetime methods. Apply resolves
 * each target by reflection and passes it to Patch with the names of its prefix or postfix in this
 * class. Patch skips unresolved targets, attaches the hooks, and then reads the target's patch
 * info to confirm they landed. The release postfix hands the object to ThrowSolver.OnRelease, and
 * the melee-release prefix can replace vanilla entirely. The quickbelt prefix dejoints the weapon
 * first, and the Sosig postfixes keep SosigRegistry in step.
 */
using FistVR;
using HarmonyLib;
using System;
using System.Reflection;
using UnityEngine;

namespace ThrowAssist
{
    /// <summary>
    /// Harmony patches, applied once when the plugin loads.
    ///
    /// A target that can't be resolved is logged and skipped, so a game update that renames one of them
    /// degrades a single fix instead of the whole mod.
    /// </summary>
    public static class Patches
    {
        public static void Apply(Harmony harmony)
        {
            // The parameter type arrays pick the overloads that take exactly one FVRViveHand.
            var meleeRelease = AccessTools.Method(typeof(FVRPhysicalObject), nameof(FVRPhysicalObject.EndInteraction), new[] { typeof(FVRViveHand) });
            var meleeUp      = AccessTools.Method(typeof(FVRPhysicalObject.MeleeParams), nameof(FVRPhysicalObject.MeleeParams.MeleeEndInteraction), new[] { typeof(FVRViveHand) });
            // This method is named by string. AccessTools also searches non-public members.
            var quickbelt    = AccessTools.Method(typeof(FVRPhysicalObject), "SetQuickBeltSlot", new[] { typeof(FVRQuickBeltSlot) });

            // Sosig lifetime is watched through postfixes on Start and SosigDies.
            var gripRelease  = AccessTools.Method(typeof(Sosig), "Start", null, null);
            var sosigFlash = AccessTools.Method(typeof(Sosig), "SosigDies", null, null);

            // Hook names are looked up by string in this class, so renaming a hook method without
            // updating these strings leaves it unattached.
            Patch(harmony, meleeRelease, "FVRPhysicalObject.EndInteraction", null, "EndInteraction_Postfix");
            Patch(harmony, meleeUp, "FVRPhysicalObject.MeleeParams.MeleeEndInteraction", "MeleeEndInteraction_Prefix", null);
            Patch(harmony, quickbelt, "FVRPhysicalObject.SetQuickBeltSlot", "SetQuickBeltSlot_Prefix", null);
            Patch(harmony, gripRelease, "Sosig.Start", null, "SosigStart_Postfix");
            Patch(harmony, sosigFlash, "Sosig.SosigDies", null, "SosigDies_Postfix");
        }

        private static void Patch(Harmony harmony, MethodInfo target, string label, string prefixName, string postfixName)
        {
            if (target == null)
            {
                Plugin.Log.LogError("[ThrowAssist] could not resolve " + label + " - that part of the mod is inactive on this game build.");
                return;
            }
            try
            {
                // The hooks are private static methods of this class, and AccessTools.Method finds
                // them by name.
                var pre  = prefixName  == null ? null : new HarmonyMethod(AccessTools.Method(typeof(Patches), prefixName));
                var post = postfixName == null ? null : new HarmonyMethod(AccessTools.Method(typeof(Patches), postfixName));
                harmony.Patch(target, prefix: pre, postfix: post);
            }
            catch (Exception ex)
            {
                // This returns before verification, so a failed patch is logged once.
                Plugin.Log.LogError("[ThrowAssist] patching " + label + " threw: " + ex);
                return;
            }

            // Verified by PatchInfo rather than assumed.
            var info = Harmony.GetPatchInfo(target);
            // The counts come from the target's shared patch info, so they include hooks from
            // every Harmony owner, not only this one.
            int pre_count  = info == null ? 0 : info.Prefixes.Count;
            int post_count = info == null ? 0 : info.Postfixes.Count;
            // Each hook kind that was requested needs at least one entry.
            bool ok = info != null
                   && (prefixName  == null || pre_count  > 0)
                   && (postfixName == null || post_count > 0);
            if (ok)
                Plugin.Log.LogInfo("[ThrowAssist] patched " + label + " (prefixes=" + pre_count + ", postfixes=" + post_count + ")");
            else
                Plugin.Log.LogError("[ThrowAssist] patch did NOT attach to " + label + " - throw assist will not work correctly.");
        }

        // ----- PATCH 1: run the throw solve when an object is released ---------------------------------

        private static void EndInteraction_Postfix(FVRPhysicalObject __instance, FVRViveHand hand)
        {
            try
            {
                // Because this is a postfix, the game's own EndInteraction has already run. The
                // catch stops a solver failure from propagating into the game's release path.
                ThrowSolver.OnRelease(__instance, hand);
            }
            catch (Exception ex)
            {
                Plugin.Log.LogError("[ThrowAssist] throw solve failed: " + ex);
            }
        }

        // ----- PATCH 2: clear the ready-to-aim flag instead of running vanilla's melee release ----------

        private static bool MeleeEndInteraction_Prefix(FVRPhysicalObject.MeleeParams __instance)
        {
            if (!Plugin.Enabled.Value) return true;

            // Returning true runs vanilla's MeleeEndInteraction unchanged.
            if (!Plugin.SuppressVanillaAutoAim.Value) return true;

            try
            {
                // The flag is cleared only when it is set.
                if (__instance != null && __instance.GetReadyToAim()) __instance.SetReadyToAim(false);
            }
            catch (Exception ex)
            {
                Plugin.Log.LogError("[ThrowAssist] clearing ready-to-aim failed: " + ex);
            }
            // Vanilla is skipped even when clearing the flag threw.
            return false;
        }

        // ----- PATCH 3: detach before a weapon goes into the quick belt ------------------------------

        private static void SetQuickBeltSlot_Prefix(FVRPhysicalObject __instance, FVRQuickBeltSlot slot)
        {
            if (!Plugin.Enabled.Value) return;
            if (!Plugin.DetachOnHolster.Value) return;
            // Calls without a slot pass through untouched.
            if (__instance == null || slot == null) return;

            var mp = __instance.MP;
            if (mp == null) return;
            // Only a weapon that is jointed or lodged into something is dejointed.
            if (!mp.IsJointedToObject && !mp.IsLodgedToObject) return;

            // As a prefix, this runs before the slot assignment itself.
            mp.DeJoint();
            if (Plugin.DebugLog.Value)
                Plugin.Log.LogInfo("[ThrowAssist] detached " + __instance.name + " before holstering.");
        }

        // ----- Sosig lifetime --------
        // Registered when a Sosig starts, removed when it dies.
        private static void SosigStart_Postfix(Sosig __instance)
        {
            // Registration runs after the game's Start has finished.
            SosigRegistry.Add(__instance);
        }

        private static void SosigDies_Postfix(Sosig __instance)
        {
            // Removal happens after the game's own death handling.
            SosigRegistry.Remove(__instance);
        }
    }
}
