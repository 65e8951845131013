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
    public static partial class SiteTelemetry
    {

        // Taming progress from the remaining taming time; hunger from the time since the
        // last feeding against the fed duration.
        private static string DescribeAnimal(ZDO zdo, GameObject prefab, Tameable tameable)
        {
            if (zdo.GetBool(ZDOVars.s_tamed, false)) return $"{prefab.name}: TAMED";

            // Floored at 1 second so the division below cannot be by zero.
            // The remaining taming time counts down towards 0.
            float total = Mathf.Max(1f, tameable.m_tamingTime);
            // A missing key reads as the full time, i.e. 0% progress. With 600s total and 150s
            // left, progress is 75%.
            // The floor of 1 avoids dividing by zero; a missing value defaults to the full time,
            // giving 0%.
            float left = zdo.GetFloat(ZDOVars.s_tameTimeLeft, total);
            // Example: a taming time of 1800s with 600s left gives 1 - 600/1800 = 66.7%, printed as
            // 10.0 min of 30.0 left.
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
                // The stored feeding time is read as DateTime ticks and compared with network time in
                // seconds; an age above m_fedDuration counts as hungry.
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
            // Example: a bake timer of 15s with 30s per product gives 50%; with no per-product time
            // only the raw seconds are shown.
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
                // Three cases: owned by this process, owned by another session, or owned by nobody.
                : zdo.HasOwner() ? "OWNED BY SOMEONE ELSE - not simulating for us" : "UNOWNED - not simulating at all";
            return $"{prefab.name}: {queued} ore queued, {fuel:0.#} fuel, {bake}, {owner}";
        }
    }
}
