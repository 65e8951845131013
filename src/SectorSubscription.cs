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
public static partial class SectorSubscription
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

}
