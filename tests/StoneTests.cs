/*
 * Exercises the Keeper Stone piece from end to end: its place on the hammer and its recipe, the
 * cost parser that reads configuration, the blast furnace ore option, placement with its
 * per-player cap, and the hover, store and leash-panel interactions. Each test begins with
 * World.Start, then drives time with Frames.Advance so the site registry can pick up or drop
 * stones. The plug-in loads only once per run and tests run one at a time, so any test that
 * changes a setting or a static flag puts it back in a finally block.
 */
using System.Linq;
using System.Reflection;
using StandIn;
using UnityEngine;
using Xunit;

namespace AwayFromHome.Tests
{
    public class StoneTests
    {
        /// <summary>
        /// Reads the prefab afresh on each call, so a recipe rebuilt after a configuration edit is
        /// what the cost helpers see.
        /// </summary>
        private static Piece StonePiece => ZNetScene.instance.GetPrefab(KeeperStone.PrefabName).GetComponent<Piece>();

        /// <summary>
        /// Formats the recipe as 'amount name' pairs in recipe order; the default reads '10
        /// Mushroom, 10 Stone, 5 SurtlingCore', and tests compare the whole string, so both order
        /// and merging count.
        /// </summary>
        private static string Cost() => string.Join(", ", StonePiece.m_resources.Select(r => r.m_amount + " " + r.m_resItem.gameObject.name));

        /// <summary>
        /// Gives the newest HUD message, or null when none was shown; messages carry their position
        /// prefix, such as 'Center: '.
        /// </summary>
        private static string LastHud() => MessageHud.instance.m_shown.LastOrDefault();

        private static bool Registered(GameObject stone)
        {
            ZDOID id = stone.GetComponent<ZNetView>().GetZDO().m_uid;
            // A stone counts as registered when some known site's Id equals the uid of the stone's
            // ZDO, which is the key linking a placed object to its site.
            return SiteRegistry.GetAllKnownSites().Any(s => s.Id == id);
        }

        // ---- registration ----

        [Fact]
        public void StoneIsAHammerPieceWithTheDefaultCostAndAGlowingRenderer()
        {
            World.Start();
            Assert.Contains(ZNetScene.instance.GetPrefab(KeeperStone.PrefabName), GameWorld.HammerTable.m_pieces);
            Assert.Equal("10 Mushroom, 10 Stone, 5 SurtlingCore", Cost());
            // The glow is read from the first child renderer's property block rather than from its
            // shared material.
            Renderer renderer = World.PlaceStone(0, 5).GetComponentInChildren<Renderer>();
            Frames.Advance(1, 0.25f);
            var block = new MaterialPropertyBlock();
            renderer.GetPropertyBlock(block);
            Color first = block.GetColor("_EmissionColor");
            // Half a second later the emission colour must differ from the first sample, which
            // shows the glow animates; the first sample must already hold some blue.
            Frames.Advance(2, 0.25f);
            renderer.GetPropertyBlock(block);
            Assert.True(first.b > 0f);
            Assert.NotEqual(first, block.GetColor("_EmissionColor"));
        }

        [Fact]
        public void CostKeepsTheUsableEntriesAndFallsBackToTheDefaultWhenNoneRemain()
        {
            World.Start();
            try
            {
                // Worked case: the first Wood entry wins (5, not 8), Stone:0 is dropped, Resin
                // 1500 is capped to 999, and the unknown Bogus is dropped with a log line.
                Configuration.keeperStoneCost.Value = "Wood:5, Wood:3, Stone:0, Resin:1500, Bogus:2";
                Assert.Equal("5 Wood, 999 Resin", Cost());
                Assert.Contains(Log.Lines, l => l.Contains("'Bogus' is not an item this game knows"));
                // A bare 'Stone' has no amount, ':5' has no name and Bogus is unknown, so no entry
                // is usable and the default recipe comes back.
                Configuration.keeperStoneCost.Value = "Stone, :5, Bogus:3";
                Assert.Equal("10 Mushroom, 10 Stone, 5 SurtlingCore", Cost());
                Assert.Contains(Log.Lines, l => l.Contains("has no usable entry - charging the default"));
            }
            finally
            {
                Configuration.keeperStoneCost.Value = (string)Configuration.keeperStoneCost.DefaultValue;
            }
        }

        [Fact]
        public void BlastFurnaceTakesTheSmeltersOresOnlyWhenSwitchedOn()
        {
            World.Start();
            Smelter furnace = ZNetScene.instance.GetPrefab("blastfurnace").GetComponent<Smelter>();
            // Resetting the private _applied flag and trimming the list to the furnace's own two
            // conversions lets TryRegister act as it would on a first start.
            FieldInfo applied = typeof(Plugin).Assembly.GetType("AwayFromHome.BlastFurnaceOres")
                .GetField("_applied", BindingFlags.NonPublic | BindingFlags.Static);
            // As a fresh start would find it: the furnace with its own two conversions.
            furnace.m_conversion.RemoveRange(2, furnace.m_conversion.Count - 2);
            applied.SetValue(null, false);
            try
            {
                Configuration.blastFurnaceAcceptsAllOres.Value = false;
                KeeperStone.TryRegister();
                // With the option off, TryRegister must leave the furnace's own two conversions
                // alone.
                Assert.Equal(2, furnace.m_conversion.Count);
                Configuration.blastFurnaceAcceptsAllOres.Value = true;
                KeeperStone.TryRegister();
                // With the option on, three ores are appended after the furnace's own two, and the
                // first one appended, CopperOre, smelts to Copper.
                Assert.Equal("BlackMetalScrap FlametalOre CopperOre TinOre IronScrap",
                    string.Join(" ", furnace.m_conversion.Select(c => c.m_from.gameObject.name)));
                Assert.Equal("Copper", furnace.m_conversion[2].m_to.gameObject.name);
            }
            finally
            {
                // Leaves the shared furnace prefab with the ores added, so later tests find it in
                // that state.
                Configuration.blastFurnaceAcceptsAllOres.Value = true;
                KeeperStone.TryRegister();
            }
        }

        // ---- placing ----

        [Fact]
        public void PlacedStoneRecordsItsCreatorAndLeavesTheRegistryWhenKnockedDown()
        {
            World.Start();
            GameObject stone = World.PlaceStone(10, 10);
            // The creator is stored in the ZDO under ZDOVars.s_creator as the local player's id.
            Assert.Equal(GameWorld.LocalPlayer.GetPlayerID(), stone.GetComponent<ZNetView>().GetZDO().GetLong(ZDOVars.s_creator, 0L));
            // Fifteen half-second frames (7.5 s) give the registry time to list the stone, with
            // the host player named 'Host' as owner.
            Frames.Advance(15, 0.5f);
            Assert.Equal("Host", Assert.Single(SiteRegistry.GetMySites()).OwnerName);
            Assert.True(GameWorld.Remove(stone));
            Frames.Advance(15, 0.5f);
            Assert.Empty(SiteRegistry.GetAllKnownSites());
        }

        [Fact]
        public void CapRefusesOneStoneTooManyUnlessTheAdminBypassApplies()
        {
            World.Start();
            // Three stones, each given time to register, fill the cap of three that the refusal
            // message reports.
            for (int i = 0; i < 3; i++)
            {
                World.PlaceStone(10 + 10 * i, 10);
                Frames.Advance(15, 0.5f);
            }
            // Giving the full default cost means the refusal below comes from the cap and not from
            // missing resources.
            GameWorld.Give("Mushroom", 10);
            GameWorld.Give("Stone", 10);
            GameWorld.Give("SurtlingCore", 5);
            Assert.Null(GameWorld.Place(KeeperStone.PrefabName, 50, 10));
            Assert.Equal("Center: You have 3 of 3 Keeper Stones already.", LastHud());
            // A refused placement takes nothing: all ten mushrooms remain.
            Assert.Equal(10, GameWorld.LocalPlayer.GetInventory().CountItems("$item_mushroom"));
            Sync.IsAdmin = true;
            try
            {
                Configuration.adminBypass.Value = false;
                // Being an admin alone does not lift the cap; adminBypass must also be on.
                Assert.Null(GameWorld.Place(KeeperStone.PrefabName, 50, 10));
                Configuration.adminBypass.Value = true;
                Assert.NotNull(GameWorld.Place(KeeperStone.PrefabName, 50, 10));
            }
            finally
            {
                Configuration.adminBypass.Value = true;
            }
        }

        // ---- hover and use ----

        [Fact]
        public void HoverTellsWaitingHeldAndDormantWithStoreSupplyAndHerd()
        {
            World.Start();
            GameObject stone = World.PlaceStone(10, 10);
            // One frame is enough for the hover to show the new stone: an empty store, its raiser
            // and a circle leash of radius 12 m.
            Frames.Step();
            string waiting = GameWorld.Hover(stone);
            Assert.Contains("Waiting for the keeper's next visit", waiting);
            Assert.Contains("Raised by Host", waiting);
            Assert.Contains("Store: <color=#d08080>empty</color>   Leash: circle r 12 m", waiting);
            Assert.DoesNotContain("outside the leash", waiting);
            stone.GetComponentInChildren<Container>().GetInventory().AddItem("Mushroom", 7);
            // A smelter 4 m from the stone and two boars about 42 to 44 m away, well past the 12 m
            // leash, then 20 seconds of frames, take the stone to holding.
            GameWorld.Spawn("smelter", 14, 10);
            GameWorld.Spawn("Boar", 40, 40);
            GameWorld.Spawn("Boar", 42, 40);
            Frames.Advance(40, 0.5f);
            string held = GameWorld.Hover(stone);
            // The hover starts with the name and the stone's x and z position, and no raw $afh_
            // token may leak into it.
            Assert.StartsWith("Keeper Stone\n(10, 10)\n", held);
            Assert.DoesNotContain("$afh_", held);
            Assert.Contains("The keeper is here: holding", held);
            // The seven mushrooms added as one item show as 1 item(s).
            Assert.Contains("Store: 1 item(s)", held);
            Assert.Contains("2 animal(s) outside the leash", held);
            Assert.Contains("Supplying 1 producer", held);
            try
            {
                // Disabling the plug-in turns the hover text to dormant; the finally block turns
                // it back on.
                Configuration.enabled.Value = false;
                Assert.Contains("Dormant (the keeper is disabled)", GameWorld.Hover(stone));
            }
            finally
            {
                Configuration.enabled.Value = true;
            }
        }

        [Fact]
        public void UseOpensTheStore()
        {
            World.Start();
            GameObject stone = World.PlaceStone(10, 10);
            Frames.Step();
            // Plain use opens the stone's child container, which then reports itself in use.
            Assert.True(GameWorld.Interact(stone));
            Assert.True(stone.GetComponentInChildren<Container>().IsInUse());
        }

        [Fact]
        public void AltUseOpensTheLeashPanelForTheCreatorOrAnAdminAndRefusesOthers()
        {
            World.Start();
            GameObject bobs = World.OthersStone(30, -10);
            // The second stone has creator 78 and no name, so its refusal uses the generic wording
            // instead of naming an owner.
            GameObject nameless = World.OthersStone(30, -30, 78, null);
            Frames.Step();
            ZDOID bobsId = bobs.GetComponent<ZNetView>().GetZDO().m_uid;
            Assert.True(GameWorld.Interact(bobs, alt: true));
            Assert.Equal("Center: This Keeper Stone belongs to Bob.", LastHud());
            // A refused alt-use still returns true, but the panel must not be open for that site.
            Assert.NotEqual(bobsId, KeeperUIManager.LeashPanelSite);
            Assert.True(GameWorld.Interact(nameless, alt: true));
            Assert.Equal("Center: This Keeper Stone is not yours.", LastHud());
            GameObject mine = World.PlaceStone(10, 10);
            Frames.Step();
            GameWorld.Interact(mine, alt: true);
            Assert.Equal(mine.GetComponent<ZNetView>().GetZDO().m_uid, KeeperUIManager.LeashPanelSite);
            // An admin may open the panel of another player's stone.
            Sync.IsAdmin = true;
            GameWorld.Interact(bobs, alt: true);
            Assert.Equal(bobsId, KeeperUIManager.LeashPanelSite);
            // Closing the panel keeps its static state from carrying into the next test.
            KeeperUIManager.CloseLeashPanel();
        }
    }
}
