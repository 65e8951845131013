using System;
using HarmonyLib;
using UnityEngine;

namespace AwayFromHome
{
    /// <summary>
    /// Two small guards around the terrain compilers.
    ///
    /// 1. When a terrain compiler wakes in a zone that already has a different one
    /// registered, a warning explains which of the two vanilla will destroy and
    /// whether its ZDO goes with it. When the registered one carries the very same
    /// ZDO, that stale first instance is detached from the ZDO so destroying it
    /// removes only a GameObject, not the zone's terrain data.
    ///
    /// 2. <c>TerrainComp.Load</c> is skipped when its heightmap or its
    /// modified-height array is missing, which would otherwise end in a
    /// NullReferenceException.
    /// </summary>
    [HarmonyPatch]
    public static class TerrainCompGuard
    {
        // Private fields, resolved once.
        private static readonly AccessTools.FieldRef<TerrainComp, Heightmap> HmapRef =
            AccessTools.FieldRefAccess<TerrainComp, Heightmap>("m_hmap");

        private static readonly AccessTools.FieldRef<TerrainComp, bool[]> ModifiedHeightRef =
            AccessTools.FieldRefAccess<TerrainComp, bool[]>("m_modifiedHeight");

        private static readonly AccessTools.FieldRef<TerrainComp, ZNetView> NviewRef =
            AccessTools.FieldRefAccess<TerrainComp, ZNetView>("m_nview");

        private static readonly AccessTools.FieldRef<ZNetView, ZDO> ZdoRef =
            AccessTools.FieldRefAccess<ZNetView, ZDO>("m_zdo");

        /// <summary>
        /// Counts across the whole session. Each report shows the running total, not the count
        /// since the last report.
        /// </summary>
        private static int _suppressed;

        /// <summary>
        /// How many terrain operations a compiler's ZDO carries, read from the header
        /// of its compressed TCData. A ZDO without TCData reports zero.
        /// </summary>
        private static int TerrainOps(ZDO zdo)
        {
            // A null ZDO falls through the null-conditional to zero operations.
            byte[] compressed = zdo?.GetByteArray(ZDOVars.s_TCData);
            if (compressed == null)
            {
                return 0;
            }

            // The header is read as a version int followed by an operation count int. A
            // decompression or read failure throws into the Awake guard's catch.
            ZPackage pkg = new ZPackage(Utils.Decompress(compressed));
            pkg.ReadInt();            // format version
            return pkg.ReadInt();     // operation count
        }

        /// <summary>
        /// Priority.First puts this ahead of other prefixes on Awake.
        /// </summary>
        [HarmonyPatch(typeof(TerrainComp), nameof(TerrainComp.Awake))]
        [HarmonyPrefix]
        [HarmonyPriority(Priority.First)]
        public static void TerrainComp_Awake_Prefix(TerrainComp __instance)
        {
            try
            {
                if (__instance == null)
                {
                    return;
                }

                ZNetView currentView = __instance.GetComponent<ZNetView>();
                ZDO current = currentView != null ? currentView.GetZDO() : null;
                // Without a ZDO there is nothing to compare against the registered compiler.
                if (current == null)
                {
                    return;
                }

                // An instance finding itself is the normal case.
                TerrainComp holder = TerrainComp.FindTerrainCompiler(__instance.transform.position);
                if (holder == null || holder == __instance)
                {
                    return;
                }

                // Falls back to GetComponent when the cached m_nview field is null.
                ZNetView holderView = NviewRef(holder) ?? holder.GetComponent<ZNetView>();
                ZDO other = holderView != null ? holderView.GetZDO() : null;

                // Reference comparison: both views hold the very same ZDO object. Only the
                // holder's view loses its ZDO; the arriving instance keeps it.
                if (other == current)
                {
                    // The same ZDO instantiated twice in one zone: detach the first
                    // instance from it so its destruction leaves the ZDO alone.
                    ZdoRef(holderView) = null;
                    Plugin.Log.LogWarning(
                        $"AwayFromHome: terrain compiler ZDO {current.m_uid} at {__instance.transform.position} was instantiated twice; detached the stale first instance so vanilla's clean-up destroys only a GameObject, not the zone's terrain data.");
                    return;
                }

                bool registeredHasData = other != null && other.GetByteArray(ZDOVars.s_TCData) != null;
                bool arrivingHasData = current.GetByteArray(ZDOVars.s_TCData) != null;
                int otherOps = TerrainOps(other);
                int currentOps = TerrainOps(current);

                // The registered one is the victim when it has no more operations than the
                // arriving one. For example, 3 vs 3 loses the registered one, while 5 vs 2 loses
                // the arriving one.
                bool loses = otherOps <= currentOps;
                ZDO victim = loses ? other : current;
                bool victimOwned = victim != null && victim.HasOwner();
                // The ZDO is reported as destroyed when nobody owns it or this machine is the
                // owner.
                bool zdoDestroyed = !victimOwned || (victim != null && victim.IsOwner());

                Plugin.Log.LogWarning(
                    $"AwayFromHome: two different terrain compiler ZDOs in the zone at {__instance.transform.position}. " +
                    $"Registered: {(other != null ? other.m_uid.ToString() : "?")} (has terrain data: {registeredHasData}, {otherOps} operations). " +
                    $"Arriving: {current.m_uid} (has terrain data: {arrivingHasData}, {currentOps} operations). " +
                    $"Valheim 1.0 keeps whichever holds more operations (a tie favours the arriving one), so vanilla will destroy " +
                    $"{(loses ? "the registered one" : "the arriving one")}" +
                    $"{(zdoDestroyed ? " - ITS ZDO WILL BE DESTROYED" : " - ZDO survives (owned by another peer; only this machine's GameObject is removed)")}.");
            }
            catch (Exception e)
            {
                // The prefix returns void, so vanilla Awake runs whatever happened here.
                Plugin.Log.LogError($"AwayFromHome: the terrain compiler double-instantiation guard failed, letting vanilla run. Reason: {e}");
            }
        }

        [HarmonyPatch(typeof(TerrainComp), nameof(TerrainComp.Load))]
        [HarmonyPrefix]
        public static bool TerrainComp_Load_Prefix(TerrainComp __instance, ref bool __result)
        {
            try
            {
                if (__instance == null)
                {
                    return true;
                }

                // Let Load run only when the fields it reads are there.
                if (HmapRef(__instance) != null && ModifiedHeightRef(__instance) != null)
                {
                    return true;
                }

                // The caller sees false, as if nothing was loaded, while the false returned below
                // skips Load itself.
                __result = false;
                _suppressed++;

                // _lastReportAt starts at negative infinity, so the first suppression logs at once
                // and later ones at most every 300 s.
                if (Time.realtimeSinceStartup - _lastReportAt > 300f)
                {
                    _lastReportAt = Time.realtimeSinceStartup;
                    Plugin.Log.LogInfo(
                        $"AwayFromHome: suppressed {_suppressed} vanilla TerrainComp.Load null-dereference(s) so far (zones whose heightmap had not arrived when they woke). " +
                        "Harmless - the terrain edits were already unreachable; this only stops the exception spam.");
                }

                return false;
            }
            catch (Exception e)
            {
                Plugin.Log.LogError($"AwayFromHome: the TerrainComp guard failed, letting vanilla run. Reason: {e}");
                // True hands over to vanilla Load unguarded.
                return true;
            }
        }

        // Reported every few minutes rather than once per session.
        private static float _lastReportAt = float.NegativeInfinity;
    }
}
