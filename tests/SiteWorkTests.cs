/*
 * Checks the work the keeper does at a site around a stone. This covers the store's size, the
 * supply that moves ore and fuel into smelters and kilns, and the feeder that gives food to hungry
 * tames. It also covers the catch-up that credits producers with real time the world clock missed,
 * and the pin that holds tames during loading and returns strays to the leash. StoneWithStore
 * places a stone and steps once so its store exists, and UntilHolding advances in half-second
 * passes until KeeperManager reports Holding.
 */
using System;
using System.Linq;
using StandIn;
using UnityEngine;
using Xunit;

namespace AwayFromHome.Tests
{
    public class SiteWorkTests
    {
        private static Inventory Store(GameObject stone) { return stone.GetComponentInChildren<Container>().GetInventory(); }

        /// <summary>
        /// Sums stack sizes over every slot holding the named drop prefab, so split stacks count
        /// together.
        /// </summary>
        private static int Count(Inventory inv, string item) { return inv.GetAllItems().Where(i => i.m_dropPrefab.name == item).Sum(i => i.m_stack); }

        private static GameObject StoneWithStore(float x, float z)
        {
            GameObject stone = World.PlaceStone(x, z);
            Frames.Step();   // Start builds the store
            return stone;
        }

        /// <summary>Advances until the keeper holds a site (claim and catch-up done), at most `limit` seconds.</summary>
        private static void UntilHolding(float limit = 60f)
        {
            // Stops at the first pass that reaches Holding, or at the limit, in which case the
            // assert fails.
            for (float t = 0; t < limit && KeeperManager.ActivePhase != "Holding"; t += 0.5f) Frames.Advance(0.5f, 0.25f);
            Assert.Equal("Holding", KeeperManager.ActivePhase);
        }

        [Fact]
        public void StoreHasTheConfiguredSizeAndIsWidenedForSavedItems()
        {
            World.Start(admin: true);
            try
            {
                Configuration.storeWidth.Value = 6;
                Configuration.storeHeight.Value = 3;
                GameObject stone = StoneWithStore(2, 2);
                Inventory inv = Store(stone);
                Assert.Equal((6, 3), (inv.GetWidth(), inv.GetHeight()));
                // Six stacks reach the store's last column, which a narrower setting would cut
                // off.
                foreach (string item in new[] { "Stone", "Wood", "FineWood", "Resin", "Coal", "CopperOre" }) inv.AddItem(item, 5);

                // A smaller setting shapes only new stores, so the stone at (10, 2) gets 4 x 2.
                Configuration.storeWidth.Value = 4;
                Configuration.storeHeight.Value = 2;
                Inventory later = Store(StoneWithStore(10, 2));
                Assert.Equal((4, 2), (later.GetWidth(), later.GetHeight()));

                // The stone is built again from its ZDO, as when its zone loads: the items in column 5 stay reachable.
                ZDO zdo = stone.GetComponent<ZNetView>().GetZDO();
                int from = Log.Lines.Count;
                // Removing the instance and stepping twice rebuilds the stone from its ZDO.
                ZNetScene.instance.RemoveInstance(zdo);
                Frames.Step();
                Frames.Step();
                inv = Store(ZNetScene.instance.FindInstance(zdo).gameObject);
                // The width stays 6 to keep the saved items reachable, while the height follows
                // the new setting of 2.
                Assert.Equal((6, 2), (inv.GetWidth(), inv.GetHeight()));
                Assert.True(World.Logged(from, "items out to column 6 - kept 6 wide (StoreWidth is 4)"));
                Assert.Equal(5, Count(inv, "CopperOre"));
            }
            finally
            {
                // The defaults are put back so later stores are built at the normal size.
                Configuration.storeWidth.Value = KeeperStore.DefaultWidth;
                Configuration.storeHeight.Value = KeeperStore.DefaultHeight;
            }
        }

        [Fact]
        public void SupplyTopsUpASmelterAndAKilnFromTheStore()
        {
            World.Start(admin: true);
            Smelter smelter = GameWorld.Spawn("smelter", 6, 2).GetComponent<Smelter>();
            Smelter kiln = GameWorld.Spawn("charcoal_kiln", 2, 8).GetComponent<Smelter>();
            Inventory inv = Store(StoneWithStore(2, 2));
            inv.AddItem("CopperOre", 5);
            inv.AddItem("Coal", 5);
            inv.AddItem("Wood", 5);

            Frames.Advance(2.5f, 0.25f);   // one supply tick

            // The smelter gets 2 ore and 2 fuel and the kiln 2 wood, so each of the three kinds
            // falls from 5 to 3.
            Assert.Equal(2, smelter.GetQueueSize());
            Assert.Equal(2f, smelter.GetFuel(), 1);
            Assert.Equal(new[] { "Wood", "Wood" }, kiln.GetQueue());
            Assert.Equal((3, 3, 3), (Count(inv, "CopperOre"), Count(inv, "Coal"), Count(inv, "Wood")));
        }

        [Fact]
        public void SupplyMovesNothingFromAnEmptyStoreOrIntoAFullProducer()
        {
            World.Start(admin: true);
            Smelter smelter = GameWorld.Spawn("smelter", 6, 2).GetComponent<Smelter>();
            Inventory inv = Store(StoneWithStore(2, 2));
            Frames.Advance(4.5f, 0.25f);
            // From an empty store, nothing moves.
            Assert.Equal((0, 0f), (smelter.GetQueueSize(), smelter.GetFuel()));

            // Filling the ore queue and the fuel to their maximums leaves no room, so the stocked
            // store keeps all five of each and no failed handover is logged.
            for (int i = 0; i < smelter.m_maxOre; i++) smelter.RPC_AddOre(0L, "CopperOre", false);
            for (int i = 0; i < smelter.m_maxFuel; i++) smelter.RPC_AddFuel(0L);
            inv.AddItem("CopperOre", 5);
            inv.AddItem("Coal", 5);
            int logged = Log.Lines.Count;
            Frames.Advance(4f, 0.25f);

            Assert.Equal((5, 5), (Count(inv, "CopperOre"), Count(inv, "Coal")));
            Assert.Equal(smelter.m_maxOre, smelter.GetQueueSize());
            Assert.DoesNotContain(Log.Lines.Skip(logged), l => l.Contains("could not hand"));
        }

        [Fact]
        public void SupplyMovesAtMostTheTickBudgetAcrossProducers()
        {
            World.Start(admin: true);
            Smelter[] smelters = Enumerable.Range(0, 4).Select(i => GameWorld.Spawn("smelter", 6 + 3 * i, 2).GetComponent<Smelter>()).ToArray();
            Inventory inv = Store(StoneWithStore(2, 2));
            inv.AddItem("CopperOre", 50);
            inv.AddItem("Coal", 50);

            Frames.Advance(2.5f, 0.25f);   // one supply tick

            // 100 items start in the store and 12 leave in one tick. Three smelters take 2 ore
            // each and the fourth gets none, because the budget is spent.
            Assert.Equal(12, 100 - Count(inv, "CopperOre") - Count(inv, "Coal"));
            Assert.Equal(3, smelters.Count(s => s.GetQueueSize() == 2));
            Assert.Equal(1, smelters.Count(s => s.GetQueueSize() == 0));
        }

        [Fact]
        public void FeederFeedsAHungryTameFromTheStore()
        {
            World.Start(admin: true);
            Tameable boar = GameWorld.Spawn("Boar", 6, 6).GetComponent<Tameable>();
            Inventory inv = Store(StoneWithStore(2, 2));
            inv.AddItem("Raspberry", 3);
            Frames.Step();
            // The boar is hungry after a single step.
            Assert.True(boar.IsHungry());

            Frames.Advance(4f, 0.25f);

            Assert.False(boar.IsHungry());
            // One raspberry is used, 3 down to 2, and the boar is no longer hungry.
            Assert.Equal(2, Count(inv, "Raspberry"));
        }

        [Fact]
        public void FeederServesNothingToAFedTameOrWhatNoTameEats()
        {
            World.Start(admin: true);
            Tameable boar = GameWorld.Spawn("Boar", 6, 6).GetComponent<Tameable>();
            Inventory inv = Store(StoneWithStore(2, 2));
            inv.AddItem("Stone", 3);
            Frames.Advance(3f, 0.25f);
            Assert.True(boar.IsHungry());
            // Stone is not something a tame eats, so all three stay and the boar stays hungry.
            Assert.Equal(3, Count(inv, "Stone"));

            // After ResetFeedingTimer the boar is fed, so the raspberries stay at 3 and none is
            // dropped on the ground.
            boar.ResetFeedingTimer();
            inv.AddItem("Raspberry", 3);
            Frames.Advance(3f, 0.25f);

            Assert.Equal(3, Count(inv, "Raspberry"));
            Assert.DoesNotContain(ItemDrop.s_instances, d => d != null && d.name.StartsWith("Raspberry"));
        }

        [Fact]
        public void CatchUpCreditsAHeldKilnTheRealTimeTheWorldClockMissed()
        {
            World.Start(admin: true);
            Smelter kiln = GameWorld.Spawn("charcoal_kiln", 6, 2).GetComponent<Smelter>();
            // At 100 s per coal, the ten missed minutes give 600 / 100 = 6 coal.
            kiln.m_secPerProduct = 100f;
            for (int i = 0; i < 20; i++) kiln.RPC_AddOre(0L, "Wood", false);
            // Last tended ten real minutes ago, while the world clock stood still.
            kiln.m_nview.GetZDO().Set("afh_lastTend", DateTime.UtcNow.Ticks - TimeSpan.FromMinutes(10).Ticks);
            World.PlaceStone(2, 2);

            UntilHolding();
            Frames.Advance(1.5f, 0.25f);

            Assert.Equal(6, kiln.m_produced.TryGetValue("Coal", out int made) ? made : 0);
        }

        [Fact]
        public void CatchUpIsCappedAtAnHourAndNeedsAnEarlierTend()
        {
            World.Start(admin: true);
            ZNet.instance.SetNetTime(100000);   // a world far past the hour, so only the hour cap holds
            Smelter[] kilns = { GameWorld.Spawn("charcoal_kiln", 6, 2).GetComponent<Smelter>(),
                                GameWorld.Spawn("charcoal_kiln", 10, 2).GetComponent<Smelter>() };
            foreach (Smelter kiln in kilns)
            {
                // At 1000 s per coal, three hours would be 10.8 coal, but the one-hour cap gives
                // 3600 / 1000 = 3.6, counted as 3.
                kiln.m_secPerProduct = 1000f;
                for (int i = 0; i < 20; i++) kiln.RPC_AddOre(0L, "Wood", false);
            }
            // Three real hours ago for the first; the second has never been tended.
            kilns[0].m_nview.GetZDO().Set("afh_lastTend", DateTime.UtcNow.Ticks - TimeSpan.FromHours(3).Ticks);
            World.PlaceStone(2, 2);

            UntilHolding();
            Frames.Advance(1.5f, 0.25f);

            Assert.Equal(3, kilns[0].m_produced.TryGetValue("Coal", out int capped) ? capped : 0);
            // The second kiln has no afh_lastTend, so nothing is credited to it.
            Assert.Empty(kilns[1].m_produced);
        }

        [Fact]
        public void PinHoldsTamesStillWhileLoadingAndPutsAStrayBackInThePen()
        {
            World.Start(admin: true);
            World.PlaceStone(500, 500);
            MonsterAI inside = GameWorld.Spawn("Boar", 505, 503).GetComponent<MonsterAI>();
            // One boar is inside the leash at (505, 503), and the stray is 30 m out at (530, 500).
            MonsterAI stray = GameWorld.Spawn("Boar", 530, 500).GetComponent<MonsterAI>();
            bool heldWhileLoading = false;
            for (float t = 0; t < 60 && KeeperManager.ActivePhase != "Holding"; t += 0.5f)
            {
                Frames.Advance(0.5f, 0.25f);
                // A FrozenCount of 2 during Loading means both boars are pinned, with their
                // MonsterAI disabled.
                if (KeeperManager.ActivePhase == "Loading" && LivestockPin.FrozenCount == 2)
                    heldWhileLoading |= !inside.enabled && !stray.enabled;
            }
            Assert.True(heldWhileLoading);
            // Once the phase is Holding, both are enabled again.
            Assert.True(inside.enabled && stray.enabled);

            // One claim interval plus a second gives the keeper a pass at the pen.
            Frames.Advance(Configuration.claimIntervalSeconds.Value + 1f, 0.25f);

            Vector3 stone = new Vector3(500, 0, 500);
            Assert.InRange(Vector3.Distance(stray.transform.position, stone), 0f, 12f);   // the default 12 m leash
            // The stray ends within the leash, and the boar inside is not moved at all.
            Assert.Equal(new Vector3(505, 0, 503), inside.transform.position);
        }

        [Fact]
        public void PinMovesNoneOfAHerdWhollyOutsideAndTheStoneCarriesTheCount()
        {
            World.Start(admin: true);
            GameObject stone = World.PlaceStone(500, 500);
            // Both boars stand 30 m out, past the 12 m default leash.
            MonsterAI[] herd = { GameWorld.Spawn("Boar", 530, 500).GetComponent<MonsterAI>(),
                                 GameWorld.Spawn("Boar", 500, 530).GetComponent<MonsterAI>() };

            UntilHolding();
            Frames.Advance(Configuration.claimIntervalSeconds.Value + 1f, 0.25f);

            // With the whole herd outside, none is moved; the count of 2 goes onto the stone's ZDO
            // and into its hover text.
            Assert.Equal(new Vector3(530, 0, 500), herd[0].transform.position);
            Assert.Equal(new Vector3(500, 0, 530), herd[1].transform.position);
            Assert.Equal(2, stone.GetComponent<ZNetView>().GetZDO().GetInt(LivestockPin.HerdOutsideKey, 0));
            Assert.Contains("2 animal(s) outside the leash", GameWorld.Hover(stone));
        }
    }
}
