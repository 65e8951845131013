/*
 * Harmony hooks that tie the Keeper Stone into building and destruction, recognising it by the
 * prefab name "AFH_KeeperStone" and ignoring all other pieces. Before placement, a stone is
 * refused with a message when the player already has as many sites as the configured limit. After
 * a creator is set on a stone, or a stone's WearNTear is destroyed, SiteRegistry is asked for an
 * immediate rescan so that its site count catches up.
 */
using System;
using HarmonyLib;
using UnityEngine;

namespace AwayFromHome
{
    // Two small gameplay guards. Both prefixes fail open - if something here throws,
    // the player's action proceeds exactly as vanilla.
    [HarmonyPatch]
    public static class KeeperStoneLifecyclePatch
    {
        [HarmonyPatch(typeof(Player), "PlacePiece")]
        [HarmonyPrefix]
        public static bool Player_PlacePiece_Prefix(Player __instance, Piece piece)
        {
            try
            {
                if (piece == null) return true;
                if (Utils.GetPrefabName(piece.gameObject) != KeeperStone.PrefabName) return true;

                // A limit of 0 or less allows any number, and admins skip the check only while
                // adminBypass is on.
                int limit = Configuration.maxSitesPerPlayer.Value;
                if (limit <= 0) return true; // unlimited

                if (Configuration.adminBypass.Value && Configuration.IsAdmin) return true;

                // With a limit of 3 and 3 sites already registered, 3 < 3 is false, so the fourth
                // stone is blocked and the message shows 3 and 3.
                int have = SiteRegistry.GetMySites().Count;
                if (have < limit) return true;

                __instance.Message(MessageHud.MessageType.Center,
                    AFHText.L("$afh_msg_limit", new string[] { have.ToString(), limit.ToString() }), 0, null);
                // Returning false from a Harmony prefix stops the original PlacePiece from running
                // for this attempt.
                return false;
            }
            catch (Exception e)
            {
                Plugin.Log.LogError("AwayFromHome: the Keeper Stone placement limit check failed, allowing the placement. Reason: " + e);
                return true;
            }
        }

        [HarmonyPatch(typeof(Piece), "SetCreator")]
        [HarmonyPostfix]
        public static void Piece_SetCreator_Postfix(Piece __instance)
        {
            try
            {
                if (__instance == null) return;
                if (Utils.GetPrefabName(__instance.gameObject) != KeeperStone.PrefabName) return;
                SiteRegistry.RequestImmediateRescan();
            }
            catch (Exception e)
            {
                Plugin.Log.LogError("AwayFromHome: reacting to a placed Keeper Stone failed (non-fatal). Reason: " + e);
            }
        }

        /// <summary>
        /// Rescan promptly when a Keeper Stone is destroyed.
        /// </summary>
        [HarmonyPatch(typeof(WearNTear), "Destroy")]
        [HarmonyPostfix]
        public static void WearNTear_Destroy_Postfix(WearNTear __instance)
        {
            try
            {
                if (__instance == null) return;
                if (Utils.GetPrefabName(__instance.gameObject) != KeeperStone.PrefabName) return;
                SiteRegistry.RequestImmediateRescan();
            }
            catch (Exception e)
            {
                Plugin.Log.LogError("AwayFromHome: reacting to a destroyed Keeper Stone failed (non-fatal). Reason: " + e);
            }
        }
    }
}
