using System.Collections.Generic;
using UnityEngine;

namespace AwayFromHome
{
    public static partial class OwnershipClaim
    {
        /// <summary>
        /// True when a record's current owner can no longer be heard from: nobody (never
        /// claimed), us already (harmless), or a peer that is no longer connected.
        /// True for no owner (0), for this session, or for an id that matches no connected peer's uid;
        /// false when the network or its peer list is not available.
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
                // An owner who is still connected keeps the stone; the caller gets false and nothing
                // changes.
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

    }
}
