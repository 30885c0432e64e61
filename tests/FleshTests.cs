/*
 * Each test resets the host, places a sosig at z = 6, and throws a weapon from the hand at index 1
 * toward the head. It then reads where the weapon crosses the face plane. The checks cover when
 * the aim moves under armour and when the plain aim is kept, by weapon, setting and armour
 * coverage.
 */
using FistVR;
using ThrowAssist;
using UnityEngine;
using Xunit;

namespace ThrowAssist.Tests
{
    [Collection("Plugin")]
    public class FleshTests
    {
        readonly FVRViveHand _right;
        readonly Sosig _sosig;
        SosigLink Head { get { return _sosig.Links[0]; } }
        // The face of the head, toward the player.
        const float Face = 5.875f;
        /// <summary>
        /// The helmet's lower edge: its centre height of 1.665 less half of its 0.19 height gives
        /// 1.57.
        /// </summary>
        const float HelmetRim = 1.57f;

        public FleshTests()
        {
            Host.Reset();
            _right = Host.Player()[1];
            _sosig = Host.Sosig(new Vector3(0f, 0f, 6f));
        }

        // Covers the head from just under its middle to above its top.
        SosigWearable Helmet(float piercing)
        {
            return Host.Wear(Head, "Helmet", new Vector3(0f, 1.665f, 6f), new Vector3(0.27f, 0.19f, 0.27f), piercing);
        }

        Vector3 ThrowAtHead(string name = "Knife")
        {
            FVRMeleeWeapon knife = Host.Weapon<FVRMeleeWeapon>(name);
            Host.Release(knife, _right, Host.Toward(_right, Head.transform.position, 5f, 3f));
            return Host.Crossing(knife, Face);
        }

        [Fact]
        public void KnifeAtHelmetedHeadGoesUnderTheHelmet()
        {
            Helmet(0.1f);

            Vector3 hit = ThrowAtHead();

            // A height between 1.45 and the rim means the knife passes below the helmet, and x
            // must stay within 0.125 of the head's centre line.
            Assert.InRange(hit.y, 1.45f, HelmetRim);
            Assert.InRange(hit.x, -0.125f, 0.125f);
        }

        [Fact]
        public void MaskCountsAsSkin()
        {
            SosigWearable helmet = Helmet(0.1f);
            Vector3 origin = _right.transform.position;
            Assert.True(MeatFinder.TryFindSoftSpot(_sosig, Head, origin, 2, out Vector3 underHelmet, out int open));
            Object.Destroy(helmet.gameObject);
            Host.Step(1);
            // The replacement has piercing 1, the mask case, and it must leave more open points
            // and a soft spot more than 0.05 higher than the 0.1 helmet does.
            Helmet(1f);

            Assert.True(MeatFinder.TryFindSoftSpot(_sosig, Head, origin, 2, out Vector3 underMask, out int all));

            Assert.True(all > open);
            Assert.True(underMask.y > underHelmet.y + 0.05f);
        }

        [Theory]
        [InlineData("AimForFlesh off")]
        [InlineData("blunt")]
        [InlineData("armour everywhere")]
        public void PlainAimIsKept(string rule)
        {
            Helmet(0.1f);
            string name = "Knife";
            if (rule == "AimForFlesh off") Plugin.AimForFlesh.Value = false;
            if (rule == "blunt") name = "Hammer";
            if (rule == "armour everywhere")
                foreach (SosigLink l in _sosig.Links)
                    Host.Wear(l, "Plate", l.transform.position, l.GetComponent<BoxCollider>().size * 1.1f, 0.1f);

            Vector3 hit = ThrowAtHead(name);

            // A hit at or above the rim means the knife still went at the helmet.
            Assert.InRange(hit.y, HelmetRim, 1.75f);
        }

        [Fact]
        public void CoveredLimbFallsBackToANeighbour()
        {
            // This helmet is centred on the head itself and is taller than the first one at 0.35,
            // so the hit must land lower, between 0.875 and 1.425.
            Host.Wear(Head, "Helmet", Head.transform.position, new Vector3(0.3f, 0.35f, 0.3f), 0.1f);

            Vector3 hit = ThrowAtHead();

            Assert.InRange(hit.y, 0.875f, 1.425f);
        }
    }
}
