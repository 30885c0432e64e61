/*
 * Pins a small sphere at a raycast hit and keeps it on the hit collider's transform by storing the
 * point in that transform's local space and re-placing it every LateUpdate. Each frame also
 * samples the dot's world position into a short history, from which it derives a velocity, and
 * drives the dot's colour, size and visibility from its state and the editor's hover and edit-mode
 * flags. Predict turns that motion into a lead point three ways: sosig motion for sosig hosts, a
 * gravity arc for fast free rigidbodies, or the sampled velocity otherwise. Every live marker sits
 * in a static list that Init fills and OnDestroy empties, and a marker destroys itself once its
 * anchor or remembered host disappears.
 */
using System.Collections.Generic;
using FistVR;
using UnityEngine;

namespace ThrowAssist
{
    /// <summary>Small dot pinned to a hit surface that follows its host (sosig,
    /// physical object or plain transform) and estimates the host's motion so
    /// throws can lead it.</summary>
    public class AimMarker : MonoBehaviour
    {
        /// <summary>
        /// Placing returns to Resting by itself after 0.15 s in Animate, and Selected returns to
        /// Resting once MarkerSelectTimeout has passed.
        /// </summary>
        public enum State
        {
            Resting = 0,
            Placing = 1,
            Selected = 2,
        }

        struct Frame
        {
            public Vector3 Pos;
            public float Time;
        }

        /// <summary>
        /// Three samples give two frame intervals, so the velocity is averaged over the last two
        /// frames.
        /// </summary>
        const int SampleFrames = 3;

        /// <summary>
        /// Filled in Init and emptied in OnDestroy; GetAll also sweeps out entries that Unity
        /// already reports as destroyed.
        /// </summary>
        static readonly List<AimMarker> All = new List<AimMarker>();
        static readonly Color RestColor = new Color(0.2f, 0.85f, 1f, 1f);
        static readonly Color PlaceColor = new Color(0.2f, 1f, 0.3f, 1f);
        static readonly Color SelectColor = new Color(1f, 0.15f, 0.15f, 1f);
        static readonly Color HoverColor = new Color(1f, 0.55f, 0.1f, 1f);

        /// <summary>
        /// Hit point in Anchor's local space, so the dot rides along when the anchor moves or
        /// rotates.
        /// </summary>
        Vector3 _localPos;
        /// <summary>
        /// Remembers that a host existed at creation, so LateUpdate can tell a host that was later
        /// destroyed from one that never existed.
        /// </summary>
        bool _hadSosig;
        bool _hadObject;
        Renderer _renderer;
        Material _mat;
        float _stateTime;
        Vector3 _velocity;
        readonly List<Frame> _history = new List<Frame>();

        public Transform Anchor { get; private set; }
        public Sosig OwnerSosig { get; private set; }
        public SosigLink OwnerLink { get; private set; }
        public FVRPhysicalObject OwnerObject { get; private set; }
        public State Current { get; private set; }

        public Vector3 Position
        {
            get { return transform.position; }
        }

        public Vector3 Velocity
        {
            get { return _velocity; }
        }

        /// <summary>All live markers; destroyed entries are dropped first.</summary>
        public static List<AimMarker> GetAll()
        {
            // Walks backwards so that RemoveAt does not shift entries that are still unchecked.
            for (int i = All.Count - 1; i >= 0; i--)
            {
                if (All[i] == null) All.RemoveAt(i);
            }
            return All;
        }

        public static AimMarker Create(RaycastHit hit)
        {
            GameObject go = GameObject.CreatePrimitive(PrimitiveType.Sphere);
            go.name = "ThrowAssist_AimMarker";
            Collider col = go.GetComponent<Collider>();
            // Without its collider the dot cannot be struck by raycasts or collisions, including
            // the ones that place markers.
            if (col != null) Object.Destroy(col);
            AimMarker marker = go.AddComponent<AimMarker>();
            marker.Init(hit);
            return marker;
        }

        void Init(RaycastHit hit)
        {
            Anchor = hit.collider.transform;
            // Lifts the point 5 mm along the surface normal so the dot is not buried in the
            // surface.
            _localPos = Anchor.InverseTransformPoint(hit.point + hit.normal * 0.005f);

            SosigLink link = hit.collider.GetComponentInParent<SosigLink>();
            if (link == null)
            {
                // A hit on a wearable has no link in its parents, so the link is taken from the
                // wearable instead.
                SosigWearable wearable = hit.collider.GetComponentInParent<SosigWearable>();
                if (wearable != null) link = wearable.L;
            }
            OwnerLink = link;
            OwnerSosig = link != null ? link.S : null;
            // Looked up separately from the sosig, so a marker can carry both an owner link and an
            // owner object.
            OwnerObject = hit.collider.GetComponentInParent<FVRPhysicalObject>();
            _hadSosig = OwnerSosig != null;
            _hadObject = OwnerObject != null;

            _renderer = GetComponent<Renderer>();
            Shader sh = Shader.Find("Sprites/Default");
            if (sh == null) sh = Shader.Find("Particles/Additive");
            // Queue 4000 draws the dot after ordinary geometry.
            _mat = new Material(sh) { renderQueue = 4000 };
            _renderer.sharedMaterial = _mat;
            _renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            _renderer.receiveShadows = false;

            // Placed right away so the first rendered frame is already on the surface.
            transform.position = Anchor.TransformPoint(_localPos);
            SetState(State.Placing);
            All.Add(this);
        }

        public void SetState(State s)
        {
            Current = s;
            _stateTime = Time.time;
        }

        /// <summary>True when the collider belongs to the marker's own host.</summary>
        public bool IsPartOfHost(Collider c)
        {
            if (c == null) return false;
            if (OwnerSosig != null)
            {
                SosigLink link = c.GetComponentInParent<SosigLink>();
                // The casts to object compare plain references and bypass Unity's overloaded
                // equality.
                if (link != null && (object)link.S == (object)OwnerSosig) return true;
            }
            if (OwnerObject != null && (object)c.GetComponentInParent<FVRPhysicalObject>() == (object)OwnerObject) return true;
            if (Anchor != null && (c.transform == Anchor || c.transform.IsChildOf(Anchor))) return true;
            return false;
        }

        /// <summary>Where the marker is expected to be after t seconds.</summary>
        public Vector3 Predict(float t)
        {
            // A sosig host overrides both of the other paths below.
            if (OwnerSosig != null)
                return SosigMotion.PredictPoint(OwnerSosig, OwnerLink, Position, t);

            Rigidbody body = HostBody();
            // The arc is used only for an awake, gravity-driven, non-kinematic body moving at
            // least ObjectBallisticMinSpeed.
            if (body != null && !body.isKinematic && body.useGravity && !body.IsSleeping()
                && body.velocity.magnitude >= Plugin.ObjectBallisticMinSpeed.Value)
            {
                Vector3 v = body.velocity;
                float clearance = Ballistic.ClearanceBelow(Position, Plugin.GroundProbeDistance.Value, null, body.transform);
                float flight = Mathf.Min(t, Ballistic.TimeToGround(v.y, clearance));
                // Example with v = (4, 0, 0), flight 0.5 s, gravity -9.81 and strength 1: lead =
                // (2, 0, 0) + (0, -1.23, 0) = (2, -1.23, 0), then clamped to
                // BallisticLeadMaxDistance.
                Vector3 lead = (v * flight + 0.5f * Physics.gravity * flight * flight) * Plugin.LeadStrengthValue;
                lead = Vector3.ClampMagnitude(lead, Plugin.BallisticLeadMaxDistance.Value);
                Vector3 result = Position + lead;
                // Keeps the prediction from sinking below the ground found under the marker.
                if (clearance < float.MaxValue) result.y = Mathf.Max(result.y, Position.y - clearance);
                return result;
            }

            float time = t;
            float below = float.MaxValue;
            // The ground is probed only while the marker is falling faster than 0.01 m/s, so level
            // or rising motion uses the full t.
            if (_velocity.y < -0.01f)
            {
                below = Ballistic.ClearanceBelow(Position, Plugin.GroundProbeDistance.Value, null, Anchor);
                time = Mathf.Min(t, Ballistic.TimeToGround(_velocity.y, below));
            }
            Vector3 offset = Vector3.ClampMagnitude(_velocity * time * Plugin.LeadStrengthValue, Plugin.LeadMaxDistance.Value);
            Vector3 predicted = Position + offset;
            if (below < float.MaxValue) predicted.y = Mathf.Max(predicted.y, Position.y - below);
            return predicted;
        }

        Rigidbody HostBody()
        {
            // Prefers the object's root rigidbody and otherwise takes the nearest rigidbody above
            // the anchor.
            if (OwnerObject != null && OwnerObject.RootRigidbody != null) return OwnerObject.RootRigidbody;
            if (Anchor != null) return Anchor.GetComponentInParent<Rigidbody>();
            return null;
        }

        /// <summary>Markers on the thrown object itself, or on anything held or
        /// stowed, are ignored.</summary>
        public bool IsSuppressedFor(FVRPhysicalObject thrown)
        {
            if (OwnerObject == null) return false;
            if ((object)OwnerObject == (object)thrown) return true;
            if (thrown != null && OwnerObject.transform.IsChildOf(thrown.transform)) return true;
            // Held objects and objects in a quickbelt slot count as suppressed even when they are
            // not the thrown object.
            if (OwnerObject.IsHeld) return true;
            if (OwnerObject.QuickbeltSlot != null) return true;
            return false;
        }

        void LateUpdate()
        {
            // An inactive anchor counts as gone as well, and the marker is removed instead of
            // hidden.
            if (Anchor == null || !Anchor.gameObject.activeInHierarchy)
            {
                Destroy(gameObject);
                return;
            }
            // Unity reports a destroyed host as null, which only matters when a host was present
            // at creation.
            if ((_hadSosig && OwnerSosig == null) || (_hadObject && OwnerObject == null))
            {
                Destroy(gameObject);
                return;
            }
            transform.position = Anchor.TransformPoint(_localPos);
            TrackVelocity();
            Animate();
        }

        void TrackVelocity()
        {
            Frame f;
            f.Pos = transform.position;
            f.Time = Time.time;
            _history.Add(f);
            // Trims the oldest samples so that at most SampleFrames remain.
            if (_history.Count > SampleFrames) _history.RemoveRange(0, _history.Count - SampleFrames);

            Frame first = _history[0];
            Frame last = _history[_history.Count - 1];
            float span = last.Time - first.Time;
            // With one sample the first and last frames are the same and the span is zero, so
            // velocity reads as zero.
            if (_history.Count < 2 || span < 0.0001f)
            {
                _velocity = Vector3.zero;
                return;
            }
            // Example: 0.2 m travelled over 0.1 s gives 2 m/s before the vertical factor and the
            // LeadMaxSpeed clamp are applied.
            Vector3 v = (last.Pos - first.Pos) / span;
            v.y *= Plugin.LeadVerticalFactor.Value;
            _velocity = Vector3.ClampMagnitude(v, Plugin.LeadMaxSpeed.Value);
        }

        void Animate()
        {
            bool editMode = MarkerEditor.EditMode;
            float age = Time.time - _stateTime;
            float size = Plugin.MarkerDotSize.Value;
            Color color = RestColor;
            // Outside edit mode only a Placing dot shows.
            bool visible = editMode;

            switch (Current)
            {
                case State.Placing:
                    // k rises from 0 to 1 over 0.15 s, and the sine pulse peaks at k = 0.5, where
                    // the size is 2.6 times normal.
                    float k = Mathf.Clamp01(age / 0.15f);
                    float pulse = Mathf.Sin(k * Mathf.PI);
                    size *= 1f + pulse * 1.6f;
                    color = Color.Lerp(PlaceColor, RestColor, k * k);
                    visible = true;
                    if (k >= 1f) SetState(State.Resting);
                    break;
                case State.Selected:
                    color = SelectColor;
                    // Blinks on for 0.18 s of every 0.3 s, and only in edit mode.
                    visible = editMode && Mathf.Repeat(age, 0.3f) < 0.18f;
                    if (age > Plugin.MarkerSelectTimeout.Value) SetState(State.Resting);
                    break;
            }

            if ((object)MarkerEditor.Hovered == (object)this)
            {
                if (Current == State.Resting) color = HoverColor;
                // Hover enlarges any dot that is not Placing but recolours only a Resting one.
                if (Current != State.Placing) size *= 1.6f;
            }

            _renderer.enabled = visible;
            if (!visible) return;
            _mat.color = color;
            transform.localScale = Vector3.one * ScreenConstant(transform.position, size);
        }

        /// <summary>Scales size with distance from the player's head so the dot
        /// keeps a roughly constant apparent size.</summary>
        public static float ScreenConstant(Vector3 pos, float size)
        {
            FVRPlayerBody body = GM.CurrentPlayerBody;
            if (body == null || body.Head == null) return size;
            float dist = Vector3.Distance(body.Head.position, pos);
            // Example: at 2 m the scale is twice the size; closer than 0.25 m the scale stays at a
            // quarter of the size.
            return size * Mathf.Max(dist, 0.25f);
        }

        void OnDestroy()
        {
            All.Remove(this);
            // The material belongs to this marker alone, so it is freed along with the marker.
            if (_mat != null) Object.Destroy(_mat);
        }
    }
}
