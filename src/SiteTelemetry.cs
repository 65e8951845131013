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
public static partial class SiteTelemetry
{
    /// <summary>
    /// Reused between calls and cleared at the start of each Report.
    /// </summary>
    // Reused every visit - neither report holds object references past its own lines.
    private static readonly List<ZDO> Scratch = new();

    /// <summary>
    /// Describes the state of every tameable animal and smelter-type object in the sector around a
    /// site: taming progress and hunger for animals, queue, fuel, progress and ownership for smelters.
    ///
    /// Observation only - it reads ZDO values and never changes them.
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
            // Fills Scratch for the zone containing pos, passing ring straight through.
            ZoneCompat.FindSector(ZoneSystem.GetZone(pos), ring, 0, Scratch);

            var animals = new List<string>();
            var smelters = new List<string>();

            foreach (var zdo in Scratch)
            {
                // Only persistent ZDOs are reported.
                // Objects that are not persistent are not reported.
                if (zdo == null || !zdo.Persistent) continue;
                var prefab = ZNetScene.instance.GetPrefab(zdo.GetPrefab());
                if (prefab == null) continue;

                var tameable = prefab.GetComponent<Tameable>();
                if (tameable != null)
                {
                    // Tameable is checked first and the loop continues, so a prefab that also has
                    // a Smelter is reported only as an animal.
                    // A prefab with both components is reported only as an animal.
                    animals.Add(DescribeAnimal(zdo, prefab, tameable));
                    continue;
                }
                if (prefab.GetComponent<Smelter>() != null)
                {
                    smelters.Add(DescribeSmelter(zdo, prefab));
                }
            }

            // With no matches nothing is logged, not even the header.
            // No header line is logged when there is nothing to report.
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

}
