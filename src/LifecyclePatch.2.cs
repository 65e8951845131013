using System;
using HarmonyLib;
using AwayFromHome.Compat;

namespace AwayFromHome
{
    [HarmonyPatch]
    public static class LifecyclePatch
    {
        /// <summary>
        /// Runs after the game's own ZNet.Start.
        /// </summary>
        [HarmonyPatch(typeof(ZNet), "Start")]
        [HarmonyPostfix]
        public static void ZNet_Start_Postfix()
        {
            try
            {
                // All calls share one try, so a throw here skips every later step, including the
                // server's scan loop.
                PetPantryConflict.EnsureProbed();
                SectorSubscription.OnZNetStart();
                SiteRegistry.OnZNetStart();
                Commands.OnZNetStart();
                KeeperManager.Start();

                // The scan loop runs only on the server. It is run as a coroutine on the plugin's
                // object.
                if (ZNet.instance != null && ZNet.instance.IsServer() && Plugin.Instance != null)
                {
                    Plugin.Instance.StartCoroutine(SiteRegistry.ScanLoop());
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogError($"AwayFromHome: {nameof(ZNet_Start_Postfix)} failed. Reason: {e}");
            }
        }

        [HarmonyPatch(typeof(ZNet), "Shutdown")]
        [HarmonyPostfix]
        public static void ZNet_Shutdown_Postfix()
        {
            try
            {
                KeeperManager.Stop();
            }
            catch (Exception e)
            {
                Plugin.Log.LogError($"AwayFromHome: {nameof(ZNet_Shutdown_Postfix)} failed (non-fatal). Reason: {e}");
            }
        }
    }
}
