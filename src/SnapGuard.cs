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
///
/// Stops <c>SnapToGround.SnappAll</c> from wedging townspeople, traders and
/// snap-on props into the world when the ground under them does not exist yet.
///
/// SnapToGround objects register themselves in a static queue, and
/// <c>SnapToGround.SnappAll()</c> drains the whole queue at once. An object
/// whose heightmap is not there yet would be snapped to a height that is not
/// the real surface.
///
///   Prefix on SnappAll() - walk the static queue ourselves. An entry whose
///                          ground has not been generated yet is left queued
///                          and picked up on a later pass; everything else is
///                          snapped, its m_inList flag cleared and removed from
///                          the queue, and the native loop is skipped.
///   Prefix on Snap()     - run a heightmap rebuild that is still queued, so
///                          the snap measures the current ground.
///
/// An object held back is snapped anyway once its grace period has run out,
/// so the guard never leaves it waiting for good.
///
/// If anything about the queue is not what we expect we stand down and let
/// the game run unmodified for the rest of the session.
/// </summary>
[HarmonyPatch]
public static class SnapGuard
{
    /// <summary>
    /// AccessTools.Field yields null when the field is missing; the SnappAll prefix checks both
    /// before touching them.
    /// </summary>
    /// <summary>The static queue <c>SnapToGround.m_allSnappers</c>.</summary>
    private static readonly FieldInfo AllSnappersField = AccessTools.Field(typeof(SnapToGround), "m_allSnappers");

    /// <summary>
    /// Nothing in this class clears it once set.
    /// Once set, this stays set for the rest of the session, and both prefixes check it first.
    /// </summary>
    private static bool _disabled;

    /// <summary>
    /// Longest a queued object is held back while the ground under it is
    /// absent. Anything still absent at the deadline is snapped as vanilla
    /// would have snapped it.
    /// </summary>
    /// <summary>How long a deferred snapper may stay deferred before it is released.</summary>
    private const float DeferGraceSeconds = 10f;

    /// <summary>
    /// Keeps the stand-down warning to a single log line, however many later failures call
    /// StandDown.
    /// </summary>
    private static bool _disabledAnnounced;

    /// <summary>
    /// Cleared at the moment an entry is removed from the queue, so the flag matches queue
    /// membership. A null here makes the pass stand down.
    /// </summary>
    private static readonly FieldInfo InListField =
        AccessTools.Field(typeof(SnapToGround), "m_inList");

    /// <summary>
    /// Queued objects whose ground is not built yet, and when we first held
    /// each one back. Entries for destroyed objects are purged after each pass.
    /// </summary>
    /// <summary>snapper -> Time.realtimeSinceStartup it was first deferred at.</summary>
    private static readonly Dictionary<SnapToGround, float> DeferredSince =
        new Dictionary<SnapToGround, float>();

    /// <summary>
    /// Reused scratch list. Dead keys are collected first because the dictionary cannot be
    /// changed while it is being enumerated.
    /// </summary>
    /// <summary>Scratch list used to purge destroyed snappers without allocating every pass.</summary>
    private static readonly List<SnapToGround> DeferPurge = new List<SnapToGround>();

    /// <summary>
    /// True when a heightmap at the position exists. A queued rebuild of that
    /// heightmap is run here via <see cref="Heightmap.Regenerate"/>.
    /// True when a heightmap exists at this position, so it is safe to let SnapToGround.Snap() run.
    /// A queued rebuild of that heightmap is run first.
    /// </summary>
    internal static bool GroundReady(Vector3 pos)
    {
        // No heightmap means that ground has not been generated. The caller treats this as not
        // ready, and nothing is regenerated.
        Heightmap hmap = Heightmap.FindHeightmap(pos);
        if (hmap == null)
        {
            return false;
        }

        // A queued rebuild runs here, before the snap's raycast.
        if (hmap.HaveQueuedRebuild())
        {
            // Runs the queued rebuild right away, so a height read or snap that follows sees
            // the current ground.
            hmap.Regenerate();
        }

        return true;
    }

    /// <summary>
    /// Makes sure a heightmap rebuild still queued at the object's position has
    /// run before it is snapped.
    /// </summary>
    [HarmonyPatch(typeof(SnapToGround), nameof(SnapToGround.Snap))]
    [HarmonyPrefix]
    public static void SnapToGround_Snap_Prefix(SnapToGround __instance)
    {
        if (_disabled)
        {
            return;
        }

        try
        {
            // A missing heightmap is not held back here; Snap simply runs against whatever
            // ground exists.
            // Make sure the ground under the snapper is rebuilt before the raycast runs.
            Heightmap hmap = Heightmap.FindHeightmap(__instance.transform.position);
            if (hmap != null && hmap.HaveQueuedRebuild())
            {
                hmap.Regenerate();
            }
        }
        catch (Exception e)
        {
            // This prefix returns void, so Snap still runs. Later calls of both prefixes are
            // skipped.
            StandDown(e.ToString());
        }
    }

    /// <summary>
    /// Returning false skips vanilla SnappAll entirely. Returning true (disabled or standing
    /// down) lets vanilla drain the whole queue.
    /// </summary>
    [HarmonyPatch(typeof(SnapToGround), nameof(SnapToGround.SnappAll))]
    [HarmonyPrefix]
    public static bool SnapToGround_SnappAll_Prefix()
    {
        // Returning true lets vanilla's SnappAll run.
        if (_disabled)
        {
            return true;
        }

        try
        {
            // AccessTools.Field yields null for a field that does not exist, so both are
            // checked before any reflection call.
            if (AllSnappersField == null || InListField == null)
            {
                return StandDown("SnapToGround changed shape");
            }
            // The pattern test is also false when the field holds null.
            if (!(AllSnappersField.GetValue(null) is List<SnapToGround> queue))
            {
                return StandDown("m_allSnappers was not a list");
            }

            if (queue.Count == 0)
            {
                // With nothing queued, nothing can be held, so every deferral record is stale.
                // Nothing is waiting to snap, so nothing can still be deferred.
                DeferredSince.Clear();
                // Returning false skips vanilla; with an empty list the stale timestamps are
                // dropped too.
                return false;
            }

            // Unscaled real time, so pausing or slowing game time does not stretch the grace
            // period.
            float now = Time.realtimeSinceStartup;
            int snapped = 0;
            int held = 0;
            int graceExpired = 0;

            // Walk downwards so removing the current entry is safe.
            // Walking backwards keeps RemoveAt(i) from shifting entries not yet visited.
            for (int i = queue.Count - 1; i >= 0; i--)
            {
                // Destroyed entries compare equal to null under Unity's overloaded ==, and are
                // skipped here.
                SnapToGround snapper = queue[i];
                // A null entry is left in the list untouched.
                if (snapper == null)
                {
                    continue;
                }

                if (!GroundReady(snapper.transform.position))
                {
                    if (!DeferredSince.TryGetValue(snapper, out float firstHeld))
                    {
                        // The first sighting only starts the clock. For example, an entry
                        // first held at 100.0 s is still held at 109.9 s and is released on
                        // the first pass at or after 110.0 s.
                        // The first deferral only records the time.
                        DeferredSince[snapper] = now;
                        held++;
                        continue;
                    }

                    // Example: first deferred at 50s, it is still held at 55 and is released by
                    // the first pass at 60 or later, since 10 is not below 10.
                    if (now - firstHeld < DeferGraceSeconds)
                    {
                        // A released snapper falls through and is snapped without ground.
                        held++;
                        continue;
                    }

                    // Ground still absent long after this was first seen: snap
                    // it anyway rather than strand the object.
                    graceExpired++;
                }

                // Snap comes first, then the flag and queue are updated. RemoveAt(i) only
                // touches indices already visited, because the walk runs downwards.
                snapper.Snap();
                // m_inList is cleared as the snapper leaves the list.
                InListField.SetValue(snapper, false);
                queue.RemoveAt(i);
                // Dropping the record means a later requeue of the same object starts a fresh
                // grace period.
                // The timestamp is removed whether or not the snapper was ever deferred.
                DeferredSince.Remove(snapper);
                snapped++;
            }

            PurgeDeadDeferrals();

            // The counts are per pass, so while objects stay held this logs on every pass.
            if ((held > 0 || graceExpired > 0) && Configuration.verboseLogging.Value)
            {
                Plugin.Log.LogInfo(
                    $"AwayFromHome: ground-snap pass placed {snapped} object(s), held {held} back for ground that " +
                    "is not built yet" +
                    (graceExpired > 0 ? $", and released {graceExpired} past the {DeferGraceSeconds:0}s grace" : "") + ".");
            }

            return false;
        }
        catch (Exception e)
        {
            return StandDown(e.ToString());
        }
    }

    /// <summary>
    /// Drops deferral records for objects destroyed while waiting so the
    /// dictionary cannot grow without bound over a long session.
    /// Drops deferrals whose snapper has been destroyed some other way, so the dictionary stays
    /// bounded by live snappers.
    /// </summary>
    private static void PurgeDeadDeferrals()
    {
        if (DeferredSince.Count == 0)
        {
            return;
        }

        DeferPurge.Clear();
        foreach (KeyValuePair<SnapToGround, float> entry in DeferredSince)
        {
            // A destroyed key compares equal to null but stays in the dictionary until
            // removed.
            if (entry.Key == null)
            {
                // Unity's overloaded equality makes a destroyed snapper compare equal to null. Keys
                // are collected first because removing them while enumerating the dictionary would
                // throw.
                DeferPurge.Add(entry.Key);
            }
        }

        foreach (SnapToGround dead in DeferPurge)
        {
            DeferredSince.Remove(dead);
        }
        DeferPurge.Clear();
    }

    /// Returns true so that "return StandDown(...)" in the SnappAll prefix both stands down and
    /// lets vanilla run for that same call. The warning is logged once.
    private static bool StandDown(string reason)
    {
        _disabled = true;
        // Held objects are not snapped by this code after a stand-down. Vanilla SnappAll takes
        // over the queue they are still in.
        DeferredSince.Clear();

        if (!_disabledAnnounced)
        {
            _disabledAnnounced = true;
            Plugin.Log.LogWarning(
                "AwayFromHome: the ground-snap guard has stood down and SnappAll is back to vanilla for the " +
                "rest of this session - traders may occasionally sink into the ground. Reason: " + reason);
        }

        // True lets vanilla run on this same call, so the pass that failed still drains the
        // queue.
        return true;
    }
}
