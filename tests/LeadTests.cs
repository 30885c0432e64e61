/*
 * Checks that a throw at a moving Sosig aims where the Sosig will be, using SosigMotion's measured
 * speed and predicted points. Each test clears the world and builds the player, and Walker moves a
 * Sosig sideways by 5 cm per 0.02 s frame, which is 2.5 m/s. The cases cover the LeadStrength
 * setting, a navigation path that turns at a corner, a ragdoll falling on a ballistic arc until it
 * reaches the floor, and a Sosig moved 5 m in one frame.
 */
using System.Linq;
using FistVR;
using ThrowAssist;
using UnityEngine;
using UnityEngine.AI;
using Xunit;

namespace ThrowAssist.Tests
{
    [Collection("Plugin")]
    public class LeadTests
    {
        readonly FVRViveHand _right;
        /// <summary>
        /// Sideways walking velocity; each 0.02 s frame moves the Sosig 2.5 × 0.02 = 0.05 m.
        /// </summary>
        static readonly Vector3 Walk = new Vector3(2.5f, 0f, 0f);

        public LeadTests()
        {
            // Reset destroys every root object except the plugin, so the player has to be built
            // after it.
            Host.Reset();
            // Player returns the left hand first, so index 1 is the right hand.
            _right = Host.Player()[1];
        }

        // The host walks the Sosig one frame, and the plugin's SosigMotion measures it.
        static void WalkStep(Sosig s)
        {
            s.transform.position += Walk * 0.02f;
            World.Step(0.02f);
        }

        static Sosig Walker()
        {
            // Starts 1.5 m left of the throwing line at z = 6; ten steps of 0.05 m end at x =
            // -1.0, with the walk already measured.
            Sosig s = Host.Sosig(new Vector3(-1.5f, 0f, 6f));
            for (int i = 0; i < 10; i++) WalkStep(s);
            return s;
        }

        [Theory]
        [InlineData(1f)]
        [InlineData(0f)]
        public void WalkingSosigIsHitWhereItWillBe(float lead)
        {
            Plugin.LeadStrength.Value = lead;
            Sosig s = Walker();
            // Bounds are taken at release, so toStood is measured against where the limbs were
            // when the knife left the hand.
            Bounds[] stood = s.Links.Select(l => l.GetComponent<Collider>().bounds).ToArray();
            FVRMeleeWeapon knife = Host.Weapon<FVRMeleeWeapon>("Knife");

            // Aimed at the chest where the Sosig is now (feet plus 1.2 m), at 5 m/s and 3 degrees
            // right.
            Host.Release(knife, _right, Host.Toward(_right, s.transform.position + Vector3.up * 1.2f, 5f, 3f));

            float toWalker = float.MaxValue, toStood = float.MaxValue;
            // 50 frames is 1 s of flight, and the Sosig walks another 2.5 m during it.
            for (int i = 0; i < 50; i++)
            {
                WalkStep(s);
                Vector3 p = knife.transform.position;
                toWalker = Mathf.Min(toWalker, Host.GapToSosig(p, s));
                foreach (Bounds b in stood) toStood = Mathf.Min(toStood, Host.Gap(p, b));
            }
            if (lead > 0f) Assert.True(toWalker < 0.3f, "missed the walker by " + toWalker);
            else
            {
                // With no lead the knife should pass where the Sosig stood and stay over 0.3 m
                // from the Sosig, which has walked on.
                Assert.True(toStood < 0.3f, "missed where it stood by " + toStood);
                Assert.True(toWalker > 0.3f);
            }
        }

        [Fact]
        public void PathAroundACornerBendsTheLead()
        {
            Sosig s = Walker();
            Vector3 core = SosigMotion.CorePosition(s);
            NavMeshAgent agent = s.gameObject.AddComponent<NavMeshAgent>();
            agent.isOnNavMesh = true;
            agent.hasPath = true;
            // The path goes 1 m along +x to a corner and then 3 m along -z.
            agent.path = new NavMeshPath { corners = new[] { core, core + new Vector3(1f, 0f, 0f), core + new Vector3(1f, 0f, -3f) } };
            s.Agent = agent;

            // 2.5 m/s for 0.8 s is 2 m: 1 m to the corner, then 1 m along the turn.
            Vector3 led = SosigMotion.PredictPoint(s, null, core, 0.8f);

            Assert.True((led - (core + new Vector3(1f, 0f, -1f))).magnitude < 0.05f, led.ToString());
        }

        [Fact]
        public void RagdollIsLedUnderGravityAndStopsAtTheGround()
        {
            // The floor's top face is at y = 0, and its layer is the one Player put in IM.LM_Env.
            Host.Box(Host.Make("Floor", new Vector3(0f, -0.05f, 6f)), new Vector3(20f, 0.1f, 20f), "Environment");
            Sosig s = Host.Sosig(new Vector3(0f, 0f, 6f));
            s.BodyState = Sosig.SosigBodyState.Ballistic;
            s.CoreRB.isKinematic = false;
            // 3 m/s sideways and 2 m/s upward.
            s.CoreRB.velocity = new Vector3(3f, 2f, 0f);
            Vector3 core = SosigMotion.CorePosition(s);

            Vector3 short_ = SosigMotion.PredictPoint(s, null, core, 0.2f);
            Vector3 landed = SosigMotion.PredictPoint(s, null, core, 1.5f);

            // After 0.2 s: core + (0.6, 0.4, 0) + 0.5 × (0, -9.81, 0) × 0.04, which is core +
            // (0.6, 0.2038, 0).
            Vector3 arc = core + new Vector3(3f, 2f, 0f) * 0.2f + 0.5f * Physics.gravity * 0.04f;
            Assert.True((short_ - arc).magnitude < 0.01f, short_ + " vs " + arc);
            // Time to fall 1.15 m from 2 m/s upward: (2 + sqrt(4 + 2 g 1.15)) / g.
            float air = (2f + Mathf.Sqrt(4f + 2f * 9.81f * 1.15f)) / 9.81f;
            // The core starts 1.15 m up, so air ≈ (2 + 5.154) / 9.81 ≈ 0.729 s and x moves ≈ 2.19
            // m; at 1.5 s the prediction should already rest on the floor.
            Assert.Equal(0f, landed.y, 2);
            Assert.Equal(core.x + 3f * air, landed.x, 2);
        }

        [Fact]
        public void SosigPutBackFarAwayStartsItsMeasurementOver()
        {
            Sosig s = Walker();
            Assert.True(SosigMotion.Speed(s) > 2f);

            // Moving 5 m in one 0.02 s frame would mean 250 m/s; the assertion expects no
            // predicted movement at all after it.
            s.transform.position += new Vector3(5f, 0f, 0f);
            World.Step(0.02f);

            Vector3 core = SosigMotion.CorePosition(s);
            Assert.Equal(core, SosigMotion.PredictPoint(s, null, core, 1f));
        }
    }
}
