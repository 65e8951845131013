/*
 * Makes up smelter and kiln time that the world clock did not count. Each tend stamps a station
 * with real UTC ticks. On the next tend, the real seconds since that stamp minus the world seconds
 * counted since the station's startTime is the time owed. That owed time is subtracted from
 * startTime, capped at an hour and at startTime itself. Stations whose startTime lies outside the
 * world clock are reset, with no credit. Prefab lookups are cached, and the scratch list is
 * shared, so calls must not overlap.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace AwayFromHome;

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
    // Seconds of station time a single tend may restore - gaps between tends are normally a few seconds, so an honest tend is just its own overshoot, but an unread
    // stamp left over from an older build (or a stolen ZDO) can be years. Anything owed past this is capped to it.
    /// Never give more than this much credit against ONE gap.
    private const double MaxCreditSeconds = 3600d;

    /// <summary>
    /// Kept on each station's ZDO, this holds the real (DateTime.UtcNow) ticks of its last tend,
    /// not world time.
    /// Stored in DateTime.UtcNow ticks (100 ns), not on the engine clock.
    /// </summary>
    private const string LastTendKey = "afh_lastTend";

    /// <summary>
    /// Counts the startTime resets made by Credit; nothing shown here resets it.
    /// </summary>
    internal static int Repaired;

    private static readonly List<ZDO> Scratch = new();

    /// <summary>
    /// Cached per prefab hash, including false results and lookups that threw.
    /// </summary>
    // whether a prefab carries a Smelter (kilns included), cached per prefab hash since Credit walks every ZDO of a sector
    private static readonly Dictionary<int, bool> SmelterByPrefab = new Dictionary<int, bool>();

    /// <summary>
    /// The answer is cached even when the lookup fails or ZNetScene is missing, so a false result
    /// from those cases sticks for that prefab.
    /// </summary>
    private static bool IsProducer(ZDO zdo)
    {
        int prefab = zdo.GetPrefab();
        if (SmelterByPrefab.TryGetValue(prefab, out bool cached)) return cached;

        bool smelter = false;
        try
        {
            GameObject prefabObject = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(prefab) : null;
            smelter = prefabObject != null && prefabObject.GetComponent<Smelter>() != null;
        }
        catch (Exception ex)
        {
            Plugin.Log.LogError($"AwayFromHome: could not tell whether a prefab was a producer (treated as not). Reason: {ex}");
        }

        SmelterByPrefab[prefab] = smelter;
        return smelter;
    }

    // one credit pass over every smelter and kiln in a sector: the time it owes is what the world clock should have counted since it was last tended.
    // lastTend is stamped for everything this pass sees, whether or not it was owed - otherwise the first catch-up a freshly built kiln got would be backdated
    // by however long it had sat there being tended-but-stampless, which could be its whole life.
    public static void Credit(Vector3 pos, int ring)
    {
        if (!Configuration.creditOfflineProduction.Value) return;
        if (ZDOMan.instance is null || ZNet.instance == null || ZoneSystem.instance == null) return;
        try
        {
            Scratch.Clear();
            ZoneCompat.FindSector(ZoneSystem.GetZone(pos), ring, 0, Scratch);

            long me = ZDOMan.GetSessionID();
            // Two clocks: now is wall-clock ticks, used for the tend gap; worldNow is the game's
            // world time, against which startTime is measured.
            long now = System.DateTime.UtcNow.Ticks;
            DateTime worldNow = ZNet.instance.GetTime();
            int credited = 0;
            double mostCredited = 0;

            for (int i = 0; i < Scratch.Count; i++)
            {
                try
                {
                    ZDO zdo = Scratch[i];
                    if (zdo is null || !zdo.Persistent) continue;
                    if (!IsProducer(zdo)) continue;
                    // Only stations this session owns are stamped or changed.
                    // Only the record's owner writes to it.
                    if (zdo.GetOwner() != me) continue;

                    long lastTend = zdo.GetLong(LastTendKey, 0L);
                    // The stamp goes in before every skip below, so the next tend measures from
                    // this one even when nothing is credited.
                    // Stamped before any check below, so every owned producer restarts its gap
                    // from now even when no credit is given.
                    zdo.Set(LastTendKey, now);

                    // A station with no startTime defaults to worldNow, so counted comes to 0 and
                    // the whole gap can be owed.
                    long startTime = zdo.GetLong(ZDOVars.s_startTime, worldNow.Ticks);

                    // a startTime in the world's future (or before its epoch) would count zero or negative time from here on and stop the station ever advancing again.
                    // Repair it now, and refuse to credit through it this tend.
                    if (startTime < 0 || startTime > worldNow.Ticks)
                    {
                        zdo.Set(ZDOVars.s_startTime, worldNow.Ticks);
                        Repaired++;
                        Vector3 where = zdo.GetPosition();
                        Plugin.Log.LogWarning($"AwayFromHome: repaired a stuck station at ({where.x:0}, {where.z:0}): its start time was " +
                            (startTime < 0 ? "before the world began" : "in the future") + ", so it could not run; it runs again now, with no catch-up this time.");
                        continue;
                    }

                    if (lastTend <= 0) continue;

                    // Ticks are 100 ns each, so 3e7 ticks give a gap of 3 s. A first tend, with
                    // lastTend at 0, has already skipped above.
                    // Ticks to seconds: 10,000,000 per second.
                    double gap = (now - lastTend) / 1e7;
                    // No start time stored means a run of 0 s, so the whole gap is owed.
                    if (gap <= 1) continue;

                    // Example: if the last tend was 10 real seconds ago and the world counted 4 s
                    // since startTime, then owed is 6 and startTime moves back by 6 s.
                    double counted = (worldNow - new DateTime(startTime)).TotalSeconds;
                    // Example: a 600 s wall-clock gap with a start 100 s before engine now owes
                    // 500 s, and the start moves back 500 s.
                    double owed = gap - counted;
                    if (owed <= 1) continue;

                    // Example: a three-hour gap is credited only 3600 s.
                    if (owed > MaxCreditSeconds) owed = MaxCreditSeconds;

                    // never credit past the station's own start: pushing startTime below zero would start it running from before the world's epoch.
                    double startSeconds = startTime / 1e7;
                    // startSeconds is startTime in seconds. Capping owed to it keeps startTime - owed
                    // at 0 or above.
                    if (owed > startSeconds) owed = startSeconds;
                    if (owed <= 1) continue;

                    // An earlier startTime makes the station see more elapsed world time at its
                    // next update. Math.Max still floors the result at 0 after the double-to-long
                    // rounding.
                    zdo.Set(ZDOVars.s_startTime, Math.Max(0L, startTime - (long)(owed * 1e7)));
                    credited++;
                    if (owed > mostCredited) mostCredited = owed;
                }
                catch (Exception ex)
                {
                    Plugin.Log.LogError($"AwayFromHome: crediting one station's production time failed (non-fatal; the others are still credited). Reason: {ex}");
                }
            }

            if (credited > 0 && Configuration.verboseLogging.Value)
            {
                Plugin.Log.LogInfo($"AwayFromHome: gave {credited} smelter/kiln the time the world clock owed them " +
                                    $"(up to {mostCredited / 60:0.0} min) - a dedicated server freezes its clock while empty, " +
                                    $"so without this they would never advance at all.");
            }
        }
        catch (Exception ex)
        {
            Plugin.Log.LogError($"AwayFromHome: crediting production time failed (non-fatal, production simply will not catch up). Reason: {ex}");
        }
    }
}
