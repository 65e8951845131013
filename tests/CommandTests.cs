/*
 * Exercises the console commands afh_list, afh_status, afh_admin_list, afh_admin_remove and
 * afh_diag through World.Run, and checks the text each one returns. Each test starts a world with
 * World.Start. It places the player's own stones with World.PlaceStone and another player's with
 * World.OthersStone, then lets time pass with Frames.Advance before reading any list.
 */
using StandIn;
using UnityEngine;
using Xunit;

namespace AwayFromHome.Tests
{
    public class CommandTests
    {
        [Fact]
        public void ListShowsOnlyYourStonesAndMarksTheHeldOne()
        {
            World.Start(admin: true);
            // With no stone placed yet, the list opens with the empty message.
            Assert.StartsWith("You have no Keeper Stones", World.Run("afh_list"));
            World.PlaceStone(2, 2);
            World.PlaceStone(500, 500);
            // The other player's stone is there only so the list can be checked to leave it out.
            World.OthersStone(-300, 40);
            Frames.Advance(30, 0.5f);
            string list = World.Run("afh_list");
            Assert.Contains("2 Keeper Stone(s)", list);
            // Of the two own stones, only (2, 2) carries the holding marker once the advance has
            // run.
            Assert.Contains("(2, 2) <- currently Holding", list);
            Assert.DoesNotContain("(-300, 40)", list);
        }

        [Fact]
        public void AdminRemoveTakesAGoodIndexAndExplainsABadOne()
        {
            World.Start(admin: true);
            Assert.StartsWith("Idle", World.Run("afh_status"));
            World.PlaceStone(2, 2);
            World.OthersStone(-300, 40);
            Frames.Advance(12, 0.5f);
            string list = World.Run("afh_admin_list");
            // The admin list spans every owner, and index 1 here is Bob's stone, so with two
            // stones only indices 0 and 1 are valid.
            Assert.Contains("[1] Bob: (-300, 40)", list);
            // A missing argument, a non-number and an index equal to the count each get their own
            // message, and nothing is removed.
            Assert.StartsWith("Usage: afh_admin_remove <index>", World.Run("afh_admin_remove"));
            Assert.StartsWith("'x' is not a number", World.Run("afh_admin_remove x"));
            Assert.StartsWith("No stone at index 2 - there are 2", World.Run("afh_admin_remove 2"));
            // A good index only sends the request; the server's answer appears later in
            // afh_status, after more time has passed.
            Assert.StartsWith("Requested removal of the stone at (-300, 40)", World.Run("afh_admin_remove 1"));
            Frames.Advance(15, 0.5f);
            Assert.Contains("Last server reply: OK - Keeper Stone removed.", World.Run("afh_status"));
            Assert.DoesNotContain("Bob", World.Run("afh_admin_list"));
        }

        [Fact]
        public void AdminCommandsRefuseANonAdmin()
        {
            World.Start(admin: false);
            World.PlaceStone(2, 2);
            Frames.Advance(12, 0.5f);
            // A non-admin gets the same refusal from both admin commands, even with index 0, which
            // names an existing stone.
            Assert.Equal("Admins only.", World.Run("afh_admin_list").Trim());
            Assert.Equal("Admins only.", World.Run("afh_admin_remove 0").Trim());
        }

        [Fact]
        public void DiagWalksTheBuildMenuPathInAWorldAndStopsEarlyOutsideOne()
        {
            World.Start();
            // Inside a running world, the prefab is known to ZNetScene and is found in the
            // hammer's piece table.
            string diag = World.Run("afh_diag");
            Assert.Contains("ZNetScene knows 'AFH_KeeperStone': YES", diag);
            Assert.Contains("Hammer PieceTable: found", diag);
            Assert.Contains("contains our prefab: YES", diag);
            // After shutting down and loading a scene, the same report is expected to answer NO
            // for the prefab.
            Net.Shutdown();
            Frames.LoadScene();
            Assert.Contains("'AFH_KeeperStone': NO", World.Run("afh_diag"));
        }
    }
}
