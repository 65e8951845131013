/*
 * Hooks the mod's setup and teardown onto the game's network start and shutdown through Harmony
 * postfixes. On start it probes the compatibility switch first, then applies the stone cost and
 * starts the subsystems in a fixed order, and on a server it also launches the site scan
 * coroutine. On shutdown it stops the keeper manager and the scan coroutine.
 */
using System;
using HarmonyLib;
using UnityEngine;

namespace AwayFromHome
{
    [HarmonyPatch]
    public static class LifecyclePatch
    {
        private static Coroutine _scanLoop;

        /// <summary>
        /// Runs after the game's own ZNet.Start.
        /// </summary>
        [HarmonyPatch(typeof(ZNet), nameof(ZNet.Start))]
        [HarmonyPostfix]
        public static void ZNet_Start_Postfix()
        {
            // One try covers every step, so a throw in any of them skips all the steps after it,
            // and the error is logged rather than passed back to the game.
            try
            {
                AwayFromHome.Compat.PetPantryConflict.EnsureProbed();   // once, before anything can ask IsArmed (PetPantry's seam)
                KeeperStone.ApplyCost();
                SectorSubscription.OnZNetStart();
                SiteRegistry.OnZNetStart();
                Commands.OnZNetStart();
                KeeperManager.Start();                 // starts the keeper's loop (it stands down off the server)
                // The scan loop runs only on the server. It is run as a coroutine on the plugin's
                // object.
                if (ZNet.instance != null && ZNet.instance.IsServer() && Plugin.Instance != null)
                    _scanLoop = Plugin.Instance.StartCoroutine(SiteRegistry.ScanLoop());   // shutdown stops it, so a restart runs one loop
            }
            catch (Exception ex)
            {
                Plugin.Log.LogError($"AwayFromHome: {nameof(ZNet_Start_Postfix)} failed. Reason: {ex}");
            }
        }

        [HarmonyPatch(typeof(ZNet), nameof(ZNet.Shutdown))]
        [HarmonyPostfix]
        public static void ZNet_Shutdown_Postfix()
        {
            try
            {
                KeeperManager.Stop();   // stops the keeper's loop and releases the site it holds
                if (_scanLoop != null) { Plugin.Instance.StopCoroutine(_scanLoop); _scanLoop = null; }
            }
            catch (Exception ex)
            {
                Plugin.Log.LogError($"AwayFromHome: {nameof(ZNet_Shutdown_Postfix)} failed (non-fatal). Reason: {ex}");
            }
        }
    }
}
