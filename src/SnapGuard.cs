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
public static partial class SnapGuard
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

}
