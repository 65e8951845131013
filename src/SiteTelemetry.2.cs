using System;
using System.Collections.Generic;
using UnityEngine;

namespace AwayFromHome
{
    /// <summary>
    /// END-OF-VISIT STATE CENSUS: log the standing state of persistent tamed/taming animals
    /// and smelters around a site - taming progress / hunger for animals and queue / bake /
    /// fuel / ownership for smelters. Diagnostics only: every call catches and logs its own
    /// failures.
    /// </summary>
    public static class SiteTelemetry
    {
        // Reused every visit - neither report holds object references past its own lines.
        private static readonly List<ZDO> Scratch = new List<ZDO>();

        /// <summary>
        /// Does nothing at all unless verbose logging is on; when on, one log line per
        /// tamed/taming animal and per smelter in the region.
        /// </summary>
        public static void Report(Vector3 pos, int ring, string siteLabel)
        {
            // Checked first so nothing is scanned when verbose logging is off.
            if (!Configuration.verboseLogging.Value) return;
            if (ZDOMan.instance == null || ZoneSystem.instance == null || ZNetScene.instance == null) return;
            try
            {
                Scratch.Clear();
                ZoneCompat.FindSector(ZoneSystem.GetZone(pos), ring, 0, Scratch);
                var animalLines = new List<string>();
                var smelterLines = new List<string>();
                foreach (ZDO z in Scratch)
                {
                    // Objects that are not persistent are not reported.
                    if (z == null || !z.Persistent) continue;
                    GameObject prefab = ZNetScene.instance.GetPrefab(z.GetPrefab());
                    if (prefab == null) continue;
                    var tameable = prefab.GetComponent<Tameable>();
                    // A prefab with both components is reported only as an animal.
                    if (tameable != null) animalLines.Add(DescribeAnimal(z, prefab, tameable));
                    else if (prefab.GetComponent<Smelter>() != null) smelterLines.Add(DescribeSmelter(z, prefab));
                }
                // No header line is logged when there is nothing to report.
                if (animalLines.Count == 0 && smelterLines.Count == 0) return;

                Plugin.Log.LogInfo($"AwayFromHome: [{siteLabel}] end-of-visit state:");
                foreach (string line in animalLines) Plugin.Log.LogInfo("    " + line);
                foreach (string line in smelterLines) Plugin.Log.LogInfo("    " + line);
            }
            catch (Exception e)
            {
                Plugin.Log.LogError("AwayFromHome: reporting site state failed (non-fatal, diagnostics only). Reason: " + e);
            }
        }

        // Taming progress from the remaining taming time; hunger from the time since the
        // last feeding against the fed duration.
        private static string DescribeAnimal(ZDO zdo, GameObject prefab, Tameable tameable)
        {
            if (zdo.GetBool(ZDOVars.s_tamed, false)) return $"{prefab.name}: TAMED";

            // Floored at 1 second so the division below cannot be by zero.
            float total = Mathf.Max(1f, tameable.m_tamingTime);
            // A missing key reads as the full time, i.e. 0% progress. With 600s total and 150s
            // left, progress is 75%.
            float left = zdo.GetFloat(ZDOVars.s_tameTimeLeft, total);
            float progress = Mathf.Clamp01(1f - left / total) * 100f;

            long lastClock = zdo.GetLong(ZDOVars.s_tameLastFeeding, 0L);
            string hunger;
            // 0 means the animal has never been fed.
            if (lastClock <= 0L)
            {
                hunger = "never fed - not taming (wild, or no food it can reach)";
            }
            else if (ZNet.instance == null)
            {
                hunger = "fed at some point";
            }
            else
            {
                // The last feeding is stored as DateTime ticks and compared against the network
                // time.
                double fedSeconds = (ZNet.instance.GetTime() - new DateTime(lastClock)).TotalSeconds;
                // Fed 400s ago with a fed duration of 300s reads HUNGRY, printed as 6.7 and 5.0
                // minutes.
                hunger = fedSeconds > tameable.m_fedDuration
                    ? $"HUNGRY (fed {fedSeconds / 60.0:0.0} min ago, goes hungry after {tameable.m_fedDuration / 60f:0.0}) - taming is stalled until it eats"
                    : $"fed {fedSeconds / 60.0:0.0} min ago, still full";
            }
            return $"{prefab.name}: taming {progress:0.0}% ({left / 60f:0.0} min of {total / 60f:0.0} left), {hunger}";
        }

        // Fuel, queued ore and bake progress from the ZDO, plus who owns (and so simulates)
        // the smelter.
        private static string DescribeSmelter(ZDO zdo, GameObject prefab)
        {
            float fuel = zdo.GetFloat(ZDOVars.s_fuel, 0f);
            int queued = zdo.GetInt(ZDOVars.s_queued, 0);
            float timer = zdo.GetFloat(ZDOVars.s_bakeTimer, 0f);

            var smelter = prefab.GetComponent<Smelter>();
            float secPerProduct = smelter != null ? smelter.m_secPerProduct : 0f;
            // A bake timer of 15s with 30s per product shows 50%.
            string bake = secPerProduct > 0f
                ? $"{Mathf.Clamp01(timer / secPerProduct) * 100f:0}% toward the next unit ({timer:0}s of {secPerProduct:0}s)"
                : $"{timer:0}s baked";

            // Only a smelter owned by this session counts as keeper-owned; otherwise it belongs to
            // another peer or to nobody.
            string owner = zdo.GetOwner() == ZDOMan.GetSessionID()
                ? "keeper-owned"
                : zdo.HasOwner() ? "OWNED BY SOMEONE ELSE - not simulating for us" : "UNOWNED - not simulating at all";
            return $"{prefab.name}: {queued} ore queued, {fuel:0.#} fuel, {bake}, {owner}";
        }
    }
}
