/*
 * Tests the throw-assist release path through a test Host. Each test spawns a Sosig six units
 * ahead, builds a thrown velocity with Host.Toward, and compares it with the velocity Host.Release
 * returns. The tests cover three cases: a knife redirected onto the Sosig, eight conditions that
 * leave the release untouched, and a bar above the first arc that forces a faster, flatter
 * solution.
 */
using FistVR;
using ThrowAssist;
using UnityEngine;
using Xunit;

namespace ThrowAssist.Tests
{
    /// <summary>
    /// xUnit runs tests in one collection one at a time, so the shared Host and Plugin settings are
    /// not changed by parallel tests.
    /// </summary>
    [Collection("Plugin")]
    public class ThrowTests
    {
        readonly FVRViveHand _right;

        public ThrowTests()
        {
            // xUnit builds a new instance for each test, so this reset runs before every case.
            Host.Reset();
            _right = Host.Player()[1];
        }

        [Fact]
        public void KnifeReleasedAtSosigIsSolvedOntoIt()
        {
            Sosig s = Host.Sosig(new Vector3(0f, 0f, 6f));
            FVRMeleeWeapon knife = Host.Weapon<FVRMeleeWeapon>("Knife");
            Vector3 thrown = Host.Toward(_right, Host.Chest, 5f, 5f);

            Vector3 solved = Host.Release(knife, _right, thrown);

            Assert.NotEqual(thrown, solved);
            // The solved flight runs with no drag.
            Assert.Equal(0f, knife.RootRigidbody.drag);
            float best = Host.ClosestApproach(knife, p => Host.GapToSosig(p, s), 60);
            // The knife must pass within 0.15 of the Sosig.
            Assert.True(best < 0.15f, "closest approach " + best);
        }

        [Theory]
        [InlineData("live grenade")]
        [InlineData("attachment")]
        [InlineData("NeverAssist")]
        [InlineData("NeverAssistTypes")]
        [InlineData("too slow")]
        [InlineData("outside the cone")]
        [InlineData("disabled")]
        [InlineData("dead Sosig")]
        public void ReleaseIsLeftAloneWhen(string rule)
        {
            Sosig s = Host.Sosig(new Vector3(0f, 0f, 6f));
            FVRPhysicalObject obj = Host.Weapon<FVRMeleeWeapon>("Knife");
            float speed = 5f, off = 5f;
            // Each case breaks exactly one condition; all other inputs match the assisted knife
            // test.
            switch (rule)
            {
                case "live grenade": obj = Host.Weapon<PinnedGrenade>("Grenade"); break;
                case "attachment": obj = Host.Weapon<FVRFireArmAttachment>("Bayonet"); break;
                // The list holds "kni", only part of "Knife", and the case expects that to block
                // the knife.
                case "NeverAssist": Plugin.BlacklistNames.Value = "Scope, kni"; break;
                case "NeverAssistTypes": Plugin.BlacklistTypes.Value = "FVRPhysicalObject"; break;
                case "too slow": speed = 1f; break;
                case "outside the cone": off = 45f; break;
                case "disabled": Plugin.Enabled.Value = false; break;
                case "dead Sosig":
                    s.SosigDies();
                    Assert.DoesNotContain(s, SosigRegistry.GetAll());
                    break;
            }
            Vector3 thrown = Host.Toward(_right, Host.Chest, speed, off);
            // Rescaling makes the speed exactly 1 whatever length Toward returns.
            if (rule == "too slow") thrown = thrown.normalized * speed;

            Vector3 after = Host.Release(obj, _right, thrown);

            // Exact equality means the velocity is passed through unchanged.
            Assert.Equal(thrown, after);
            Assert.Null(obj.GetComponent<ThrowAssistFlight>());
        }

        [Fact]
        public void BarOverTheLowArcGetsAFasterFlatterArcThatClearsIt()
        {
            Host.Sosig(new Vector3(0f, 0f, 6f));
            Vector3 thrown = Host.Toward(_right, Host.Chest, 5f, 5f);
            FVRMeleeWeapon first = Host.Weapon<FVRMeleeWeapon>("Knife");
            Vector3 low = Host.Release(first, _right, thrown);
            Vector3 start = first.transform.position;
            UnityEngine.Object.Destroy(first.gameObject);
            // Unity destroys objects at the end of the frame, so one step removes the first knife
            // before the second throw.
            Host.Step(1);

            // Across the path just above where the low arc peaks.
            float peak = low.y / 9.81f;
            // Apex time is vy/g, for example vy 4.905 gives 0.5 s, and the position follows the
            // ballistic formula.
            Vector3 apex = start + low * peak + 0.5f * Physics.gravity * peak * peak;
            BoxCollider bar = Host.Box(Host.Make("Pipe", apex + Vector3.up * 0.2f), new Vector3(4f, 0.1f, 0.1f), "Environment");

            FVRMeleeWeapon knife = Host.Weapon<FVRMeleeWeapon>("Knife");
            Vector3 flat = Host.Release(knife, _right, thrown);

            Assert.True(flat.magnitude > low.magnitude + 0.5f, low + " -> " + flat);
            // A smaller vertical share of the speed means a lower launch angle.
            Assert.True(flat.y / flat.magnitude < low.y / low.magnitude);
            Assert.True(Host.ClosestApproach(knife, p => Host.Gap(p, bar), 40) > 0.1f);
        }
    }
}
