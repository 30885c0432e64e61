/*
 * Tests placing and removing aim markers with the trigger, and how a throw picks between markers
 * and Sosigs. Each test holds a knife in the right hand, points the left hand's pointer, and turns
 * on DebugLog so the log lines naming the chosen target can be checked. Frame sets the right
 * trigger's down, pressed and up flags for one 0.02 s step; Pull is a press frame, a release frame
 * and an idle frame. Two quick pulls enter edit mode. There, a pull places a marker where the left
 * hand points, a pull on an existing marker selects it, and another pull deletes it.
 */
using System.Linq;
using FistVR;
using ThrowAssist;
using UnityEngine;
using Xunit;

namespace ThrowAssist.Tests
{
    /// <summary>A modded weapon of a type that MarkerExcludedTypes names.</summary>
    public class Balisong : FVRMeleeWeapon { }
    /// <summary>
    /// A class derived from Balisong, so the exclusion is tested on a subtype and not only on the
    /// named type.
    /// </summary>
    public class TrainingBalisong : Balisong { }

    [Collection("Plugin")]
    public class MarkerTests
    {
        readonly FVRViveHand _left;
        readonly FVRViveHand _right;
        readonly FVRMeleeWeapon _knife;

        public MarkerTests()
        {
            Host.Reset();
            FVRViveHand[] hands = Host.Player();
            _left = hands[0];
            _right = hands[1];
            _knife = Host.Weapon<FVRMeleeWeapon>("Knife");
            // The knife is only grabbed and never released, so trigger frames count as pulls while
            // it is held.
            Hold(_knife);
            Plugin.DebugLog.Value = true;
        }

        void Hold(FVRMeleeWeapon w)
        {
            w.transform.position = _right.transform.position + Vector3.forward * 0.12f;
            Host.Grab(w, _right);
        }

        // One frame of the right hand's trigger, as the host reads the controller.
        void Frame(bool down, bool pressed, bool up)
        {
            _right.Input.TriggerDown = down;
            _right.Input.TriggerPressed = pressed;
            _right.Input.TriggerUp = up;
            World.Step(0.02f);
        }

        void Pull()
        {
            Frame(true, true, false);
            Frame(false, false, true);
            Frame(false, false, false);
        }

        void PointAt(Vector3 p)
        {
            // The left hand's pointer is what picks where a marker goes.
            Transform t = _left.PointingTransform;
            t.rotation = Quaternion.LookRotation(p - t.position);
        }

        static BoxCollider Crate(Vector3 at)
        {
            // A 0.6 m cube on the Default layer, so neither the environment mask nor the Sosig
            // limbs' layer covers it.
            return Host.Box(Host.Make("Crate", at), new Vector3(0.6f, 0.6f, 0.6f), "Default");
        }

        static AimMarker MarkOn(Collider c)
        {
            Vector3 from = new Vector3(0f, 1.3f, 0f);
            // Casts from hand height at the origin toward the collider's centre and keeps only the
            // hit on that collider, then creates the marker directly without going through edit
            // mode.
            RaycastHit hit = Physics.RaycastAll(from, c.bounds.center - from, 100f, ~0, QueryTriggerInteraction.Collide).First(h => h.collider == c);
            return AimMarker.Create(hit);
        }

        [Fact]
        public void DoublePullThenPullPlacesAMarkerThatAThrowIsSolvedOnto()
        {
            BoxCollider crate = Crate(new Vector3(0.5f, 0.3f, 5f));
            // The crate spans z 4.7 to 5.3 and y 0 to 0.6, so this point lies on its near face.
            PointAt(new Vector3(0.5f, 0.4f, 4.7f));

            Pull(); Pull();
            Assert.True(MarkerEditor.EditMode);
            Frame(false, false, false);
            Pull();

            AimMarker m = Assert.Single(AimMarker.GetAll());
            Assert.Same(crate.transform, m.Anchor);
            // Thrown 4 degrees off the marker; over 50 frames (1 s) it has to pass within 0.15 m
            // of it.
            Host.Release(_knife, _right, Host.Toward(_right, m.Position, 5f, 4f));
            float best = Host.ClosestApproach(_knife, p => Vector3.Distance(p, m.Position), 50);
            Assert.True(best < 0.15f, "closest approach " + best);
        }

        [Fact]
        public void PullOnAMarkerSelectsItAndASecondDeletesIt()
        {
            Crate(new Vector3(0.5f, 0.3f, 5f));
            PointAt(new Vector3(0.5f, 0.4f, 4.7f));
            Pull(); Pull(); Frame(false, false, false);
            Pull();
            AimMarker m = AimMarker.GetAll().Single();

            Pull();
            Assert.Equal(AimMarker.State.Selected, m.Current);
            Pull();

            // Unity's equality makes a destroyed marker compare equal to null.
            Assert.True(m == null);
            Assert.Empty(AimMarker.GetAll());
        }

        [Theory]
        [InlineData("hold")]
        [InlineData("drop")]
        public void EditModeIsLeft(string how)
        {
            Pull(); Pull();
            Assert.True(MarkerEditor.EditMode);

            if (how == "hold")
            {
                Frame(true, true, false);
                // The trigger stays held for 31 frames, 0.62 s, while edit mode is on.
                for (int i = 0; i < 30; i++) Frame(false, true, false);
            }
            else
            {
                // Clearing the hand's interactable counts as letting go of the knife.
                _right.CurrentInteractable = null;
                Frame(false, false, false);
            }

            Assert.False(MarkerEditor.EditMode);
        }

        [Theory]
        [InlineData("excluded type")]
        [InlineData("too slow")]
        public void DoublePullDoesNotEnter(string rule)
        {
            if (rule == "excluded type") Hold(Host.Weapon<TrainingBalisong>("Butterfly"));
            Pull();
            // Twenty idle frames add 0.4 s between the two pulls.
            if (rule == "too slow") for (int i = 0; i < 20; i++) Frame(false, false, false);
            Pull();

            Assert.False(MarkerEditor.EditMode);
        }

        [Fact]
        public void MarkerOnASosigComesBeforeANearerBareSosig()
        {
            Sosig far = Host.Sosig(new Vector3(1.5f, 0f, 7f), "Marked");
            Host.Sosig(new Vector3(-0.8f, 0f, 4f), "Bare");
            // Links[1] is the torso, because Host adds head, torso and legs in that order.
            AimMarker m = MarkOn(far.Links[1].GetComponent<Collider>());
            Host.Step(1);

            // Aimed at the bare Sosig nearer the player, yet the log and the flight should both go
            // to the marked one.
            Host.Release(_knife, _right, Host.Toward(_right, new Vector3(-0.6f, 1.2f, 4f), 5f, 0f));

            Assert.Contains("marker on a Sosig takes priority", Host.Log.ToString());
            float best = Host.ClosestApproach(_knife, p => Vector3.Distance(p, m.Position), 50);
            Assert.True(best < 0.15f, "closest approach " + best);
        }

        [Fact]
        public void SosigOnTheLineToAMarkedSosigTakesTheThrow()
        {
            Sosig far = Host.Sosig(new Vector3(0f, 0f, 8f), "Marked");
            // The blocker stands at z = 4, 0.1 m off the line from the hand to the marked torso at
            // z = 8.
            Sosig near = Host.Sosig(new Vector3(0.1f, 0f, 4f), "Blocker");
            MarkOn(far.Links[1].GetComponent<Collider>());
            Host.Step(1);

            Host.Release(_knife, _right, Host.Toward(_right, new Vector3(0f, 1.2f, 8f), 5f, 2f));

            Assert.Contains("marker blocked by Blocker", Host.Log.ToString());
            float best = Host.ClosestApproach(_knife, p => Host.GapToSosig(p, near), 40);
            Assert.True(best < 0.15f, "closest approach " + best);
        }

        [Theory]
        [InlineData(1.5f, "throwing at the marker")]
        [InlineData(-0.2f, "throwing at the Sosig")]
        public void LooseMarkerAndSosigCompeteOnScore(float aimX, string winner)
        {
            Host.Sosig(new Vector3(-1f, 0f, 6f));
            // Both targets are at z = 6: the Sosig at x = -1 and the marked crate at x = 1.5.
            // Aiming at x = -0.2 is 0.8 m from the Sosig and 1.7 m from the marker.
            MarkOn(Crate(new Vector3(1.5f, 1f, 6f)));
            Host.Step(1);

            Host.Release(_knife, _right, Host.Toward(_right, new Vector3(aimX, 1.2f, 6f), 5f, 0f));

            Assert.Contains(winner, Host.Log.ToString());
        }

        [Fact]
        public void MarkerOnAMovingCrateIsLed()
        {
            BoxCollider crate = Crate(new Vector3(-1.5f, 1f, 6f));
            AimMarker m = MarkOn(crate);
            Vector3 walk = new Vector3(2f, 0f, 0f) * 0.02f;
            // The crate moves 2 m/s along +x, 4 cm per frame, for five frames before the throw, so
            // its motion is already measured.
            for (int i = 0; i < 5; i++) { crate.transform.position += walk; World.Step(0.02f); }

            Host.Release(_knife, _right, Host.Toward(_right, m.Position, 5f, 2f));

            // The crate keeps moving before every step, and m.Position is read each frame, so the
            // gap is to where the marker is at that moment.
            float best = Host.ClosestApproach(_knife, p => Vector3.Distance(p, m.Position), 50, () => crate.transform.position += walk);
            Assert.True(best < 0.15f, "closest approach " + best);
        }

        [Fact]
        public void MarkerGoesWithItsCrate()
        {
            BoxCollider crate = Crate(new Vector3(0f, 0.3f, 5f));
            AimMarker m = MarkOn(crate);

            Object.Destroy(crate.gameObject);
            // Destroy takes effect only at the end of a frame, so frames have to be stepped before
            // checking that the marker went with the crate.
            Host.Step(2);

            Assert.True(m == null);
            Assert.Empty(AimMarker.GetAll());
        }
    }
}
