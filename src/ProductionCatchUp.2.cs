using System;
using System.Collections.Generic;
using UnityEngine;

namespace AwayFromHome
{
    /// <summary>
    /// Gives a smelter or kiln at a held site the time it was owed while the site was away.
    /// </summary>
    /// <remarks>
    /// A dedicated server's world clock stops while nobody is on it, so a smelt measured
    /// against that clock does not advance while the site is unattended.
    ///
    /// On each held site, every producer record this machine owns is credited with the
    /// wall-clock seconds that elapsed since the site was last tended, by moving its start
    /// time BACK that far (capped per gap). Nothing about fuel or contents is written: the
    /// game still decides when a smelt ends, what it yields, and what it consumes.
    /// </remarks>
    public static class ProductionCatchUp
    {
        /// <summary>
        /// Stored in DateTime.UtcNow ticks (100 ns), not on the engine clock.
        /// </summary>
        private const string LastTendKey = "afh_lastTend";

        /// <summary>
        /// Never give more than this much credit against ONE gap.
        /// </summary>
        private const double MaxCreditSeconds = 3600.0;

        private static readonly List<ZDO> Scratch = new List<ZDO>();
        /// <summary>
        /// Cached per prefab hash, including false results and lookups that threw.
        /// </summary>
        private static readonly Dictionary<int, bool> SmelterByPrefab = new Dictionary<int, bool>();

        private static bool IsProducer(ZDO zdo)
        {
            int prefab = zdo.GetPrefab();
            bool cached;
            if (SmelterByPrefab.TryGetValue(prefab, out cached)) return cached;

            bool yes = false;
            try
            {
                GameObject prefabObject = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(prefab) : null;
                yes = prefabObject != null && prefabObject.GetComponent<Smelter>() != null;
            }
            catch (Exception ex)
            {
                Plugin.Log.LogError("AwayFromHome: could not tell whether a prefab was a producer " +
                                    "(treated as not). Reason: " + ex);
            }
            SmelterByPrefab[prefab] = yes;
            return yes;
        }

        public static void Credit(Vector3 pos, int ring)
        {
            if (!Configuration.creditOfflineProduction.Value) return;
            if (ZDOMan.instance == null || ZNet.instance == null || ZoneSystem.instance == null) return;
            try
            {
                Scratch.Clear();
                ZoneCompat.FindSector(ZoneSystem.GetZone(pos), ring, 0, Scratch);
                long me = ZDOMan.GetSessionID();
                long nowTicks = DateTime.UtcNow.Ticks; // what LastTendKey is measured against
                DateTime engineNow = ZNet.instance.GetTime(); // the clock start times live on
                int credited = 0;
                double biggest = 0d;

                foreach (ZDO zdo in Scratch)
                {
                    if (zdo == null || !zdo.Persistent) continue;
                    if (!IsProducer(zdo)) continue;
                    // Only the record's owner writes to it.
                    if (zdo.GetOwner() != me) continue;

                    long last = zdo.GetLong(LastTendKey, 0L);
                    // Stamped before any check below, so every owned producer restarts its gap
                    // from now even when no credit is given.
                    zdo.Set(LastTendKey, nowTicks);
                    if (last <= 0L) continue; // first visit tends it: nothing to account for yet

                    // Ticks to seconds: 10,000,000 per second.
                    double gapSeconds = (nowTicks - last) / 1e7;
                    if (gapSeconds <= 1d) continue; // ordinary tick-to-tick churn, not an absence

                    // No start time stored means a run of 0 s, so the whole gap is owed.
                    long startTicks = zdo.GetLong(ZDOVars.s_startTime, engineNow.Ticks);
                    double runSeconds = (engineNow - new DateTime(startTicks)).TotalSeconds;
                    // Example: a 600 s wall-clock gap with a start 100 s before engine now owes
                    // 500 s, and the start moves back 500 s.
                    double owed = gapSeconds - runSeconds;
                    if (owed <= 1d) continue; // the engine clock already covered the gap

                    // Example: a three-hour gap is credited only 3600 s.
                    if (owed > MaxCreditSeconds) owed = MaxCreditSeconds;
                    zdo.Set(ZDOVars.s_startTime, startTicks - (long)(owed * 1e7));
                    credited++;
                    if (owed > biggest) biggest = owed;
                }

                if (credited > 0 && Configuration.verboseLogging.Value)
                    Plugin.Log.LogInfo(
                        "AwayFromHome: gave " + credited + " smelter/kiln the time the world clock owed them " +
                        "(up to " + (biggest / 60).ToString("0.0") + " min) - a dedicated server freezes its clock " +
                        "while empty, so without this they would never advance at all.");
            }
            catch (Exception ex)
            {
                Plugin.Log.LogError("AwayFromHome: crediting production time failed (non-fatal, " +
                                    "production simply will not catch up). Reason: " + ex);
            }
        }
    }
}
