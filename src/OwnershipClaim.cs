/*
 * Takes network ownership of a Keeper Stone and of the objects around it for this session, but
 * only where the current owner is nobody, this session, or a peer no longer connected. ClaimStone
 * handles the stone's own ZDO, and ClaimPass handles each persistent ZDO that FindSector gathers
 * for a site's zones. IsAbandoned is the shared test that both rely on. The calls share the static
 * Scratch list, so they must run one at a time on the same thread.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using UnityEngine;

namespace AwayFromHome;

public static class OwnershipClaim
{
    /// <summary>
    /// Hash of the terrain compiler prefab, which ClaimPass leaves with its current owner.
    /// </summary>
    private static readonly int TerrainCompilerPrefab =
        StringExtensionMethods.GetStableHashCode("_TerrainCompiler");

    /// <summary>
    /// Reused by each ClaimPass so a pass allocates no new list; it is cleared at the start of
    /// every pass.
    /// </summary>
    private static readonly List<ZDO> Scratch = new();

    public static bool ClaimStone(ZDOID siteId)
    {
        if (ZDOMan.instance is null) return false;
        try
        {
            ZDO zdo = ZDOMan.instance.GetZDO(siteId);
            if (zdo is null || !zdo.IsValid()) return false;

            long me = ZDOMan.GetSessionID();
            long owner = zdo.GetOwner();

            if (owner == me) return true;
            // An owner who is still connected keeps the stone; the caller gets false and nothing
            // changes.
            if (zdo.HasOwner() && !IsAbandoned(owner, me)) return false;

            zdo.SetOwner(me);
            return true;
        }
        catch (Exception ex)
        {
            Plugin.Log.LogError($"AwayFromHome: claiming a Keeper Stone failed (non-fatal). Reason: {ex}");
            return false;
        }
    }

    /// <summary>
    /// True for no owner (0), for this session, or for an id that matches no connected peer's uid;
    /// false when the network or its peer list is not available.
    /// </summary>
    private static bool IsAbandoned(long owner, long myId)
    {
        if (owner == 0 || owner == myId) return true;

        if (ZNet.instance == null) return false;

        List<ZNetPeer> peers = ZNet.instance.GetPeers();
        if (peers is null) return false;

        for (int i = 0; i < peers.Count; i++)
        {
            ZNetPeer peer = peers[i];
            if (peer is not null && peer.m_uid == owner) return false;
        }

        return true;
    }

    // one pass over a claim area: takes every persistent object nobody present owns, and reports whether a smelter is among them
    public static ClaimResult ClaimPass(Vector3 pos, int ring)
    {
        if (ZDOMan.instance is null || ZoneSystem.instance == null) return default;

        try
        {
            Scratch.Clear();
            ZoneCompat.FindSector(ZoneSystem.GetZone(pos), ring, 0, Scratch);

            long me = ZDOMan.GetSessionID();
            int claimed = 0;
            bool smelterOwnedByMe = false;

            for (int i = 0; i < Scratch.Count; i++)
            {
                ZDO zdo = Scratch[i];
                if (zdo is null || !zdo.Persistent) continue;

                // Once one live instance with a Smelter has been seen, the check stops. Objects
                // with no instance loaded in the scene are never seen here. The flag is set
                // whether or not this pass claims that object.
                if (!smelterOwnedByMe && ZNetScene.instance != null)
                {
                    ZNetView view = ZNetScene.instance.FindInstance(zdo);
                    if (view != null && view.GetComponent<Smelter>() != null) smelterOwnedByMe = true;
                }

                if (!zdo.HasOwner() || IsAbandoned(zdo.GetOwner(), me))
                {
                    // Terrain compiler ZDOs are skipped before SetOwner, so they are neither
                    // claimed nor counted.
                    if (zdo.GetPrefab() == TerrainCompilerPrefab) continue;
                    zdo.SetOwner(me);
                    claimed++;
                }
            }

            return new ClaimResult(claimed, smelterOwnedByMe);
        }
        catch (Exception ex)
        {
            Plugin.Log.LogError($"AwayFromHome: claiming ownership at a held site failed (non-fatal). Reason: {ex}");
            return default;
        }
    }
}
