/*
 * Feeds nearby smelter-type stations from the stone's own inventory on a two-second repeating
 * timer, acting only where this peer owns both the stone and the station. Tick checks
 * configuration and ownership, refreshes the station list every 15 seconds through Rescan, and
 * fills the shared Reserved set from KeeperFeeder so items fed to the pen are left alone. It then
 * walks the list from a rotating cursor under a per-tick transfer budget. TopUp moves items one at
 * a time: it removes an item from the store, calls the station's RPC and checks the station's
 * queue or fuel, and PutBack returns any refused item.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace AwayFromHome
{
    /// <summary>
    /// The stone's own supply run.
    /// <para>
    /// Every couple of seconds, while restockProduction is on and this stone's store holds
    /// anything, it tops up the smelter-class producers within reach (kilns, furnaces,
    /// smelters, windmills) from that store: ores/materials into the smelter queue via
    /// RPC_AddOre, fuel via RPC_AddFuel. It skips what its own autoFeed run is reserving to a
    /// pen. If the store empties, everything else carries on untouched.
    /// </para>
    /// </summary>
    public sealed partial class KeeperSupply : MonoBehaviour
    {
        /// <summary>
        /// Interval for both the first Tick and each repeat, as passed to InvokeRepeating in Start.
        /// </summary>
        /// <summary>Seconds between supply ticks.</summary>
        private const float TickSeconds = 2f;
        /// <summary>
        /// Counts every refused hand-over across all stones in the process and only ever grows; the
        /// warnings are throttled separately by _handOverWarned.
        /// </summary>
        internal static int HandOverFailures;
        /// <summary>
        /// Set by the first refused hand-over in a tick, so later failures in that tick are counted
        /// but not logged; Tick resets it.
        /// </summary>
        private bool _handOverWarned;   // once per tick
        /// <summary>
        /// With at most 2 ore and 2 fuel per station, one station can take at most 4 of the 12-item
        /// budget, so at least three stations are served each tick before the budget runs out.
        /// </summary>
        /// <summary>Per producer, per tick, for ore and for fuel each.</summary>
        private const int PerProducerPerTick = 2;   // a few seconds to top a nearly-empty kiln up
        /// <summary>
        /// Starts at -1, a count Rescan can never produce, so the first scan is always reported.
        /// </summary>
        private int _lastReported = -1;   // what verbose logging last said, so a steady 13 is not repeated every 15s

        /// <summary>
        /// Time.time at or after which Tick calls Rescan again; it starts at 0, so the first Tick
        /// always scans.
        /// </summary>
        private float _rescanAt;
        /// <summary>
        /// Rotating start index into _producers; Tick takes it modulo the list length, so it needs
        /// no reset when the list changes size.
        /// </summary>
        private int _cursor;
        /// <summary>
        /// Per prefab hash, whether the prefab has a Smelter anywhere in its children; shared by
        /// all stones and kept for the process, including false results recorded after a lookup
        /// error.
        /// </summary>
        /// <summary>Whether a prefab holds a producer, judged once per prefab per session.</summary>
        private static readonly Dictionary<int, bool> ProducerByPrefab = new Dictionary<int, bool>();
        /// <summary>
        /// Reusable buffer for FindSector's results, shared across stones and emptied in Rescan's
        /// finally block.
        /// </summary>
        /// <summary>Reused list for the zdo scan.</summary>
        private static readonly List<ZDO> Scratch = new List<ZDO>();
        // What the pen's own run is feeding (edible names): reserved here so the two runs never
        // both move the same item — whichever handed its RPC first would otherwise lose the item.
        /// <summary>Item names a producer must not be given (kept for feeding).</summary>
        private static readonly HashSet<string> Reserved = new HashSet<string>();

        /// <summary>
        /// If the ZNetView is missing or invalid when Start runs, no timer is scheduled and this
        /// component never ticks; a missing KeeperStore only makes each Tick find no inventory.
        /// </summary>
        private void Start()
        {
            _nview = GetComponent<ZNetView>();
            _store = GetComponent<KeeperStore>();
            if (_nview == null || !_nview.IsValid()) return;
            // The first tick comes 2 s after Start, then one every 2 s.
            InvokeRepeating(nameof(Tick), TickSeconds, TickSeconds);
        }

        private void Tick()
        {
            _handOverWarned = false;   // once per tick, so a persistent failure is warned about once a tick rather than not at all
            // Any exception inside a tick is logged with its full stack and swallowed, so the
            // repeating timer keeps firing.
            try
            {
                if (!Configuration.restockProduction.Value) return;
                if (_nview == null || !_nview.IsValid()) return;
                // Owner only.
                if (!_nview.IsOwner()) return;
                float reach = Configuration.productionReachMeters.Value;
                // A reach of zero or less switches restocking off for this stone before any scan.
                if (reach <= 0f) return;

                // The inventory is fetched anew on every tick rather than kept between ticks.
                Inventory inv = _store != null ? _store.FreshInventory() : null;
                if (inv == null || inv.NrOfItems() == 0)
                {
                    if (Time.time >= _rescanAt) Rescan(reach);   // still re-look sometimes: a smelter can be built later
                    return;
                }
                // A rescan is due at most every 15 seconds, so a station built in between is
                // picked up on the next rescan.
                // Nothing to give: only keep the scan current.
                if (Time.time >= _rescanAt) Rescan(reach);
                // Even with nothing to give, the scan is kept fresh so ProducerCount stays
                // current.
                if (_producers.Count == 0) return;

                // So this run and the feeder can both move THROUGH this stone without one of
                // them holding another's hand: what the pen's run feeds is the pen's.
                Reserved.Clear();
                // Reserved is static, so it is cleared and refilled on every tick that reaches the
                // transfers; it then holds only this stone's pen items for this tick's TopUp and
                // FirstAcceptedOre calls. With autoFeed off it stays empty and nothing is held
                // back.
                ZDO mine = _nview.GetZDO();
                if (mine != null && Configuration.autoFeed.Value)
                    KeeperFeeder.CollectEdibleNames(transform.position, KeeperFeeder.FeedRange(mine), Reserved);

                int budget = MaxTransfersPerTick;
                int fed = 0;
                // With three producers and _cursor at 4, the order is index 1, 2, 0; the loop
                // stops early once the budget reaches zero.
                // The starting producer rotates by one each tick. When the budget runs out early,
                // the same producers do not always go first.
                for (int step = 0; step < _producers.Count && budget > 0; step++)
                {
                    Smelter p = _producers[(_cursor + step) % _producers.Count];
                    // TopUp receives the remaining budget and returns how many items it moved, ore
                    // and fuel together.
                    int moved = TopUp(p, inv, budget);
                    budget -= moved;
                    // fed counts stations that got at least one item, not the items themselves.
                    if (moved > 0) fed++;
                }
                _cursor++;   // next tick starts at a different producer, so one cannot starve the rest
                if (fed > 0 && Configuration.verboseLogging.Value)
                    Plugin.Log.LogInfo(
                        $"AwayFromHome: the Keeper Stone restocked {fed} of {_producers.Count} producer(s) from its own slots.");
            }
            catch (Exception ex)
            {
                Plugin.Log.LogError(
                    $"AwayFromHome: the Keeper Stone's supply run failed a tick (non-fatal, it will try again). Reason: {ex}");
            }
        }

        /// <summary>
        /// Follows InnerException down to the innermost exception, so the warning carries that one
        /// message instead of a full stack.
        /// </summary>
        private static string RootMessage(Exception ex)
        {
            while (ex.InnerException != null) ex = ex.InnerException;
            return ex.Message;
        }

        /// <summary>Hand an item that could not be delivered home: back to the store, else beside the stone.</summary>
        private static bool PutBack(Inventory inv, ItemDrop.ItemData back, Vector3 stone)
        {
            // The clone holds one unit, so AddItem either takes it back or finds no room; only
            // then is it dropped one metre above the stone, and false tells the warning where it
            // went.
            if (inv.AddItem(back)) return true;
            ItemDrop.DropItem(back, 1, stone + Vector3.up, Quaternion.identity);
            return false;
        }

        /// <summary>
        /// Feed one smelter-class producer from this stone's store, up to the per-tick budget:
        /// ores/materials it accepts into its queue, then fuel into its fuel slot. Still needs
        /// the STATION's own ZNetView owned here — that is the one thing the restock does not
        /// get from the stone.
        /// </summary>
        /// Moves ore and fuel into one producer and returns how many items were moved.
        /// <paramref name="budget"/> is how many moves are left this tick.
        private int TopUp(Smelter s, Inventory inv, int budget)
        {
            // Ore and fuel are only sent to producers this peer owns. Other producers are skipped.
            // Returns the number of items this call moved, ore and fuel counted together; this
            // ownership check on the station is separate from Tick's owner check on the stone.
            if (s == null) return 0;
            ZNetView nv = s.m_nview;
            if (nv == null || !nv.IsValid() || !nv.IsOwner()) return 0;   // someone else's station — not authoritative

            int moved = 0;

            // Ore first.
            // Ore/material first: an empty queue means a cold kiln.
            // The queue count is advanced locally for each ore sent rather than re-read. With a
            // queue of 8 and m_maxOre 10, at most 2 ore are added.
            for (int queue = s.GetQueueSize(), taken = 0;
                 queue < s.m_maxOre && taken < PerProducerPerTick && moved < budget;
                 queue++, taken++, moved++)
            {
                // Each pass adds one ore. queue counts up from the station's size at entry, so
                // with m_maxOre 10 and 9 queued only one is sent, and taken caps the run at
                // PerProducerPerTick even when the queue is empty.
                ItemDrop.ItemData ore = FirstAcceptedOre(s, inv);
                if (ore == null) break;

                // GetItem matches the shared name, but RPC_AddOre is sent the drop prefab's name.
                // The RPC is addressed by the item's drop-prefab name, while the store was
                // searched by its shared name.
                string prefabName = ore.m_dropPrefab.name;
                bool cheated = ore.m_cheated;        // the RPC's signature is (itemPrefabName, cheat)
                ItemDrop.ItemData back = ore.Clone();   // one copy, held before the removal, to send home if the delivery fails
                back.m_stack = 1;

                // One code path, hosted or not: the station's own RPC handler does the checks.
                bool owner = nv.IsOwner();
                // The queue size just before the call is the baseline for deciding whether the
                // station accepted the item.
                int queueBefore = s.GetQueueSize();
                inv.RemoveItem(ore, 1);   // as the worker: leaving the store is REAL only once the station accepts
                string refusal = null;
                try
                {
                    // The RPC goes through the station's own ZNetView, so the station's handler
                    // applies its own rules.
                    nv.InvokeRPC("RPC_AddOre", prefabName, cheated);
                }
                catch (Exception ex)
                {
                    refusal = "the call failed (" + RootMessage(ex) + ")";
                }
                // A delivery counts as refused when the call threw or, on the owning peer, the
                // queue did not grow by exactly one; for example, 4 before and 4 after is a
                // refusal.
                if (refusal == null && owner && s.GetQueueSize() != queueBefore + 1)
                    refusal = $"the station did not queue it (its queue went {queueBefore} -> {s.GetQueueSize()})";
                if (refusal != null)
                {
                    // Not delivered. The item goes BACK to the stone's store (or at its feet
                    // if that is full), and said about.
                    bool home = PutBack(inv, back, transform.position);
                    HandOverFailures++;
                    // After a refusal the loop stops for this station either way; only the first
                    // refusal in the whole tick is logged.
                    if (_handOverWarned) break;
                    _handOverWarned = true;
                    Plugin.Log.LogWarning(
                        $"AwayFromHome: a Keeper Stone could not hand {prefabName} to " +
                        $"{Utils.GetPrefabName(s.gameObject)}: {refusal}. The item " +
                        $"{(home ? "is back in the stone's store" : "was dropped at the stone (its store was full)")}; " +
                        $"it will try again next tick.");
                    break;
                }
            }

            // Then fuel, one per step, never past the ceiling.
            // Then fuel, if a fuel item is known: the fuel slot has its own cap.
            if (s.m_fuelItem != null && s.m_fuelItem.m_itemData != null && s.m_fuelItem.m_itemData.m_shared != null)
            {
                // Fuel is looked up in the store by the fuel item's shared name, and is skipped
                // entirely while the pen's run claims that same name.
                string fuelName = s.m_fuelItem.m_itemData.m_shared.m_name;
                if (!Reserved.Contains(fuelName))   // the pen's run is feeding this item to its pen right now
                {
                    for (float fuel = s.GetFuel(), taken = 0;
                         fuel <= s.m_maxFuel - 1f && taken < PerProducerPerTick && moved < budget;
                         fuel++, taken++, moved++)
                    {
                        // Fuel is added only while a whole unit fits. With m_maxFuel 10, fuel at 8.5
                        // takes one unit and fuel at 9.5 takes none.
                        // Fuel is sent while the counter is at least one below m_maxFuel: with
                        // m_maxFuel 10 and 8.5 held, 8.5 passes (8.5 ≤ 9) but the next value, 9.5,
                        // does not, so one unit goes.
                        ItemDrop.ItemData item = inv.GetItem(fuelName, -1, false);
                        if (item == null) break;
                        ItemDrop.ItemData back = item.Clone();   // held before the removal, for the failure path
                        back.m_stack = 1;
                        // With a slack of 0.5, fuel going from 6 to 6.3 after the call reads as a
                        // refusal, while 6 to 7 is accepted.
                        const float Slack = 0.5f;   // predicted fuel may read slightly behind the server
                        bool owner = nv.IsOwner();
                        float fuelBefore = s.GetFuel();
                        // One unit leaves the store before the call; the clone made above is what
                        // returns if the station refuses it.
                        inv.RemoveOneItem(item);   // as the worker: real only once the station takes it
                        string refusal = null;
                        try
                        {
                            // RPC_AddFuel takes no item name. It always adds the producer's own fuel
                            // item.
                            nv.InvokeRPC("RPC_AddFuel");
                        }
                        catch (Exception ex)
                        {
                            refusal = "the call failed (" + RootMessage(ex) + ")";
                        }
                        if (refusal == null && owner && s.GetFuel() < fuelBefore + Slack)
                            refusal = $"the station did not take it (its fuel went {fuelBefore:0.#} -> {s.GetFuel():0.#})";
                        if (refusal != null)
                        {
                            bool home = PutBack(inv, back, transform.position);
                            HandOverFailures++;
                            if (_handOverWarned) break;
                            _handOverWarned = true;
                            Plugin.Log.LogWarning(
                                $"AwayFromHome: a Keeper Stone could not hand {fuelName} to " +
                                $"{Utils.GetPrefabName(s.gameObject)}: {refusal}. The item " +
                                $"{(home ? "is back in the stone's store" : "was dropped at the stone (its store was full)")}; " +
                                $"it will try again next tick.");
                            break;
                        }
                    }
                }
            }
            // Ore and fuel moves are counted together against the tick's budget.
            return moved;
        }

    }
}
