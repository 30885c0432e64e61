using System.Collections.Generic;
using FistVR;
using UnityEngine;
using UnityEngine.AI;

namespace ThrowAssist
{
    /// <summary>
    /// Measures how fast each live Sosig is moving, so a thrown weapon can be
    /// sent where the target WILL BE rather than where it is standing.
    /// </summary>
    /// <remarks>
    /// <para>
    /// On foot the core position is sampled every fixed frame and the
    /// displacement is divided by the elapsed time.
    /// </para>
    /// <para>
    /// Once a Sosig is ragdolled the rigidbodies are read instead: each link's
    /// R.velocity, with CoreRB standing in for any link without one.
    /// </para>
    /// </remarks>
    public class SosigMotion : MonoBehaviour
    {
        class Track
        {
            public Vector3 Velocity;
            public bool Primed;
            public readonly List<Frame> Frames = new List<Frame>();

            // Where each limb sits against the core, smoothed, updated every
            // frame the body is not ragdolled.
            public readonly Dictionary<SosigLink, Vector3> LimbOffset = new Dictionary<SosigLink, Vector3>();
        }

        struct Frame
        {
            public Vector3 Position;
            public float Time;
        }

        const int SampleFrames = 3;
        const float VerticalWindow = 0.6f;
        /// <summary>
        /// Each fixed step moves an offset 8% toward the current one. At 50 Hz an old offset is
        /// halved in about 8 steps, 0.17 s.
        /// </summary>
        const float LimbSmoothing = 0.08f;
        static readonly Dictionary<Sosig, Track> Tracks = new Dictionary<Sosig, Track>();
        static readonly List<Sosig> Scratch = new List<Sosig>();
        static readonly List<Sosig> Dead = new List<Sosig>();

        /// <summary>The centre of the body: the waist, whatever is present.</summary>
        public static Vector3 CorePosition(Sosig s)
        {
            // The core rigidbody, else the core target, else the most relevant point.
            if (s == null) return Vector3.zero;
            if (s.CoreRB != null) return s.CoreRB.position;
            if (s.CoreTarget != null) return s.CoreTarget.position;
            return s.GetMostRelevantPoint();
        }

        /// <summary>True while the body is ragdolled and physically simulated.</summary>
        public static bool IsRagdolled(Sosig s)
        {
            // Ballistic with a kinematic core still counts as on foot and uses the sampled track.
            return s != null && s.BodyState == Sosig.SosigBodyState.Ballistic
                && s.CoreRB != null && !s.CoreRB.isKinematic;
        }

        /// <summary>Velocity of the waist, measured by <see cref="FixedUpdate"/>.</summary>
        public static Vector3 CoreVelocity(Sosig s)
        {
            if (s == null) return Vector3.zero;
            // A ragdoll reads its rigidbody directly. An unmeasured or unprimed Sosig reads zero,
            // so it is not led at all.
            if (IsRagdolled(s)) return s.CoreRB.velocity;
            Track t;
            if (!Tracks.TryGetValue(s, out t) || !t.Primed) return Vector3.zero;
            return t.Velocity;
        }

        /// <summary>How fast the body as a whole is moving (core speed).</summary>
        public static float Speed(Sosig s)
        {
            return CoreVelocity(s).magnitude;
        }

        /// <summary>
        /// Velocity of one LIMB, not of the waist.
        /// </summary>
        /// <remarks>
        /// While ragdolled this is the limb's own rigidbody velocity; otherwise
        /// it is the core velocity.
        /// </remarks>
        public static Vector3 LinkVelocity(Sosig s, SosigLink link)
        {
            if (IsRagdolled(s) && link != null && link.R != null && !link.R.isKinematic)
                return link.R.velocity;
            return CoreVelocity(s);
        }

        /// <summary>Where the target will be after <paramref name="t"/> seconds.</summary>
        /// <remarks>
        /// Standing and walking: core velocity, offset by where the limb is
        /// holding itself against the body. Ragdoll and flung: the limb's own
        /// velocity, under gravity.
        /// </remarks>
        public static Vector3 PredictPoint(Sosig s, SosigLink link, Vector3 point, float t)
        {
            if (s == null) return point;
            // Capped at LeadMaxTime, so a long flight never projects further than that.
            t = Mathf.Min(t, Plugin.LeadMaxTime.Value);

            if (IsRagdolled(s))
            {
                Vector3 v = LinkVelocity(s, link);
                // A clearance of float.MaxValue is taken as no ground below. The fall then runs
                // the full t and the landing is not floored.
                float clearance = Ballistic.ClearanceBelow(point, Plugin.GroundProbeDistance.Value, s, null);
                float air = Mathf.Min(t, Ballistic.TimeToGround(v.y, clearance));
                // Example with gravity −9.81, v = (3, 0, 0), t = 0.5 s, full strength and no
                // ground: drift = (1.5, −1.23, 0).
                Vector3 drift = (v * air + 0.5f * Physics.gravity * air * air) * Plugin.LeadStrengthValue;
                drift = Vector3.ClampMagnitude(drift, Plugin.BallisticLeadMaxDistance.Value);
                Vector3 landing = point + drift;
                if (clearance < float.MaxValue) landing.y = Mathf.Max(landing.y, point.y - clearance);
                return landing;
            }

            Vector3 travel;
            if (!TryTravelAlongPath(s, t, out travel))
                travel = CoreVelocity(s) * t * Plugin.LeadStrengthValue;
            // Path travel already carries LeadStrength. Either way the result is capped at
            // LeadMaxDistance, so 3 m/s for 2 s leads 4 m, not 6.
            travel = Vector3.ClampMagnitude(travel, Plugin.LeadMaxDistance.Value);

            // Hold the target where the limb is standing against the core now,
            // rather than reading the limb's own velocity.
            Vector3 offset;
            Vector3 basePoint = point;
            if (link != null && TryStableLimbOffset(s, link, out offset))
            {
                // The aimed point keeps its place on the limb, while the limb is placed by its
                // smoothed offset, so a swinging arm is aimed at its average position.
                Vector3 grip = point - link.transform.position;
                basePoint = CorePosition(s) + offset + grip;
            }

            return basePoint + travel;
        }

        /// <summary>
        /// Displacement along the route the Sosig's own navigator says it will
        /// take, rather than in a straight line from wherever it is facing.
        /// </summary>
        /// <remarks>
        /// Following the path's corners keeps the lead on the route around a
        /// turn instead of off to the side of it.
        /// </remarks>
        static bool TryTravelAlongPath(Sosig s, float t, out Vector3 travel)
        {
            travel = Vector3.zero;
            Vector3 v = CoreVelocity(s);
            float speed = v.magnitude;
            // Below LeadStaticSpeed there is no path lead; PredictPoint then falls back to a
            // straight-line lead from the measured velocity.
            if (speed < Plugin.LeadStaticSpeed.Value) return false;

            NavMeshAgent agent = s.Agent;
            if (agent == null || !agent.enabled) return false;

            if (agent.isOnOffMeshLink)
            {
                // A climb or jump: the destination is known and more reliable
                // than any projection of the current speed through it.
                Vector3 chord = agent.currentOffMeshLinkData.endPos - CorePosition(s);
                float dist = chord.magnitude;
                // A chord under 5 cm is refused rather than divided by. The advance below is
                // capped at the link's end so the lead never runs past where the jump lands.
                if (dist < 0.05f) return false;
                float advance = Mathf.Min(speed * t * Plugin.LeadStrengthValue, dist);
                travel = (chord / dist) * advance;
                return true;
            }

            if (!agent.isOnNavMesh || !agent.hasPath) return false;
            NavMeshPath path = agent.path;
            if (path == null) return false;
            Vector3[] corners = path.corners;
            if (corners == null || corners.Length < 2) return false;

            Vector3 heading = corners[1] - corners[0];
            heading.y = 0f;
            Vector3 moving = v;
            moving.y = 0f;
            // The first leg and the motion are both compared flat, so a slope does not count as
            // disagreement. If either is near zero there is no path lead.
            if (heading.sqrMagnitude < 0.0001f || moving.sqrMagnitude < 0.0001f) return false;

            // If the path disagrees with how the body is actually moving, fall
            // back to a straight-line lead.
            if (Vector3.Angle(heading, moving) > 60f) return false;

            float distance = speed * t * Plugin.LeadStrengthValue;
            Vector3 start = corners[0];
            Vector3 at = start;
            for (int i = 1; i < corners.Length && distance > 0f; i++)
            {
                Vector3 leg = corners[i] - at;
                float length = leg.magnitude;
                if (length <= 0.0001f) { at = corners[i]; continue; }
                if (length >= distance)
                {
                    at += (leg / length) * distance;
                    distance = 0f;
                    break;
                }
                distance -= length;
                at = corners[i];
            }
            // Ran off the end of the path: keep going in the last direction.
            if (distance > 0f)
            {
                Vector3 last = corners[corners.Length - 1] - corners[Mathf.Max(corners.Length - 2, 0)];
                if (last.sqrMagnitude > 0.0001f) at += last.normalized * distance;
            }
            // Measured from corners[0], not the core, so only the displacement is returned and the
            // caller adds it to the aimed point.
            travel = at - start;
            return true;
        }

        /// <summary>
        /// Where this limb is standing against the core right now. Returns false
        /// while ragdolling or when the limb has not been sampled yet.
        /// </summary>
        static bool TryStableLimbOffset(Sosig s, SosigLink link, out Vector3 offset)
        {
            offset = Vector3.zero;
            if (s == null || link == null || IsRagdolled(s)) return false;
            Track t;
            if (!Tracks.TryGetValue(s, out t)) return false;
            return t.LimbOffset.TryGetValue(link, out offset);
        }

        /// <summary>
        /// The route the lead follows, as world points starting at
        /// <paramref name="from"/>: the navigator's corners, shifted so the path
        /// starts there. False when there is no route to follow.
        /// </summary>
        public static bool TryLeadPath(Sosig s, float t, Vector3 from, List<Vector3> into)
        {
            if (s == null || into == null) return false;
            // A null Sosig or list returns before this clear. With LeadStrength 0 only from is
            // added, and the result is false.
            into.Clear();
            Vector3 v = CoreVelocity(s);
            float speed = v.magnitude;
            if (speed < Plugin.LeadStaticSpeed.Value) return false;
            NavMeshAgent agent = s.Agent;
            if (agent == null || !agent.enabled || !agent.isOnNavMesh || !agent.hasPath) return false;
            NavMeshPath path = agent.path;
            if (path == null) return false;
            Vector3[] corners = path.corners;
            if (corners == null || corners.Length < 2) return false;
            // The offset that turns path-from-the-core into world-from-here is
            // the same for every point, so it is added up front.
            Vector3 offset = from - corners[0];
            // Clamped before the walk and never extended past the last corner. This walk has no
            // off-mesh-link or 60 degree check, so the drawn route can differ from the lead
            // PredictPoint uses.
            float distance = Mathf.Min(speed * t * Plugin.LeadStrengthValue, Plugin.LeadMaxDistance.Value);
            into.Add(from);
            Vector3 at = corners[0];
            for (int i = 1; i < corners.Length && distance > 0f; i++)
            {
                Vector3 leg = corners[i] - at;
                float length = leg.magnitude;
                if (length <= 0.0001f) { at = corners[i]; continue; }
                if (length >= distance)
                {
                    at += (leg / length) * distance;
                    distance = 0f;
                    into.Add(at + offset);
                    break;
                }
                distance -= length;
                at = corners[i];
                into.Add(at + offset);
            }
            return into.Count > 1;
        }

        public static Vector3 PredictCore(Sosig s, float t)
        {
            return PredictPoint(s, null, CorePosition(s), t);
        }

        void FixedUpdate()
        {
            // Inside FixedUpdate, Time.time reads the fixed time, so samples are spaced by the
            // fixed step.
            float now = Time.time;

            Scratch.Clear();
            List<Sosig> all = SosigRegistry.GetAll();
            for (int i = 0; i < all.Count; i++)
            {
                Sosig s = all[i];
                if (s == null) continue;
                Scratch.Add(s);

                Track t;
                if (!Tracks.TryGetValue(s, out t))
                {
                    t = new Track();
                    Tracks[s] = t;
                }

                Vector3 p = CorePosition(s);

                // A jump larger than it could have walked means the Sosig was
                // put back somewhere: start the measurement over.
                if (t.Frames.Count > 0)
                {
                    Frame last = t.Frames[t.Frames.Count - 1];
                    // Worked example: with LeadMaxSpeed 7 and a 0.02 s step the budget is 7 × 0.02
                    // × 4 + 0.5 = 1.06 m. A larger jump clears the history and unprimes the track,
                    // so the velocity reads zero until two fresh samples exist.
                    float budget = Plugin.LeadMaxSpeed.Value * Mathf.Max(now - last.Time, 0.0001f) * 4f + 0.5f;
                    if ((p - last.Position).magnitude > budget)
                    {
                        t.Frames.Clear();
                        t.Velocity = Vector3.zero;
                        t.Primed = false;
                    }
                }

                Frame f;
                f.Position = p;
                f.Time = now;
                t.Frames.Add(f);
                // Old frames are dropped only while more than SampleFrames remain, so the newest
                // three are always kept. Anything older survives only within the last 0.6 s, which
                // at 50 Hz is about 31 frames.
                float cutoff = now - VerticalWindow;
                while (t.Frames.Count > SampleFrames && t.Frames[0].Time < cutoff) t.Frames.RemoveAt(0);

                if (t.Frames.Count < 2) { t.Primed = false; continue; }

                Frame older = t.Frames[0];
                Frame newest = t.Frames[t.Frames.Count - 1];
                // Horizontal speed spans the last two intervals (three frames); with only two
                // frames it spans the one.
                Frame recent = t.Frames[Mathf.Max(0, t.Frames.Count - SampleFrames)];
                float dtRecent = newest.Time - recent.Time;
                // Equal timestamps would divide by zero, so the previous velocity and Primed state
                // are kept.
                if (dtRecent < 0.0001f) continue;

                // Limb offsets against the core, smoothed, while not ragdolled.
                if (!IsRagdolled(s) && s.Links != null)
                {
                    for (int j = 0; j < s.Links.Count; j++)
                    {
                        SosigLink link = s.Links[j];
                        if (link == null) continue;
                        Vector3 current = link.transform.position - p;
                        Vector3 previous;
                        // The first sample of a limb is taken as is, so smoothing starts from its
                        // real offset instead of from zero.
                        t.LimbOffset[link] = t.LimbOffset.TryGetValue(link, out previous)
                            ? Vector3.Lerp(previous, current, LimbSmoothing)
                            : current;
                    }
                }

                // Speed over the displacement the body actually travelled,
                // rather than two jittery sub-frame samples.
                Vector3 vel = (newest.Position - recent.Position) / dtRecent;

                // Vertical over the whole window, not two samples.
                float dtAll = newest.Time - older.Time;
                // A rise of 0.3 m over a 0.6 s window gives 0.5 m/s, times LeadVerticalFactor.
                // Under 0.05 s of history the vertical part is zero.
                vel.y = dtAll > 0.05f ? ((newest.Position.y - older.Position.y) / dtAll) * Plugin.LeadVerticalFactor.Value : 0f;

                t.Velocity = Vector3.ClampMagnitude(vel, Plugin.LeadMaxSpeed.Value);
                t.Primed = true;
            }

            // Tracks are pruned only when they outnumber this step's Sosigs. Scratch and Dead are
            // reused so no list is allocated every fixed step.
            if (Tracks.Count > Scratch.Count)
            {
                Dead.Clear();
                foreach (KeyValuePair<Sosig, Track> kv in Tracks)
                    if (kv.Key == null || !Scratch.Contains(kv.Key)) Dead.Add(kv.Key);
                for (int i = 0; i < Dead.Count; i++) Tracks.Remove(Dead[i]);
            }
        }
    }
}
