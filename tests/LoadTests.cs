/*
 * Checks what the plugin's Awake did when Host loaded it once for the run. It checks the default
 * settings, the two components on the plugin's object, and Harmony patches owned by Plugin.Guid on
 * five game methods. It also checks the load message and that the Sosig registry empties when a
 * scene loads.
 */
using System.Linq;
using FistVR;
using HarmonyLib;
using ThrowAssist;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

namespace ThrowAssist.Tests
{
    [Collection("Plugin")]
    public class LoadTests
    {
        /// <summary>
        /// Reset restores every setting to its default, so the asserts below pass even if an
        /// earlier test changed one.
        /// </summary>
        public LoadTests() { Host.Reset(); }

        [Fact]
        public void AwakeBindsSettingsAddsComponentsPatchesAndClearsRegistryOnSceneLoad()
        {
            Assert.True(Plugin.Enabled.Value);
            Assert.False(Plugin.AssistAttachments.Value);
            Assert.Equal(1f, Plugin.LeadStrength.Value);
            Assert.Equal("Spin", Plugin.KnifeThrowStyle.Value);
            Assert.NotNull(Host.PluginObject.GetComponent<SosigMotion>());
            Assert.NotNull(Host.PluginObject.GetComponent<MarkerEditor>());

            var targets = new[]
            {
                (AccessTools.Method(typeof(FVRPhysicalObject), "EndInteraction", new[] { typeof(FVRViveHand) }), "EndInteraction_Postfix"),
                (AccessTools.Method(typeof(FVRPhysicalObject.MeleeParams), "MeleeEndInteraction"), "MeleeEndInteraction_Prefix"),
                (AccessTools.Method(typeof(FVRPhysicalObject), "SetQuickBeltSlot"), "SetQuickBeltSlot_Prefix"),
                (AccessTools.Method(typeof(Sosig), "Start"), "SosigStart_Postfix"),
                (AccessTools.Method(typeof(Sosig), "SosigDies"), "SosigDies_Postfix"),
            };
            foreach (var (target, patch) in targets)
            {
                var info = Harmony.GetPatchInfo(target);
                Assert.NotNull(info);
                // Checking the owner as well as the method name keeps any other Harmony owner's
                // patch on the same method from passing this check.
                Assert.Contains(info.Prefixes.ToArray().Concat(info.Postfixes), p => p.owner == Plugin.Guid && p.PatchMethod.Name == patch);
            }

            // LoadLog is used because Reset clears Log, and the load message was written only
            // once, when Host was built.
            Assert.Contains("Throw Assist 1.4.1 loaded.", Host.LoadLog);

            // Host.Sosig steps one frame, which runs Start and the Start postfix, and that postfix
            // registers the Sosig.
            Host.Sosig(new Vector3(0f, 0f, 6f));
            Assert.Single(SosigRegistry.GetAll());
            SceneManager.LoadScene("Next");
            Assert.Empty(SosigRegistry.GetAll());
        }
    }
}
