using System;
using System.Collections;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace AwayFromHome
{
    /// <summary>
    /// Puts a sunken trader back on the ground when she turns up below it.
    ///
    /// <para>
    /// After a trader's Start, her footing is checked about once a second for a
    /// limited time. Once the heightmap under her exists and she stands clearly below
    /// the ground plus her snap offset, this machine takes ownership of her and snaps
    /// her back onto the ground. Nothing here touches the shared queue or
    /// <c>SnapToGround.SnappAll</c>.
    /// </para>
    /// </summary>
    [HarmonyPatch]
    public static class TraderRepair
    {
        /// <summary>How far she may stand below the ground before we call it sinking.</summary>
        private const float BuriedThreshold = 0.5f;

        /// <summary>How long a trader is watched after her Start.</summary>
        private const float WatchSeconds = 30f;

        /// <summary>
        /// With a 30 s watch this gives roughly 30 checks, fewer if game time is slowed.
        /// </summary>
        private const float PollSeconds = 1.0f;

        /// <summary>
        /// Stops a second Start from launching a second coroutine for the same trader.
        /// </summary>
        private static readonly HashSet<Trader> Watched = new HashSet<Trader>();

        [HarmonyPatch(typeof(Trader), nameof(Trader.Start))]
        [HarmonyPostfix]
        public static void Trader_Start_Postfix(Trader __instance)
        {
            try
            {
                if (!Configuration.repairSunkenTraders.Value)
                {
                    return;
                }
                if (__instance == null || Plugin.Instance == null)
                {
                    return;
                }
                // TryRepair needs the SnapToGround component for its m_offset and for Snap.
                if (__instance.GetComponent<SnapToGround>() == null)
                {
                    return;
                }
                if (!Watched.Add(__instance))
                {
                    return;
                }

                Plugin.Instance.StartCoroutine(WatchRoutine(__instance));
            }
            catch (Exception e)
            {
                Plugin.Log.LogError($"AwayFromHome: could not start watching a trader's footing (non-fatal). Reason: {e}");
            }
        }

        private static IEnumerator WatchRoutine(Trader trader)
        {
            // The deadline uses real time, while WaitForSeconds uses scaled game time.
            float deadline = Time.realtimeSinceStartup + WatchSeconds;

            while (Time.realtimeSinceStartup < deadline)
            {
                yield return new WaitForSeconds(PollSeconds);

                // Watching ends when the trader is destroyed, the setting is switched off, or
                // TryRepair reports nothing left to do.
                if (trader == null || !Configuration.repairSunkenTraders.Value || TryRepair(trader))
                {
                    break;
                }
            }

            // A destroyed trader compares equal to null, so the reference itself is tested.
            if (!ReferenceEquals(trader, null))
            {
                Watched.Remove(trader);
            }
        }

        /// <returns>true once there is nothing left to watch for</returns>
        private static bool TryRepair(Trader trader)
        {
            try
            {
                // False keeps the coroutine polling until the world's zone system exists.
                if (ZoneSystem.instance == null)
                {
                    return false;
                }

                Vector3 pos = trader.transform.position;
                if (!SnapGuard.GroundReady(pos))
                {
                    return false;
                }

                float ground = ZoneSystem.instance.GetGroundHeight(pos);
                SnapToGround snap = trader.GetComponent<SnapToGround>();
                if (snap == null)
                {
                    return true;
                }

                // For example, ground 30.0 with offset 0.1 gives a target of 30.1. A trader at
                // 29.4 has dropped 0.7 and is snapped; one at 29.8 has dropped 0.3 and is left
                // alone.
                float target = ground + snap.m_offset;
                float drop = target - pos.y;
                if (drop < BuriedThreshold)
                {
                    // Not buried; keep watching.
                    return false;
                }

                // Take ownership so the fixed height is what this machine saves and
                // replicates.
                ZNetView nview = trader.GetComponent<ZNetView>();
                // Ownership is claimed only on a valid view this machine does not already own.
                if (nview != null && nview.IsValid() && !nview.IsOwner())
                {
                    nview.ClaimOwnership();
                }

                snap.Snap();

                Plugin.Log.LogInfo(
                    $"AwayFromHome: {trader.name} was standing {drop:0.0}m under the ground at " +
                    $"({pos.x:0},{pos.z:0}) and has been put back on it.");
                return true;
            }
            catch (Exception e)
            {
                Plugin.Log.LogError($"AwayFromHome: could not check a trader's footing (non-fatal, she is left as she is). Reason: {e}");
                // True after a failure ends the watch, so the same error is not logged every
                // second.
                return true;
            }
        }
    }
}
