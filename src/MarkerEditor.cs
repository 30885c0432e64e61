using FistVR;
using UnityEngine;

namespace ThrowAssist
{
    /// <summary>
    /// Owns edit mode: entering, aiming and placing/deleting markers.
    ///
    /// Entry is "double pull": two quick trigger pulls on a hand holding a designatable melee weapon. This
    /// reuses an existing vanilla gesture, so markers need no extra binding to be usable.
    ///
    /// The pointer is the OTHER hand, cast along the forward of its pointing transform. Held items are excluded
    /// from the ray so the melee weapon doesn't block the very cast that is meant to show where you're pointing.
    /// </summary>
    public class MarkerEditor : MonoBehaviour
    {
        // The pointer dot is drawn smaller than the markers it selects.
        private const float PointerScale = 0.8f;

        /// <summary>
        /// Static so other code can read it, but only this class sets it.
        /// </summary>
        public  static bool         EditMode   { get; private set; }
        public  static AimMarker    Hovered    { get; private set; }

        private FVRViveHand   _owner;
        private FVRViveHand   _lastPullHand;
        private float         _lastPullTime = -10f;
        private bool          _lastPullWasSingle;

        // Hold detection for the trigger while in edit mode.
        private bool  _pressActive;
        private float _pressStart;

        // Little dot that follows the pointer so you can see where a pull would land.
        private GameObject _liveDot;
        private Material   _liveMat;
        private bool       _aimValid;
        private RaycastHit _aimHit;
        private AimMarker  _selected;

        void Update()
        {
            // The trigger is read before Aim runs, so a pull acts on the aim hit from the previous
            // frame.
            var mgr = FistVR.GM.CurrentMovementManager;
            if (mgr == null || mgr.Hands == null || !Plugin.Enabled.Value || !Plugin.MarkersEnabled.Value)
            {
                if (EditMode) Exit("unavailable");
                return;
            }

            // Edit mode ends as soon as the owning hand no longer holds an eligible melee weapon.
            if (EditMode && (_owner == null || !HoldsEligibleMelee(_owner))) Exit("weapon released");

            // In edit mode the owner's trigger places, selects or deletes; otherwise every hand is watched for
            // a double pull.
            if (EditMode) ReadEditTrigger();
            else          ReadPulls(mgr.Hands);

            if (EditMode) Aim();
            else { Hovered = null; HideLiveDot(); }
        }

        private void ReadPulls(FVRViveHand[] hands)
        {
            float window = Plugin.MarkerDoublePullWindow.Value;
            for (int h = 0; h < hands.Length; h++)
            {
                var hand = hands[h];
                // Only the frame the trigger goes down counts as a pull, not holding it.
                if (hand == null || !hand.Input.TriggerDown || !HoldsEligibleMelee(hand)) continue;

                // A second pull on the same hand within the window enters edit mode; anything else starts a
                // new pending pull.
                if (_lastPullWasSingle && _lastPullHand == hand && Time.time - _lastPullTime <= window)
                {
                    _lastPullWasSingle = false;
                    Enter(hand);
                    // Returning here stops a later hand in the same frame from overwriting the
                    // state just used.
                    return;
                }
                // A pull on another hand, or one after the window, replaces the pending pull. With
                // a 0.3 s window, pulls at 1.0 and 1.25 enter edit mode; pulls at 1.0 and 1.4
                // leave 1.4 pending.
                _lastPullHand      = hand;
                _lastPullTime      = Time.time;
                _lastPullWasSingle = true;
            }
        }

        // A pull is the press-and-release trigger gesture while edit mode is open. Holding it past
        // MarkerExitHoldTime instead CLOSES edit mode, so there's always a way out.
        private void ReadEditTrigger()
        {
            var input  = _owner.Input;

            // Each press restarts the hold timer, so every press is timed on its own.
            if (input.TriggerDown) { _pressActive = true;  _pressStart = Time.time; }
            // With no press started inside edit mode nothing happens; this swallows the release of
            // the pull that entered it.
            if (!_pressActive) return;

            if (input.TriggerPressed && Time.time - _pressStart >= Plugin.MarkerExitHoldTime.Value)
            {
                _pressActive = false;
                Exit("trigger held");
                return;
            }

            // Either the release edge or a trigger already up ends the press as a single pull.
            if (input.TriggerUp || !input.TriggerPressed)
            {
                _pressActive = false;
                SinglePull();
            }
        }

        // A hand is eligible when it holds a melee weapon whose type, or any of its base types, is not listed
        // in MarkerExcludedTypes.
        private static bool HoldsEligibleMelee(FVRViveHand h)
        {
            if (h == null) return false;
            var melee = h.CurrentInteractable as FVRMeleeWeapon;
            if (melee == null) return false;

            // Exclusion applies to EVERY type in the inheritance chain, not just the exact one.
            var excluded = (Plugin.MarkerExcludedTypes.Value ?? "").Split(',');
            if (excluded.Length > 0)
                for (var c = melee.GetType(); c != null; c = c.BaseType)
                    for (int i = 0; i < excluded.Length; i++)
                        if (string.Equals(excluded[i].Trim(), c.Name, System.StringComparison.OrdinalIgnoreCase))
                            return false;
            return true;
        }

        private void Enter(FVRViveHand owner)
        {
            EditMode   = true;
            _owner     = owner;
            // The pull that entered is still held; clearing this keeps its release from placing a
            // marker.
            _pressActive = false;
            Buzz(owner);
            Log("edit mode on (" + (owner.IsThisTheRightHand ? "right" : "left") + " hand)");
        }

        private void Exit(string why)
        {
            EditMode = false;
            // The selected marker goes back to resting so it doesn't stay highlighted after edit
            // mode closes.
            if (_selected != null) { _selected.SetState(AimMarker.State.Resting); _selected = null; }
            if (_owner != null) Buzz(_owner);
            _owner           = null;
            // A pull pending from before edit mode can't pair with a later pull.
            _lastPullWasSingle = false;
            _pressActive     = false;
            Hovered = null;
            HideLiveDot();
            Log("edit mode off: " + why);
        }

        // ----- Pointer -------------------------------------------------------

        private void Aim()
        {
            var pointer  = _owner != null ? _owner.OtherHand : null;
            // Aim is invalid when either hand or the pointing transform is missing, or nothing
            // usable is hit.
            _aimValid    = pointer != null && pointer.PointingTransform != null
                        && CastFromKnuckles(pointer, out _aimHit);
            if (!_aimValid) { Hovered = null; HideLiveDot(); return; }

            Hovered = Touching(_aimHit.point);
            if (Hovered != null) { HideLiveDot(); return; } // selecting, not placing - no locator needed

            // Lifted slightly off the surface along its normal so the dot doesn't sink into it.
            ShowLiveDot(_aimHit.point + _aimHit.normal * 0.005f);
        }

        // Casts along the pointer hand's PointingTransform and returns the nearest hit that isn't ignored.
        private bool CastFromKnuckles(FVRViveHand pointer, out RaycastHit best)
        {
            best = default(RaycastHit);
            var t = pointer.PointingTransform;
            // ~0 casts against every layer; trigger colliders are skipped.
            var hits = Physics.RaycastAll(t.position, t.forward, Plugin.MarkerMaxDistance.Value,
                                          ~0, QueryTriggerInteraction.Ignore);
            if (hits == null || hits.Length == 0) return false;
            // RaycastAll returns hits in no set order, so they are sorted nearest first before
            // filtering.
            System.Array.Sort(hits, CompareDistance);

            for (int i = 0; i < hits.Length; i++)
                if (!IsIgnoredForPlacement(hits[i].collider)) { best = hits[i]; return true; }
            return false;
        }

        private static int CompareDistance(RaycastHit a, RaycastHit b)
        {
            return a.distance.CompareTo(b.distance);
        }

        // Everything here belongs to the player, so it can never be a surface to place a point on:
        //
        //   - anything under a health bar,
        //   - the player's own body and hands,
        //   - whatever either hand is holding,
        //   - and any physical object that is held or sitting in a quickbelt slot.
        //
        // Everything else is fair game and gets a pointer.
        private bool IsIgnoredForPlacement(Collider c)
        {
            // A hit without a collider is never a placement surface.
            if (c == null) return true;
            var t = c.transform;

            if (c.GetComponentInParent<FVRHealthBar>() != null) return true;

            var body = GM.CurrentPlayerBody;
            if (body != null && t.IsChildOf(body.transform)) return true;

            var mgr = GM.CurrentMovementManager;
            if (mgr != null && mgr.Hands != null)
                for (int h = 0; h < mgr.Hands.Length; h++)
                {
                    var hand = mgr.Hands[h];
                    if (hand == null) continue;
                    if (t.IsChildOf(hand.transform)) return true;
                    var held = hand.CurrentInteractable;
                    if (held != null && t.IsChildOf(held.transform)) return true;
                }

            var phys = c.GetComponentInParent<FVRPhysicalObject>();
            if (phys != null && (phys.IsHeld || phys.QuickbeltSlot != null)) return true;

            return false;
        }

        // ----- Placement / deletion -----------------------------------------

        private void SinglePull()
        {
            // _aimValid and _aimHit come from the last Aim call.
            if (!_aimValid) { Log("pull ignored: pointer is not on a surface"); return; }
            var finalPoint = _aimHit.point;

            // Uses the same envelope test as hovering, so what is highlighted is what a pull acts
            // on.
            var existing = Touching(finalPoint);
            if (existing != null)
            {
                // A pull that LANDS on an existing marker selects it; a second pull while it stays selected
                // deletes it. Any other pull deselects.
                if (existing == _selected && existing.Current == AimMarker.State.Selected)
                {
                    _selected = null;
                    Log("deleted marker on " + Describe(existing));
                    Object.Destroy(existing.gameObject);
                }
                else
                {
                    if (_selected != null) _selected.SetState(AimMarker.State.Resting);
                    _selected = existing;
                    existing.SetState(AimMarker.State.Selected);
                    Log("selected marker on " + Describe(existing) + " - pull again to delete");
                }
                Buzz(_owner);
                return;
            }

            // A pull on bare surface always deselects first, even when the cap then stops the
            // placement.
            if (_selected != null) { _selected.SetState(AimMarker.State.Resting); _selected = null; }
            // The cap counts every marker GetAll returns, including inactive ones.
            if (AimMarker.GetAll().Count >= Plugin.MarkerMaxCount.Value)
            {
                Log("not placed: already at MarkerMaxCount (" + Plugin.MarkerMaxCount.Value + ")");
                return;
            }

            var placedOn = AimMarker.Create(_aimHit);
            Buzz(_owner);
            Log("placed marker on " + Describe(placedOn) + " at " + finalPoint);
        }

        // Which marker, if any, would a pull LAND on. Returns null if there isn't one, so placing off a
        // marker's edge places normally instead of eating the pull.
        //
        // Each marker's envelope is its on-screen half size plus the pointer dot's, scaled by
        // MarkerSelectTouchScale and compared in world space. When two envelopes overlap, the nearest one
        // (relative to its envelope) wins.
        private static AimMarker Touching(Vector3 pointer)
        {
            var all   = AimMarker.GetAll();
            float myDot = Plugin.MarkerDotSize.Value;
            float myHalf = AimMarker.ScreenConstant(pointer, myDot * PointerScale) * 0.5f;
            float scale = Plugin.MarkerSelectTouchScale.Value;
            AimMarker winner   = null;
            // Starting at 1 means only markers whose envelope contains the pointer qualify. Marker
            // half 0.02, pointer half 0.016, scale 1.5 give r = 0.054; a pointer 0.03 away scores
            // 0.56, one 0.06 away scores 1.11 and misses.
            float     bestGap  = 1f;

            for (int i = 0; i < all.Count; i++)
            {
                var m = all[i];
                // Inactive markers can't be touched.
                if (!m.gameObject.activeSelf) continue;
                // Marker half-extent plus pointer half-extent.
                float r = (AimMarker.ScreenConstant(m.Position, myDot) * 0.5f + myHalf) * scale;
                // A zero or negative envelope would divide by zero or flip the ratio, so it is
                // skipped.
                if (r <= 0f) continue;
                float gap = Vector3.Distance(m.Position, pointer) / r;
                // With equal gaps the later marker in the list wins.
                if (gap <= bestGap) { bestGap = gap; winner = m; }
            }
            return winner;
        }

        private static string Describe(AimMarker m)
        {
            if (m.OwnerSosig != null) return m.OwnerSosig.name + "/" + m.Anchor.name;
            if (m.OwnerObject != null) return m.OwnerObject.name;
            return m.Anchor != null ? m.Anchor.name : "?";
        }

        // ----- Live pointer dot ---------------------------------------------

        private void ShowLiveDot(Vector3 pos)
        {
            if (_liveDot == null)
            {
                // A dot destroyed from outside leaves its material behind; that material is freed
                // before a new one is made.
                if (_liveMat != null) Destroy(_liveMat); // recreated with the dot below
                _liveDot = GameObject.CreatePrimitive(PrimitiveType.Sphere);
                _liveDot.name = "ThrowAssist_PointerDot";
                // No collider, so the dot can't be hit by the pointer ray or push physics objects.
                var col = _liveDot.GetComponent<Collider>(); if (col != null) Destroy(col);
                var sh = Shader.Find("Sprites/Default");
                if (sh == null) sh = Shader.Find("Particles/Additive");
                _liveMat = new Material(sh);
                // 4000 is Unity's overlay queue, so the dot draws after ordinary geometry.
                _liveMat.renderQueue = 4000;
                _liveMat.color = new Color(1f, 1f, 1f, 0.9f);
                var rend = _liveDot.GetComponent<Renderer>();
                rend.sharedMaterial        = _liveMat;
                rend.shadowCastingMode     = UnityEngine.Rendering.ShadowCastingMode.Off;
                rend.receiveShadows        = false;
            }
            // Not parented to the hit, and sized on screen from where it is, so the host's scale can't change it.
            _liveMat.color = new Color(1f, 1f, 1f, 0.9f);
            _liveDot.SetActive(true);
            _liveDot.transform.position   = pos;
            _liveDot.transform.localScale = Vector3.one * AimMarker.ScreenConstant(pos, Plugin.MarkerDotSize.Value * PointerScale);
        }

        private void HideLiveDot()
        {
            if (_liveDot != null) _liveDot.SetActive(false);
        }

        // ----- Feedback -----------------------------------------------------

        private static void Buzz(FVRViveHand h)
        {
            if (h == null || h.Buzzer == null) return;
            h.Buzz(h.Buzzer.Buzz_BeginInteraction);
        }

        private static void Log(string msg)
        {
            // Nothing is logged unless DebugLog is on.
            if (!Plugin.DebugLog.Value) return;
            Plugin.Log.LogInfo("[Markers] " + msg);
        }

    }
}
