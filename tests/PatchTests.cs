/*
 * Checks two behaviors of the patches. When the plugin is enabled, releasing a melee weapon clears
 * its ready-to-aim flag. A knife that is stuck in something is freed before it goes into a
 * quickbelt slot. Each test builds the player and a knife and turns on DebugLog, so the "detached"
 * message can be checked in Host.Log.
 */
using FistVR;
using ThrowAssist;
using UnityEngine;
using Xunit;

namespace ThrowAssist.Tests
{
    [Collection("Plugin")]
    public class PatchTests
    {
        readonly FVRViveHand _right;
        readonly FVRMeleeWeapon _knife;

        public PatchTests()
        {
            Host.Reset();
            _right = Host.Player()[1];
            _knife = Host.Weapon<FVRMeleeWeapon>("Knife");
            Plugin.DebugLog.Value = true;
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void MeleeReleaseClearsReadyToAimOnlyWhenEnabled(bool enabled)
        {
            Plugin.Enabled.Value = enabled;
            // Set before release, so the assert shows whether the release cleared it.
            _knife.MP.SetReadyToAim(true);

            Host.Release(_knife, _right, new Vector3(0f, 1f, 5f));

            // Enabled clears the flag to false; disabled leaves it true.
            Assert.Equal(!enabled, _knife.MP.GetReadyToAim());
        }

        [Fact]
        public void LodgedKnifeComesLooseWhenHolstered()
        {
            FVRQuickBeltSlot slot = Host.Make("Slot", Vector3.zero).AddComponent<FVRQuickBeltSlot>();
            _knife.MP.IsLodgedToObject = true;

            _knife.SetQuickBeltSlot(slot);

            Assert.False(_knife.MP.IsLodgedToObject);
            // Freeing the knife does not stop it from going into the slot.
            Assert.Same(slot, _knife.QuickbeltSlot);
            Assert.Contains("detached Knife before holstering.", Host.Log.ToString());
        }

        [Theory]
        [InlineData("disabled")]
        [InlineData("no slot")]
        [InlineData("not stuck")]
        public void HolsteringLeavesTheWeaponAlone(string rule)
        {
            FVRQuickBeltSlot slot = Host.Make("Slot", Vector3.zero).AddComponent<FVRQuickBeltSlot>();
            // Each case has exactly one reason to leave the knife alone. Only "not stuck" leaves
            // the joint flag false.
            _knife.MP.IsJointedToObject = rule != "not stuck";
            if (rule == "disabled") Plugin.Enabled.Value = false;
            if (rule == "no slot") slot = null;

            _knife.SetQuickBeltSlot(slot);

            // The joint flag is unchanged in every case, and no "detached" line is logged.
            Assert.Equal(rule != "not stuck", _knife.MP.IsJointedToObject);
            Assert.DoesNotContain("detached", Host.Log.ToString());
        }
    }
}
