using System;
using System.Collections.Generic;
using FistVR;
using UnityEngine;
using BepInEx.Logging;

namespace ThrowAssist
{
    /// <summary>
    /// Bends an object's thrown velocity and angular velocity toward a likely target.
    /// </summary>
    public static class ThrowSolver
    {
        /// <summary>
        /// One possible target: a Sosig limb or a marker. AimBase is where the target is now and
        /// AimPoint is where the throw should go, which differ only when the target is led. A lower
        /// Score is better. Static means lead is skipped.
        /// </summary>
        private struct Candidate
        {
            public Sosig Sosig;
            public Vector3 AimPoint;
            public Vector3 SegmentOffset;
            public float Distance;
            public float Score;
            public bool Static;
            public AimMarker Marker;
            public SosigLink Link;
            public Vector3 AimBase;
        }

        /// <summary>
        /// Also sets how many segments ArcIsClear samples the arc in, so changing it changes both
        /// the solver retries and the obstacle check.
        /// </summary>
        private const int MaxSolveAttempts = 12;

        // How long the hand ray and cones stay on screen.
        private const float DrawSeconds = 0.5f;

        // The layer bitmask of the typed layer names, cached so we don't re-parse on every throw.
        private static int _cachedMask;
        private static string _cachedMaskSource;

        /// <summary>
        /// Trace line, written only when DebugLog is on. The string is still built at every call
        /// site.
        /// </summary>
        private static void T(string msg)
        {
            if (Plugin.DebugLog.Value) Plugin.Log.LogInfo("[TA] " + msg);
        }

        public static void OnRelease(FVRPhysicalObject obj, FVRViveHand hand)
        {
            if (!Plugin.Enabled.Value) { return; }
            // Every later step reads the rigidbody, the hand's input and the player's head, so any
            // missing piece leaves the throw exactly as the game produced it.
            if (obj == null || hand == null) { T("release: null obj/hand"); return; }
            T("release: " + obj.name + " (" + obj.GetType().Name + ")");

            Rigidbody rb = obj.RootRigidbody;
            if (rb == null)  { T("  bail: no RootRigidbody"); return; }
            // A kinematic body ignores the velocities set below.
            if (rb.isKinematic) { T("  bail: rigidbody kinematic"); return; }
            if (obj.QuickbeltSlot != null) { T("  bail: in quickbelt slot"); return; }
            // A held object is still driven by the hand, so any velocity written here would be
            // overwritten.
            if (obj.IsHeld) { T("  bail: still held"); return; }

            if (!IsEligible(obj)) { T("  bail: type not eligible"); return; }

            // Take whichever is faster: the rigidbody or the hand.
            Vector3 vel = rb.velocity;
            Vector3 handVel = hand.Input.VelLinearWorld;
            // The larger of the two speeds wins, and the direction comes with it. At release the
            // hand can already be moving faster than the object it let go of.
            if (handVel.magnitude > vel.magnitude) vel = handVel;

            if (Plugin.DebugLog.Value)
            {
                Vector3 objVel = rb.velocity;
                if (objVel.sqrMagnitude > 0.01f && handVel.sqrMagnitude > 0.01f)
                {
                    T("  release: hand and object differ by " + Vector3.Angle(handVel, rb.velocity).ToString("F0") + " deg");
                }
            }

            // Light objects get the light boost, objects at or above the reference mass the heavy one.
            float massFactor = Mathf.Clamp01(Mathf.Max(rb.mass, 0.01f) / Mathf.Max(Plugin.BoostMassReference.Value, 0.01f));
            // massFactor runs from 0 at no mass to 1 at the reference mass and stays 1 above it.
            // For example, 0.5 kg against a 1 kg reference gives 0.5, so the boost sits halfway
            // between the light and heavy values.
            float boost = Mathf.Lerp(Plugin.ThrowBoostLight.Value, Plugin.ThrowBoostHeavy.Value, massFactor);
            // The melee factor multiplies the mass-blended boost and does not replace it.
            if (obj is FVRMeleeWeapon || obj is AttachableMeleeWeapon) { boost *= Plugin.MeleeThrowBoost.Value; }
            vel *= boost;

            float speed = vel.magnitude;
            // The minimum speed is checked after boosting, so a larger boost lets slower throws
            // through.
            if (speed < Plugin.MinThrowSpeed.Value) { T("  bail: speed " + speed.ToString("F2") + " < MinThrowSpeed " + Plugin.MinThrowSpeed.Value); return; }
            T("  speed " + speed.ToString("F2") + " m/s (hand " + hand.Input.VelLinearWorld.magnitude.ToString("F2") + ", mass " + rb.mass.ToString("F2") + "kg, boost x" + boost.ToString("F2") + ")");

            // A disc gets its spin straight away, whether or not a target is found.
            if (IsDiscThrowable(obj)) { ApplyDiscSpin(obj, rb, hand); }

            FVRPlayerBody body = GM.CurrentPlayerBody;
            if (body == null || body.Head == null) { T("  bail: no player body/head"); return; }

            // Debug draw: the hand-forward ray and the cone the score is gated on. Toggled independently of
            // DebugDrawTrajectory (the arc drawn further down).
            if (Plugin.DebugDrawHand.Value)
            {
                Vector3 dir = vel.normalized;
                float len = Plugin.ConeDrawLength.Value;
                DebugDraw.Line(rb.position, rb.position + dir * (len * 2f), Color.white, DrawSeconds);
                DebugDraw.Cone(rb.position, dir, Plugin.MaxAssistAngle.Value, len, new Color(1f, 0.92f, 0.2f, 1f), DrawSeconds, 24);
                // Where the leading cone sits, same length.
                DebugDraw.Cone(rb.position, dir, Plugin.LeadConeAngle.Value, len, new Color(1f, 0.5f, 0.1f, 0.5f), DrawSeconds, 24);
            }

            // All solving starts at the rigidbody's position at release, not at the hand.
            Vector3 origin = rb.position;

            Candidate best;
            if (!TryPickTarget(obj, body, origin, vel, speed, out best))
            {
                T("  bail: no target accepted");
                return;
            }
            float angleOff0 = Vector3.Angle(vel, best.AimPoint - origin);
            T("  target " + (best.Marker != null ? "marker on " + best.Marker.Anchor.name : (best.Sosig != null ? best.Sosig.name : "?")) + " at " + best.Distance.ToString("F1") + "m, throw off by " + angleOff0.ToString("F0") + " deg");

            float g = Mathf.Abs(Physics.gravity.y);
            // With no vertical gravity there is no arc to solve. The ballistic solve and
            // flight-time maths assume g is positive.
            if (g < 0.01f) { return; }

            // Sharp objects aim for an opening in the target's cover; anything named blunt never does.
            bool isFlesh = MatchesNameList(obj, Plugin.BluntNames.Value) ? false
                          : (obj.MP != null && (obj.MP.CanNewStab || obj.MP.CanNewLodge)) || MatchesNameList(obj, Plugin.SpearWeapons) || MatchesNameList(obj, Plugin.DiscWeapons) || MatchesNameList(obj, Plugin.SpinWeapons);
            // The soft spot is only searched on a Sosig. A marker target keeps its own point.
            Vector3 softAim;
            if (Plugin.AimForFlesh.Value && isFlesh && best.Sosig != null && TryAimAtSoftSpot(best, origin, vel.normalized, out softAim))
            {
                // AimBase moves too, so the lead below starts from the opening and not from the
                // limb's origin.
                best.AimBase = softAim; best.AimPoint = softAim; best.Distance = Vector3.Distance(origin, softAim);
            }

            // Move the aim from inside the Sosig onto the surface of its body.
            if (best.Sosig != null)
            {
                Vector3 o = best.AimPoint - origin;
                Vector3 dir = o.normalized;
                Vector3 outside;
                if (TrySnapToSkin(best.Sosig, best.AimPoint, dir, out outside))
                {
                    T("  aim moved onto the skin: " + best.AimPoint.ToString() + " -> " + outside.ToString());
                    // The snapped point becomes the new unled base as well. Leading therefore
                    // projects the surface point forward.
                    best.AimBase = outside; best.AimPoint = outside; best.Distance = Vector3.Distance(origin, outside);
                }
            }

            // Move the aim to where the target will be when the object arrives. Skipped for a target that is standing still.
            if (Plugin.LeadMovingTargets.Value && !best.Static)
            {
                if (best.Sosig != null || best.Marker != null)
                {
                    // Iterate: aim point depends on flight time, flight time depends on the aim point.
                    best.AimPoint = best.AimBase;
                    // This second lead pass uses flight times from the real ballistic arc. The
                    // pass made while scoring only used straight-line distance over speed. It is
                    // capped at six rounds and stops early when the solve or flight time fails.
                    for (int k = 0; k < 6; k++)
                    {
                        Vector3 trial;
                        if (!TrySolve(origin, best.AimPoint, speed, g, out trial)) { break; }
                        float t = EstimateFlightTime(origin, best.AimPoint, trial);
                        if (t <= 0f) { break; }
                        // Markers predict their own motion. A Sosig is predicted from its link,
                        // starting at AimBase, never from the previous guess.
                        Vector3 predicted = best.Marker != null ? best.Marker.Predict(t) : SosigMotion.PredictPoint(best.Sosig, best.Link, best.AimBase, t);
                        // Converged once the prediction moves less than 2 cm, because 0.0004 is
                        // 0.02 squared.
                        if ((predicted - best.AimPoint).sqrMagnitude < 0.0004f) { best.AimPoint = predicted; break; }
                        best.AimPoint = predicted;
                        best.Distance = Vector3.Distance(origin, predicted);
                    }
                    T("  led aim -> " + best.AimPoint.ToString() + " at " + best.Distance.ToString("F1") + "m");
                    if (Plugin.RequireLineOfSight.Value)
                    {
                        // Only checked when the lead moved the aim by more than 5 cm (0.0025 is
                        // 0.05 squared). Otherwise the two points are the same for sight purposes.
                        if ((best.AimPoint - best.AimBase).sqrMagnitude > 0.0025f && IsBlocked(origin, best.AimPoint))
                        {
                            T("  led aim is not reachable; falling back to where the target is now");
                            best.AimPoint = best.AimBase; best.Distance = Vector3.Distance(origin, best.AimBase);
                        }
                    }
                }
            }

            // The default solution is the lowest-energy arc, which grazes an overhead pipe or a ledge in the way.
            // Prefer the flattest arc that clears anything between the hand and the target.
            if (Plugin.AvoidObstaclesAbove.Value)
            {
                // Runs after lead and snapping so the clearance test uses the final aim point. It
                // can only raise the speed, never lower it.
                float flatSpeed = FlattestClearSpeed(obj, origin, best, speed, g);
                if (flatSpeed > speed)
                {
                    T("  arc blocked overhead; speeding up " + speed.ToString("F1") + " -> " + flatSpeed.ToString("F1") + " m/s to flatten it");
                    speed = flatSpeed;
                }
            }

            Vector3 solvedVel;
            // TrySolve may raise the speed itself up to MaxSpeedMultiplier. If even that fails,
            // the game's own release velocity stays in place.
            if (!TrySolve(origin, best.AimPoint, speed, g, out solvedVel))
            {
                if (Plugin.DebugLog.Value)
                {
                    Plugin.Log.LogInfo("[ThrowAssist] no ballistic solution for " + obj.name + " at " + speed.ToString("F1") + " m/s over " + best.Distance.ToString("F1") + " m; throw left untouched.");
                }
                return;
            }

            // Recomputed from the final solved velocity. The spin and the flight component are
            // timed against this value.
            float flightTime = EstimateFlightTime(origin, best.AimPoint, solvedVel);
            if (flightTime <= 0f) { T("  bail: flight time <= 0"); return; }

            // Arc and destination. Green arc and cross = the planned flight; blue = where the target is now
            // and the path its lead follows (only when it moves). Held for the flight plus a margin.
            if (Plugin.DebugDrawTrajectory.Value)
            {
                Color planned = new Color(0.2f, 1f, 0.3f, 1f);
                Color lead = new Color(0.3f, 0.7f, 1f, 1f);
                // The drawings outlast the flight by 0.2 s so the landing stays visible for a
                // moment.
                float debugLife = flightTime + 0.2f;
                DebugDraw.Arc(origin, solvedVel, flightTime, planned, debugLife, 16);
                DebugDraw.Cross(best.AimPoint, 0.12f, planned, debugLife);
                if ((best.AimPoint - best.AimBase).sqrMagnitude > 0.0025f)
                {
                    DebugDraw.Cross(best.AimBase, 0.09f, lead, debugLife);
                    // The target's own predicted path, in line segments, then the aim as the arrowhead.
                    List<Vector3> path = new List<Vector3>();
                    if (best.Sosig != null && SosigMotion.TryLeadPath(best.Sosig, flightTime, best.AimBase, path))
                    {
                        path.Add(best.AimPoint);
                        DebugDraw.ArrowPath(path, lead, debugLife);
                    }
                    else { DebugDraw.Arrow(best.AimBase, best.AimPoint, lead, debugLife); }
                }
            }

            // The solve assumes gravity only. Leaving drag on would make the object fall short of
            // the solved point and arrive later than flightTime.
            rb.drag = 0f;
            rb.angularDrag = 0f;
            rb.velocity = solvedVel;

            // Must follow the velocity write. Orientation reads the solved launch direction and
            // the flight time taken from it.
            ApplyOrientation(obj, rb, hand, solvedVel, flightTime, best.Distance);

            if (Plugin.DebugLog.Value)
            {
                Plugin.Log.LogInfo(string.Format(
                    "[ThrowAssist] {0} -> {1} | aim {2} | dist {3:F1}m | thrown {4:F1} m/s, solved {5:F1} m/s | flight {6:F2}s",
                    obj.name, best.Sosig != null ? best.Sosig.name : "?", best.AimPoint, best.Distance, speed, solvedVel.magnitude, flightTime));
            }
        }

        // ---------------------------------------------------------------------

        /// <summary>A live explosive is always refused; neither blacklist can unlock it.</summary>
        private static bool IsEligible(FVRPhysicalObject obj)
        {
            // Checked before both blacklists and the category switches, so no configuration can
            // make these eligible.
            bool liveExplosive = obj is FVRGrenade || obj is PinnedGrenade || obj is FVRCappedGrenade;
            if (liveExplosive) { T("  bail: live explosive (always blacklisted)"); return false; }
            if (MatchesBlacklist(obj)) { return false; }
            string category = Categorise(obj);
            if (!CategoryEnabled(category)) { T("  bail: category " + category + " disabled"); return false; }
            return true;
        }

        private static string Categorise(FVRPhysicalObject obj)
        {
            // The first matching test decides the category, so attachments and handguns are tested
            // before the general firearm type.
            if (obj is FVRFireArmAttachment) { return "Attachments"; }
            if (obj is Handgun || obj is Revolver) { return "Handguns"; }
            if (obj is FVRFireArm) { return "LongGuns"; }
            if (obj is FVRFireArmMagazine || obj is FVRFireArmClip || obj is FVRFireArmRound || obj is Speedloader) { return "Ammunition"; }
            if (obj is FVRMeleeWeapon) { return "MeleeWeapons"; }
            return "Misc";
        }

        private static bool CategoryEnabled(string category)
        {
            switch (category)
            {
                case "Handguns":     return Plugin.AssistHandguns.Value;
                case "LongGuns":     return Plugin.AssistLongGuns.Value;
                case "Ammunition":   return Plugin.AssistAmmunition.Value;
                case "MeleeWeapons": return Plugin.AssistMeleeWeapons.Value;
                case "Attachments":  return Plugin.AssistAttachments.Value;
                default:             return Plugin.AssistMisc.Value;
            }
        }

        private static bool MatchesBlacklist(FVRPhysicalObject obj)
        {
            string types = Plugin.BlacklistTypes.Value;
            if (!string.IsNullOrEmpty(types))
            {
                string[] list = types.Split(',');
                Type t = obj.GetType();
                // Walks base types as well, so naming a base class in BlacklistTypes blocks every
                // type derived from it. Names are compared case-insensitively with no namespace.
                while (t != null)
                {
                    for (int i = 0; i < list.Length; i++)
                    {
                        string name = list[i].Trim();
                        if (name.Length != 0 && string.Equals(name, t.Name, StringComparison.OrdinalIgnoreCase))
                        {
                            T("  bail: type " + t.Name + " is in BlacklistTypes");
                            return true;
                        }
                    }
                    t = t.BaseType;
                }
            }

            string names = Plugin.BlacklistNames.Value;
            if (!string.IsNullOrEmpty(names))
            {
                string objName = obj.name;
                string[] list = names.Split(',');
                for (int i = 0; i < list.Length; i++)
                {
                    string name = list[i].Trim();
                    if (name.Length == 0) { continue; }
                    // A case-insensitive substring of the object's name. Short entries can match
                    // many objects, and empty entries from stray commas are skipped.
                    if (objName.IndexOf(name, StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        T("  bail: name matches BlacklistNames entry '" + name + "'");
                        return true;
                    }
                }
            }
            return false;
        }

        // ---------------------------------------------------------------------
        // Orientation at release.
        // ---------------------------------------------------------------------

        /// <summary>
        /// An axis to spin about, from the throw itself.
        /// </summary>
        /// <remarks>
        /// The rigidbody's angular velocity is preferred; the hand's is the fallback when the
        /// rigidbody barely turns. Either way it is dropped to the plane perpendicular to the
        /// throw, because an axis along the throw would only roll the object and never turn its tip.
        /// </remarks>
        private static Vector3 SpinAxisFromThrow(FVRViveHand hand, Rigidbody rb, Vector3 launch)
        {
            Vector3 dir = launch.normalized;

            Vector3 ang = rb.angularVelocity;
            // Below 0.5 rad/s (0.25 is 0.5 squared) the rigidbody's spin counts as none and the
            // hand's spin is used.
            if (ang.sqrMagnitude < 0.25f && hand != null) { ang = hand.Input.VelAngularWorld; }

            // Removes the component along the throw, so only spin that turns the tip end over end
            // remains.
            Vector3 axis = ang - Vector3.Project(ang, dir);
            if (axis.sqrMagnitude < 0.0001f)
            {
                // No usable spin; pick any axis transverse to the throw.
                axis = Vector3.Cross(Vector3.up, dir);
                // Crossing with up gives zero for a straight vertical throw, so any fixed axis is
                // used instead.
                if (axis.sqrMagnitude < 0.0001f) { axis = Vector3.right; }
            }
            return axis.normalized;
        }

        /// <summary>Rotation that takes a local tip/normal pair onto a target tip/normal pair.</summary>
        private static Quaternion RollAlign(Vector3 tipLocal, Vector3 normalLocal, Vector3 tipTarget, Vector3 normalTarget, Transform fallback)
        {
            // A near-zero vector has no defined direction for LookRotation, so the current
            // rotation is returned.
            if (tipLocal.sqrMagnitude < 0.0001f || normalLocal.sqrMagnitude < 0.0001f ||
                tipTarget.sqrMagnitude < 0.0001f || normalTarget.sqrMagnitude < 0.0001f)
            {
                return fallback.rotation;
            }
            // The tip parallel to the normal leaves nothing to roll with;
            // keep the current rotation rather than guess a roll from noise.
            if (Mathf.Abs(Vector3.Dot(tipLocal.normalized, normalLocal.normalized)) > 0.99f ||
                Mathf.Abs(Vector3.Dot(tipTarget.normalized, normalTarget.normalized)) > 0.99f)
            {
                return fallback.rotation;
            }

            Quaternion dst = Quaternion.LookRotation(tipTarget, normalTarget);
            Quaternion src = Quaternion.LookRotation(tipLocal, normalLocal);
            // Undoes the local frame, then applies the target frame, so the local tip lands on the
            // target tip and the local normal on the target normal.
            return dst * Quaternion.Inverse(src);
        }

        private static bool IsDiscThrowable(FVRPhysicalObject obj)
        {
            return MatchesNameList(obj, Plugin.DiscWeapons);
        }

        /// <summary>Case-insensitive substring match of an object name against a comma list. "!" before an entry excludes it, so "Firearm,!Sporter" spins guns but not sporter.</summary>
        private static bool MatchesNameList(FVRPhysicalObject obj, string cfg)
        {
            if (string.IsNullOrEmpty(cfg) || obj == null) { return false; }
            string nm = obj.name;
            string[] list = cfg.Split(',');
            bool matched = false;
            for (int i = 0; i < list.Length; i++)
            {
                string n = list[i].Trim();
                if (n.Length == 0) { continue; }
                // An entry starting with "!" excludes. Once it matches it returns false at once,
                // whether or not an earlier entry matched and wherever it sits in the list.
                bool excluded = n[0] == '!';
                if (excluded) { n = n.Substring(1).Trim(); }
                // A lone "!" leaves nothing to match and is ignored.
                if (n.Length == 0 || nm.IndexOf(n, StringComparison.OrdinalIgnoreCase) < 0) { continue; }
                if (excluded) { return false; }
                matched = true;
            }
            return matched;
        }

        /// <summary>
        /// Spins a disc about its flat-face normal at the configured turns per second, so it flies like a frisbee.
        /// </summary>
        /// <remarks>The flight component then keeps the spin going in flight.</remarks>
        private static void ApplyDiscSpin(FVRPhysicalObject obj, Rigidbody rb, FVRViveHand hand)
        {
            Vector3 faceInA = DiscAxisLocal(obj);
            // For example, 3 rev/s gives about 18.85 rad/s.
            float omega = Plugin.DiscSpinRate.Value * 2f * Mathf.PI; // revolutions/s -> rad/s

            // The spin sign follows the hand's spin about the face normal when it is clear, else the rigidbody's;
            // DiscSpinInvert flips it. The rate never drops below what the object already spins at.
            Vector3 axis = obj.transform.TransformDirection(faceInA).normalized;
            float rbAng = Vector3.Dot(rb.angularVelocity, axis);
            float handAng = hand != null ? Vector3.Dot(hand.Input.VelAngularWorld, axis) : 0f;
            // The hand's spin about the face normal decides the sign only above 0.05 rad/s. Below
            // that the rigidbody's decides, and zero counts as positive.
            float sign = (Mathf.Abs(handAng) > 0.05f ? handAng : rbAng) < 0f ? -1f : 1f;
            if (Plugin.DiscSpinInvert.Value) { sign = -sign; }
            // The rate is never lowered: a disc already spinning faster than the configured rate
            // keeps its faster rate, with the chosen sign.
            float wl = sign * Mathf.Max(omega, Mathf.Abs(rbAng));
            // Clamped to the rigidbody's limit, so the rate passed to the flight component matches
            // what the body can actually hold.
            if (wl > rb.maxAngularVelocity) { wl = rb.maxAngularVelocity; }
            if (wl < -rb.maxAngularVelocity) { wl = -rb.maxAngularVelocity; }
            rb.angularVelocity = axis * wl;

            // The flight component is reused when one is already attached, so repeated throws
            // never stack copies.
            ThrowAssistFlight f = obj.gameObject.GetComponent<ThrowAssistFlight>();
            if (f == null) { f = obj.gameObject.AddComponent<ThrowAssistFlight>(); }
            f.BeginDisc(obj, faceInA, wl, Plugin.DiscSpinStabilise.Value);

            T("  disc spin: axis " + faceInA.ToString() + " at " + (wl / (2f * Mathf.PI)).ToString("F1") + " rev/s");
        }

        /// <summary>Axis-aligned extents of an object's colliders in its LOCAL space, so scale and offset are
        /// already accounted for.</summary>
        private static Vector3 LocalExtents(FVRPhysicalObject obj)
        {
            Collider[] cols = obj.GetComponentsInChildren<Collider>();
            Vector3 lo = Vector3.zero, hi = Vector3.zero;
            bool any = false;
            for (int c = 0; c < cols.Length; c++)
            {
                if (cols[c] == null || cols[c].isTrigger) { continue; }
                Bounds w = cols[c].bounds;
                // The three low bits of k choose min or max on x, y and z, which visits all eight
                // corners of the world-space box.
                for (int k = 0; k < 8; k++)
                {
                    Vector3 corner = new Vector3((k & 1) == 0 ? w.min.x : w.max.x,
                                                 (k & 2) == 0 ? w.min.y : w.max.y,
                                                 (k & 4) == 0 ? w.min.z : w.max.z);
                    // The corners come from world-axis bounds, so for a rotated object the local
                    // box encloses that world box, not the colliders alone.
                    Vector3 p = obj.transform.InverseTransformPoint(corner);
                    if (!any) { lo = hi = p; any = true; continue; }
                    lo = Vector3.Min(lo, p);
                    hi = Vector3.Max(hi, p);
                }
            }
            // With no solid colliders the result is a unit box, not zero.
            return any ? hi - lo : Vector3.one;
        }

        private static Vector3 TipFromGrip(FVRPhysicalObject obj, Rigidbody rb, Vector3 alongLocal, FVRViveHand hand, Transform tipRef, bool hasStabDir)
        {
            if (hand != null)
            {
                Vector3 gripLocal = obj.transform.InverseTransformPoint(hand.transform.position);
                // Projects the grip's offset from the centre of mass onto the long axis. The sign
                // says which end the hand holds.
                float gripSide = Vector3.Dot(gripLocal - rb.centerOfMass, alongLocal);

                // The tip is the end away from the hand; a grip at the centre of mass tells nothing.
                if (Mathf.Abs(gripSide) > 0.03f) { return (gripSide > 0f ? -alongLocal : alongLocal).normalized; }
                T("  grip is at the centre of mass; falling back to the stab transform / geometry");
            }
            return TipLocal(obj, rb, alongLocal, tipRef, hasStabDir);
        }

        /// <summary>
        /// The tip of an object: the end farthest from its centre of mass along its long axis.
        /// </summary>
        /// <remarks>
        /// The stab transform, when the prefab has one, is taken at face value. Otherwise the tip is the
        /// end whose collider extent lies farthest from the centre of mass along the long axis, measured
        /// in local space.
        /// </remarks>
        private static Vector3 TipLocal(FVRPhysicalObject obj, Rigidbody rb, Vector3 alongLocal, Transform tipRef, bool hasStabDir)
        {
            Vector3 along = alongLocal;
            if (hasStabDir && tipRef != null)
            {
                // The stab transform only chooses the sign. The tip stays on the inertia axis and
                // does not take the stab forward's exact direction.
                if (Vector3.Dot(obj.transform.InverseTransformDirection(tipRef.forward), along) < 0f) { along = -along; }
                return along.normalized;
            }

            Vector3 com = rb.centerOfMass;
            float worst = 0f;
            Collider[] cols = obj.GetComponentsInChildren<Collider>();
            for (int c = 0; c < cols.Length; c++)
            {
                if (cols[c] == null || cols[c].isTrigger) { continue; }
                Bounds w = cols[c].bounds;
                for (int k = 0; k < 8; k++)
                {
                    Vector3 corner = new Vector3((k & 1) == 0 ? w.min.x : w.max.x,
                                                 (k & 2) == 0 ? w.min.y : w.max.y,
                                                 (k & 4) == 0 ? w.min.z : w.max.z);
                    float side = Vector3.Dot(obj.transform.InverseTransformPoint(corner) - com, along);
                    // Keeps the corner with the largest projection in either direction. Its sign
                    // picks the end that sticks out farthest from the centre of mass.
                    if (Mathf.Abs(side) > Mathf.Abs(worst)) { worst = side; }
                }
            }
            // With no solid colliders worst stays 0 and the axis keeps its given sense.
            if (worst < 0f) { along = -along; }
            return along.normalized;
        }

        private static void PrincipalAxes(Rigidbody rb, out Vector3 flat, out Vector3 along)
        {
            // Unity gives the diagonal inertia in the principal frame set by
            // inertiaTensorRotation. The largest value is the disc's face normal and the
            // end-over-end axis of a blade, and the smallest is the long axis.
            Vector3 d = rb.inertiaTensor;
            Quaternion r = rb.inertiaTensorRotation;
            Vector3 a = r * Vector3.right;
            Vector3 b = r * Vector3.up;
            Vector3 c = r * Vector3.forward;
            // Ties go to x, then y, then z. For equal inertias on every axis, flat and along come
            // out as the same axis.
            flat  = d.x >= d.y && d.x >= d.z ? a : (d.y >= d.x && d.y >= d.z ? b : c);
            along = d.x <= d.y && d.x <= d.z ? a : (d.y <= d.x && d.y <= d.z ? b : c);
            flat = flat.normalized; along = along.normalized;
        }

        /// <summary>A disc's flat-face normal in object space: the configured axis, else the axis of greatest inertia.</summary>
        private static Vector3 DiscAxisLocal(FVRPhysicalObject obj)
        {
            string pick = Plugin.DiscSpinAxis.Value;
            // An explicit axis name skips the inertia guess. Any other value, including empty,
            // falls through to it.
            if (string.Equals(pick, "Forward", StringComparison.OrdinalIgnoreCase)) { return Vector3.forward; }
            if (string.Equals(pick, "Up", StringComparison.OrdinalIgnoreCase)) { return Vector3.up; }
            if (string.Equals(pick, "Right", StringComparison.OrdinalIgnoreCase)) { return Vector3.right; }

            Rigidbody rb = obj.RootRigidbody;
            if (rb == null) { return Vector3.up; }
            Vector3 flat, along;
            PrincipalAxes(rb, out flat, out along);
            T("  disc face normal (local): " + flat.ToString() + " I=" + rb.inertiaTensor.ToString());
            return flat;
        }

        /// <summary>
        /// Picks the target. A marker on a Sosig wins outright, unless another Sosig blocks the line to it;
        /// otherwise the best Sosig and the best loose marker compete on score.
        /// </summary>
        private static bool TryPickTarget(FVRPhysicalObject obj, FVRPlayerBody body, Vector3 origin, Vector3 launchVel, float launchSpeed, out Candidate best)
        {
            if (Plugin.MarkersEnabled.Value)
            {
                Candidate onSosig;
                // Markers hosted on a Sosig are searched first and skip score comparison entirely.
                if (TryPickMarker(obj, origin, launchVel, launchSpeed, true, out onSosig))
                {
                    Candidate blocker;
                    // A valid Sosig on the straight line to that marker takes the throw instead,
                    // at the point where the line meets it.
                    if (TryFindBlockingSosig(origin, onSosig, body.GetPlayerIFF(), out blocker))
                    {
                        T("  marker blocked by " + blocker.Sosig.name + " on the line to it; targeting that Sosig");
                        best = blocker; return true;
                    }
                    T("  marker on a Sosig takes priority"); best = onSosig; return true;
                }
            }

            Candidate nearestSosig;
            bool haveSosigTarget = TryPickSosigTarget(obj, body, origin, launchVel, launchSpeed, out nearestSosig);

            // A Sosig standing between the hand and the target takes the throw instead.
            Candidate blockerSosig;
            if (haveSosigTarget && TryFindBlockingSosig(origin, nearestSosig, body.GetPlayerIFF(), out blockerSosig))
            {
                T("  " + blockerSosig.Sosig.name + " is in the way at " + blockerSosig.Distance.ToString("F1") + "m; throwing at them instead of " + nearestSosig.Sosig.name);
                // The blocker inherits the original target's score, so the comparison with loose
                // markers below is unchanged by the swap.
                blockerSosig.Score = nearestSosig.Score; nearestSosig = blockerSosig;
            }

            Candidate markerTarget = new Candidate();
            bool haveMarkerTarget = Plugin.MarkersEnabled.Value && TryPickMarker(obj, origin, launchVel, launchSpeed, false, out markerTarget);

            // A loose marker wins when it scores better than the Sosig.
            if (haveMarkerTarget && (!haveSosigTarget || markerTarget.Score < nearestSosig.Score))
            {
                if (haveSosigTarget) { T("  marker scores " + markerTarget.Score.ToString("F0") + " vs Sosig " + nearestSosig.Score.ToString("F0") + "; throwing at the marker"); }
                best = markerTarget;
                return true;
            }

            if (haveSosigTarget)
            {
                if (haveMarkerTarget) { T("  Sosig scores " + nearestSosig.Score.ToString("F0") + " vs marker " + markerTarget.Score.ToString("F0") + "; throwing at the Sosig"); }
                best = nearestSosig;
                return true;
            }

            // An empty candidate goes with false, so callers must not read best on failure.
            best = new Candidate();
            return false;
        }

        /// <summary>Best direct-sight marker within the same cone/lead rules as Sosig targeting.</summary>
        private static bool TryPickMarker(FVRPhysicalObject obj, Vector3 origin, Vector3 launchVel, float launchSpeed, bool onSosig, out Candidate best)
        {
            best = new Candidate();

            List<AimMarker> markers = AimMarker.GetAll();
            if (markers.Count == 0) { return false; }

            float cone = Plugin.MaxAssistAngle.Value;
            float maxRange = Plugin.MaxRange.Value;
            if (MatchesNameList(obj, Plugin.ExtraRangeNames.Value)) { maxRange *= Plugin.ExtraRangeMultiplier.Value; }

            Vector3 throwDir = launchVel.normalized;
            float safeLaunch = Mathf.Max(launchSpeed, 0.1f);
            bool found = false;
            float bestScore = float.MaxValue;

            for (int i = 0; i < markers.Count; i++)
            {
                AimMarker m = markers[i];
                if (m == null || !m.gameObject.activeSelf) { continue; }
                // Each pass sees only one kind: markers on a Sosig when onSosig is true, loose
                // markers otherwise.
                if ((m.OwnerSosig != null) != onSosig) { continue; }
                if (m.IsSuppressedFor(obj)) { T("    marker on " + m.Anchor.name + " skipped: held, worn or being thrown"); continue; }

                Vector3 centre = m.Position;
                float centreDist = Vector3.Distance(origin, centre);
                if (centreDist > maxRange) { continue; }
                // Markers closer than 0.4 m are skipped, because the object is effectively there
                // already.
                if (centreDist < 0.4f) { continue; }

                bool moving = m.Velocity.magnitude >= Plugin.LeadStaticSpeed.Value;
                Vector3 aimPoint = centre;
                if (moving && Plugin.LeadMovingTargets.Value)
                {
                    // The first guess is straight-line distance over launch speed with gravity
                    // ignored. Each round is capped at LeadMaxTime and the loop ends when the time
                    // changes by less than 5 ms.
                    float t = centreDist / safeLaunch;
                    for (int it = 0; it < 6; it++)
                    {
                        t = Mathf.Min(t, Plugin.LeadMaxTime.Value);
                        aimPoint = m.Predict(t);
                        float next = Vector3.Distance(origin, aimPoint) / safeLaunch;
                        if (Mathf.Abs(next - t) < 0.005f) { break; }
                        t = next;
                    }
                }

                float directOff = Vector3.Angle(throwDir, centre - origin);
                float leadOff = Vector3.Angle(throwDir, aimPoint - origin);
                // If the led point leaves the cone but the marker itself is inside, the marker's
                // current position is used. If both are outside, it is rejected.
                if (leadOff > cone)
                {
                    if (directOff > cone) { T("    marker on " + m.Anchor.name + " rejected: throw off by " + directOff.ToString("F0") + " deg"); continue; }
                    aimPoint = centre; leadOff = directOff;
                }

                if (!MarkerInSight(origin, m, centre, obj)) { T("    marker on " + m.Anchor.name + " rejected: no direct path (behind something)"); continue; }
                // The led point must also be visible. Otherwise aim falls back to the centre,
                // which must still be inside the cone.
                if (aimPoint != centre && !MarkerInSight(origin, m, aimPoint, obj)) { aimPoint = centre; leadOff = directOff; if (leadOff > cone) { continue; } }

                float dist = Vector3.Distance(origin, aimPoint);
                T("    marker on " + m.Anchor.name + " candidate: off " + leadOff.ToString("F0") + " deg, " + dist.ToString("F1") + "m" + (moving ? ", moving" : ""));
                // Markers are ranked among themselves by raw angle. The static bonus only enters
                // the stored Score that later competes with Sosigs.
                if (leadOff >= bestScore) { continue; }

                bestScore = leadOff; found = true;
                best = new Candidate { Marker = m, AimPoint = aimPoint, AimBase = centre, Distance = dist, Score = moving ? leadOff : leadOff - Plugin.LeadStaticBonus.Value, Static = !moving };
            }
            return found;
        }

        /// <summary>The nearest valid Sosig whose body is on the line to an already-chosen target, made a target.</summary>
        /// <remarks>
        /// The cast stops a little short of the target point so the surface the point sits on is not reported.
        /// The Sosig that owns the marker is never its own blocker. The hit point becomes the aim point.
        /// </remarks>
        private static bool TryFindBlockingSosig(Vector3 origin, Candidate marker, int playerIFF, out Candidate blocker)
        {
            blocker = new Candidate();
            int mask = ResolveTargetMask();
            if (mask == 0) { return false; }

            Vector3 to = marker.AimPoint - origin;
            float range = to.magnitude;
            // Targets under half a metre away are left alone.
            if (range < 0.5f) { return false; }
            Vector3 dir = to / range;

            // The ray stops 15 cm short so the surface the aim point sits on is not reported as a
            // blocker. It includes triggers because Sosig colliders may be triggers.
            RaycastHit[] hits = Physics.RaycastAll(origin, dir, range - 0.15f, mask, QueryTriggerInteraction.Collide);
            float bestD = float.MaxValue;
            bool found = false;
            Sosig excluded = marker.Marker != null ? marker.Marker.OwnerSosig : null;
            for (int i = 0; i < hits.Length; i++)
            {
                Sosig s = ResolveSosig(hits[i].collider);
                // Only Sosigs that pass the same target rules as a direct pick can block. The
                // marker's own host is skipped.
                if (s == null || s == excluded || RejectReason(s, playerIFF) != null) { continue; }
                // The nearest hit wins. RaycastAll returns hits in no particular order.
                if (hits[i].distance >= bestD) { continue; }
                bestD = hits[i].distance;
                blocker = new Candidate
                {
                    Sosig = s,
                    Link = hits[i].collider.GetComponentInParent<SosigLink>(),
                    AimPoint = hits[i].point,
                    AimBase = hits[i].point,
                    SegmentOffset = hits[i].point - SosigMotion.CorePosition(s),
                    Distance = hits[i].distance,
                    Static = SosigMotion.Speed(s) < Plugin.LeadStaticSpeed.Value
                };
                found = true;
            }
            return found;
        }

        /// <summary>Best-scoring Sosig inside the cone, resolved to the limb the player is aiming at.</summary>
        private static bool TryPickSosigTarget(FVRPhysicalObject obj, FVRPlayerBody body, Vector3 origin, Vector3 launchVel, float launchSpeed, out Candidate best)
        {
            best = new Candidate();

            int    playerIFF = body.GetPlayerIFF();
            Transform head = body.Head;
            Vector3 lookPos = head.position;
            Vector3 lookDir = head.forward;
            float cone      = Plugin.MaxAssistAngle.Value;
            float maxRange  = Plugin.MaxRange.Value;

            // Named objects reach farther.
            if (MatchesNameList(obj, Plugin.ExtraRangeNames.Value)) { maxRange *= Plugin.ExtraRangeMultiplier.Value; }

            Vector3 throwDir = launchVel.normalized;
            bool found = false;
            float bestScore = float.MaxValue;

            int layerMask = ResolveTargetMask();
            T("  mask=" + layerMask + " registry=" + SosigRegistry.GetAll().Count + " range=" + maxRange + " maxAngle=" + cone);

            // 1) Collider casts. Both the hand's forward and the player's gaze are swept, so a Sosig is found
            //    whichever of the two the player is aiming with. Each contact is resolved to its Sosig by walking
            //    up the hierarchy.
            if (layerMask != 0)
            {
                // Both sweeps go out to the full range. A Sosig hit by both is simply considered
                // twice, and only a strictly lower score replaces the best.
                RaycastHit[] handHits = Physics.SphereCastAll(origin, Plugin.CastRadius.Value, throwDir, maxRange, layerMask, QueryTriggerInteraction.Collide);
                RaycastHit[] lookHits = Physics.SphereCastAll(lookPos, Plugin.CastRadius.Value, lookDir,  maxRange, layerMask, QueryTriggerInteraction.Collide);
                RaycastHit[] hits = new RaycastHit[handHits.Length + lookHits.Length];
                handHits.CopyTo(hits, 0); lookHits.CopyTo(hits, handHits.Length);
                T("  spherecast hits: hand=" + handHits.Length + " look=" + lookHits.Length);

                for (int i = 0; i < hits.Length; i++)
                {
                    Sosig s = ResolveSosig(hits[i].collider);
                    if (s == null) { T("    hit " + hits[i].collider.name + " -> no Sosig"); continue; }

                    string reject = RejectReason(s, playerIFF);
                    if (reject != null) { T("    hit " + s.name + " -> rejected: " + reject); continue; }

                    Candidate cand;
                    Vector3 contact = hits[i].point;
                    // SphereCastAll reports distance 0 and a zero point for colliders already
                    // overlapping the sphere at its start, so the collider's bounds centre stands
                    // in for the contact.
                    if (hits[i].distance <= 0f || contact == Vector3.zero) { contact = hits[i].collider.bounds.center; }
                    if (!Consider(s, hits[i].collider.GetComponentInParent<SosigLink>(), contact, origin, throwDir, launchSpeed, cone, out cand)) { continue; }
                    if (cand.Score >= bestScore) { continue; }

                    bestScore = cand.Score;
                    best      = cand;
                    found     = true;
                }
            }

            // 2) Registry sweep. Catches Sosigs with no collider hit at all, and is the only search when no
            //    layer mask resolves.
            List<Sosig> sosigs = SosigRegistry.GetAll();
            for (int i = 0; i < sosigs.Count; i++)
            {
                Sosig s = sosigs[i];
                if (!IsValidTarget(s, playerIFF)) { continue; }

                // The limb nearest the throw direction.
                SosigLink bestLink;
                Vector3 aimNow = PickLimbForThrow(s, origin, throwDir, out bestLink);
                // A zero vector marks a Sosig with no usable limb.
                if (aimNow == Vector3.zero) { continue; }
                if (Vector3.Distance(origin, aimNow) > maxRange) { continue; }

                // Optionally the player must also be looking roughly at it; gated separately from the throw angle inside Consider.
                if (Plugin.TargetByLook.Value)
                {
                    float lookOff = Vector3.Angle(lookDir, aimNow - lookPos);
                    if (lookOff > Plugin.FallbackMaxLookAngle.Value) { T("    " + s.name + " rejected: look off by " + lookOff.ToString("F0") + " deg"); continue; }
                }

                Candidate cand;
                if (!Consider(s, bestLink, aimNow, origin, throwDir, launchSpeed, cone, out cand)) { continue; }
                if (cand.Score >= bestScore) { continue; }

                bestScore = cand.Score;
                best      = cand;
                found     = true;
            }

            return found;
        }

        /// <summary>
        /// Validate a candidate, work out where it will be when the object lands, and score it against the throw.
        /// </summary>
        private static bool Consider(Sosig s, SosigLink link, Vector3 aimNow, Vector3 origin, Vector3 throwDir, float launchSpeed, float maxAngle, out Candidate cand)
        {
            cand = new Candidate();

            // The aim point's offset from the Sosig's core.
            Vector3 core = SosigMotion.CorePosition(s);
            // Stored as an offset from the core rather than as a world point.
            Vector3 segmentOffset = aimNow - core;

            float velMag = SosigMotion.LinkVelocity(s, link).magnitude;
            // Below LeadStaticSpeed a target counts as standing still. It gets no lead and earns
            // the static bonus.
            bool moving = velMag >= Plugin.LeadStaticSpeed.Value;

            Vector3 aimPoint = aimNow;
            if (moving && Plugin.LeadMovingTargets.Value)
            {
                // The same fixed-point lead as for markers. Time is distance over speed, with the
                // speed floored at 0.1 m/s to avoid dividing by zero.
                float t = Vector3.Distance(origin, aimNow) / Mathf.Max(launchSpeed, 0.1f);
                for (int it = 0; it < 6; it++)
                {
                    t = Mathf.Min(t, Plugin.LeadMaxTime.Value);
                    Vector3 p = SosigMotion.PredictPoint(s, link, aimNow, t);
                    float next = Vector3.Distance(origin, p) / Mathf.Max(launchSpeed, 0.1f);
                    aimPoint = p;
                    if (Mathf.Abs(next - t) < 0.005f) { break; }
                    t = next;
                }
            }

            float directOff = Vector3.Angle(throwDir, aimNow - origin);
            float leadOff   = Vector3.Angle(throwDir, aimPoint - origin);
            bool leadOk   = leadOff  <= maxAngle;
            bool directOk = directOff <= maxAngle;

            if (!leadOk && !directOk && !(directOff <= Plugin.LeadConeAngle.Value))
            {
                T("    " + s.name + " rejected: throw off by " + directOff.ToString("F0") + " deg (led " + leadOff.ToString("F0") + ")");
                return false;
            }
            if (!leadOk)
            {
                if (!directOk)
                {
                    T("    " + s.name + " rejected: lead " + leadOff.ToString("F0") + " deg not credible and direct " + directOff.ToString("F0") + " deg outside cone");
                    return false;
                }
                // The lead points outside the cone; aim where the target is now.
                aimPoint = aimNow;
                leadOff = directOff;
            }

            float distance;
            // The cone passed here is the wider of the assist and lead cones, so a led point near
            // the edge is not refused a second time.
            if (!Accept(origin, throwDir, aimPoint, Mathf.Max(maxAngle, Plugin.LeadConeAngle.Value), out distance))
            {
                T("    " + s.name + " rejected: line of sight");
                return false;
            }

            // Lower score = better: angle off the throw, a bonus for standing still, a penalty per metre.
            float penalty = leadOff;
            if (!moving) { penalty -= Plugin.LeadStaticBonus.Value; }
            penalty += distance * Plugin.DistancePenaltyPerMetre.Value;

            cand.Sosig        = s;
            cand.Link         = link;
            cand.AimPoint     = aimPoint;
            cand.AimBase      = aimNow;
            cand.SegmentOffset= segmentOffset;
            cand.Distance     = distance;
            cand.Score        = penalty;
            cand.Static       = !moving;

            T("    " + s.name + " candidate: off " + directOff.ToString("F0") + " deg, led " + leadOff.ToString("F0") + ", " + distance.ToString("F1") + "m, " + (moving ? ("moving " + velMag.ToString("F1") + " m/s") : "static") + ", score " + penalty.ToString("F0"));
            return true;
        }

        /// <summary>Move an aim point back along its line of throw onto the nearest collider that belongs to the Sosig.</summary>
        private static bool TrySnapToSkin(Sosig s, Vector3 aim, Vector3 approach, out Vector3 surface)
        {
            surface = aim;
            if (s == null || approach.sqrMagnitude < 0.0001f) { return false; }
            int mask = ResolveTargetMask();
            if (mask == 0) { return false; }
            approach.Normalize();

            const float reach = 2.5f;
            // The ray starts 2.5 m behind the aim point and travels toward it. The hit on this
            // Sosig nearest the start is its outer surface on the thrown side.
            RaycastHit[] hits = Physics.RaycastAll(aim - approach * reach, approach, reach, mask, QueryTriggerInteraction.Collide);
            float bestD = float.MaxValue;
            bool found = false;
            for (int i = 0; i < hits.Length; i++)
            {
                if (ResolveSosig(hits[i].collider) != s || hits[i].distance >= bestD) { continue; }
                bestD = hits[i].distance;
                // A little in front of the surface along the throw.
                surface = hits[i].point - approach * 0.02f;
                found = true;
            }
            return found;
        }

        /// <summary>
        /// Whether the aim point is far enough, inside the cone and, if required, in clear sight.
        /// </summary>
        private static bool Accept(Vector3 origin, Vector3 throwDir, Vector3 aim, float maxAngle, out float distance)
        {
            Vector3 to = aim - origin;
            distance = to.magnitude;
            // A target closer than 25 cm is never accepted.
            if (distance < 0.25f) { return false; } // point blank; the throw is already there

            if (Vector3.Angle(throwDir, to) > maxAngle) { return false; }
            if (Plugin.RequireLineOfSight.Value && IsBlocked(origin, aim)) { return false; }
            return true;
        }

        /// <summary>
        /// A marker only counts with a clear line to it.
        /// Anything between them blocks it, except the marker's host, the thrown object,
        /// the player's body and objects that are held or in a quickbelt slot.
        /// </summary>
        /// <remarks>RaycastAll, not Raycast: the first hit is routinely something that must be skipped.</remarks>
        private static bool MarkerInSight(Vector3 origin, AimMarker m, Vector3 point, FVRPhysicalObject thrown)
        {
            Vector3 to = point - origin;
            float d = to.magnitude;
            // A point under 5 cm away always counts as visible.
            if (d < 0.05f) { return true; }
            to /= d;
            int layer = ManagerSingleton<IM>.Instance != null && (int)IM.LM_Env != 0 ? (int)IM.LM_Env : -5; // environment, else all but Ignore Raycast
            // Stops 2 cm short so the marker's own surface is not a hit. Triggers are ignored.
            RaycastHit[] hits = Physics.RaycastAll(origin, to, Mathf.Max(d - 0.02f, 0f), layer, QueryTriggerInteraction.Ignore);
            FVRPlayerBody body = GM.CurrentPlayerBody;
            for (int i = 0; i < hits.Length; i++)
            {
                Collider c = hits[i].collider;
                if (c == null || m.IsPartOfHost(c)) { continue; }
                if (thrown != null && c.transform.IsChildOf(thrown.transform)) { continue; }
                if (body != null && c.transform.IsChildOf(body.transform)) { continue; }
                FVRPhysicalObject other = c.GetComponentInParent<FVRPhysicalObject>();
                // Anything not skipped above blocks the marker, so the first hit that is none of
                // these ends the test.
                if (other != null && (other.IsHeld || other.QuickbeltSlot != null)) { continue; } // another thing being carried

                return false;
            }
            return true;
        }

        /// <summary>Environment geometry only, trimmed a little at both ends.</summary>
        private static bool IsBlocked(Vector3 origin, Vector3 aim)
        {
            // With no layer manager or no environment layers, nothing counts as blocked.
            if (ManagerSingleton<IM>.Instance == null) { return false; }
            int layer = IM.LM_Env;
            if (layer == 0) { return false; }
            Vector3 to = aim - origin;
            float d = to.magnitude;
            // Below 0.4 m the 0.2 m trims at each end would meet or cross.
            if (d < 0.4f) { return false; }
            Vector3 dir = to / d;
            Vector3 from = origin + dir * 0.2f;
            Vector3 toPoint = aim - dir * 0.2f;
            return Physics.Linecast(from, toPoint, layer, QueryTriggerInteraction.Ignore);
        }

        /// <summary>A Sosig worth aiming at: alive, intact and not friendly unless that is allowed.</summary>
        private static bool IsValidTarget(Sosig s, int playerIFF)
        {
            return RejectReason(s, playerIFF) == null;
        }

        /// <summary>Why a body is not a valid target, or null if it is.</summary>
        private static string RejectReason(Sosig s, int playerIFF)
        {
            if (s == null)                               { return "null"; }
            if (s.BodyState == Sosig.SosigBodyState.Dead) { return "BodyState=Dead"; }
            if (s.IsBodyCompletelyDestroyed())           { return "body destroyed"; }
            if (s.E == null)                             { return "E==null"; }
            if (s.Priority == null)                      { return "Priority==null"; }

            int sosigIFF = s.GetIFF();
            // A negative IFF is always rejected, whatever AssistFriendlies says.
            if (sosigIFF < 0)                            { return "IFF=" + sosigIFF + " (negative)"; }
            // The friend test only runs when the player has a non-negative IFF.
            if (!Plugin.AssistFriendlies.Value && playerIFF >= 0 && s.Priority.IsFriend(playerIFF)) { return "friendly (sosigIFF=" + sosigIFF + " playerIFF=" + playerIFF + "), AssistFriendlies=false"; }

            return null;
        }

        /// <summary>
        /// Map an arbitrary hit collider to the Sosig that owns it.
        /// </summary>
        /// <remarks>
        /// Walks up the hierarchy: first to a SosigLink, then to an AIEntity carrying a Sosig.
        /// </remarks>
        private static Sosig ResolveSosig(Collider col)
        {
            if (col == null) { return null; }

            SosigLink link = col.GetComponentInParent<SosigLink>();
            if (link != null && link.S != null) { return link.S; }

            AIEntity aie = col.GetComponentInParent<AIEntity>();
            if (aie != null)
            {
                Sosig s = aie.GetComponent<Sosig>();
                if (s != null) { return s; }
            }
            return null;
        }

        /// <summary>
        /// Every limb of a Sosig, ordered by how close it sits to the throw direction, measured on the
        /// ground plane. Limbs straight above or below the hand are left out.
        /// </summary>
        /// <remarks>Cheap: a few Transform lookups, no colliders, no rays.</remarks>
        private static List<SosigLink> RankLimbs(Sosig s, Vector3 origin, Vector3 throwDir)
        {
            List<SosigLink> byOrder = new List<SosigLink>();
            if (s == null || s.Links == null) { return byOrder; }

            Vector3 dirGround = new Vector3(throwDir.x, 0f, throwDir.z);
            // A straight-up or straight-down throw has no ground direction, so the raw direction
            // is used.
            if (dirGround.sqrMagnitude < 0.00001f) { dirGround = throwDir; }
            dirGround.Normalize();

            // Small list: insertion sort by angle.
            List<float> degBy = new List<float>();
            for (int i = 0; i < s.Links.Count; i++)
            {
                SosigLink l = s.Links[i];
                if (l == null) { continue; }
                Vector3 to = l.transform.position - origin;
                Vector3 toXZ = new Vector3(to.x, 0f, to.z);
                // Limbs directly above or below the origin have no ground bearing and are left
                // out.
                if (toXZ.sqrMagnitude < 0.00001f) { continue; }

                float a = Vector3.Angle(dirGround, toXZ.normalized);
                int at = byOrder.Count;
                // Only a strictly smaller angle goes in front, so limbs at equal angles keep their
                // order in s.Links.
                for (int k = 0; k < degBy.Count; k++) { if (a < degBy[k]) { at = k; break; } }
                byOrder.Insert(at, l); degBy.Insert(at, a);
            }
            return byOrder;
        }

        /// <summary>
        /// The limb the given throw is aimed at: nearest to the throw line.
        /// </summary>
        private static Vector3 PickLimbForThrow(Sosig s, Vector3 origin, Vector3 throwDir, out SosigLink bestLink)
        {
            List<SosigLink> byOrder = RankLimbs(s, origin, throwDir);
            if (byOrder.Count == 0) { bestLink = null; return Vector3.zero; }
            bestLink = byOrder[0];
            return byOrder[0].transform.position;
        }

        // ---------------------------------------------------------------------
        // Where to hit a Sosig so that the weapon can get through.
        // ---------------------------------------------------------------------

        /// <summary>
        /// Put the aim on an opening in the body's cover, on the targeted limb or the nearest of a few others.
        /// </summary>
        /// <remarks>
        /// The targeted limb (or the limb nearest the throw) is tried first. If it has no opening, the
        /// remaining limbs within MeatFallbackAngle of it are tried in order of closeness to the throw, up to
        /// MeatMaxLimbs of them. If none has an opening, the aim is left as it was.
        /// </remarks>
        private static bool TryAimAtSoftSpot(Candidate target, Vector3 origin, Vector3 throwDir, out Vector3 aim)
        {
            aim = Vector3.zero;
            if (target.Sosig == null) { return false; }

            SosigLink preferred = target.Link;
            // Without a hit limb, the limb nearest the throw on the ground plane is used.
            if (preferred == null)
            {
                List<SosigLink> byOrder = RankLimbs(target.Sosig, origin, throwDir);
                if (byOrder.Count == 0) { return false; }
                preferred = byOrder[0];
            }

            Vector3 soft;
            int cells;
            // The targeted limb uses the primary cell minimum. The fallback limbs below use
            // MeatMinCells.
            if (MeatFinder.TryFindSoftSpot(target.Sosig, preferred, origin, Plugin.MeatMinCellsPrimary.Value, out soft, out cells))
            {
                T("  can get through " + preferred.name + ": opening of " + cells + " cells");
                aim = soft; return true;
            }

            Vector3 dirOut = (preferred.transform.position - origin).normalized;
            List<SosigLink> candidates = RankLimbs(target.Sosig, origin, throwDir);
            int tried = 0;
            // At least one fallback limb is always tried, even when the setting is zero or
            // negative.
            int cap = Mathf.Max(1, Plugin.MeatMaxLimbs.Value);
            for (int i = 0; i < candidates.Count && tried < cap; i++)
            {
                // The preferred limb is skipped and does not count toward the cap. Limbs outside
                // the angle do not count either.
                if (candidates[i] == preferred) { continue; }
                Vector3 to = (candidates[i].transform.position - origin).normalized;
                // The angle is measured from the origin between the preferred limb and the
                // candidate, in full 3D, not on the ground plane.
                if (Vector3.Angle(dirOut, to) > Plugin.MeatFallbackAngle.Value) { continue; }

                tried++;
                if (MeatFinder.TryFindSoftSpot(target.Sosig, candidates[i], origin, Plugin.MeatMinCells.Value, out soft, out cells))
                {
                    T("  " + preferred.name + " is armoured; going through " + candidates[i].name + ", opening of " + cells + " cells");
                    aim = soft; return true;
                }
            }

            T("  nothing penetrable found; aiming where the throw already pointed");
            return false;
        }

        /// <summary>
        /// Layer mask for collider casting, resolved from the typed TargetLayers names on first
        /// use and again only when the config value changes. An empty result leaves only the
        /// angle-scan of the Sosig registry.
        /// </summary>
        private static int ResolveTargetMask()
        {
            string cfg = Plugin.TargetLayers.Value;
            // String equality by value, so editing the setting back to an earlier text still
            // re-parses once. The cache starts null.
            if (cfg == _cachedMaskSource) { return _cachedMask; }

            int bits = 0;
            string[] names = cfg.Split(',');
            for (int i = 0; i < names.Length; i++)
            {
                string n = names[i].Trim();
                if (n.Length == 0) { continue; }
                int li = LayerMask.NameToLayer(n);
                // Names unknown to this build are warned about and dropped, and the other names
                // still count.
                if (li < 0)
                {
                    Plugin.Log.LogWarning("[ThrowAssist] TargetLayers: no layer named " + n + " on this build; skipped.");
                    continue;
                }
                // Each layer index is one bit. For example, layers 9 and 10 give 0x600.
                bits |= 1 << li;
            }
            if (bits == 0)
            {
                Plugin.Log.LogWarning("[ThrowAssist] TargetLayers resolved to an empty mask; falling back to angle-scanning tracked Sosigs.");
            }

            // Cached even when the mask is empty, so the warning is not repeated on every throw.
            _cachedMaskSource = cfg;
            _cachedMask = bits;
            return bits;
        }

        // ---------------------------------------------------------------------
        // Flying over things.
        //
        // The solver returns the lowest-energy arc, which is the right answer on
        // clear ground and the wrong one under an overhead pipe or over a ledge.
        // A faster throw flies a flatter arc.
        // ---------------------------------------------------------------------
        /// <summary>Smallest speed whose arc passes clear of anything in the way, found by raising the speed until one does.</summary>
        /// <returns><paramref name="speed"/> when nothing clear is found within ObstacleMaxSpeedMultiplier.</returns>
        private static float FlattestClearSpeed(FVRPhysicalObject obj, Vector3 origin, Candidate target, float speed, float gravity)
        {
            // The cap is never below the thrown speed, so a multiplier under 1 just means no
            // speed-up.
            float limit = speed * Mathf.Max(Plugin.ObstacleMaxSpeedMultiplier.Value, 1f);
            float trial = speed;
            for (int step = 0; step < 10; step++)
            {
                Vector3 launch;
                if (TrySolve(origin, target.AimPoint, trial, gravity, out launch))
                {
                    float t = EstimateFlightTime(origin, target.AimPoint, launch);
                    if (t > 0f && ArcIsClear(obj, origin, launch, t, target)) { return trial; }
                }
                // Speed grows by 20% each step for up to ten tries, about 5.2 times the thrown
                // speed at most, before the multiplier cap applies.
                trial *= 1.2f;
                if (trial > limit) { break; }
            }
            return speed;
        }

        /// <summary>Samples the arc and refuses the first obstacle that is not the target's own.</summary>
        private static bool ArcIsClear(FVRPhysicalObject obj, Vector3 origin, Vector3 launch, float flightTime, Candidate target)
        {
            int layer = ManagerSingleton<IM>.Instance != null && (int)IM.LM_Env != 0 ? (int)IM.LM_Env : -5;
            // The sweep radius is the clearance, with a floor of 1 cm.
            float r = Mathf.Max(Plugin.ObstacleClearance.Value, 0.01f);
            Vector3 prev = origin;
            for (int i = 1; i <= MaxSolveAttempts; i++)
            {
                float t = flightTime * i / MaxSolveAttempts;
                // Plain gravity with no drag, the same model as the solve.
                Vector3 p = origin + launch * t + 0.5f * Physics.gravity * t * t;

                // Close to the target the arc is done.
                if (Vector3.Distance(p, target.AimPoint) < r * 2f) { break; }

                Vector3 seg = p - prev;
                float len = seg.magnitude;
                if (len > 0.0001f)
                {
                    RaycastHit[] hs = Physics.SphereCastAll(prev, r, seg / len, len, layer, QueryTriggerInteraction.Ignore);
                    for (int h = 0; h < hs.Length; h++)
                    {
                        Collider c = hs[h].collider;
                        // The thrown object's own colliders are ignored.
                        if (c == null || c.transform.IsChildOf(obj.transform)) { continue; }
                        if (target.Marker != null && target.Marker.IsPartOfHost(c)) { continue; }
                        if (target.Sosig != null)
                        {
                            SosigLink sl = c.GetComponentInParent<SosigLink>();
                            if (sl != null && sl.S == target.Sosig) { continue; }
                        }
                        // The player's own body is not an obstacle.
                        FVRPlayerBody pb = GM.CurrentPlayerBody;
                        if (pb != null && c.transform.IsChildOf(pb.transform)) { continue; }
                        return false;
                    }
                }
                prev = p;
            }
            return true;
        }

        /// <summary>Ballistic solution, raising the speed step by step up to MaxSpeedMultiplier times the thrown speed when the target is out of reach.</summary>
        private static bool TrySolve(Vector3 origin, Vector3 aim, float launchSpeed, float gravity, out Vector3 solved)
        {
            // Solved stays zero on failure and must not be used.
            solved = Vector3.zero;
            // The speed is never lowered below the thrown speed. A multiplier under 1 acts as 1.
            float maxSpeed = launchSpeed * Mathf.Max(1f, Plugin.MaxSpeedMultiplier.Value);

            float speed = launchSpeed;
            for (int i = 0; i < MaxSolveAttempts; i++)
            {
                Vector3 vRestitution, vElastic;
                // Takes the first solution when at least one exists and is non-zero.
                if (fts.solve_ballistic_arc(origin, speed, aim, gravity, out vRestitution, out vElastic) > 0 && vRestitution.sqrMagnitude > 0.0001f) { solved = vRestitution; return true; }
                if (speed >= maxSpeed) { return false; }
                // Each failed try adds 25% plus 0.5 m/s, capped. For example, 10 m/s goes to 13,
                // then 16.75, then 21.44.
                speed = Mathf.Min(speed * 1.25f + 0.5f, maxSpeed);
            }
            return false;
        }

        /// <summary>
        /// Time the object flies before reaching the target, from its horizontal speed and distance.
        /// </summary>
        private static float EstimateFlightTime(Vector3 origin, Vector3 aim, Vector3 launch)
        {
            Vector2 horizVel = new Vector2(launch.x, launch.z);
            // A near-vertical launch under 5 cm/s horizontally returns 0, which every caller
            // treats as failure.
            if (horizVel.magnitude < 0.05f) { return 0f; }

            Vector2 horizDist = new Vector2(aim.x - origin.x, aim.z - origin.z);
            // Horizontal distance over horizontal speed holds only while no drag acts, which is
            // why drag is zeroed before launch.
            return horizDist.magnitude / horizVel.magnitude;
        }

        // ---------------------------------------------------------------------
        // Orientation, decided once the solved velocity is known.
        // The in-flight corrections are handed to ThrowAssistFlight.
        // ---------------------------------------------------------------------

        private static void ApplyOrientation(FVRPhysicalObject obj, Rigidbody rb, FVRViveHand hand, Vector3 launch, float flightTime, float distance)
        {
            FVRPhysicalObject.MeleeParams mp = obj.MP;
            bool hasStabDir = mp != null && mp.StabDirection != null;

            // StabDirection when the prefab has one, else the object itself.
            Transform tipRef = hasStabDir ? mp.StabDirection : obj.transform;

            bool melee = obj is FVRMeleeWeapon || obj is AttachableMeleeWeapon;
            // With OrientOnlyMelee set, non-melee objects keep whatever spin they left the hand
            // with.
            if (Plugin.OrientOnlyMelee.Value && !melee)
            {
                T("  orientation: left organic (not a melee weapon)");
                return;
            }

            bool forceSpin = MatchesNameList(obj, Plugin.SpinWeapons);
            // A spin-list match overrides spear forcing, and a spear forces a straight flight even
            // when the spin conditions hold.
            bool forceSpear = !forceSpin && (Plugin.KnivesThrowAsSpear || MatchesNameList(obj, Plugin.SpearWeapons));
            bool spinning = forceSpin || (!forceSpear && IsSpinnable(mp) &&
                                          flightTime >= Plugin.MinTimeOfFlightToSpin.Value &&
                                          HandAngularSpeed(hand) >= Plugin.MinAngularVelocityToSpin.Value);
            T("  orientation: " + (spinning ? "spin" : "straight") + (forceSpin ? " (forced spin)" : forceSpear ? " (forced spear)" : ""));

            ThrowAssistFlight flight = obj.gameObject.GetComponent<ThrowAssistFlight>();
            if (flight == null) { flight = obj.gameObject.AddComponent<ThrowAssistFlight>(); }

            // Discs got their face-normal spin at release and skip tip alignment entirely. A
            // second spin would read the spin it set as the throw's and undo DiscSpinInvert.
            if (IsDiscThrowable(obj)) { return; }

            Vector3 flat, along;
            PrincipalAxes(rb, out flat, out along);
            Vector3 tipLocal = TipFromGrip(obj, rb, along, hand, tipRef, hasStabDir);
            // The flip comes after the tip is found, so it reverses whichever source chose the
            // tip.
            if (MatchesNameList(obj, Plugin.InvertTipNames.Value)) { tipLocal = -tipLocal; }
            T("  tip (local): " + tipLocal.ToString() + " along " + along.ToString());

            // Straight attitude: no spin, the flight component keeps the tip forward.
            if (!spinning)
            {
                // A straight flight starts with no spin at all. The flight component turns the tip
                // toward the direction of travel.
                rb.angularVelocity = Vector3.zero;
                flight.Begin(obj, tipRef, tipLocal, flightTime, false, Vector3.zero);
                return;
            }

            // The number of turns grows with the distance, at least one.
            float turnsPerMetre = Plugin.SpinTurnsPerMetre.Value;
            if (MatchesNameList(obj, Plugin.ExtraSpinNames.Value)) { turnsPerMetre *= Plugin.ExtraSpinMultiplier.Value; }
            if (MatchesNameList(obj, Plugin.SlowSpinNames.Value)) { turnsPerMetre *= Plugin.SlowSpinMultiplier.Value; }
            // At least one turn. For example, 6 m at 0.3 turns per metre gives 1.8, which rounds
            // to 2.
            int turns = Mathf.Max(1, Mathf.RoundToInt(distance * turnsPerMetre));

            // Ends on its point by going slightly past whole turns.
            float overRotation = Plugin.KnifeOverrotationAngle.Value * Mathf.Deg2Rad;
            // Whole turns plus the over-rotation. For example, 2 turns and 20° give 4π + 0.35 ≈
            // 12.92 rad.
            float angle = turns * 2.0f * Mathf.PI + overRotation;

            // About the axis of greatest rotational inertia, made perpendicular to the flight, so the
            // spin turns the tip end over end. If that axis lies along the flight, the throw's own spin
            // axis is used instead.
            Vector3 dir = launch.normalized;
            Vector3 worldFlat = obj.transform.TransformDirection(flat).normalized;
            T("  principal: flat " + flat.ToString() + " along " + along.ToString() + " (I=" + rb.inertiaTensor.ToString() + ")");
            Vector3 axis = worldFlat - Vector3.Project(worldFlat, dir);
            // If the inertia axis lies along the flight, the throw's own spin axis is tried, then
            // a horizontal perpendicular.
            if (axis.sqrMagnitude < 0.0001f)
            {
                axis = SpinAxisFromThrow(hand, rb, launch);
                axis = axis - Vector3.Project(axis, dir);
                if (axis.sqrMagnitude < 0.0001f) { axis = Vector3.Cross(dir, Vector3.up); }
            }
            axis.Normalize();

            float sp = Vector3.Dot(rb.angularVelocity, axis);

            // Keep the spin's sense from the throw: the object's own spin when it has some, else the hand's.
            if (Mathf.Abs(sp) < 0.05f && hand != null)
            {
                sp = Vector3.Dot(hand.Input.VelAngularWorld, axis);
            }
            // The axis is flipped so the spin keeps the sense it had at release and omega stays
            // positive.
            if (sp < 0f) { axis = -axis; sp = -sp; }

            // Exactly the angle over the flight time.
            float omega = angle / flightTime;
            // Capped by the rigidbody's limit. A capped spin covers less than the planned angle,
            // and the flight component's phase lock then corrects it.
            if (omega > rb.maxAngularVelocity) { omega = rb.maxAngularVelocity; }
            rb.angularVelocity = axis * omega;

            T("  spin: " + turns + " turns target, thrown at " + (sp / (2f * Mathf.PI)).ToString("F1") + " rev/s -> " + (omega / (2f * Mathf.PI)).ToString("F1") + " rev/s, phase lock in last " + Plugin.SpinCorrectWithinTurns.Value.ToString() + " turns");

            // The flight component corrects the spin phase so the tip arrives first.
            flight.BeginSpinLock(obj, tipRef, false, tipLocal, flat, axis, flightTime);
        }

        /// <summary>
        /// Rotation of <paramref name="objT"/> that turns <paramref name="tipRef"/>'s forward (or its opposite)
        /// onto <paramref name="desiredDir"/>.
        /// </summary>
        private static Quaternion AlignTip(Transform objT, Transform tipRef, bool invert, Vector3 desiredDir)
        {
            Vector3 have = tipRef.forward;
            if (invert) { have = -have; }
            // A zero vector has no direction to rotate from or to.
            if (have.sqrMagnitude < 0.0001f || desiredDir.sqrMagnitude < 0.0001f) { return objT.rotation; }
            return Quaternion.FromToRotation(have, desiredDir) * objT.rotation;
        }

        private static bool IsSpinnable(FVRPhysicalObject.MeleeParams mp)
        {
            if (mp == null) { return false; }
            // Only melee-flagged objects qualify, whatever their stab or lodge flags say.
            if (!mp.IsMeleeWeapon) { return false; }

            // Can deal a stabbing wound
            return mp.CanNewStab || mp.CanNewLodge || mp.IsLongThrowable;
        }

        private static float HandAngularSpeed(FVRViveHand hand)
        {
            if (hand == null) { return 0f; }
            return hand.Input.VelAngularWorld.magnitude;
        }
    }
}
