/*
 * Checks that a fresh test world runs the plugin's startup to the end. The init line must report
 * six whitelisted offerings, every Harmony patch declared in the plugin assembly must be applied
 * under the plugin's id, and both YAML files must sit beside the assembly, all with no logged
 * errors.
 */
using System.IO;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace VikingHomage.Tests
{
    public class StartTests
    {
        [Fact]
        public void PluginReachesTheEndOfAwakeWithEveryPatchApplied()
        {
            var world = TestWorld.Fresh();

            Assert.Contains("[Info   :VikingHomage] [VikingHomage] v0.1.0 initialized (6 whitelisted offerings loaded).", Host.Output);
            var patched = Harmony.GetAllPatchedMethods().Where(m => Harmony.GetPatchInfo(m).Owners.Contains(Plugin.ModGuid)).ToList();
            // Counts distinct (declaring type, method name) targets from the Harmony attributes
            // merged per method, so several patch methods aimed at one target count once and the
            // total matches one patched original each.
            int targets = typeof(Plugin).Assembly.GetTypes()
                .SelectMany(t => t.GetMethods(AccessTools.all))
                .Select(m => HarmonyMethodExtensions.GetFromMethod(m))
                .Where(info => info.Count > 0)
                .Select(info => HarmonyMethod.Merge(info))
                .Select(h => (h.declaringType, h.methodName))
                .Distinct()
                .Count();
            Assert.Equal(targets, patched.Count);
            string dir = Path.GetDirectoryName(typeof(Plugin).Assembly.Location);
            Assert.True(File.Exists(Path.Combine(dir, "DivineOfferings.yml")));
            Assert.True(File.Exists(Path.Combine(dir, "DivineSpells.yml")));
            Assert.Empty(Host.Errors);
        }
    }
}
