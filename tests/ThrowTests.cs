using FistVR;
using ThrowAssist;
using UnityEngine;
using Xunit;

namespace ThrowAssist.Tests
{
    [Collection("Plugin")]
    public class ThrowTests
    {
        readonly FVRViveHand[] _hands;
        readonly FVRViveHand _right;

        public ThrowTests()
        {
            Host.Reset();
            _hands = Host.Player();
            _right = _hands[1];
        }

        [Fact]
        public void KnifeReleasedAtSosigIsSolvedOntoIt()
        {
            Sosig s = Host.Sosig(new Vector3(0f, 0f, 6f));
            FVRMeleeWeapon knife = Host.Weapon<FVRMeleeWeapon>("Knife");
            Plugin.DebugLog.Value = true;
            Vector3 thrown = Host.Toward(_right, new Vector3(0f, 1.2f, 6f), 5f, 5f);
            Vector3 solved = Host.Release(knife, _right, thrown);
            System.Console.Error.WriteLine(Host.Log);

            Assert.NotEqual(thrown, solved);
            Assert.Equal(0f, knife.RootRigidbody.drag);
            float best = float.MaxValue;
            for (int i = 0; i < 60; i++)
            {
                World.Step(0.02f);
                foreach (SosigLink l in s.Links) best = System.Math.Min(best, Host.Gap(knife.transform.position, l.GetComponent<Collider>()));
            }
            Assert.True(best < 0.15f, "closest " + best);
        }
    }
}
