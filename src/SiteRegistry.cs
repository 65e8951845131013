/*
 * Keeps a server-side list of Keeper Stone records and publishes it to clients as one Base64
 * string in a synced value. A periodic coroutine rebuilds the list, and callers can also ask for a
 * forced scan. Clients decode that string lazily and cache the result until the string changes.
 * Removal, leash and rescan requests travel as routed RPCs, which the server checks against the
 * connection they actually arrived on; a Harmony patch on routed-RPC dispatch records that
 * connection in shared state. OnZNetStart must run after the routed-RPC instance exists, since it
 * registers every handler here.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using ServerSync;
using UnityEngine;

namespace AwayFromHome;

/// <summary>
/// The server's index of every standing Keeper Stone, published to clients over a synced value.
/// </summary>
public static partial class SiteRegistry
{

    /// <summary>
    /// The server's list, refilled in place after each completed scan and returned directly by
    /// GetAllKnownSites on the server.
    /// </summary>
    // Server-side live list. Clients decode the synced blob instead.
    private static readonly List<SiteRecord> ServerSites = new();

    /// <summary>
    /// Leading byte of every encoded index; Decode rejects any other value, so a change to the
    /// record layout in Encode and Decode goes with a new value here.
    /// </summary>
    // The blob carries a version; bumping it rejects blobs of a different format.
    private const byte FormatVersion = 3;
    private const string SetLeashRpc = "AwayFromHome_SetLeash";
    private const string ReplyRpc = "AwayFromHome_SiteReply";

    /// <summary>
    /// The same instance is refilled in place on each decode, so a list a client caller holds
    /// changes under it when a new payload arrives.
    /// Client cache: _decoded holds the records decoded from the blob text kept in
    /// _decodedFrom.
    /// </summary>
    private static readonly List<SiteRecord> _decoded = new();
    /// <summary>
    /// Set while Rescan runs so periodic and forced scans never overlap; each exit path of Rescan
    /// clears it.
    /// True while a Rescan pass is running, which can span many frames.
    /// </summary>
    private static bool _scanning;

    // Forced rescans, requested when a stone has just been placed or removed. The minimum gap
    // keeps repeated requests from turning into a scan each.
    private const string RescanRpc = "AwayFromHome_RequestRescan";
    private const float ForcedScanFloorSeconds = 10f;
    /// <summary>
    /// Starts far in the past so the first forced scan is not throttled.
    /// </summary>
    private static float _lastForcedScanAt = -1000f;
    /// <summary>
    /// True while a RescanSoon coroutine is alive; _rescanAgain records a request that arrived
    /// during it.
    /// </summary>
    private static bool _rescanPending;
    private static bool _rescanAgain;

    /// <summary>How many forced scans have actually run on the server - evidence for the logs.</summary>
    internal static int ForcedScans;

    // The connection the routed RPC currently being dispatched arrived on.
    private static ZRpc _arrivedOn;

    /// <summary>
    /// Records which connection each routed RPC arrives on, so the handlers can compare the
    /// sender it claims against the peer it actually came from.
    /// </summary>
    [HarmonyPatch(typeof(ZRoutedRpc), "RPC_RoutedRPC")]
    public static class RoutedRpcArrival
    {
        /// <summary>
        /// Stored before vanilla dispatches the routed call, so the handler reads it during that
        /// dispatch.
        /// </summary>
        [HarmonyPrefix]
        private static void Prefix(ZRpc rpc) => _arrivedOn = rpc;

        /// <summary>
        /// Runs even when dispatch throws, clearing the connection so a later call made outside a
        /// routed dispatch is not attributed to it; returning the exception unchanged lets it
        /// propagate as before.
        /// </summary>
        [HarmonyFinalizer]
        private static Exception Finalizer(Exception __exception)
        {
            _arrivedOn = null;
            return __exception;
        }
    }

    /// <summary>Result of the last routed request.</summary>
    public static string LastReply { get; private set; } = "";
    /// <summary>Fires on the requesting client when the server answers a request.</summary>
    /// <summary>The last admin reply : true on success, with the message for the log / a toast.</summary>
    public static event Action OnReply;

    public static void Init()
    {
        Plugin.Log.LogDebug($"AwayFromHome: site index registered ({SyncedSites.Identifier}).");
    }

    public static void OnZNetStart()
    {
        // Forces a fresh decode on the next read after a new network session, even if the synced
        // string is unchanged.
        // Reset per session so the first read decodes afresh even if the blob text is
        // unchanged.
        _decodedFrom = null;
        // The server's list from an earlier world in this process is dropped the same way, so the
        // keeper does not hold that world's sites before the first scan of this one.
        ServerSites.Clear();
        // A pass cut off when the last world's shutdown stopped the scan loop never cleared its flag.
        _scanning = false;
        // Register only once the routed RPC system exists.
        if (ZRoutedRpc.instance == null) return;
        // The type parameters must match the argument order of the matching InvokeRoutedRPC calls
        // below.
        // Registered on server and clients alike; each handler checks its own role.
        ZRoutedRpc.instance.Register<ZDOID>(AdminRemoveRpc, RPC_AdminRemove);
        ZRoutedRpc.instance.Register<ZDOID, int, float, float, float>(SetLeashRpc, RPC_SetLeash);
        ZRoutedRpc.instance.Register<bool, string>(ReplyRpc, RPC_Reply);
        ZRoutedRpc.instance.Register(RescanRpc, RPC_RequestRescan);
    }

    /// <summary>Your own Keeper Stones.</summary>
    /// <summary>The Keeper Stones whose PlayerID matches the local character.</summary>
    public static IReadOnlyList<SiteRecord> GetMySites()
    {
        var me = LocalOwnerId;
        // With no local player the id is 0; returning early avoids matching stones whose creator
        // field is 0.
        // A fresh list each call, empty before the world is entered.
        if (me == 0) return new List<SiteRecord>();
        return GetAllKnownSites().Where(s => s.OwnerId == me).ToList();
    }

    // ----- server-side scanning -------------------------------------------------------------------

    /// <summary>
    /// Long-running periodic scan. Every <see cref="Configuration.scanIntervalSeconds"/> seconds it
    /// re-finds all Keeper Stones and republishes the index when the roster changed.
    /// Server coroutine: periodically re-discovers Keeper Stones by prefab name, so
    /// stones are always known, whichever path placed them.
    /// </summary>
    public static IEnumerator ScanLoop()
    {
        while (true)
        {
            var active = ZNet.instance != null && ZNet.instance.IsServer() && ZDOMan.instance != null;
            if (!active)
            {
                // Until this process is an active server with a ZDO manager, the loop only polls
                // every 5 seconds.
                // Polls every 5 seconds until this process is the server and has a ZDOMan.
                yield return new WaitForSeconds(5f);
                continue;
            }

            // Unity runs the nested enumerator to completion before the loop continues.
            // Unity runs the nested enumerator to completion before the wait below starts.
            yield return Rescan();

            // The interval has a floor of 5 seconds: a configured 2 still waits 5.
            // Floored at 5 seconds, so a configured 2 still waits 5.
            var interval = Mathf.Max(5f, Configuration.scanIntervalSeconds.Value);
            yield return new WaitForSeconds(interval);
        }
    }

    private static void Publish()
    {
        try
        {
            // On failure the synced value keeps its previous string.
            // Assigning Value is what sends the new blob to clients.
            SyncedSites.Value = Encode(ServerSites);
        }
        catch (Exception e)
        {
            Plugin.Log.LogError($"AwayFromHome: publishing the site index failed (non-fatal, clients keep the previous list). Reason: {e}");
        }
    }

    /// <summary>
    /// Ask for a fresh scan, now.
    ///
    /// CLIENT: routed to the server, which owns the index.
    /// SERVER: coalesced, and throttled to one forced scan per <see cref="ForcedScanFloorSeconds"/>.
    /// </summary>
    public static void RequestImmediateRescan()
    {
        if (ZNet.instance == null || Plugin.Instance == null) return;

        if (ZNet.instance.IsServer())
        {
            QueueRescan();
            return;
        }

        // On a client the request is fire-and-forget; the server sends no reply for rescans.
        try { ZRoutedRpc.instance?.InvokeRoutedRPC(RescanRpc); }
        catch (Exception e)
        {
            Plugin.Log.LogError($"AwayFromHome: asking the server for a site rescan failed (non-fatal). Reason: {e}");
        }
    }

    private static void RPC_RequestRescan(long sender)
    {
        // Only honoured from a ready peer with a character, arriving on its own connection.
        var peer = ArrivedPeer();
        // A call with no recorded connection is ignored, and the claimed sender must equal that
        // peer's uid.
        if (peer == null || peer.m_uid != sender || !peer.IsReady() || peer.m_characterID.IsNone()) return;

        QueueRescan();
    }

    // Coalesced: a request that lands while a forced scan is pending is not lost - it is asked
    // for again once that pass ends.
    private static void QueueRescan()
    {
        if (ZNet.instance == null || !ZNet.instance.IsServer() || Plugin.Instance == null) return;

        // Example: three requests in one second start one coroutine; the second and third only set
        // _rescanAgain, which adds one more pass after the first.
        if (_rescanPending) { _rescanAgain = true; return; }
        _rescanPending = true;
        Plugin.Instance.StartCoroutine(RescanSoon());
    }

    private static IEnumerator RescanSoon()
    {
        try
        {
            do
            {
                _rescanAgain = false;
                // Clearing the flag before the wait means any request arriving from here on causes
                // another pass after this one.
                yield return new WaitForSeconds(2f);
                // Throttle on real time.
                while (Time.realtimeSinceStartup < _lastForcedScanAt + ForcedScanFloorSeconds)
                    yield return new WaitForSeconds(0.5f);

                while (_scanning) yield return null;
                // The stamp is taken once any running periodic scan has finished, since Rescan
                // would otherwise return at once. Example: the last forced scan started at 100s of
                // real time and a request comes at 104; after the 2-second wait (106) the pass
                // polls every 0.5s until 110, then runs.
                _lastForcedScanAt = Time.realtimeSinceStartup;
                ForcedScans++;
                yield return Rescan();
            } while (_rescanAgain);
        }
        finally { _rescanPending = false; }
    }

    // ----- routed admin requests (client -> server) -----------------------------------------------

    /// <summary>The peer the request currently being dispatched arrived on, if any - see RoutedRpcArrival.</summary>
    private static ZNetPeer ArrivedPeer()
    {
        // Null outside a routed dispatch, or when no peer matches the connection.
        if (_arrivedOn == null || ZNet.instance == null) return null;
        return ZNet.instance.GetPeer(_arrivedOn);
    }

    /// <summary>
    /// True when the request names a different player than the one on the connection it arrived on.
    /// </summary>
    private static bool ForgedSender(long sender)
    {
        // With no recorded connection the request passes; a sender that differs from the peer's
        // uid, or a connection with no known peer, drops it.
        if (_arrivedOn == null) return false;
        var peer = ArrivedPeer();
        if (peer != null && peer.m_uid == sender) return false;

        Plugin.Log.LogWarning($"AwayFromHome: dropped a request that claimed sender {sender} but came in on {(peer != null ? $"peer {peer.m_uid}" : "an unknown connection")}.");
        return true;
    }

    private static void RPC_AdminRemove(long sender, ZDOID id)
    {
        if (ZNet.instance == null || !ZNet.instance.IsServer()) return;
        if (ForgedSender(sender)) return;
        try
        {
            // Admin rights are checked before the stone is looked up, so a non-admin learns
            // nothing about whether the stone exists.
            if (!IsAuthorizedAdmin(sender))
            {
                Plugin.Log.LogWarning($"AwayFromHome: refused an admin site-removal from a non-admin sender ({sender}).");
                Reply(sender, false, "You are not an admin on this server.");
                return;
            }

            var stone = ZDOMan.instance?.GetZDO(id);
            if (stone == null)
            {
                Reply(sender, false, "That Keeper Stone is already gone.");
                return;
            }

            // A stone with any stored items is refused, so its contents are never destroyed with
            // it.
            var stored = KeeperStore.StoredItemCount(stone);
            if (stored > 0)
            {
                Reply(sender, false, $"That Keeper Stone still holds {stored} item(s) - empty it first, or knock it down in the world so the contents drop.");
                return;
            }

            // Claim ownership before destroying, so the removal is definitive.
            stone.SetOwner(ZDOMan.GetSessionID());
            ZDOMan.instance.DestroyZDO(stone);
            Reply(sender, true, "Keeper Stone removed.");
            // On the server this queues a forced scan directly rather than sending an RPC.
            RequestImmediateRescan();
        }
        catch (Exception e)
        {
            Plugin.Log.LogError($"AwayFromHome: {nameof(RPC_AdminRemove)} failed (non-fatal). Reason: {e}");
            Reply(sender, false, "Server error removing the stone.");
        }
    }

    /// <summary>
    /// Ask the server to change a Keeper Stone's leash - its shape, size and orientation.
    ///
    /// Authorised for the stone's creator and for server admins; everyone else's request is refused
    /// with a reason.
    /// </summary>
    /// <summary>Set a Keeper Stone's protection-leash shape on the SERVER, which is the
    /// authoritative store for these ZDO keys.</summary>
    public static void RequestSetLeash(ZDOID id, int shape, float halfX, float halfZ, float yaw)
    {
        try { ZRoutedRpc.instance?.InvokeRoutedRPC(SetLeashRpc, id, shape, halfX, halfZ, yaw); }
        catch (Exception e) { Plugin.Log.LogError($"AwayFromHome: requesting a leash change failed (non-fatal). Reason: {e}"); }
    }

    private static void RPC_SetLeash(long sender, ZDOID id, int shape, float halfX, float halfZ, float yaw)
    {
        if (ZNet.instance == null || !ZNet.instance.IsServer()) return;
        if (ForgedSender(sender)) return;
        try
        {
            var stone = ZDOMan.instance?.GetZDO(id);
            if (stone == null)
            {
                Reply(sender, false, "That Keeper Stone is gone.");
                return;
            }

            // Either admin rights or being the stone's creator is enough.
            if (!IsAuthorizedAdmin(sender) && !IsSenderTheCreator(sender, stone))
            {
                Reply(sender, false, "That Keeper Stone is not yours.");
                return;
            }

            // Clamp here, where the value arrives from the wire.
            var maxLeash = Configuration.maxLeashMeters.Value;

            // Any value other than Square or Rectangle becomes Circle; for example, 7 is treated
            // as Circle.
            var kind = (PenShape)shape;
            if (kind != PenShape.Square && kind != PenShape.Rectangle)
                kind = PenShape.Circle;

            // Example with a limit of 30: 45 becomes 30 and -5 becomes 0.
            var x = Mathf.Clamp(halfX, 0f, maxLeash);
            // Only a Rectangle has a separate second semi-axis.
            var z = kind == PenShape.Rectangle ? Mathf.Clamp(halfZ, 0f, maxLeash) : x;
            // A Circle stores 0; other shapes are wrapped into [0, 180), so 200 becomes 20 and -30
            // becomes 150.
            var degrees = kind == PenShape.Circle ? 0f : Mathf.Repeat(yaw, 180f);

            // The server takes ownership of the stone before writing the four values.
            stone.SetOwner(ZDOMan.GetSessionID());
            stone.Set(LivestockPin.LeashKey, x);
            stone.Set(LivestockPin.ShapeKey, (int)kind);
            // Always written, so every reader sees the same shape.
            stone.Set(LivestockPin.DepthKey, z);
            stone.Set(LivestockPin.YawKey, degrees);

            // Built from the clamped values, so the reply describes what was actually stored.
            var outcome = new PenArea(kind, stone.GetPosition(), x, z, degrees);
            Reply(sender, true, outcome.IsNone
                ? "Leash removed from that Keeper Stone."
                : "Leash set to a " + outcome.Describe() + ".");
        }
        catch (Exception e)
        {
            Plugin.Log.LogError($"AwayFromHome: {nameof(RPC_SetLeash)} failed (non-fatal). Reason: {e}");
            Reply(sender, false, "Server error setting the leash.");
        }
    }

    // ----- reply (server -> client) ---------------------------------------------------------------

    // The server's reply to an admin RPC, consumed by whoever has the confirm open.
    private static void RPC_Reply(long sender, bool ok, string message)
    {
        // Accept a reply only from the server (or self on a listen server) - otherwise any remote
        // player could forge one.
        // Replies from any sender other than the server are ignored.
        if (!IsFromServer(sender)) return;
        // Both fields are set before listeners run, so OnReply handlers read this reply.
        LastReplyOk = ok;
        // Null is stored as an empty string so readers never see null.
        LastReply = AFHText.FromWire(message ?? "");
        try { OnReply?.Invoke(); }
        catch (Exception e) { Plugin.Log.LogError($"AwayFromHome: a site-reply listener threw (non-fatal). Reason: {e}"); }
    }

    /// <summary>
    /// True when the packet came from the server. On a server that means it came from this process;
    /// on a client it must come from the server peer.
    /// </summary>
    private static bool IsFromServer(long sender)
    {
        if (ZNet.instance == null) return false;
        // On the server, only its own session id counts as the server.
        if (ZNet.instance.IsServer()) return IsSelf(sender);
        var serverPeer = ZNet.instance.GetServerPeer();
        return serverPeer != null && sender == serverPeer.m_uid;
    }

    /// <summary>
    /// True if the sender is this process (the listen-server host), or the sender's host name is
    /// in the server admin list.
    /// </summary>
    public static bool IsAuthorizedAdmin(long sender)
    {
        // This process itself always counts as admin.
        // The local session is always treated as admin.
        if (IsSelf(sender)) return true;
        var peer = ZNet.instance.GetPeer(sender);
        var host = peer?.m_socket != null ? peer.m_socket.GetHostName() : "";
        // A missing peer or socket gives an empty host name, which is refused.
        // Admin status is looked up by the peer's socket host name. Without a peer or socket
        // the name is empty and the answer is false.
        return !string.IsNullOrEmpty(host) && ZNet.instance.IsAdmin(host);
    }

    // ----- encoding -------------------------------------------------------------------------------

    // ---- binary codec (version-prefixed ZPackage, base64-wrapped for the CustomSyncedValue)
    private static string Encode(List<SiteRecord> sites)
    {
        // Layout: version byte, record count, then for each record its ZDOID, owner id, owner name
        // and position, in that order.
        var pkg = new ZPackage();
        // The version byte comes first, then the count, then each record's fields in this
        // exact order. Decode reads them back in the same order, so changing either side needs
        // a new FormatVersion.
        pkg.Write(FormatVersion);
        pkg.Write(sites.Count);
        foreach (var s in sites)
        {
            pkg.Write(s.Id);
            pkg.Write(s.OwnerId);
            pkg.Write(s.OwnerName ?? "");
            pkg.Write(s.Pos);
        }

        return pkg.GetBase64();
    }

    private static void Decode(string blob, List<SiteRecord> into)
    {
        into.Clear();
        // An empty blob, the synced default, decodes to no sites.
        if (string.IsNullOrEmpty(blob)) return;

        // Fields are read in exactly the order Encode wrote them; any difference would misread
        // every following record.
        var pkg = new ZPackage(blob);
        var version = pkg.ReadByte();
        // On a version mismatch the list stays empty.
        // A different format yields an empty list, with a warning each time a new blob
        // arrives.
        if (version != FormatVersion)
        {
            Plugin.Log.LogWarning($"AwayFromHome: site index format {version} is not the expected {FormatVersion} - the server is running a different version of the mod.");
            return;
        }

        var count = pkg.ReadInt();
        for (var i = 0; i < count; i++)
        {
            into.Add(new SiteRecord
            {
                Id = pkg.ReadZDOID(),
                OwnerId = pkg.ReadLong(),
                OwnerName = pkg.ReadString(),
                Pos = pkg.ReadVector3(),
            });
        }
    }
}
