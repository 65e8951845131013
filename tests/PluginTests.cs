/*
 * Checks that loading the plugin applied a Harmony patch for each type in its private static
 * PatchTypes array, and logged a load line that names the F7 key.
 */
using System;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using Xunit;

namespace AwayFromHome.Tests
{
    public class PluginTests
    {
        [Fact]
        public void LoadPatchesEveryPatchTypeAndNamesTheAdminKey()
        {
            World.Start();
            // PatchTypes is private, so it is read by reflection.
            var types = (Type[])typeof(Plugin).GetField("PatchTypes", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            // Collects the declaring type of every prefix, postfix, transpiler and finalizer owned
            // by the plugin's GUID.
            var owners = Harmony.GetAllPatchedMethods().Select(Harmony.GetPatchInfo)
                .SelectMany(p => p.Prefixes.Concat(p.Postfixes).Concat(p.Transpilers).Concat(p.Finalizers))
                .Where(p => p.owner == Plugin.PluginGUID).Select(p => p.PatchMethod.DeclaringType).ToList();
            foreach (Type type in types)
                Assert.Contains(owners, o => o == type || o.DeclaringType == type);
            Assert.Contains(StandIn.Log.Lines, l => l.Contains("loaded successfully") && l.Contains("F7"));
        }
    }
}
