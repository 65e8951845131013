using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace AwayFromHome
{
    /// <summary>
    /// The server's authoritative list of standing Keeper Stones, published to clients so
    /// everyone can answer "is there a Keeper Stone near here?" without scanning.
    ///
    /// Published as a string value over ServerSync.
    /// </summary>
    public static partial class SiteRegistry
    {
        /// <summary>
        /// Each RPC name is registered on every side and must match exactly between server and
        /// clients.
        /// </summary>
        private const string AdminRemoveRpc = "AwayFromHome_AdminRemoveSite";

        /// <summary>
        /// These are set before OnReply fires, so listeners read the reply from these properties.
        /// </summary>
        /// <summary>True when LastReply describes a success.</summary>
        public static bool LastReplyOk { get; private set; }

        /// <summary>
        /// The server writes this value and ServerSync carries it to clients; the empty default
        /// decodes to an empty list.
        /// Only Publish writes this value; clients read it through GetAllKnownSites.
        /// </summary>
        public static readonly ServerSync.CustomSyncedValue<string> SyncedSites =
            new ServerSync.CustomSyncedValue<string>(Configuration.configSync, "afh_sites", "");

        /// <summary>
        /// The blob is read through ?? "", so it is never null; a null here therefore forces a
        /// decode on the next read.
        /// </summary>
        // Client cache: decode only when the synced string actually changes.
        private static string _decodedFrom;

        /// <summary>Every Keeper Stone the server knows of, from whichever side we are.</summary>
        /// <summary>All Keeper Stones, decoded from the sync with no ZDO access.</summary>
        public static IReadOnlyList<SiteRecord> GetAllKnownSites()
        {
            // The server hands out its live list rather than decoding its own published string.
            // The server returns its live list. A rescan refills that same instance, so callers
            // see each pass without fetching again.
            if (ZNet.instance != null && ZNet.instance.IsServer()) return ServerSites;

            string blob = SyncedSites.Value ?? "";
            // Decoding happens once per distinct blob; repeated reads cost only a string
            // comparison.
            // The raw string is the cache key, so repeated calls with an unchanged payload do no work.
            if (blob != _decodedFrom)
            {
                try
                {
                    Decode(blob, _decoded);
                }
                catch (Exception e)
                {
                    // The failing payload is still recorded as decoded below, so it is not retried
                    // until the server publishes a different string.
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

        private static IEnumerator Rescan()
        {
            // Re-entrancy guard: a pass can span many frames, and a rescan can be requested
            // while one is still in flight.
            // A scan already running makes this call end at once, without scanning.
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
                    // index is passed by ref so each call resumes where the last one stopped; true
                    // ends the loop, and false yields a frame so a large world is walked across
                    // several frames.
                    done = ZDOMan.instance.GetAllZDOsWithPrefabIterative(KeeperStone.PrefabName, zdos, ref index);
                }
                catch (Exception e)
                {
                    Plugin.Log.LogError("AwayFromHome: scanning for Keeper Stones failed (non-fatal, keeping the previous list). Reason: " + e);
                    _scanning = false;
                    yield break;
                }

                // The guard is a hard backstop against the scan ever wedging.
                // After 10000 calls the pass is abandoned and ServerSites keeps the previous list.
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
            // Only the IDs, in order, are compared, so an owner-name or position change alone does not
            // republish. Example: previous [A, B, C] and fresh [A, C] differ in count (3 against 2),
            // so the index is published.
            bool changed = fresh.Count != ServerSites.Count
                || !fresh.Select(s => s.Id).SequenceEqual(ServerSites.Select(s => s.Id));

            // The server list is refreshed whether or not the index is republished.
            // The list is replaced even when unchanged, so names and positions on the server stay
            ServerSites.Clear();
            ServerSites.AddRange(fresh);

            // Publish only on CHANGE. This ticks every few seconds forever; re-publishing an
            // identical index would re-upload the blob to every client each interval.
            // Only publish when the roster actually changed.
            if (changed)
            {
                Publish();
                if (Configuration.verboseLogging.Value)
                    Plugin.Log.LogInfo($"AwayFromHome: {ServerSites.Count} Keeper Stone(s) standing.");
            }
            _scanning = false;
        }

        /// <summary>Admin: ask the server to retire a standing Keeper Stone by its ZDO id.</summary>
        /// <summary>Ask the server to destroy a Keeper Stone. Only honoured for server admins.</summary>
        public static void RequestAdminRemove(ZDOID id)
        {
            try
            {
                ZRoutedRpc.instance?.InvokeRoutedRPC(AdminRemoveRpc, id);
            }
            catch (Exception e)
            {
                Plugin.Log.LogError("AwayFromHome: requesting an admin site removal failed (non-fatal). Reason: " + e);
            }
        }

        /// <summary>
        /// True when the sender is the player who created this Keeper Stone: the ZDO's
        /// creator id (s_creator) must equal the PlayerID of the sender's own character,
        /// read server-side.
        /// Matches by the player ID stored on the sender's character ZDO, not by the peer uid. A stone
        /// whose creator is 0 never matches.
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

        private static void Reply(long sender, bool ok, string message)
        {
            try
            {
                // Sent to the requesting peer only, not broadcast.
                // Addressed to the requesting peer only.
                ZRoutedRpc.instance?.InvokeRoutedRPC(sender, ReplyRpc, ok, message);
            }
            catch (Exception e)
            {
                Plugin.Log.LogError("AwayFromHome: sending a site-reply failed (non-fatal). Reason: " + e);
            }
        }

        // Sender checks used by every privileged Keeper action; nothing here trusts a value
        // the client sent.
        /// <summary>True when the routed packet came from THIS process.</summary>
        private static bool IsSelf(long sender) => sender == ZDOMan.GetSessionID();

    }
}
