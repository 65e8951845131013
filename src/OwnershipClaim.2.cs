using System.Collections.Generic;
using UnityEngine;

namespace AwayFromHome
{
    // What a claim pass found: how many records were taken over this round, and whether the
    // sector holds a loaded smelter. One zone pass feeds both.
    public readonly struct ClaimResult
    {
        /// <summary>
        /// default(ClaimResult) is (0, false). ClaimPass returns it on failure.
        /// </summary>
        public readonly int Claimed;
        public readonly bool HasSmelter;

        public ClaimResult(int claimed, bool hasSmelter)
        {
            Claimed = claimed;
            HasSmelter = hasSmelter;
        }
    }

    public static class OwnershipClaim
    {
        /// <summary>
        /// True when a record's current owner can no longer be heard from: nobody (never
        /// claimed), us already (harmless), or a peer that is no longer connected.
        /// </summary>
        private static bool IsAbandoned(long owner, long myId)
        {
            // Records already ours count as abandoned. ClaimPass therefore rewrites and counts
            // them each pass.
            if (owner == 0 || owner == myId) return true;
            if (ZNet.instance == null) return false;

            List<ZNetPeer> peers = ZNet.instance.GetPeers();
            if (peers == null) return false; // list not ready: claim nothing rather than everything
            for (int i = 0; i < peers.Count; i++)
                if (peers[i] != null && peers[i].m_uid == owner) return false;
            return true;
        }

        /// <summary>
        /// Take the site's own stone over on this machine, unless a connected peer owns it.
        /// </summary>
        public static bool ClaimStone(ZDOID siteId)
        {
            if (ZDOMan.instance == null) return false;
            try
            {
                ZDO zdo = ZDOMan.instance.GetZDO(siteId);
                if (zdo == null || !zdo.IsValid()) return false;

                long myId = ZDOMan.GetSessionID();
                // Already ours: nothing is written.
                if (zdo.GetOwner() == myId) return true;
                // An unowned stone, or one whose owner is no longer connected, is taken over.
                if (zdo.HasOwner() && !IsAbandoned(zdo.GetOwner(), myId)) return false;
                zdo.SetOwner(myId);
                return true;
            }
            catch (System.Exception ex)
            {
                Plugin.Log.LogError(
                    "AwayFromHome: claiming a Keeper Stone failed (non-fatal). " +
                    "Reason: " + ex);
                return false;
            }
        }

        /// <summary>
        /// Claim every abandoned persistent ZDO in a held site's sector, and note whether a
        /// loaded smelter stands there.
        /// </summary>
        public static ClaimResult ClaimPass(Vector3 pos, int ring)
        {
            if (ZDOMan.instance == null || ZoneSystem.instance == null) return new ClaimResult(0, false);
            try
            {
                Scratch.Clear();
                ZoneCompat.FindSector(ZoneSystem.GetZone(pos), ring, 0, Scratch);
                long myId = ZDOMan.GetSessionID();
                int claimed = 0;
                bool hasSmelter = false;
                foreach (ZDO zdo in Scratch)
                {
                    if (zdo == null || !zdo.Persistent) continue;
                    // The smelter check needs the loaded instance; the claim check needs nothing
                    // more than the record.
                    if (!hasSmelter && ZNetScene.instance != null)
                    {
                        ZNetView view = ZNetScene.instance.FindInstance(zdo);
                        if (view != null && view.GetComponent<Smelter>() != null) hasSmelter = true;
                    }
                    if (!zdo.HasOwner() || IsAbandoned(zdo.GetOwner(), myId))
                    {
                        // The terrain compiler is left with whoever owns it.
                        if (zdo.GetPrefab() != TerrainCompilerPrefab)
                        {
                            zdo.SetOwner(myId);
                            claimed++;
                        }
                    }
                }
                return new ClaimResult(claimed, hasSmelter);
            }
            catch (System.Exception ex)
            {
                Plugin.Log.LogError(
                    "AwayFromHome: claiming ownership at a held site failed (non-fatal). " +
                    "Reason: " + ex);
                return default(ClaimResult);
            }
        }

        // Prefab hash of Valheim's _TerrainCompiler.
        private static readonly int TerrainCompilerPrefab =
            StringExtensionMethods.GetStableHashCode("_TerrainCompiler");
        /// <summary>
        /// Separate from the other classes' buffers, so a claim pass cannot clear theirs.
        /// </summary>
        private static readonly List<ZDO> Scratch = new List<ZDO>();
    }
}
