using FistVR;
using UnityEngine;

namespace ThrowAssist {
    // Steers the orientation of a thrown object during its flight. Runs in FixedUpdate.
    // Straight throws are slerped so the tip follows the velocity direction. Spinning
    // throws hold their spin axis until the lock-out window, then either finish or
    // cancel the spin and re-align. Disc throws keep a fixed spin about a local axis.
    // Spin-lock throws keep the rim plane on the flight path and trim the spin rate so
    // the tip comes round to the aim direction as the flight ends. Speed is untouched.
    // The object's long-throwable flag is suppressed while this is active.
    public class ThrowAssistFlight : MonoBehaviour {
        // How fast we slerp the straight-lock into the velocity direction (per second).
        private const float StraightSlerpRate = 18.5f;
        // Gentler rate used after a spin has been cancelled, to re-align without an abrupt snap.
        private const float LockoutSlerpRate = 12f;
        // After the flight duration elapses, keep re-aligning for this long before finishing.
        private const float LingerAfterFlight = 0.75f;
        private const float DiscHoldSeconds = 5f;

        private FVRPhysicalObject _obj;
        private Rigidbody _rb;
        private Transform _tipRef;
        private bool _invert;
        private Vector3 _tipLocal;        // the object's local tip axis
        private bool _spinning;           // spinning throw: hold the spin axis until the lock-out
        private Vector3 _spinAxis;        // world spin axis
        private float _spinSpeed;         // spin rate about that axis
        private float _flightTime;
        private float _startTime;
        private bool _hadLongThrowable;
        private bool _longThrowableSuppressed;
        private bool _spinCancelled;
        private bool _active;
        private bool _discMode;
        private Vector3 _discAxisLocal;
        private float _discSpeed;
        private bool _discStabilise;
        private bool _spinLock;
        private Vector3 _flatLocal;       // the object's local edge direction used for the roll fix

        // Straight or spinning lock: orient the object along its velocity each FixedUpdate
        // until the flight finishes (or it hits something).
        // spinning = hold the spin axis until the lock-out window, then cancel and re-align.
        // tipLocal is the object's local tip axis.
        public void Begin(FVRPhysicalObject obj, Transform tipRef, Vector3 tipLocal,
                          float flightTime, bool spinning, Vector3 spinAxis) {
            // Restores the flag left by any earlier begin before saving it again, so a re-throw
            // never records the already-suppressed false as the original value.
            RestoreLongThrowable();
            _obj = obj;
            _rb = obj != null ? obj.RootRigidbody : null;
            _tipRef = tipRef;
            _invert = false;
            _tipLocal = tipLocal;
            _spinning = spinning;
            _spinLock = false;
            _spinAxis = spinAxis;
            // Only the component of angular velocity along the spin axis is kept; any wobble about
            // other axes is dropped when the spin is held.
            _spinSpeed = (_rb != null && spinning) ? Vector3.Dot(_rb.angularVelocity, spinAxis) : 0f;
            _discMode = false;
            _flightTime = flightTime;
            _startTime = Time.time;
            _spinCancelled = false;
            _active = true;
            if (_obj != null && _obj.MP != null) {
                _hadLongThrowable = _obj.MP.IsLongThrowable;
                _obj.MP.IsLongThrowable = false;
                _longThrowableSuppressed = true;
            }
        }

        public void BeginDisc(FVRPhysicalObject obj, Vector3 axisLocal, float speed, bool stabilise) {
            RestoreLongThrowable();
            _obj = obj;
            _rb = obj != null ? obj.RootRigidbody : null;
            _tipRef = null;
            _spinning = false;
            _spinCancelled = false;
            _discMode = true;
            _spinLock = false;
            _discAxisLocal = axisLocal;
            _discSpeed = speed;
            _discStabilise = stabilise;
            _flightTime = 0f;
            _startTime = Time.time;
            _active = true;
            if (_obj != null && _obj.MP != null) {
                _hadLongThrowable = _obj.MP.IsLongThrowable;
                _obj.MP.IsLongThrowable = false;
                _longThrowableSuppressed = true;
            }
        }

        public void BeginSpinLock(FVRPhysicalObject obj, Transform tipRef, bool invert, Vector3 tipLocal,
                                  Vector3 flatLocal, Vector3 axis, float flightTime) {
            RestoreLongThrowable();
            _obj = obj;
            _rb = obj != null ? obj.RootRigidbody : null;
            _tipRef = tipRef;
            _invert = invert;
            _tipLocal = tipLocal;
            _flatLocal = flatLocal;
            _spinAxis = axis;
            _spinSpeed = (_rb != null) ? Vector3.Dot(_rb.angularVelocity, axis) : 0f;
            _flightTime = flightTime;
            _startTime = Time.time;
            _spinning = true;
            _spinLock = true;
            _spinCancelled = false;
            _discMode = false;
            _active = true;
            if (_obj != null && _obj.MP != null) {
                _hadLongThrowable = _obj.MP.IsLongThrowable;
                _obj.MP.IsLongThrowable = false;
                _longThrowableSuppressed = true;
            }
        }

        // Angle (0..2pi) to rotate 'from' forward about 'axis' onto 'to', both projected
        // onto the plane normal to 'axis' (the rim plane). -1 if either is degenerate.
        private static float ForwardAngleAbout(Vector3 from, Vector3 to, Vector3 axis) {
            Vector3 fromProj = Vector3.ProjectOnPlane(from, axis);
            Vector3 toProj = Vector3.ProjectOnPlane(to, axis);
            if (fromProj.sqrMagnitude < 1e-6f || toProj.sqrMagnitude < 1e-6f) return -1f;
            float angle = Vector3.Angle(fromProj, toProj) * Mathf.Deg2Rad; // [0, pi]
            // Cross(from,to).axis > 0 for the short way; if negative the long way is the answer.
            if (Vector3.Dot(Vector3.Cross(fromProj, toProj), axis) < 0f) angle = 2f * Mathf.PI - angle;
            return angle;
        }

        // One spin-lock step: keep the rim plane on the flight path and trim the spin rate
        // (limited by SpinMaxAngularAccel) so the tip comes round to the aim direction as
        // the flight ends. Returns false once the flight is over.
        private bool SpinLockStep(float elapsed) {
            float remaining = _flightTime - elapsed;
            // Under about 30 ms left, dividing by 'remaining' would give huge target rates, so the
            // step ends the flight instead.
            if (remaining <= 0.03f) return false;
            Vector3 vel = _rb.velocity;
            if (vel.sqrMagnitude < 0.01f) return true;
            float speed = Vector3.Dot(_rb.angularVelocity, _spinAxis);
            // Spin that has nearly stopped or reversed about the axis is left alone; a rate below
            // 0.2 would make the turn-count maths meaningless.
            if (speed < 0.2f) return true;

            // Aim direction is the velocity extrapolated by gravity over the remaining time, an
            // estimate of the direction of travel at the end of the flight.
            Vector3 launchDir = (vel + Physics.gravity * remaining).normalized;
            Vector3 edgeLocal = _obj.transform.TransformDirection(_flatLocal).normalized;

            // Roll the edge toward its projection onto the plane normal to the velocity
            // (rate-limited) and use that projection as the spin axis.
            Vector3 newAxis = Vector3.ProjectOnPlane(edgeLocal, vel.normalized);
            if (newAxis.sqrMagnitude > 1e-5f) {
                newAxis.Normalize();
                float err = Vector3.Angle(edgeLocal, newAxis);
                // Errors of half a degree or less are ignored to avoid jitter; larger ones are
                // corrected at most RollCorrectRate degrees per second.
                if (err > 0.5f) {
                    Quaternion rolFix = Quaternion.AngleAxis(
                        Mathf.Min(err, Plugin.RollCorrectRate.Value * Time.fixedDeltaTime),
                        Vector3.Cross(edgeLocal, newAxis).normalized);
                    _rb.MoveRotation(rolFix * _rb.rotation);
                }
                _spinAxis = newAxis;
            }

            Vector3 liveTip = _obj.transform.TransformDirection(_tipLocal).normalized;
            float forward = ForwardAngleAbout(liveTip, launchDir, _spinAxis);
            
            // A degenerate projection returns -1; steering is skipped for this step rather than
            // finishing.
            if (forward < 0f) return true;

            // Turns still left at the current rate. Above the configured threshold the rate is
            // only held, not trimmed, so corrections happen only over the last few turns.
            if (speed * remaining / (2f * Mathf.PI) > Plugin.SpinCorrectWithinTurns.Value) {
                if (Plugin.SpinStabilise.Value) _rb.angularVelocity = _spinAxis * speed;
                return true;
            }

            // Whole extra turns the current rate would fit in the remaining time after covering
            // 'forward'; rounding picks the count nearest to the present spin. Example: speed 20
            // rad/s, remaining 1 s, forward 1 rad gives (20 - 1) / 6.283 = 3.02, so 3 turns.
            int extraTurns = Mathf.RoundToInt((speed * remaining - forward) / (2f * Mathf.PI));
            if (extraTurns < 0) extraTurns = 0;
            // Rate that lands the tip on launchDir exactly when time runs out. With the numbers
            // above, (1 + 3 * 6.283) / 1 = 19.85 rad/s, a small trim from 20.
            float targetRate = (forward + extraTurns * 2f * Mathf.PI) / remaining;
            float maxDelta = Plugin.SpinMaxAngularAccel.Value * Time.fixedDeltaTime;
            float newRate = Mathf.MoveTowards(speed, targetRate, maxDelta);
            if (newRate > _rb.maxAngularVelocity) newRate = _rb.maxAngularVelocity;
            // Floor matches the 0.2 cut-off above, so the next step never drops the spin into the
            // branch that stops steering it.
            if (newRate < 0.2f) newRate = 0.2f;
            _rb.angularVelocity = _spinAxis * newRate;
            return true;
        }

        private void FixedUpdate() {
            if (!_active) return;

            // A missing tip reference ends every mode except disc, which never sets one.
            if (_obj == null || _rb == null || (_tipRef == null && !_discMode)) {
                Finish();
                return;
            }
            // Grabbing, kinematic handoff or holstering into a quickbelt slot ends the assist so
            // it never fights the player or a slot.
            if (_obj.IsHeld || _rb.isKinematic || _obj.QuickbeltSlot != null) {
                Finish();
                return;
            }

            float elapsed = Time.time - _startTime;
            if (_discMode) {
                // Disc mode has no flight-time estimate, so it is capped at a fixed hold time.
                if (elapsed > DiscHoldSeconds) { Finish(); return; }
                if (_discStabilise) {
                    // Axis is re-read from the current orientation each step, so the spin follows
                    // any tilt of the disc instead of a frozen world axis.
                    Vector3 axisW = _obj.transform.TransformDirection(_discAxisLocal).normalized;
                    _rb.angularVelocity = axisW * _discSpeed;
                }
                return;
            }

            // The linger time keeps straight and cancelled throws aligned a little past the
            // estimated flight time, since the real flight can last longer.
            if (elapsed > _flightTime + LingerAfterFlight) {
                Finish();
                return;
            }

            if (_spinLock) {
                if (!SpinLockStep(elapsed)) Finish();
                return;
            }

            Vector3 vel = _rb.velocity;
            if (vel.sqrMagnitude < 0.01f) return;
            Vector3 velDir = vel.normalized;

            float slerpRate;
            if (_spinning && !_spinCancelled) {
                // Before the lock-out window the spin is held about the launch axis at the launch
                // rate; the flight path is not steered.
                if (_flightTime - elapsed > Plugin.SpinLockoutTime.Value) {
                    if (Plugin.SpinStabilise.Value && _spinAxis.sqrMagnitude > 0.0001f)
                        _rb.angularVelocity = _spinAxis * _spinSpeed;
                    return;
                }
                float tipAngle = Vector3.Angle(
                    _obj.transform.TransformDirection(_tipLocal).normalized, velDir);
                // If the tip already points within the lock-out angle of travel, the spin is left
                // to finish naturally and control ends.
                if (tipAngle <= Plugin.SpinLockoutAngle.Value) { Finish(); return; }
                // Otherwise the spin is stopped once, and the gentler slerp re-aligns the tip from
                // this step on.
                _rb.angularVelocity = Vector3.zero;
                _spinCancelled = true;
                slerpRate = LockoutSlerpRate;
            } else {
                slerpRate = _spinCancelled ? LockoutSlerpRate : StraightSlerpRate;
            }

            // Re-lock the tip to the instantaneous velocity direction.
            Vector3 localTipDir = _obj.transform.TransformDirection(_tipLocal);
            if (localTipDir.sqrMagnitude < 0.0001f) return;
            localTipDir.Normalize();
            Quaternion delta = Quaternion.FromToRotation(localTipDir, velDir);
            Quaternion target = delta * _rb.rotation;
            // Time.deltaTime inside FixedUpdate equals the fixed step; rate * dt is the fraction
            // of the remaining turn made this step, 18.5 * 0.02 = 0.37 at 50 Hz.
            _rb.MoveRotation(Quaternion.Slerp(_rb.rotation, target, Time.deltaTime * slerpRate));
        }

        private void OnCollisionEnter(Collision collision) {
            Finish();
        }

        /// <summary>
        /// Runs from Finish, OnDestroy and each Begin; the suppressed flag makes repeat calls
        /// harmless so the original value is written back only once.
        /// </summary>
        private void RestoreLongThrowable() {
            if (!_longThrowableSuppressed) return;
            if (_obj != null && _obj.MP != null) _obj.MP.IsLongThrowable = _hadLongThrowable;
            _longThrowableSuppressed = false;
        }

        private void Finish() {
            // Cleared before Destroy, which only takes effect at the end of the frame, so no
            // further FixedUpdate steers the object.
            _active = false;
            RestoreLongThrowable();
            Destroy(this);
        }

        private void OnDestroy() {
            RestoreLongThrowable();
        }
    }
}
