using System;
using System.Collections.Generic;

namespace AwayFromHome
{
    /// <summary>
    /// Admin-owned sites are exempt from the personal MaxSitesPerPlayer cap.
    ///
    /// The server resolves each connected peer's character to a player ID and asks
    /// <c>SiteRegistry.IsAuthorizedAdmin</c> whether that peer is an admin. Sites whose
    /// owner resolves to an admin get a ZDO flag, which replicates to clients for the
    /// cap check that also runs client-side.
    /// </summary>
    public static class AdminSites
    {
        /// <summary>The ZDO key replicated to clients.</summary>
        public const string AdminKey = "afh_admin";

        /// <summary>
        /// Refreshes the admin flag on every tracked site from the host's knowledge of
        /// its connected players. Only does anything on the server.
        /// </summary>
        public static void Refresh(IReadOnlyList<SiteRecord> sites)
        {
            // An empty list returns before peers are read, so the player map is not updated on
            // that pass.
            if (sites == null || sites.Count == 0) return;
            // With the bypass off, flags already written stay on the ZDOs. Both IsAdminOwned
            // overloads return false then, so the flags are ignored.
            if (!Configuration.adminBypass.Value) return;

            try
            {
                // Only the server fills the player map. On a client it stays empty, and
                // IsAdminOwned falls back to the replicated ZDO flag.
                if (ZNet.instance == null || !ZNet.instance.IsServer()) return;
                if (ZDOMan.instance == null) return;

                // A host's own character is not a connected peer of its server, so it
                // is treated as an admin directly.
                if (Player.m_localPlayer != null)
                {
                    long hostId = Player.m_localPlayer.GetPlayerID();

                    if (hostId != 0)
                    {
                        // The map is never cleared. A player who disconnects keeps their last
                        // answer, and the host stays marked as admin.
                        AdminByPlayerId[hostId] = true;
                    }
                }

                // PeerTrace is rebuilt on every pass and read only by Diagnose.
                PeerTrace.Clear();

                System.Collections.Generic.List<ZNetPeer> peers = ZNet.instance.GetPeers();

                if (peers != null)
                {
                    foreach (var peer in peers)
                    {
                        if (peer == null)
                        {
                            PeerTrace.Add("<null peer>");
                            continue;
                        }

                        var desc = $"uid={peer.m_uid} host='{(peer.m_socket != null ? peer.m_socket.GetHostName() : "<no socket>")}' name='{peer.m_playerName}'";

                        if (peer.m_characterID.IsNone())
                        {
                            // Character select, or still loading: no character yet, so
                            // there is no owner to find. Retried on the next pass.
                            PeerTrace.Add(desc + " -> NO characterID (character select?)");
                            continue;
                        }

                        var zdo = ZDOMan.instance.GetZDO(peer.m_characterID);

                        if (zdo == null)
                        {
                            PeerTrace.Add($"{desc} char={peer.m_characterID} -> ZDO NOT FOUND");
                            continue;
                        }
                        if (!zdo.IsValid())
                        {
                            PeerTrace.Add($"{desc} char={peer.m_characterID} -> ZDO INVALID");
                            continue;
                        }

                        // 0 is the default, so a missing field and an explicit 0 are treated the
                        // same.
                        var playerId = zdo.GetLong(ZDOVars.s_playerID, 0L);

                        if (playerId == 0)
                        {
                            PeerTrace.Add($"{desc} char={peer.m_characterID} -> playerID field ABSENT/0");
                            continue;
                        }

                        // The admin check is keyed by the peer's uid, but the answer is stored
                        // under the character's player ID, because sites record their owner by
                        // player ID.
                        bool isAdmin = SiteRegistry.IsAuthorizedAdmin(peer.m_uid);
                        AdminByPlayerId[playerId] = isAdmin;
                        PeerTrace.Add($"{desc} playerID={playerId} -> admin={isAdmin}");
                    }
                }

                int flagged = 0, adminSites = 0, matched = 0;

                foreach (var record in sites)
                {
                    // Owner 0 means no owner, so there is nothing to look up.
                    if (record == null || record.OwnerId == 0) continue;
                    // Owners with no entry in the map keep whatever flag their sites already
                    // carry.
                    if (!AdminByPlayerId.TryGetValue(record.OwnerId, out bool admin)) continue;

                    matched++;
                    if (admin) adminSites++;

                    // Stamp also returns true for a site flagged on an earlier pass, so "flagged"
                    // counts sites that are flagged now, not only writes made on this pass.
                    if (Stamp(record.Id, admin))
                    {
                        flagged++;
                    }
                }

                Diagnose(sites, matched, adminSites, flagged);
            }
            catch (Exception e)
            {
                // Entries and flags written before the exception are kept.
                Plugin.Log.LogError($"AwayFromHome: refreshing which sites belong to admins failed (non-fatal, the previous answer stands). Reason: {e}");
            }
        }

        /// <summary>
        /// Whether this site's owner is an admin, judged first from the players resolved
        /// by <see cref="Refresh"/>, then from the site's ZDO flag.
        /// </summary>
        public static bool IsAdminOwned(ZDOID siteId, long ownerId)
        {
            if (!Configuration.adminBypass.Value) return false;

            // The resolved map wins over the ZDO flag because it reflects this pass. The flag may
            // lag if this process could not write it.
            if (ownerId != 0 && AdminByPlayerId.TryGetValue(ownerId, out bool isAdmin))
            {
                return isAdmin;
            }

            // Not a player we resolved, so fall back to whatever the ZDO says.
            return IsAdminOwned(siteId);
        }

        /// <summary>
        /// Whether a site carries the admin flag.
        /// </summary>
        public static bool IsAdminOwned(ZDOID siteId)
        {
            if (!Configuration.adminBypass.Value) return false;

            try
            {
                ZDO zdo = ZDOMan.instance?.GetZDO(siteId);
                return zdo != null && zdo.IsValid() && zdo.GetBool(AdminKey, false);
            }
            catch (Exception e)
            {
                Plugin.Log.LogError($"AwayFromHome: reading a site's admin flag failed (non-fatal, treated as not exempt). Reason: {e}");
                return false;
            }
        }

        /// <summary>
        /// Writes the flag where it needs writing, only on a ZDO this process owns.
        /// </summary>
        /// <returns>Whether the site is now flagged as admin-owned by this write or an earlier one.</returns>
        private static bool Stamp(ZDOID siteId, bool isAdmin)
        {
            ZDO zdo = ZDOMan.instance?.GetZDO(siteId);
            if (zdo == null || !zdo.IsValid()) return false;

            bool current = zdo.GetBool(AdminKey, false);
            // When the flag already matches, nothing is written, so an unchanged site is never
            // rewritten.
            if (current == isAdmin) return isAdmin;

            // Here the returned value is the existing flag. It changes only when the owning
            // process stamps it.
            if (zdo.GetOwner() != ZDOMan.GetSessionID())
            {
                // Not ours to write.
                return current;
            }

            zdo.Set(AdminKey, isAdmin);

            // Reading the flag back confirms the write took effect before it is reported.
            bool readBack = zdo.GetBool(AdminKey, false);
            if (readBack != isAdmin)
            {
                Plugin.Log.LogWarning($"AwayFromHome: wrote admin={isAdmin} to site {siteId} and read back {readBack} - the ZDO refused the write.");
                return false;
            }

            if (Configuration.verboseLogging.Value)
            {
                Plugin.Log.LogInfo($"AwayFromHome: site {siteId} is {(isAdmin ? "now" : "no longer")} flagged as admin-owned, so it is {(isAdmin ? "exempt from" : "subject to")} MaxSitesPerPlayer.");
            }

            return isAdmin;
        }

        private static void Diagnose(IReadOnlyList<SiteRecord> sites, int matched, int exempt, int flagged)
        {
            if (!Configuration.verboseLogging.Value) return;

            try
            {
                var ownerCounts = new System.Collections.Generic.Dictionary<long, int>();
                foreach (var r in sites)
                {
                    if (r == null) continue;
                    // A missing key leaves c at 0. Owner 0 is counted like any other owner.
                    ownerCounts.TryGetValue(r.OwnerId, out int c);
                    ownerCounts[r.OwnerId] = c + 1;
                }

                var playerBits = new System.Collections.Generic.List<string>();
                foreach (var kv in ownerCounts)
                {
                    bool known = AdminByPlayerId.TryGetValue(kv.Key, out bool admin);
                    playerBits.Add($"{kv.Key} x{kv.Value} ({(known ? (admin ? "connected admin" : "connected, NOT admin") : "no connected peer")})");
                }

                Plugin.Log.LogInfo(
                    $"AwayFromHome [admin-bypass diag]: {sites.Count} site(s); "
                    + $"peers=[{string.Join(" | ", PeerTrace)}]; "
                    + $"owners=[{string.Join(" | ", playerBits)}]; "
                    + $"matched={matched}, exempt={exempt}, flag-written-this-pass={flagged}.");
            }
            catch (Exception e)
            {
                Plugin.Log.LogError($"AwayFromHome: admin-bypass diagnostics failed (non-fatal). Reason: {e}");
            }
        }

        private static readonly System.Collections.Generic.Dictionary<long, bool> AdminByPlayerId
            = new System.Collections.Generic.Dictionary<long, bool>();

        private static readonly System.Collections.Generic.List<string> PeerTrace
            = new System.Collections.Generic.List<string>();
    }
}
