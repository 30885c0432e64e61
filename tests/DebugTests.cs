/*
 * Each test starts from Host.Reset with the player's hand at index 1 and a sosig placed at z = 6.
 * It switches on one of the plugin's debug options, throws a knife, then checks the drawn lines,
 * the grid or the log, and how long they last. Drawings are found through FindObjectsOfType, so
 * they are told apart by their point count.
 */
using System.Linq;
using FistVR;
using ThrowAssist;
using UnityEngine;
using Xunit;

namespace ThrowAssist.Tests
{
    /// <summary>
    /// Tests in one xUnit collection never run in parallel, which these need because Plugin's
    /// settings and the World are static and shared.
    /// </summary>
    [Collection("Plugin")]
    public class DebugTests
    {
        readonly FVRViveHand _right;
        readonly Sosig _sosig;

        public DebugTests()
        {
            Host.Reset();
            _right = Host.Player()[1];
            _sosig = Host.Sosig(new Vector3(0f, 0f, 6f));
        }

        static LineRenderer[] Lines(int points)
        {
            return Object.FindObjectsOfType<LineRenderer>().Where(l => l.positionCount == points).ToArray();
        }

        static float Length(LineRenderer l) { return Vector3.Distance(l.GetPosition(0), l.GetPosition(1)); }
        static Vector3 Middle(LineRenderer l) { return (l.GetPosition(0) + l.GetPosition(1)) * 0.5f; }

        FVRMeleeWeapon Throw()
        {
            FVRMeleeWeapon knife = Host.Weapon<FVRMeleeWeapon>("Knife");
            Host.ThrowAtChest(knife, _right);
            return knife;
        }

        [Fact]
        public void TrajectoryRunsFromTheReleaseToTheAimAndGoesAfterTheFlight()
        {
            Plugin.DebugDrawTrajectory.Value = true;
            Vector3 released = Throw().transform.position;

            LineRenderer arc = Assert.Single(Lines(17));
            Vector3 aim = Middle(Lines(2).First(l => Mathf.Abs(Length(l) - 0.24f) < 0.001f));
            Assert.Equal(released, arc.GetPosition(0));
            Assert.True(Vector3.Distance(arc.GetPosition(16), aim) < 0.01f);

            // After fifty host steps, every line renderer must be gone.
            Host.Step(50);
            Assert.Empty(Object.FindObjectsOfType<LineRenderer>());
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void DebugLogWritesTheThrowSummary(bool on)
        {
            Plugin.DebugLog.Value = on;

            Throw();

            if (on) Assert.Contains("[ThrowAssist] Knife -> Sosig |", Host.Log.ToString());
            else Assert.Equal("", Host.Log.ToString());
        }

        [Fact]
        public void HandLineAndConesAreDrawnAtTheHand()
        {
            Plugin.DebugDrawHand.Value = true;

            Throw();

            LineRenderer hand = Assert.Single(Lines(2));
            // The hand line must be twice ConeDrawLength long, and six 25-point lines are expected
            // alongside it.
            Assert.Equal(2f * Plugin.ConeDrawLength.Value, Length(hand), 3);
            Assert.Equal(6, Lines(25).Length);
        }

        [Fact]
        public void RayGridIsDrawnGreenWhereTheBladeGetsInAndRedWhereNot()
        {
            Plugin.DebugDrawTargeting.Value = true;
            SosigLink head = _sosig.Links[0];
            Host.Wear(head, "Helmet", new Vector3(0f, 1.665f, 6f), new Vector3(0.27f, 0.19f, 0.27f), 0.1f);

            Throw();

            MeshFilter grid = Object.FindObjectsOfType<MeshFilter>().Single(f => f.name == "ThrowAssist_DebugPoints");
            Assert.Same(head.transform, grid.transform.parent);
            Color[] colours = grid.mesh.colors;
            Assert.Equal(grid.mesh.vertices.Length, colours.Length);
            Assert.Contains(colours, c => c.g > 0.9f && c.r < 0.5f);
            Assert.Contains(colours, c => c.r > 0.9f && c.g < 0.5f);

            Mesh mesh = grid.mesh;
            Host.Step(30);
            // The stub's == reports destroyed objects as null, so these check that the grid and
            // its separate mesh were both destroyed within thirty steps.
            Assert.True(grid == null);
            Assert.True(mesh == null, "the grid's mesh outlived it");
        }

        [Fact]
        public void NoMoreThan240DrawingsLive()
        {
            // Three hundred lines with a lifetime of 10 are asked for, and after one step exactly
            // 240 line renderers may remain.
            for (int i = 0; i < 300; i++) DebugDraw.Line(Vector3.zero, Vector3.one, Color.white, 10f);
            Host.Step(1);

            Assert.Equal(240, Object.FindObjectsOfType<LineRenderer>().Length);
        }
    }
}
