/*
 * Collects the ZDOs in the sector around a site into a shared scratch list and looks up each
 * persistent one's prefab. Tameable animals and smelters are sorted into two lists, and one log
 * line is written per object, animals first. The two Describe methods turn stored ZDO values into
 * that text, and nothing is logged unless verbose logging is on and at least one match is found.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace AwayFromHome;

/// <summary>
/// Diagnostic logging of a site's animals and smelters, written only with verbose logging on.
/// </summary>
public static class SiteTelemetry
{
    /// <summary>
    /// Reused between calls and cleared at the start of each Report.
    /// </summary>
    private static readonly List<ZDO> Scratch = new();

    /// <summary>
    /// Describes the state of every tameable animal and smelter-type object in the sector around a
    /// site: taming progress and hunger for animals, queue, fuel, progress and ownership for smelters.
    ///
    /// Observation only - it reads ZDO values and never changes them.
    /// </summary>
    public static void Report(Vector3 pos, int ring, string siteLabel)
    {
        if (!Configuration.verboseLogging.Value) return;
        if (ZDOMan.instance == null || ZoneSystem.instance == null || ZNetScene.instance == null) return;

        try
        {
            Scratch.Clear();
            // Fills Scratch for the zone containing pos, passing ring straight through.
            ZoneCompat.FindSector(ZoneSystem.GetZone(pos), ring, 0, Scratch);

            var animals = new List<string>();
            var smelters = new List<string>();

            foreach (var zdo in Scratch)
            {
                // Only persistent ZDOs are reported.
                if (zdo == null || !zdo.Persistent) continue;
                var prefab = ZNetScene.instance.GetPrefab(zdo.GetPrefab());
                if (prefab == null) continue;

                var tameable = prefab.GetComponent<Tameable>();
                if (tameable != null)
                {
                    // Tameable is checked first and the loop continues, so a prefab that also has
                    // a Smelter is reported only as an animal.
                    animals.Add(DescribeAnimal(zdo, prefab, tameable));
                    continue;
                }
                if (prefab.GetComponent<Smelter>() != null)
                {
                    smelters.Add(DescribeSmelter(zdo, prefab));
                }
            }

            // With no matches nothing is logged, not even the header.
            if (animals.Count == 0 && smelters.Count == 0) return;

            Plugin.Log.LogInfo($"AwayFromHome: [{siteLabel}] end-of-visit state:");
            foreach (var line in animals) Plugin.Log.LogInfo($"    {line}");
            foreach (var line in smelters) Plugin.Log.LogInfo($"    {line}");
        }
        catch (Exception e)
        {
            Plugin.Log.LogError($"AwayFromHome: reporting site state failed (non-fatal, diagnostics only). Reason: {e}");
        }
    }

    private static string DescribeAnimal(ZDO zdo, GameObject prefab, Tameable tameable)
    {
        if (zdo.GetBool(ZDOVars.s_tamed, false))
        {
            return $"{prefab.name}: TAMED";
        }

        // The remaining taming time counts down towards 0.
        var total = Mathf.Max(1f, tameable.m_tamingTime);
        // The floor of 1 avoids dividing by zero; a missing value defaults to the full time,
        // giving 0%.
        var timeLeft = zdo.GetFloat(ZDOVars.s_tameTimeLeft, total);
        // Example: a taming time of 1800s with 600s left gives 1 - 600/1800 = 66.7%, printed as
        // 10.0 min of 30.0 left.
        var progress = Mathf.Clamp01(1f - timeLeft / total) * 100f;

        var last = zdo.GetLong(ZDOVars.s_tameLastFeeding, 0L);
        string feeding;
        if (last <= 0)
        {
            feeding = "never fed - not taming (wild, or no food it can reach)";
        }
        else if (ZNet.instance != null)
        {
            // The stored feeding time is read as DateTime ticks and compared with network time in
            // seconds; an age above m_fedDuration counts as hungry.
            var hungry = (ZNet.instance.GetTime() - new DateTime(last)).TotalSeconds;
            feeding = hungry > tameable.m_fedDuration
                ? $"HUNGRY (fed {hungry / 60d:0.0} min ago, goes hungry after {tameable.m_fedDuration / 60f:0.0}) - taming is stalled until it eats"
                : $"fed {hungry / 60d:0.0} min ago, still full";
        }
        else
        {
            feeding = "fed at some point";
        }

        return $"{prefab.name}: taming {progress:0.0}% ({timeLeft / 60f:0.0} min of {total / 60f:0.0} left), {feeding}";
    }

    private static string DescribeSmelter(ZDO zdo, GameObject prefab)
    {
        var fuel = zdo.GetFloat(ZDOVars.s_fuel, 0f);
        var queued = zdo.GetInt(ZDOVars.s_queued, 0);
        var bake = zdo.GetFloat(ZDOVars.s_bakeTimer, 0f);

        var smelter = prefab.GetComponent<Smelter>();
        var perProduct = smelter != null ? smelter.m_secPerProduct : 0f;
        // Example: a bake timer of 15s with 30s per product gives 50%; with no per-product time
        // only the raw seconds are shown.
        var progress = perProduct > 0f
            ? $"{Mathf.Clamp01(bake / perProduct) * 100f:0}% toward the next unit ({bake:0}s of {perProduct:0}s)"
            : $"{bake:0}s baked";

        // Three cases: owned by this process, owned by another session, or owned by nobody.
        var owner = zdo.GetOwner() == ZDOMan.GetSessionID() ? "keeper-owned" : zdo.HasOwner() ? "OWNED BY SOMEONE ELSE - not simulating for us" : "UNOWNED - not simulating at all";
        return $"{prefab.name}: {queued} ore queued, {fuel:0.#} fuel, {progress}, {owner}";
    }
}
