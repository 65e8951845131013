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

[HarmonyPatch]
public static class SectorSubscription
{
    public const string RpcName = "AwayFromHome_AnchorSectors";
    /// <summary>
    /// A 15 s life against a 5 s renew means a subscription survives two missed renewals.
    /// </summary>
    private const float SubscriptionSeconds = 15f;
    public const float RenewSeconds = 5f;

    private sealed class Sub
    {
        public Vector3 Pos;
        public float Expires;
    }

    /// <summary>
    /// The key is the RPC sender id, which the postfix later matches against the peer's m_uid.
    /// </summary>
    private static readonly Dictionary<long, Sub> Subs = new();

    private static readonly List<ZDO> TempSectorZdos = new();

    public static void OnZNetStart()
    {
        Subs.Clear();

        if (ZRoutedRpc.instance is null) return;

        // Registered on every instance, but the handler acts only on the server.
        ZRoutedRpc.instance.Register<Vector3>(RpcName, RPC_AnchorSectors);
    }

    public static void Renew(Vector3 pos)
    {
        try
        {
            ZRoutedRpc.instance?.InvokeRoutedRPC(RpcName, pos);
        }
        catch (Exception ex)
        {
            Plugin.Log.LogError($"AwayFromHome: renewing the sector subscription failed (non-fatal). Reason: {ex}");
        }
    }

    // a zero position tells the server to drop this client's subscription
    public static void Release() => Renew(Vector3.zero);

    private static void RPC_AnchorSectors(long sender, Vector3 pos)
    {
        try
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer()) return;

            // Because zero is the release signal, a stone at exactly the world origin can never
            // subscribe.
            if (pos == Vector3.zero)
            {
                Subs.Remove(sender);
                return;
            }

            // the subscription is what makes the sector's ZDOs go over the wire, so it's the allowRemoteSites gate's other half
            if (!Configuration.allowRemoteSites.Value)
            {
                Subs.Remove(sender);
                return;
            }

            // non-finite positions are ignored: NaN fails every comparison, and neither NaN nor Infinity maps to a real zone
            if (float.IsNaN(pos.x) || float.IsNaN(pos.y) || float.IsNaN(pos.z)
                || float.IsInfinity(pos.x) || float.IsInfinity(pos.y) || float.IsInfinity(pos.z)) return;

            // A renewal replaces the stored position and restarts the 15 s life.
            Subs[sender] = new Sub { Pos = pos, Expires = Time.realtimeSinceStartup + SubscriptionSeconds };
        }
        catch (Exception ex)
        {
            Plugin.Log.LogError($"AwayFromHome: {nameof(RPC_AnchorSectors)} failed (non-fatal). Reason: {ex}");
        }
    }

    // appends to the list the game built for the peer rather than replacing it
    [HarmonyPatch(typeof(ZDOMan), nameof(ZDOMan.CreateSyncList))]
    [HarmonyPostfix]
    private static void ZDOMan_CreateSyncList_Postfix(ZDOMan __instance, ZDOMan.ZDOPeer peer, List<ZDO> toSync)
    {
        if (Subs.Count == 0) return;

        try
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer()) return;

            // the same "Keeper Stones live in remote areas" door the rejection and the expiry closed has to close here too - otherwise subscriptions made while it
            // was open keep their sectors synced for the rest of their up-to-15s life
            if (!Configuration.allowRemoteSites.Value) { Subs.Clear(); return; }

            // Peers without a subscription get only what the game chose for them.
            if (!Subs.TryGetValue(peer.m_peer.m_uid, out Sub sub)) return;

            // Expired subscriptions are removed lazily, when that peer's sync list is next built.
            if (Time.realtimeSinceStartup > sub.Expires)
            {
                Subs.Remove(peer.m_peer.m_uid);
                return;
            }

            Vector2s stoneZone = ZoneSystem.GetZone(sub.Pos);
            Vector2s clientZone = ZoneSystem.GetZone(peer.m_peer.GetRefPos());

            // chebyshev, mirroring the square FindSector covers - when the client's own active area already covers the stone's sector, the game sends it anyway
            int distanceToClientCenter =
                ZoneCompat.ActiveArea + ZoneAnchor.Ring;

            if (Mathf.Abs(stoneZone.x - clientZone.x) <= distanceToClientCenter && Mathf.Abs(stoneZone.y - clientZone.y) <= distanceToClientCenter)
            {
                return;
            }

            // The scan stops both loops at the first SpawnZone that succeeds, so at most one
            // missing zone is spawned as a ghost per sync-list build. Spawns that fail let the
            // scan go on.
            for (int j = stoneZone.y - ZoneAnchor.Ring; j <= stoneZone.y + ZoneAnchor.Ring; j++)
            {
                bool handledCeiling = false;
                for (int i = stoneZone.x - ZoneAnchor.Ring; i <= stoneZone.x + ZoneAnchor.Ring; i++)
                {
                    Vector2s n = new(i, j);

                    if (ZoneSystem.instance.IsZoneGenerated(n))
                    {
                        continue;
                    }

                    if (ZoneSystem.instance.SpawnZone(n, ZoneSystem.SpawnMode.Ghost, out _))
                    {
                        handledCeiling = true;
                        break;
                    }
                }

                if (handledCeiling)
                    break;
            }

            TempSectorZdos.Clear();
            ZoneCompat.FindSector(stoneZone, ZoneAnchor.Ring, ZoneCompat.ActiveDistantArea, TempSectorZdos);

            for (int i = 0; i < TempSectorZdos.Count; i++)
            {
                ZDO zdo = TempSectorZdos[i];
                // Only the ZDOs the peer's ShouldSend accepts are appended to the game's list.
                if (peer.ShouldSend(zdo))
                {
                    toSync.Add(zdo);
                }
            }
        }
        catch (Exception ex)
        {
            // On any error, every client's subscription is dropped until that client renews.
            Subs.Clear();
            Plugin.Log.LogError($"AwayFromHome: feeding subscribed sectors into a sync list failed (non-fatal, subscriptions dropped). Reason: {ex}");
        }
    }
}
