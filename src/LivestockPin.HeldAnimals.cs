using System;
using System.Collections.Generic;
using UnityEngine;

namespace AwayFromHome
{
    // ---------------------------------------------------------------------
    //  Tamed animals at a held site
    //
    //    1. SNAPSHOT  When a site loads, record which kept livestock are
    //                 around it, and read the pen from the site's stone.
    //    2. HOLD      While the site loads, turn each loaded animal's AI off
    //                 and zero its velocity, so it stays where it stands.
    //    3. RELEASE   Put each AI back as it was.
    //    4. KEEP      Every so often, walk any tracked animal that has left
    //                 the pen back to a free spot near the stone.
    //
    //  Exactly one thing is touched about an animal: its position, and only
    //  on records this machine owns.
    // ---------------------------------------------------------------------
    public static partial class LivestockPin
    {
        /// <summary>
        /// Keys stored on the stone's record. LeashKey reads as -1 when absent, which LeashFor
        /// takes as "use the configured default".
        /// </summary>
        private const string HomeKey = "afh_home";

        // Smallest ring searched for a return spot, and how far apart two animals must stand.
        private const float ReturnRadius = 2f;
        /// <summary>
        /// Compared squared in IsSpotClear: 1.1 m becomes 1.21.
        /// </summary>
        private const float ReturnClearance = 1.1f;

        /// <summary>
        /// One buffer shared by HoldStill and Snapshot. Each clears it first, so neither may run
        /// inside the other.
        /// </summary>
        private static readonly List<ZDO> Scratch = new List<ZDO>();
        /// <summary>
        /// Keyed by record id so a repeat HoldStill finds the entry and keeps the first AI state,
        /// not the false it wrote itself.
        /// </summary>
        private static readonly Dictionary<ZDOID, Held> Frozen = new Dictionary<ZDOID, Held>();

        private sealed class Held
        {
            public BaseAI Ai;
            public bool AiWasEnabled;
        }

        // ---------------------------------------------------------------------
        //  Pens
        // ---------------------------------------------------------------------

        // A stone's own leash, capped by the configured maximum. No value on the stone means
        // the configured default; zero means no leash at all.
        // Per-stone leash. <0 = use Configuration.livestockLeashMeters,
        // 0 = every kept animal stands still, (0, max] overrides the global switch.
        // Clamped to the slider's ceiling on read as well as on write.
        public static float LeashFor(ZDO stone)
        {
            // Example: max 50, default 30. An absent value gives 30, a stored 80 gives 50, and a
            // stored 0 gives no pen. A default above the maximum is capped as well.
            // With livestockLeashMeters 25 and maxLeashMeters 20, no stone or a stored -1 gives
            // 20, 0 gives 0, 8 gives 8, and 50 gives 20.
            float max = Configuration.maxLeashMeters.Value;
            float fallback = Mathf.Min(Configuration.livestockLeashMeters.Value, max);
            if (stone == null) return fallback;

            float leash = stone.GetFloat(LeashKey, -1f);
            if (leash < 0f) return fallback;
            if (leash == 0f) return 0f;
            return Mathf.Min(leash, max);
        }

        /// <summary>Distinguishes a livestock prefab by its Tameable component.</summary>
        internal static bool IsLivestock(ZDO zdo)
        {
            int prefab = zdo.GetPrefab();
            bool cached;
            // Results are cached per prefab hash, including false ones. A lookup that threw is
            // cached as false for the rest of the session.
            if (TameableByPrefab.TryGetValue(prefab, out cached)) return cached;

            bool livestock = false;
            try
            {
                GameObject prefabObject = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(prefab) : null;
                // GetComponent checks only the prefab's root object, and the result is cached even
                // when it is false.
                livestock = prefabObject != null && prefabObject.GetComponent<Tameable>() != null;
            }
            catch (Exception ex)
            {
                Plugin.Log.LogError("AwayFromHome: could not tell whether a prefab was livestock " +
                                    "(treated as not). Reason: " + ex);
            }
            TameableByPrefab[prefab] = livestock;
            return livestock;
        }

        // Tamed, or on its way there (it has been fed).
        /// <summary>A wild animal has s_tamed == false and tameLastFeeding == 0; only kept animals are held.</summary>
        internal static bool IsKept(ZDO zdo)
        {
            if (zdo.GetBool(ZDOVars.s_tamed, false)) return true;
            // Counts as kept once fed, before taming completes.
            return zdo.GetLong(ZDOVars.s_tameLastFeeding, 0L) > 0L;
        }

        /// <summary>Put back what HoldStill froze.</summary>
        public static void Release()
        {
            if (Frozen.Count == 0) return;

            int released = 0;
            try
            {
                foreach (KeyValuePair<ZDOID, Held> entry in Frozen)
                {
                    BaseAI ai = entry.Value.Ai;
                    // A destroyed AI compares equal to null in Unity. It is skipped and not
                    // counted.
                    if (ai == null) continue;
                    // Each AI gets back its own earlier state rather than all being switched on,
                    // so an AI that was already off stays off.
                    ai.enabled = entry.Value.AiWasEnabled;
                    released++;
                }
            }
            catch (Exception ex)
            {
                Plugin.Log.LogError("AwayFromHome: releasing held animals failed (non-fatal). Reason: " + ex);
            }
            finally
            {
                // Cleared even after a failure, so the next HoldStill records fresh AI state
                // instead of finding stale entries.
                Frozen.Clear();
            }

            // Frozen is emptied in the finally block even if restoring threw, so a failed release
            // is never retried.
            if (released > 0 && Configuration.verboseLogging.Value)
                Plugin.Log.LogInfo("AwayFromHome: released " + released +
                                   " animal(s) that were held still while the site loaded.");
        }

    }
}
