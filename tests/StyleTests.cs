/*
 * Checks how thrown objects turn in flight under each throw style. Each test builds the player and
 * a Sosig at z = 6 and throws with ThrowAtChest. Fly steps until the object's centre passes the
 * Sosig's near face, adding up how far the blade's tip direction turned and how far it points off
 * the velocity. Other tests cover a shuriken's flat spin, a grab in mid-flight ending the
 * steering, and a magazine keeping its hand spin.
 */
using FistVR;
using ThrowAssist;
using UnityEngine;
using Xunit;

namespace ThrowAssist.Tests
{
    [Collection("Plugin")]
    public class StyleTests
    {
        readonly FVRViveHand _right;
        /// <summary>
        /// 10 rad/s about +x; the blade points roughly along +z at release, so spin about x turns
        /// it end over end.
        /// </summary>
        static readonly Vector3 Overhand = new Vector3(10f, 0f, 0f);
        /// <summary>
        /// The torso's near face: 6 − 0.25 / 2 = 5.875.
        /// </summary>
        const float Face = 5.875f;

        public StyleTests()
        {
            Host.Reset();
            _right = Host.Player()[1];
            Host.Sosig(new Vector3(0f, 0f, 6f));
        }

        FVRMeleeWeapon Throw(string name, Vector3 spin)
        {
            FVRMeleeWeapon w = Host.Weapon<FVRMeleeWeapon>(name);
            Host.ThrowAtChest(w, _right, spin);
            return w;
        }

        static float TipOffVelocity(FVRPhysicalObject w)
        {
            // Weapon builds the blade along its local z, so transform.forward is the tip
            // direction.
            return Vector3.Angle(w.transform.forward, w.RootRigidbody.velocity);
        }

        // Steps to the target; gives how far the tip turned, and the tip's angle off the velocity
        // at the worst step after the first few (or, with atEnd, at the step nearest the target).
        static float Fly(FVRPhysicalObject w, out float tipOff, bool atEnd)
        {
            float turned = 0f, nearest = float.MaxValue;
            tipOff = 0f;
            // Stops after 100 frames (2 s), or sooner once the centre passes the face.
            for (int i = 0; i < 100 && w.transform.position.z < Face; i++)
            {
                Vector3 before = w.transform.forward;
                World.Step(0.02f);
                turned += Vector3.Angle(before, w.transform.forward);
                float gap = Mathf.Abs(w.transform.position.z - Face);
                if (atEnd && gap < nearest) { nearest = gap; tipOff = TipOffVelocity(w); }
                // The first six steps are skipped before taking the largest tip angle.
                if (!atEnd && i > 5) tipOff = Mathf.Max(tipOff, TipOffVelocity(w));
            }
            return turned;
        }

        [Fact]
        public void KnifeWithHandSpinTurnsEndOverEndAndArrivesTipFirst()
        {
            FVRMeleeWeapon knife = Throw("Knife", Overhand);

            float turned = Fly(knife, out float tipOff, true);

            // More than 300 degrees is nearly a full turn before the blade reaches the face.
            Assert.True(turned > 300f, "turned " + turned);
            Assert.True(tipOff < 30f, "tip off by " + tipOff);
        }

        [Theory]
        [InlineData("Knife", "Spear", 10f, false)]
        [InlineData("Tomahawk", "Spin", 0f, true)]
        [InlineData("Katana", "Spin", 10f, false)]
        public void StyleFollowsTheSettingAndTheNameLists(string name, string knives, float handSpin, bool spins)
        {
            Plugin.KnifeThrowStyle.Value = knives;
            // Tomahawk with no hand spin still has to spin, and Katana under Spin must not; Knife
            // under Spear must fly straight despite hand spin.
            FVRMeleeWeapon w = Throw(name, Overhand.normalized * handSpin);

            float turned = Fly(w, out float tipOff, false);

            if (spins) Assert.True(turned > 300f, "turned " + turned);
            else
            {
                Assert.True(turned < 60f, "turned " + turned);
                Assert.True(tipOff < 5f, "tip off by " + tipOff);
            }
        }

        [Fact]
        public void ShurikenSpinsFlatAtTheDiscRateThroughTheFlight()
        {
            FVRMeleeWeapon star = Host.Weapon<FVRMeleeWeapon>("Shuriken");
            // Local y gets the largest inertia, so the star is a flat disc spinning about its up
            // axis.
            star.RootRigidbody.inertiaTensor = new Vector3(0.0005f, 0.001f, 0.0005f);
            // Weapon caps angular velocity at 40 rad/s; raising the cap keeps the disc rate from
            // being clipped.
            star.RootRigidbody.maxAngularVelocity = 100f;
            Host.ThrowAtChest(star, _right);

            for (int i = 0; i < 25; i++)
            {
                World.Step(0.02f);
                Vector3 w = star.RootRigidbody.angularVelocity;
                // DiscSpinRate is in turns per second, so it is multiplied by 2π for rad/s,
                // checked to two decimals on each of 25 frames.
                Assert.Equal(Plugin.DiscSpinRate.Value * 2f * Mathf.PI, w.magnitude, 2);
                Assert.True(Vector3.Angle(w, star.transform.TransformDirection(Vector3.up)) < 1f);
            }
        }

        [Fact]
        public void GrabbingMidFlightEndsTheSteering()
        {
            FVRMeleeWeapon knife = Host.Weapon<FVRMeleeWeapon>("Knife");
            // Set before the throw, so the assert can show the flight clearing it and the grab
            // putting it back.
            knife.MP.IsLongThrowable = true;
            Host.ThrowAtChest(knife, _right, Overhand);
            Host.Step(3);
            Assert.False(knife.MP.IsLongThrowable);

            Host.Grab(knife, _right.OtherHand);
            Host.Step(1);

            Assert.Null(knife.GetComponent<ThrowAssistFlight>());
            Assert.True(knife.MP.IsLongThrowable);
        }

        [Fact]
        public void MagazineKeepsTheSpinItLeftTheHandWith()
        {
            FVRFireArmMagazine mag = Host.Weapon<FVRFireArmMagazine>("Magazine");
            Vector3 spin = new Vector3(0f, 5f, 0f);
            Vector3 thrown = Host.Toward(_right, Host.Chest, 5f, 3f);

            Vector3 solved = Host.Release(mag, _right, thrown, spin);

            // The released velocity differs from the hand's, so the throw was still solved, but
            // the spin and the lack of a flight component show no steering was added.
            Assert.NotEqual(thrown, solved);
            Assert.Equal(spin, mag.RootRigidbody.angularVelocity);
            Assert.Null(mag.GetComponent<ThrowAssistFlight>());
        }
    }
}
