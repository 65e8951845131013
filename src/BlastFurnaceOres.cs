using System;
using System.Collections.Generic;
using UnityEngine;

namespace AwayFromHome
{
    /// <summary>
    /// Makes the blast furnace accept and turn the same ores as the smelter.
    ///
    /// <para>What this does: APPENDS the smelter's conversions the blast furnace does
    /// not already carry, preserving the ore-to-output pairs as-is. The blast
    /// furnace's own conversions come first.</para>
    ///
    /// <para>Off switch: BlastFurnaceAcceptsAllOres in the config file.</para>
    /// </summary>
    internal static class BlastFurnaceOres
    {
        private const string BlastFurnacePrefab = "blastfurnace";
        private const string SmelterPrefab = "smelter";

        private static bool _applied;

        public static void Apply()
        {
            // Runs at most once per process, because the prefab keeps the added conversions.
            if (_applied) return;
            if (!Configuration.blastFurnaceAcceptsAllOres.Value) return;

            try
            {
                // Early returns leave _applied false, so a later call tries again once the scene
                // and prefabs exist.
                if (ZNetScene.instance == null) return;

                GameObject bf = ZNetScene.instance.GetPrefab(BlastFurnacePrefab);
                GameObject smelter = ZNetScene.instance.GetPrefab(SmelterPrefab);
                if (bf == null || smelter == null) return;

                var dst = bf.GetComponent<Smelter>();
                var src = smelter.GetComponent<Smelter>();
                if (dst == null || src == null) return;
                if (dst.m_conversion == null || src.m_conversion == null) return;

                var have = new HashSet<string>(StringComparer.Ordinal);
                foreach (var c in dst.m_conversion)
                {
                    if (c == null || c.m_from == null) continue;
                    // Ores are matched by the prefab name of the input item. An ore both furnaces
                    // take keeps the blast furnace's own output.
                    have.Add(c.m_from.gameObject.name);
                }

                var added = new List<string>();
                foreach (var c in src.m_conversion)
                {
                    if (c == null || c.m_from == null || c.m_to == null) continue;
                    // Add returns false for a name already seen, so a duplicate ore later in the
                    // smelter's own list is skipped as well.
                    if (!have.Add(c.m_from.gameObject.name)) continue;

                    // A new entry, not a shared reference to the smelter's conversion.
                    dst.m_conversion.Add(new Smelter.ItemConversion { m_from = c.m_from, m_to = c.m_to });
                    added.Add(c.m_from.gameObject.name + "->" + c.m_to.gameObject.name);
                }

                // Mark applied only once it has worked: an exception above leaves the
                // next call free to try again.
                _applied = true;

                Plugin.Log.LogInfo(added.Count == 0
                    ? "AwayFromHome: the blast furnace already accepted every ore the smelter does - nothing to add."
                    : $"AwayFromHome: the blast furnace now also accepts {added.Count} smelter ore(s): {string.Join(", ", added.ToArray())}.");
            }
            catch (Exception e)
            {
                Plugin.Log.LogError($"AwayFromHome: could not teach the blast furnace the smelter's ores (the mod keeps working, the furnace stays vanilla). Reason: {e}");
            }
        }
    }
}
