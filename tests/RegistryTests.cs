/*
 * Checks the server side of the site registry and its routed RPCs. It covers registration at world
 * start, the keeper's visit to a site, the scan that lists the stones, the SetLeash and
 * AdminRemoveSite requests, and the AnchorSectors subscription that syncs a far site to its owner.
 * Peers are added with Net.AddPeer and call RPCs with Net.SendFrom, and Replies decodes what the
 * server sent a peer on AwayFromHome_SiteReply. Log lines are counted before an action so that a
 * check sees only what the action wrote, and changed config values are restored in finally blocks.
 */
using System.Linq;
using StandIn;
using UnityEngine;
using Xunit;

namespace AwayFromHome.Tests
{
    public class RegistryTests
    {
        private static ZDO Zdo(GameObject go) => go.GetComponent<ZNetView>().GetZDO();

        /// <summary>The replies the server sent the peer, as "OK - text" or "FAILED - text".</summary>
        private static string[] Replies(long uid)
        {
            // Keeps calls whose hash matches the stable hash of the reply name, then reads the
            // bool before the string, in that order.
            return Net.Received(uid)
                .Where(r => r.m_methodHash == "AwayFromHome_SiteReply".GetStableHashCode())
                .Select(r => (r.m_parameters.ReadBool() ? "OK - " : "FAILED - ") + r.m_parameters.ReadString())
                .ToArray();
        }

        /// <summary>
        /// Counts matching lines across the whole log, so callers compare a count before and after
        /// an action instead of expecting a fixed number.
        /// </summary>
        private static int LogCount(string text) => Log.Lines.Count(l => l.Contains(text));

        // ----- world start and shutdown -----

        [Fact]
        public void WorldStartRegistersEveryPartAndShutdownStopsTheKeeper()
        {
            World.Start(admin: true);
            // All five RPC names must be registered as soon as the world starts.
            foreach (string rpc in new[] { "AwayFromHome_AnchorSectors", "AwayFromHome_AdminRemoveSite",
                         "AwayFromHome_SetLeash", "AwayFromHome_SiteReply", "AwayFromHome_RequestRescan" })
                Assert.True(ZRoutedRpc.instance.IsRegistered(rpc), rpc);
            Assert.StartsWith("Idle", World.Run("afh_status"));
            World.PlaceStone(500, 500);
            Frames.Advance(40, 0.5f);
            Assert.StartsWith("Holding (500, 500)", World.Run("afh_status"));
            int stopped = LogCount("keeper stopped.");
            Net.Shutdown();
            // Shutdown writes exactly one more 'keeper stopped.' line and puts the status back to
            // Idle.
            Assert.Equal(stopped + 1, LogCount("keeper stopped."));
            Assert.StartsWith("Idle", World.Run("afh_status"));
        }

        [Fact]
        public void ARestartRunsOneScanLoopThatScansTheNewWorldAtOnce()
        {
            World.Start(admin: true);
            Frames.Advance(20, 0.5f);                              // a rescan the last test asked for ends
            GameWorld.Spawn("AFH_KeeperStone", 40, 40);          // nothing tells the server about it
            Frames.Advance(130, 0.5f);
            Assert.Empty(SiteRegistry.GetAllKnownSites());         // the first world's loop scanned before it stood
            // The restart comes at 20 + 130 = 150 s, so the new world's scan falls at 150 + 300 =
            // 450 s.
            World.Start(admin: true);
            Frames.Step();
            GameWorld.Spawn("AFH_KeeperStone", 40, 40);
            Assert.Empty(SiteRegistry.GetAllKnownSites());
            // The first world's loop, had it run on, would scan at 300 s; only the new world's, at 450 s, may.
            Frames.Advance(250, 0.5f);
            // At 400 s the first world's 300 s mark has passed but 450 s has not, so the list is
            // still empty.
            Assert.Empty(SiteRegistry.GetAllKnownSites());
            Frames.Advance(60, 0.5f);
            // At 460 s the new world's scan has run and found the one stone.
            Assert.Single(SiteRegistry.GetAllKnownSites());
        }

        // ----- rotation -----

        [Fact]
        public void AHeldSiteIsCountedMarkedClaimedAndReportedAtTheEndOfTheVisit()
        {
            World.Start(admin: true);
            // Verbose logging is on so the settle line and the end-of-visit report are written;
            // the finally block turns it off again.
            Configuration.verboseLogging.Value = true;
            try
            {
                ZDO stone = Zdo(World.OthersStone(500, 500));
                ZDO abandoned = Zdo(GameWorld.Spawn("piece_chest_wood", 505, 505));
                ZDO kept = Zdo(GameWorld.Spawn("piece_chest_wood", 495, 505));
                GameWorld.Spawn("smelter", 510, 500);
                Net.AddPeer(88, "Carl");
                stone.SetOwner(4242);           // a player who has left
                abandoned.SetOwner(4242);
                kept.SetOwner(88);              // connected: not the keeper's to take
                int from = Log.Lines.Count;
                Frames.Advance(20, 0.5f);
                Assert.StartsWith("Holding (500, 500) (owner: Bob): Holding.", World.Run("afh_status"));
                // The 4 pieces are the stone, the two chests and the smelter. The 3 claimed
                // objects are all of these except Carl's chest.
                Assert.True(World.Logged(from, "the stone at (500, 500) settled - 4 piece(s) of an expected unknown, 4 object(s) total, 0 not yet instantiated, zones all loaded; claimed 3 object(s) (includes a smelter/kiln)."));
                Assert.Equal(ZDOMan.GetSessionID(), stone.GetOwner());
                Assert.Equal(ZDOMan.GetSessionID(), abandoned.GetOwner());
                Assert.Equal(88, kept.GetOwner());
                // The count of 4 is written onto the stone as its mark for later visits.
                Assert.Equal(4, stone.GetInt(SiteCensus.PiecesKey, 0));
                // The further advance ends the visit, which logs the state of each producer, here
                // the smelter.
                Frames.Advance(280, 0.5f);
                Assert.True(World.Logged(from, "[(500, 500)] end-of-visit state:"));
                Assert.True(World.Logged(from, "smelter: 0 ore queued, 0 fuel, 0% toward the next unit (0s of 30s), keeper-owned"));
            }
            finally { Configuration.verboseLogging.Value = false; }
        }

        [Fact]
        public void ASiteSmallerThanItsMarkIsTakenAsARebuild()
        {
            World.Start(admin: true);
            ZDO stone = Zdo(World.OthersStone(500, 500));
            // A mark of 10 against the single piece the site now has makes the site look smaller
            // than it was.
            stone.Set(SiteCensus.PiecesKey, 10);
            int from = Log.Lines.Count;
            Frames.Advance(60, 0.5f);
            Assert.True(World.Logged(from, "the stone at (500, 500) is fully loaded but smaller than it was (1 piece(s) of an expected 10"));
            // After the visit, the mark is lowered to the 1 piece that was found.
            Assert.Equal(1, stone.GetInt(SiteCensus.PiecesKey, 0));
        }

        // ----- site registry -----

        [Fact]
        public void ServerScanIsReadOnAClientThroughTheSyncedValue()
        {
            World.Start(admin: true);
            World.PlaceStone(2, 2);
            World.OthersStone(-300, 40);
            Frames.Advance(15, 0.5f);
            // The server's own scan lists both stones after the advance.
            Assert.Equal(2, SiteRegistry.GetAllKnownSites().Count);
            // From here the process is a client, and both labels and the player's own site must
            // come from the synced value.
            Net.StartClient(5555);
            Assert.False(ZNet.instance.IsServer());
            Assert.Equal(new[] { "(-300, 40)", "(2, 2)" }, SiteRegistry.GetAllKnownSites().Select(s => s.Label).OrderBy(l => l));
            // GetMySites holds only (2, 2), the stone placed with PlaceStone.
            SiteRecord mine = Assert.Single(SiteRegistry.GetMySites());
            Assert.Equal("(2, 2)", mine.Label);
            Assert.Contains("(2, 2)", World.Run("afh_list"));
        }

        [Fact]
        public void APeersRescanRequestIsAnsweredAndOneWithoutACharacterIsNot()
        {
            World.Start(admin: true);
            Frames.Advance(3, 0.5f);
            // The stone is spawned straight into the world, so only a scan can put it on the list.
            GameWorld.Spawn("AFH_KeeperStone", 40, 40);
            ZNetPeer ghost = Net.AddPeer(66, "Ghost");
            // Clearing m_characterID leaves Ghost as a peer with no character.
            ghost.m_characterID = ZDOID.None;
            Net.SendFrom(66, "AwayFromHome_RequestRescan");
            Frames.Advance(15, 0.5f);
            // The list is still empty, so Ghost's request did not trigger a scan.
            Assert.Empty(SiteRegistry.GetAllKnownSites());
            Net.AddPeer(77, "Bob");
            Net.SendFrom(77, "AwayFromHome_RequestRescan");
            Frames.Advance(15, 0.5f);
            // Bob's request does trigger one, and the list holds the single stone at (40, 40).
            Assert.Equal("(40, 40)", Assert.Single(SiteRegistry.GetAllKnownSites()).Label);
        }

        [Fact]
        public void LeashIsSetByTheOwnerClampedAndRefusedToAnotherPlayer()
        {
            World.Start(admin: true);
            ZDO stone = Zdo(World.OthersStone(500, 500));
            Net.AddPeer(77, "Bob");
            Net.AddPeer(88, "Carl");
            // For a square of size 25, the depth of 0 that was sent is ignored and 25 is stored
            // for both axes, which the reply calls a 50 m square. The yaw of 200 is stored as 20.
            Net.SendFrom(77, "AwayFromHome_SetLeash", stone.m_uid, (int)PenShape.Square, 25f, 0f, 200f);
            Assert.Equal("OK - Leash set to a 50m square.", Assert.Single(Replies(77)));
            Assert.Equal(25f, stone.GetFloat("afh_leash", 0f));
            Assert.Equal(25f, stone.GetFloat("afh_leash_z", 0f));
            Assert.Equal(20f, stone.GetFloat("afh_leash_yaw", 0f), 3);
            // A rectangle of 90 by -5 is clamped: the size to maxLeashMeters and the depth up to
            // 0.
            Net.SendFrom(77, "AwayFromHome_SetLeash", stone.m_uid, (int)PenShape.Rectangle, 90f, -5f, 0f);
            Assert.Equal(Configuration.maxLeashMeters.Value, stone.GetFloat("afh_leash", 0f));
            Assert.Equal(0f, stone.GetFloat("afh_leash_z", -1f));
            // Carl does not own the stone, so he is refused and the leash keeps its clamped size.
            Net.SendFrom(88, "AwayFromHome_SetLeash", stone.m_uid, (int)PenShape.Circle, 5f, 5f, 0f);
            Assert.Equal("FAILED - That Keeper Stone is not yours.", Assert.Single(Replies(88)));
            Assert.Equal(Configuration.maxLeashMeters.Value, stone.GetFloat("afh_leash", 0f));
        }

        [Fact]
        public void AdminRemoveTakesAnEmptyStoneRefusesAFullOneAndANonAdmin()
        {
            World.Start(admin: true);
            GameObject full = World.OthersStone(-300, 40);
            ZDO empty = Zdo(World.OthersStone(500, 500));
            Frames.Step();
            // The two Stone form one stack, which the refusal later reports as 1 item; the step
            // before this lets the store be built.
            full.GetComponentInChildren<Container>().GetInventory().AddItem("Stone", 2);
            Net.AddPeer(88, "Carl");
            Net.AddPeer(99, "Dana");
            // Dana's id 99 goes on the admin list, and Carl's does not.
            ZNet.instance.m_adminList.Add("99");
            Net.SendFrom(88, "AwayFromHome_AdminRemoveSite", empty.m_uid);
            Assert.Equal("FAILED - You are not an admin on this server.", Assert.Single(Replies(88)));
            Net.SendAs(88, 99, "AwayFromHome_AdminRemoveSite", empty.m_uid);   // Carl claims to be Dana
            // The spoofed request is dropped with one log line, and Dana gets no reply.
            Assert.Equal(1, LogCount("dropped a request that claimed sender 99 but came in on peer 88."));
            Assert.Empty(Replies(99));
            Net.SendFrom(99, "AwayFromHome_AdminRemoveSite", Zdo(full).m_uid);
            // Dana's request for the full stone is refused, and both stones stay valid.
            Assert.StartsWith("FAILED - That Keeper Stone still holds 1 item(s)", Assert.Single(Replies(99)));
            Assert.True(Zdo(full).IsValid());
            Assert.True(empty.IsValid());
            // The empty stone is removed, and the scan after the advance lists only the full one.
            Net.SendFrom(99, "AwayFromHome_AdminRemoveSite", empty.m_uid);
            Assert.Equal("OK - Keeper Stone removed.", Replies(99).Last());
            Assert.Null(ZDOMan.instance.GetZDO(empty.m_uid));
            Frames.Advance(15, 0.5f);
            Assert.Equal("(-300, 40)", Assert.Single(SiteRegistry.GetAllKnownSites()).Label);
        }

        // ----- sector subscription -----

        [Fact]
        public void AnOwnersSubscribedSiteIsSyncedToItsPeerOnly()
        {
            World.Start(admin: true);
            ZDO stone = Zdo(World.OthersStone(500, 500));
            Frames.Advance(15, 0.5f);
            ZNetPeer bob = Net.AddPeer(77, "Bob", new Vector3(308, 0, 500));   // 3 zones off: the site's ring is past his own area
            ZNetPeer carl = Net.AddPeer(88, "Carl");
            Frames.Advance(1, 0.1f);
            // Before any anchor request, the stone is not among the ZDOs sent to Bob.
            Assert.DoesNotContain(stone.m_uid, bob.m_sentZDOs);
            Net.SendFrom(77, "AwayFromHome_AnchorSectors", new Vector3(500, 0, 500));
            Net.SendFrom(88, "AwayFromHome_AnchorSectors", new Vector3(500, 0, 500));
            Frames.Advance(1, 0.1f);
            // Both peers anchor the site's position, but only Bob, whose stone it is, receives its
            // ZDO.
            Assert.Contains(stone.m_uid, bob.m_sentZDOs);
            Assert.DoesNotContain(stone.m_uid, carl.m_sentZDOs);
        }

        [Fact]
        public void NoSiteIsSyncedWhileRemoteSitesAreOff()
        {
            World.Start(admin: true);
            ZDO stone = Zdo(World.OthersStone(500, 500));
            Frames.Advance(15, 0.5f);
            ZNetPeer bob = Net.AddPeer(77, "Bob");
            Net.SendFrom(77, "AwayFromHome_AnchorSectors", new Vector3(500, 0, 500));
            Configuration.allowRemoteSites.Value = false;   // switched off before the next sync pass
            try
            {
                Frames.Advance(1, 0.1f);
                // With remote sites off, neither the earlier anchor nor a fresh one gets the ZDO
                // to Bob.
                Assert.DoesNotContain(stone.m_uid, bob.m_sentZDOs);
                Net.SendFrom(77, "AwayFromHome_AnchorSectors", new Vector3(500, 0, 500));
                Frames.Advance(1, 0.1f);
                Assert.DoesNotContain(stone.m_uid, bob.m_sentZDOs);
            }
            finally { Configuration.allowRemoteSites.Value = true; }
        }
    }
}
