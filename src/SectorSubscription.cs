/*
 * Lets a client keep a distant Keeper Stone's area synced from the server. The client calls Renew
 * with the stone's position more often than the subscription lasts, and Release clears it. The
 * server records one position per sender, with an expiry, in Subs. The CreateSyncList postfix then
 * appends the ZDOs of that sector to the sync list for that peer, unless the client's own area
 * already covers it. OnZNetStart must run before any of this to clear old state and register the
 * RPC.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace AwayFromHome;

/// <summary>
/// Streams the sectors around a Keeper Stone's relocated site to the site owner, to
/// compensate for the game only synchronising ZDOs for sectors around a client's own
/// character.
///
/// Two cooperating halves:
///
/// 1. CLIENT -> SERVER: a routed RPC that advertises which world position the local
///    player is currently anchored to. The server keeps a small, short-lived registry
///    of these. Entries expire SubscriptionSeconds after the last renewal, so a client
///    that stops renewing stops being fed within that time. The server ignores an
///    invalid pos, and one that is not at a Keeper Stone the sender created.
///
/// 2. SERVER: a postfix on ZDOMan.CreateSyncList appends, for each subscription, the
///    ZDOs around the site when the peer's own zone does not reach it, FILTERED through
///    peer.ShouldSend so the game's own rules still govern what the client receives.
/// </summary>
[HarmonyPatch]
public static class SectorSubscription
{
    /// <summary>
    /// A 15 s life against a 5 s renew means a subscription survives two missed renewals.
    /// </summary>
    // How long (seconds) a subscription survives without renewal.
    private const float SubscriptionSeconds = 15f;

    /// <summary>
    /// The key is the RPC sender id, which the postfix later matches against the peer's m_uid.
    /// </summary>
    // Server-side registry, keyed by the sending client's peer uid.
    private static readonly Dictionary<long, Sub> Subs = new();

    /// <summary>
    /// Client and server register and invoke the handler under this one name, so it must be
    /// identical on both sides.
    /// </summary>
    public const string RpcName = "AwayFromHome_AnchorSectors";

    // Re-send cadence on the client while the player is idle at the anchor.
    public const float RenewSeconds = 5f;

    /// <summary>
    /// One subscription per peer. Expires is on the server's Time.realtimeSinceStartup clock. A
    /// renewal at 100s keeps it until 115s, so with RenewSeconds of 5 the client can miss two
    /// renewals before feeding stops.
    /// </summary>
    private sealed class Sub
    {
        public Vector3 Pos;
        public float Expires;
    }

    // Reused per CreateSyncList call to avoid garbage; filled by ZoneCompat.FindSector.
    private static readonly List<ZDO> TempSectorZdos = new List<ZDO>();

    public static void OnZNetStart()
    {
        // Cleared on every ZNet start so entries keyed by peer uids from an earlier session
        // never carry over.
        Subs.Clear();
        if (ZRoutedRpc.instance == null) return;
        // Without a routed RPC system nothing is registered, and the server accepts no
        // subscriptions this session.
        // Registered on every instance, but the handler acts only on the server.
        ZRoutedRpc.instance.Register<Vector3>(RpcName, RPC_AnchorSectors);
    }

    /// <summary>
    /// Client: advertise (or, with pos == Vector3.zero, release) the anchored world
    /// position.
    /// </summary>
    public static void Renew(Vector3 pos)
    {
        try
        {
            // The null-conditional makes this a no-op before the routed RPC system exists.
            ZRoutedRpc.instance?.InvokeRoutedRPC(RpcName, pos);
        }
        catch (Exception e)
        {
            Plugin.Log.LogError("AwayFromHome: renewing the sector subscription failed (non-fatal). Reason: " + e);
        }
    }

    /// <summary>Client: clear our subscription (e.g. when we leave the anchor).</summary>
    // a zero position tells the server to drop this client's subscription
    public static void Release()
    {
        // Vector3.zero is the release sentinel, so a site at exactly the world origin can
        // never be subscribed to.
        Renew(Vector3.zero);
    }

    // Server: accept a subscription RPC from a client.
    private static void RPC_AnchorSectors(long sender, Vector3 pos)
    {
        try
        {
            // The handler is registered on clients too; only the server keeps the registry.
            if (ZNet.instance == null || !ZNet.instance.IsServer()) return;
            // Because zero is the release signal, a stone at exactly the world origin can never
            // subscribe.
            if (pos == Vector3.zero)
            {
                Subs.Remove(sender);
                return;
            }
            // The entry is removed rather than ignored, so a subscription made before the
            // setting changed stops at once.
            // the subscription is what makes the sector's ZDOs go over the wire, so it's the allowRemoteSites gate's other half
            if (!Configuration.allowRemoteSites.Value)
            {
                Subs.Remove(sender);
                return;
            }
            // Reject NaN / Infinity positions.
            // non-finite positions are ignored: NaN fails every comparison, and neither NaN nor Infinity maps to a real zone
            if (float.IsNaN(pos.x) || float.IsNaN(pos.y) || float.IsNaN(pos.z) ||
                float.IsInfinity(pos.x) || float.IsInfinity(pos.y) || float.IsInfinity(pos.z))
            {
                // A non-finite position is ignored without touching an existing entry, which
                // then runs out at its own expiry.
                return;
            }
            // Only a site the sender created may be anchored to.
            if (!SenderOwnsSiteAt(sender, pos))
            {
                Subs.Remove(sender);
                return;
            }
            // This replaces any earlier entry, so moving to another anchor drops the old
            // position.
            // A renewal replaces the stored position and restarts the 15 s life.
            Subs[sender] = new Sub { Pos = pos, Expires = Time.realtimeSinceStartup + SubscriptionSeconds };
        }
        catch (Exception e)
        {
            Plugin.Log.LogError("AwayFromHome: " + nameof(RPC_AnchorSectors) + " failed (non-fatal). Reason: " + e);
        }
    }

    // Server: true when pos lies within the ring of a standing Keeper Stone whose creator
    // is the sender's own character, read server-side.
    private static bool SenderOwnsSiteAt(long sender, Vector3 pos)
    {
        long pid;
        // The sender is this process itself, so the local player's id is used instead of a
        // peer lookup.
        if (sender == ZDOMan.GetSessionID())
        {
            pid = SiteRegistry.LocalOwnerId;
        }
        else
        {
            ZNetPeer peer = ZNet.instance.GetPeer(sender);
            if (peer == null || peer.m_characterID.IsNone()) return false;
            ZDO charZdo = ZDOMan.instance?.GetZDO(peer.m_characterID);
            if (charZdo == null || !charZdo.IsValid()) return false;
            // The player id comes from the server's copy of the character ZDO, never from the
            // RPC arguments.
            pid = charZdo.GetLong(ZDOVars.s_playerID, 0L);
        }
        // With no character or no id nothing can match, so site records with OwnerId 0 are
        // never accepted either.
        if (pid == 0L) return false;

        Vector2s zone = ZoneSystem.GetZone(pos);
        foreach (SiteRecord site in SiteRegistry.GetAllKnownSites())
        {
            if (site == null || site.OwnerId != pid) continue;
            Vector2s siteZone = ZoneSystem.GetZone(site.Pos);
            // Compared per axis in zones. With a Ring of 1, pos must fall in the 3x3 block
            // centred on the stone's zone.
            if (Mathf.Abs(zone.x - siteZone.x) <= ZoneAnchor.Ring
                && Mathf.Abs(zone.y - siteZone.y) <= ZoneAnchor.Ring)
            {
                return true;
            }
        }
        return false;
    }

    // Server: after vanilla builds a peer's sync list, append the extra ZDOs the
    // vanilla range query would have missed for that peer's subscription.
    // appends to the list the game built for the peer rather than replacing it
    [HarmonyPatch(typeof(ZDOMan), "CreateSyncList")]
    [HarmonyPostfix]
    private static void ZDOMan_CreateSyncList_Postfix(ZDOMan __instance, ZDOMan.ZDOPeer peer, List<ZDO> toSync)
    {
        // This runs for every peer on every sync pass, so the empty case returns before any
        // other work.
        if (Subs.Count == 0) return;
        try
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer()) return;

            // If the owner disables remote sites mid-visit, stop feeding entirely.
            // the same "Keeper Stones live in remote areas" door the rejection and the expiry closed has to close here too - otherwise subscriptions made while it
            // was open keep their sectors synced for the rest of their up-to-15s life
            if (!Configuration.allowRemoteSites.Value)
            {
                // This clears every peer's subscription, not just this one's.
                Subs.Clear();
                return;
            }

            // Peers without a subscription get only what the game chose for them.
            if (!Subs.TryGetValue(peer.m_peer.m_uid, out Sub sub)) return;

            // Expired -> drop. Once the client stops renewing we stop feeding.
            // Expired subscriptions are removed lazily, when that peer's sync list is next built.
            if (Time.realtimeSinceStartup > sub.Expires)
            {
                // chebyshev, mirroring the square FindSector covers - when the client's own active area already covers the stone's sector, the game sends it anyway
                // Expiry is only checked here, when this peer's sync list is built.
                Subs.Remove(peer.m_peer.m_uid);
                return;
            }

            Vector2s anchorZone = ZoneSystem.GetZone(sub.Pos);
            Vector2s playerZone = ZoneSystem.GetZone(peer.m_peer.GetRefPos());
            // Taking Ring from ActiveArea means the whole site ring already lies inside the
            // peer's own area. With ActiveArea 2 and Ring 1, an anchor up to 1 zone away on
            // both axes is left to vanilla.
            int baseRange = ZoneCompat.ActiveArea - ZoneAnchor.Ring;

            // Only feed when this peer's own zone does not already cover the site
            // (otherwise the vanilla query already returns it and we add nothing).
            if (Mathf.Abs(anchorZone.x - playerZone.x) <= baseRange
                && Mathf.Abs(anchorZone.y - playerZone.y) <= baseRange)
            {
                return;
            }

            // Generate at most one missing zone of the site per call before querying.
            // The scan stops both loops at the first SpawnZone that succeeds, so at most one
            // missing zone is spawned as a ghost per sync-list build. Spawns that fail let the
            // scan go on.
            for (int dy = anchorZone.y - ZoneAnchor.Ring; dy <= anchorZone.y + ZoneAnchor.Ring; dy++)
            {
                bool spawned = false;
                for (int dx = anchorZone.x - ZoneAnchor.Ring; dx <= anchorZone.x + ZoneAnchor.Ring; dx++)
                {
                    Vector2s z = new Vector2s(dx, dy);
                    if (!ZoneSystem.instance.IsZoneGenerated(z) && ZoneSystem.instance.SpawnZone(z, ZoneSystem.SpawnMode.Ghost, out _))
                    {
                        spawned = true;
                        break;
                    }
                }
                if (spawned) break;
            }

            // Query the anchored region, then feed each candidate through the game's
            // own authorization.
            TempSectorZdos.Clear();
            ZoneCompat.FindSector(anchorZone, ZoneAnchor.Ring, ZoneCompat.ActiveDistantArea, TempSectorZdos);

            foreach (ZDO zdo in TempSectorZdos)
            {
                // Only the ZDOs the peer's ShouldSend accepts are appended to the game's list.
                if (peer.ShouldSend(zdo)) toSync.Add(zdo);
            }
        }
        catch (Exception e)
        {
            // Do not let a malformed subscription poison the sync list: drop all
            // subscriptions; clients re-subscribe on their next renewal.
            // On any error, every client's subscription is dropped until that client renews.
            Subs.Clear();
            Plugin.Log.LogError("AwayFromHome: feeding subscribed sectors into a sync list failed (non-fatal, subscriptions dropped). Reason: " + e);
        }
    }
}
