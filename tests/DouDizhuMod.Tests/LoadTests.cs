/*
 * Checks that loading the plug-in binds its float settings clamped to their ranges, adds Harmony
 * postfixes to VFInput.UpdateGameStates and PlayerController.UpdateCommandState, and logs a loaded
 * message. Cfg reads a private ConfigEntry<float> field from the plug-in by reflection.
 */
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using Xunit;

namespace DouDizhuMod.Tests
{
    public class LoadTests
    {
        private static float Cfg(object plugin, string field)
        {
            var entry = (ConfigEntry<float>)plugin.GetType().GetField(field, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(plugin);
            return entry.Value;
        }

        [Fact]
        public void AwakeBindsTheConfigWithinRangesPatchesInputAndLogs()
        {
            // 0.01 is raised to 0.1, 99 is lowered to 15, and 30 lies in range and is kept.
            var t = new Table("AiThinkSeconds = 0.01\nThreatGuardSeconds = 30\nDeathCountdownSeconds = 99");
            object plugin = t.Runner.Plugin;
            Assert.Equal(0.1f, Cfg(plugin, "CfgAiThink"));
            Assert.Equal(30f, Cfg(plugin, "CfgGuardSeconds"));
            Assert.Equal(15f, Cfg(plugin, "CfgDeathCountdown"));
            Patches patches = Harmony.GetPatchInfo(AccessTools.Method(typeof(VFInput), "UpdateGameStates"));
            Assert.Contains(patches.Postfixes, p => p.owner == "dspdoudizhu.zalsalio");
            Assert.NotEmpty(Harmony.GetPatchInfo(AccessTools.Method(typeof(PlayerController), "UpdateCommandState")).Postfixes);
            Assert.Contains("v2.3.3 已加载", t.Output.ToString());
        }
    }
}
