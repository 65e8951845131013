/*
 * The SnappAll prefix replaces vanilla's pass. It reads the private snapper list by reflection,
 * snaps entries whose ground is ready and timestamps the rest in DeferredSince. GroundReady
 * decides readiness for each snapper, and PurgeDeadDeferrals trims the timestamp table after every
 * pass. The Snap prefix rebuilds queued ground before any snap, including those made from the
 * pass. Every failure path calls StandDown, which sets a flag both prefixes test first, so from
 * then on both do nothing.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace AwayFromHome;

/// <summary>
/// Stops vanilla's ground-snap pass from snapping an object before the ground beneath it exists.
///
/// A SnapToGround whose position has no heightmap yet is left in m_allSnappers, with its m_inList
/// flag still set, until the ground exists. Everything else is snapped and removed as vanilla would.
/// Once a snapper has been deferred for DeferGraceSeconds it is released and snapped anyway, and the
/// log counts it. Any failure makes the guard stand down and hands SnappAll back to vanilla.
/// </summary>
[HarmonyPatch]
public static class SnapGuard
{
    /// <summary>
    /// AccessTools.Field yields null when the field is missing; the SnappAll prefix checks both
    /// before touching them.
    /// </summary>
    private static readonly FieldInfo AllSnappersField = AccessTools.Field(typeof(SnapToGround), "m_allSnappers");
    private static readonly FieldInfo InListField = AccessTools.Field(typeof(SnapToGround), "m_inList");

    /// <summary>How long a deferred snapper may stay deferred before it is released.</summary>
    private const float DeferGraceSeconds = 10f;

    /// <summary>snapper -> Time.realtimeSinceStartup it was first deferred at.</summary>
    private static readonly Dictionary<SnapToGround, float> DeferredSince = new();

    /// <summary>Scratch list used to purge destroyed snappers without allocating every pass.</summary>
    private static readonly List<SnapToGround> DeferPurge = new();

    /// <summary>
    /// Nothing in this class clears it once set.
    /// </summary>
    private static bool _disabled;
    private static bool _disabledAnnounced;

    /// <summary>
    /// Returns true so that "return StandDown(...)" in the SnappAll prefix both stands down and
    /// lets vanilla run for that same call. The warning is logged once.
    /// </summary>
    private static bool StandDown(string reason)
    {
        _disabled = true;
        DeferredSince.Clear();
        if (!_disabledAnnounced)
        {
            _disabledAnnounced = true;
            Plugin.Log.LogWarning($"AwayFromHome: the ground-snap guard has stood down and {nameof(SnapToGround.SnappAll)} is back to vanilla for the rest of this session - traders may occasionally sink into the ground. Reason: {reason}");
        }
        return true;
    }

    [HarmonyPatch(typeof(SnapToGround), nameof(SnapToGround.Snap))]
    [HarmonyPrefix]
    public static void SnapToGround_Snap_Prefix(SnapToGround __instance)
    {
        if (_disabled) return;

        try
        {
            // Make sure the ground under the snapper is rebuilt before the raycast runs.
            var ground = Heightmap.FindHeightmap(__instance.transform.position);
            if (ground != null && ground.HaveQueuedRebuild())
            {
                ground.Regenerate();
            }
        }
        catch (Exception e)
        {
            StandDown(e.ToString());
        }
    }

    [HarmonyPatch(typeof(SnapToGround), nameof(SnapToGround.SnappAll))]
    [HarmonyPrefix]
    public static bool SnapToGround_SnappAll_Prefix()
    {
        // Returning true lets vanilla's SnappAll run.
        if (_disabled) return true;

        try
        {
            if (AllSnappersField == null || InListField == null)
            {
                return StandDown("SnapToGround changed shape");
            }

            if (!(AllSnappersField.GetValue(null) is List<SnapToGround> snappers))
            {
                return StandDown("m_allSnappers was not a list");
            }

            if (snappers.Count == 0)
            {
                // Nothing is waiting to snap, so nothing can still be deferred.
                DeferredSince.Clear();
                // Returning false skips vanilla; with an empty list the stale timestamps are
                // dropped too.
                return false;
            }

            var now = Time.realtimeSinceStartup;
            var snapped = 0;
            var deferred = 0;
            var released = 0;

            // Walking backwards keeps RemoveAt(i) from shifting entries not yet visited.
            for (var i = snappers.Count - 1; i >= 0; i--)
            {
                var snapper = snappers[i];
                // A null entry is left in the list untouched.
                if (snapper == null) continue;

                if (!GroundReady(snapper.transform.position))
                {
                    if (!DeferredSince.TryGetValue(snapper, out var since))
                    {
                        // The first deferral only records the time.
                        DeferredSince[snapper] = now;
                        deferred++;
                        continue;
                    }

                    // Example: first deferred at 50s, it is still held at 55 and is released by
                    // the first pass at 60 or later, since 10 is not below 10.
                    if (now - since < DeferGraceSeconds)
                    {
                        deferred++;
                        continue;
                    }

                    // A released snapper falls through and is snapped without ground.
                    released++;
                }

                snapper.Snap();
                // m_inList is cleared as the snapper leaves the list.
                InListField.SetValue(snapper, false);
                snappers.RemoveAt(i);
                // The timestamp is removed whether or not the snapper was ever deferred.
                DeferredSince.Remove(snapper);
                snapped++;
            }

            PurgeDeadDeferrals();

            if ((deferred > 0 || released > 0) && Configuration.verboseLogging.Value)
            {
                Plugin.Log.LogInfo($"AwayFromHome: ground-snap pass placed {snapped} object(s), held {deferred} back for ground that " +
                           "is not built yet" +
                           (released > 0 ? $", and released {released} past the {DeferGraceSeconds:0}s grace" : "") +
                           ".");
            }
            return false;
        }
        catch (Exception e)
        {
            return StandDown(e.ToString());
        }
    }

    /// <summary>
    /// Drops deferrals whose snapper has been destroyed some other way, so the dictionary stays
    /// bounded by live snappers.
    /// </summary>
    private static void PurgeDeadDeferrals()
    {
        if (DeferredSince.Count == 0) return;

        DeferPurge.Clear();
        foreach (var entry in DeferredSince)
        {
            // Unity's overloaded equality makes a destroyed snapper compare equal to null. Keys
            // are collected first because removing them while enumerating the dictionary would
            // throw.
            if (entry.Key == null) DeferPurge.Add(entry.Key);
        }

        foreach (var dead in DeferPurge) DeferredSince.Remove(dead);
        DeferPurge.Clear();
    }

    /// <summary>
    /// True when a heightmap exists at this position, so it is safe to let SnapToGround.Snap() run.
    /// A queued rebuild of that heightmap is run first.
    /// </summary>
    internal static bool GroundReady(Vector3 worldPos)
    {
        var ground = Heightmap.FindHeightmap(worldPos);
        if (ground == null) return false;
        // A queued rebuild runs here, before the snap's raycast.
        if (ground.HaveQueuedRebuild()) ground.Regenerate();
        return true;
    }
}
