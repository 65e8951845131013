using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace AwayFromHome
{
    /// <summary>One Keeper Stone the server has found standing in the world.</summary>
    public sealed class SiteRecord
    {
        /// <summary>
        /// Id, owner and position are copied from the stone's ZDO at scan time. OwnerId is the
        /// creator id, 0 when the stone has none.
        /// </summary>
        public ZDOID Id;
        public long OwnerId;
        public string OwnerName;
        public Vector3 Pos;

        /// <summary>Where the stone stands, for a log line or an admin list.</summary>
        public string Label => $"({Pos.x:0}, {Pos.z:0})";
    }

    /// <summary>
    /// The server's authoritative list of standing Keeper Stones, published to clients so
    /// everyone can answer "is there a Keeper Stone near here?" without scanning.
    ///
    /// Published as a string value over ServerSync.
    /// </summary>
    public static class SiteRegistry
    {
        // The blob carries a version; bumping it rejects blobs of a different format.
        private const byte FormatVersion = 3;
        /// <summary>
        /// Each RPC name is registered on every side and must match exactly between server and
        /// clients.
        /// </summary>
        private const string AdminRemoveRpc = "AwayFromHome_AdminRemoveSite";
        private const string SetLeashRpc = "AwayFromHome_SetLeash";
        private const string ReplyRpc = "AwayFromHome_SiteReply";

        /// <summary>The last admin reply : true on success, with the message for the log / a toast.</summary>
        public static event Action OnReply;
        /// <summary>
        /// These are set before OnReply fires, so listeners read the reply from these properties.
        /// </summary>
        public static bool LastReplyOk { get; private set; }
        public static string LastReply { get; private set; } = "";

        /// <summary>
        /// The server writes this value and ServerSync carries it to clients; the empty default
        /// decodes to an empty list.
        /// </summary>
        public static readonly ServerSync.CustomSyncedValue<string> SyncedSites =
            new ServerSync.CustomSyncedValue<string>(Configuration.configSync, "afh_sites", "");

        // Server-side live list. Clients decode the synced blob instead.
        private static readonly List<SiteRecord> ServerSites = new List<SiteRecord>();
        /// <summary>
        /// Client cache: _decoded holds the records decoded from the blob text kept in
        /// _decodedFrom.
        /// </summary>
        private static readonly List<SiteRecord> _decoded = new List<SiteRecord>();
        /// <summary>
        /// The blob is read through ?? "", so it is never null; a null here therefore forces a
        /// decode on the next read.
        /// </summary>
        private static string _decodedFrom;
        /// <summary>
        /// True while a Rescan pass is running, which can span many frames.
        /// </summary>
        private static bool _scanning;

        public static void Init()
        {
            Plugin.Log.LogDebug("AwayFromHome: site index registered (" + SyncedSites.Identifier + ").");
        }

        public static void OnZNetStart()
        {
            // Reset per session so the first read decodes afresh even if the blob text is
            // unchanged.
            _decodedFrom = null;
            // Register only once the routed RPC system exists.
            if (ZRoutedRpc.instance == null) return;
            // Registered on server and clients alike; each handler checks its own role.
            ZRoutedRpc.instance.Register<ZDOID>(AdminRemoveRpc, RPC_AdminRemove);
            ZRoutedRpc.instance.Register<ZDOID, int, float, float, float>(SetLeashRpc, RPC_SetLeash);
            ZRoutedRpc.instance.Register<bool, string>(ReplyRpc, RPC_Reply);
        }

        /// <summary>Every Keeper Stone the server knows of, from whichever side we are.</summary>
        public static IReadOnlyList<SiteRecord> GetAllKnownSites()
        {
            // The server returns its live list. A rescan refills that same instance, so callers
            // see each pass without fetching again.
            if (ZNet.instance != null && ZNet.instance.IsServer()) return ServerSites;

            string blob = SyncedSites.Value ?? "";
            // Decoding happens once per distinct blob; repeated reads cost only a string
            // comparison.
            if (blob != _decodedFrom)
            {
                try
                {
                    Decode(blob, _decoded);
                }
                catch (Exception e)
                {
                    _decoded.Clear();
                    Plugin.Log.LogError("AwayFromHome: site index could not be read, list will be empty until the next server publish. Reason: " + e);
                }
                // Recorded even after a failed decode, so a bad blob is not parsed again on every
                // call.
                _decodedFrom = blob;
            }
            // Shared instance: the next decode clears and refills it.
            return _decoded;
        }

        /// <summary>PlayerID of the local character, 0 when the world is not entered.</summary>
        public static long LocalOwnerId =>
            (Player.m_localPlayer != null) ? Player.m_localPlayer.GetPlayerID() : 0L;

        /// <summary>The Keeper Stones whose PlayerID matches the local character.</summary>
        public static IReadOnlyList<SiteRecord> GetMySites()
        {
            long me = LocalOwnerId;
            // A fresh list each call, empty before the world is entered.
            if (me == 0L) return new List<SiteRecord>();
            return GetAllKnownSites().Where(s => s.OwnerId == me).ToList();
        }

        /// <summary>
        /// Server coroutine: periodically re-discovers Keeper Stones by prefab name, so
        /// stones are always known, whichever path placed them.
        /// </summary>
        public static IEnumerator ScanLoop()
        {
            while (true)
            {
                if (ZNet.instance == null || !ZNet.instance.IsServer() || ZDOMan.instance == null)
                {
                    // Polls every 5 seconds until this process is the server and has a ZDOMan.
                    yield return new WaitForSeconds(5f);
                    continue;
                }

                // Unity runs the nested enumerator to completion before the wait below starts.
                yield return Rescan();
                // Floored at 5 seconds, so a configured 2 still waits 5.
                yield return new WaitForSeconds(Mathf.Max(5f, Configuration.scanIntervalSeconds.Value));
            }
        }

        private static IEnumerator Rescan()
        {
            // Re-entrancy guard: a pass can span many frames, and a rescan can be requested
            // while one is still in flight.
            if (_scanning) yield break;
            // Every exit below clears the flag again: failure, guard or completion. If any exit
            // missed the reset, every later pass would return at once.
            _scanning = true;

            var zdos = new List<ZDO>();
            int index = 0;
            bool done = false;

            // Amortised: GetAllZDOsWithPrefabIterative bounds the work per call and resumes
            // from `index`, so the scan is spread across frames. It returns true once every
            // sector has been scanned.
            int guard = 0;
            while (!done)
            {
                try
                {
                    done = ZDOMan.instance.GetAllZDOsWithPrefabIterative("AFH_KeeperStone", zdos, ref index);
                }
                catch (Exception e)
                {
                    Plugin.Log.LogError("AwayFromHome: scanning for Keeper Stones failed (non-fatal, keeping the previous list). Reason: " + e);
                    _scanning = false;
                    yield break;
                }

                // The guard is a hard backstop against the scan ever wedging.
                if (++guard > 10000)
                {
                    // Calls after the first are one frame apart, so 10000 calls is at least 10000
                    // frames, about 2.8 minutes at 60 fps.
                    Plugin.Log.LogError("AwayFromHome: Keeper Stone scan did not terminate - abandoning this pass.");
                    _scanning = false;
                    yield break;
                }
                if (!done) yield return null;
            }

            var fresh = new List<SiteRecord>(zdos.Count);
            foreach (ZDO z in zdos)
            {
                // Null entries are skipped and do not appear in the index.
                if (z == null) continue;
                fresh.Add(new SiteRecord
                {
                    Id = z.m_uid,
                    OwnerId = z.GetLong(ZDOVars.s_creator, 0L),
                    OwnerName = z.GetString(ZDOVars.s_creatorName, ""),
                    Pos = z.GetPosition(),
                });
            }

            // Only the id sequence decides. A different count or order republishes, while an
            // owner-name or position change under the same ids does not.
            bool changed = fresh.Count != ServerSites.Count
                || !fresh.Select(s => s.Id).SequenceEqual(ServerSites.Select(s => s.Id));

            // The server list is refreshed whether or not the index is republished.
            ServerSites.Clear();
            ServerSites.AddRange(fresh);

            // Publish only on CHANGE. This ticks every few seconds forever; re-publishing an
            // identical index would re-upload the blob to every client each interval.
            if (changed)
            {
                Publish();
                if (Configuration.verboseLogging.Value)
                    Plugin.Log.LogInfo($"AwayFromHome: {ServerSites.Count} Keeper Stone(s) standing.");
            }
            _scanning = false;
        }

        private static void Publish()
        {
            try
            {
                // Assigning Value is what sends the new blob to clients.
                SyncedSites.Value = Encode(ServerSites);
            }
            catch (Exception e)
            {
                Plugin.Log.LogError("AwayFromHome: publishing the site index failed (non-fatal, clients keep the previous list). Reason: " + e);
            }
        }

        public static void RequestImmediateRescan()
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer()) return;
            if (Plugin.Instance == null) return;
            // If a pass is already running, this new Rescan exits at once, so the request is
            // dropped rather than queued.
            Plugin.Instance.StartCoroutine(Rescan());
        }

        /// <summary>Admin: ask the server to retire a standing Keeper Stone by its ZDO id.</summary>
        public static void RequestAdminRemove(ZDOID id)
        {
            try
            {
                ZRoutedRpc.instance?.InvokeRoutedRPC(AdminRemoveRpc, new object[] { id });
            }
            catch (Exception e)
            {
                Plugin.Log.LogError("AwayFromHome: requesting an admin site removal failed (non-fatal). Reason: " + e);
            }
        }

        // Server: a client asked to retire a stone. Honoured only for an authorized admin.
        private static void RPC_AdminRemove(long sender, ZDOID id)
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer()) return;
            try
            {
                // Authorization is checked before the stone is even looked up.
                if (!IsAuthorizedAdmin(sender))
                {
                    Plugin.Log.LogWarning("AwayFromHome: refused an admin site-removal from a non-admin sender (" + sender + ").");
                    Reply(sender, false, "You are not an admin on this server.");
                    return;
                }
                ZDO zdo = ZDOMan.instance?.GetZDO(id);
                if (zdo == null) { Reply(sender, false, "That Keeper Stone is already gone."); return; }

                // Refuse to retire a stone that still holds items. Destroying it without
                // dropping them would lose those items for good.
                int stored = KeeperStore.StoredItemCount(zdo);
                // Any positive count blocks removal.
                if (stored > 0)
                {
                    Reply(sender, false, $"That Keeper Stone still holds {stored} item(s) - empty it first, or knock it down in the world so the contents drop.");
                    return;
                }

                // Take ownership first, then destroy.
                zdo.SetOwner(ZDOMan.GetSessionID());
                ZDOMan.instance.DestroyZDO(zdo);      // removes every synced instance of it
                // The reply goes out before the rescan, which then runs as its own coroutine.
                Reply(sender, true, "Keeper Stone removed.");
                // Drop it from the published index without waiting for the next timed scan.
                RequestImmediateRescan();
            }
            catch (Exception e)
            {
                Plugin.Log.LogError("AwayFromHome: " + nameof(RPC_AdminRemove) + " failed (non-fatal). Reason: " + e);
                Reply(sender, false, "Server error removing the stone.");
            }
        }

        /// <summary>Set a Keeper Stone's protection-leash shape on the SERVER, which is the
        /// authoritative store for these ZDO keys.</summary>
        public static void RequestSetLeash(ZDOID id, int shape, float halfX, float halfZ, float yaw)
        {
            try
            {
                ZRoutedRpc.instance?.InvokeRoutedRPC(SetLeashRpc, new object[] { id, shape, halfX, halfZ, yaw });
            }
            catch (Exception e)
            {
                Plugin.Log.LogError("AwayFromHome: requesting a leash change failed (non-fatal). Reason: " + e);
            }
        }

        // Server: apply a leash change to a Keeper Stone. The OWNER may set their own stone's
        // leash; an admin may set any stone's. Rewrite the ZDO keys and reply with the
        // effective shape/size.
        private static void RPC_SetLeash(long sender, ZDOID id, int shape, float halfX, float halfZ, float yaw)
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer()) return;
            try
            {
                ZDO zdo = ZDOMan.instance?.GetZDO(id);
                if (zdo == null) { Reply(sender, false, "That Keeper Stone is gone."); return; }
                // Either the creator or an admin may change the leash.
                if (!IsAuthorizedAdmin(sender) && !IsSenderTheCreator(sender, zdo))
                {
                    Reply(sender, false, "That Keeper Stone is not yours.");
                    return;
                }

                // Configured cap.
                float maxLeash = Configuration.maxLeashMeters.Value;

                var s = (PenShape)shape;
                // Any shape number other than Square or Rectangle becomes Circle, e.g. an
                // out-of-range 7.
                if (s != PenShape.Square && s != PenShape.Rectangle) s = PenShape.Circle;
                // All extents share one cap.
                float hx = Mathf.Clamp(halfX, 0f, maxLeash);
                // Only Rectangle keeps a separate Z extent; Square and Circle reuse the X one.
                // With a cap of 30, a halfX of 50 becomes 30 and a negative one becomes 0.
                float hz = s == PenShape.Rectangle ? Mathf.Clamp(halfZ, 0f, maxLeash) : hx;
                // Yaw is wrapped into [0, 180), so 200 becomes 20 and -30 becomes 150. A circle's
                // yaw is always 0.
                float yw = s == PenShape.Circle ? 0f : Mathf.Repeat(yaw, 180f);

                // Write as the server owner, then describe the value through PenArea so the
                // reply names what is actually enforced.
                zdo.SetOwner(ZDOMan.GetSessionID());
                // These keys carry the leash in the ZDO, and any reader must use the same names.
                zdo.Set("afh_leash", hx);
                zdo.Set("afh_leash_shape", (int)s);
                zdo.Set("afh_leash_z", hz);
                zdo.Set("afh_leash_yaw", yw);

                // Built from the clamped values, so the reply shows what was stored, not what was
                // asked for.
                var e = new PenArea(s, zdo.GetPosition(), hx, hz, yw);

                Reply(sender, true, e.IsNone
                    ? "Leash removed from that Keeper Stone."
                    : "Leash set to a " + e.Describe() + ".");
            }
            catch (Exception ex)
            {
                Plugin.Log.LogError("AwayFromHome: " + nameof(RPC_SetLeash) + " failed (non-fatal). Reason: " + ex);
                Reply(sender, false, "Server error setting the leash.");
            }
        }

        /// <summary>
        /// True when the sender is the player who created this Keeper Stone: the ZDO's
        /// creator id (s_creator) must equal the PlayerID of the sender's own character,
        /// read server-side.
        /// </summary>
        private static bool IsSenderTheCreator(long sender, ZDO stone)
        {
            long creator = stone.GetLong(ZDOVars.s_creator, 0L);
            // A stone with no recorded creator has no owner to match.
            if (creator == 0L) return false;
            ZNetPeer peer = ZNet.instance.GetPeer(sender);
            if (peer == null || peer.m_characterID.IsNone()) return false;
            ZDO charZdo = ZDOMan.instance?.GetZDO(peer.m_characterID);
            if (charZdo == null || !charZdo.IsValid()) return false;
            long senderPid = charZdo.GetLong(ZDOVars.s_playerID, 0L);
            // A zero id on either side never counts as a match.
            return senderPid != 0L && senderPid == creator;
        }
        // The server's reply to an admin RPC, consumed by whoever has the confirm open.
        private static void RPC_Reply(long sender, bool ok, string message)
        {
            // Replies from any sender other than the server are ignored.
            if (!IsFromServer(sender)) return;
            LastReplyOk = ok;
            // Null is stored as an empty string so readers never see null.
            LastReply = message ?? "";
            try { OnReply?.Invoke(); }
            catch (Exception e) { Plugin.Log.LogError("AwayFromHome: a site-reply listener threw (non-fatal). Reason: " + e); }
        }

        private static void Reply(long sender, bool ok, string message)
        {
            try
            {
                // Sent to the requesting peer only, not broadcast.
                ZRoutedRpc.instance?.InvokeRoutedRPC(sender, ReplyRpc, new object[] { ok, message });
            }
            catch (Exception e)
            {
                Plugin.Log.LogError("AwayFromHome: sending a site-reply failed (non-fatal). Reason: " + e);
            }
        }

        // Sender checks used by every privileged Keeper action; nothing here trusts a value
        // the client sent.
        private static bool IsSelf(long sender) => sender == ZDOMan.GetSessionID();

        private static bool IsFromServer(long sender)
        {
            if (ZNet.instance == null) return false;
            // On the server, only its own session id counts as the server.
            if (ZNet.instance.IsServer()) return IsSelf(sender);
            ZNetPeer server = ZNet.instance.GetServerPeer();
            return server != null && sender == server.m_uid;
        }

        public static bool IsAuthorizedAdmin(long sender)
        {
            // The local session is always treated as admin.
            if (IsSelf(sender)) return true;
            ZNetPeer peer = ZNet.instance.GetPeer(sender);
            string host = (peer != null && peer.m_socket != null) ? peer.m_socket.GetHostName() : "";
            // Admin status is looked up by the peer's socket host name. Without a peer or socket
            // the name is empty and the answer is false.
            return !string.IsNullOrEmpty(host) && ZNet.instance.IsAdmin(host);
        }

        // ---- binary codec (version-prefixed ZPackage, base64-wrapped for the CustomSyncedValue)

        private static string Encode(List<SiteRecord> sites)
        {
            var pkg = new ZPackage();
            // The version byte comes first, then the count, then each record's fields in this
            // exact order. Decode reads them back in the same order, so changing either side needs
            // a new FormatVersion.
            pkg.Write(FormatVersion);
            pkg.Write(sites.Count);
            foreach (SiteRecord s in sites)
            {
                pkg.Write(s.Id);           // ZPackage.Write(ZDOID)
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
            var pkg = new ZPackage(blob);
            byte version = pkg.ReadByte();
            // A different format yields an empty list, with a warning each time a new blob
            // arrives.
            if (version != FormatVersion)
            {
                Plugin.Log.LogWarning($"AwayFromHome: site index format {version} is not the expected {FormatVersion} - the server is running a different version of the mod.");
                return;
            }
            int count = pkg.ReadInt();
            for (int i = 0; i < count; i++)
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
}
