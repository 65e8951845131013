using System;
using System.Collections.Generic;
using UnityEngine;

namespace AwayFromHome
{
    /// <summary>
    /// The Keeper Stone's storage: a Container on an "AFH_Store" child of the stone, created at Start.
    /// <c>m_rootObjectOverride</c> names the stone's ZNetView, so the store is tied to the stone.
    /// Empty stores are not auto-destroyed.
    /// </summary>
    public sealed class KeeperStore : MonoBehaviour
    {
        /// <summary>Store footprint: four wide, two high.</summary>
        public const int Width = 4;
        public const int Height = 2;

        private const string ChildName = "AFH_Store";

        /// <summary>
        /// The chest look is shared by every store and harvested once. A store built before the
        /// harvest keeps Container defaults.
        /// </summary>
        private static Sprite _bkg;
        private static EffectList _openEffects;
        private static EffectList _closeEffects;
        private static bool _harvested;

        private Container _container;
        private ZNetView _nview;

        public Container Container
        {
            get { return _container; }
        }

        /// <summary>
        /// Takes a chest's look (inventory background and open/close effects) off a vanilla
        /// container, once per session.
        /// </summary>
        public static void HarvestChestLook()
        {
            if (_harvested)
            {
                return;
            }
            // As with the ring: this is set before the search so a throw is not retried. It is
            // only cleared when the scene is not up yet.
            _harvested = true;
            try
            {
                if (ZNetScene.instance == null)
                {
                    _harvested = false;
                    return;
                }
                foreach (GameObject prefab in ZNetScene.instance.m_prefabs)
                {
                    if (prefab == (UnityEngine.Object)null)
                    {
                        continue;
                    }
                    Container c = prefab.GetComponent<Container>();
                    // The first container with a background wins, in the order of ZNetScene's
                    // prefab list.
                    if (c == (UnityEngine.Object)null || c.m_bkg == (UnityEngine.Object)null)
                    {
                        continue;
                    }
                    _bkg = c.m_bkg;
                    _openEffects = c.m_openEffects;
                    _closeEffects = c.m_closeEffects;
                    Plugin.Log.LogInfo($"AwayFromHome: took the Keeper Stone's inventory look from '{prefab.name}'.");
                    return;
                }
                Plugin.Log.LogWarning(
                    "AwayFromHome: found no vanilla container to copy an inventory background from - the "
                    + "Keeper Stone's slots will look plain, but they work.");
            }
            catch (Exception e)
            {
                Plugin.Log.LogError(
                    $"AwayFromHome: harvesting the chest look failed (non-fatal, cosmetic only). Reason: {e}");
            }
        }

        private void Start()
        {
            try
            {
                _nview = GetComponent<ZNetView>();
                // Without a valid network view there is no zdo to tie the store to, so no store is
                // built.
                if (_nview == null || !_nview.IsValid())
                {
                    return;
                }

                // A stone never gets a second store child.
                if (transform.Find(ChildName) != (UnityEngine.Object)null)
                {
                    return;
                }

                // Parented before adding the Container, and kept inactive until it is configured.
                GameObject child = new GameObject(ChildName);
                // While the child is inactive, the Container's Awake is held back until
                // SetActive(true). By then every field below is already in place.
                child.SetActive(false);
                child.transform.SetParent(transform, false);
                Container c = child.AddComponent<Container>();
                // The container's items are saved in the stone's zdo, which is what
                // StoredItemCount reads.
                c.m_rootObjectOverride = _nview;
                c.m_name = "Keeper Stone";
                c.m_width = Width;
                c.m_height = Height;
                c.m_privacy = Container.PrivacySetting.Public;
                c.m_checkGuardStone = true;
                c.m_autoDestroyEmpty = false;
                // If the harvest found nothing, the Container's own defaults are kept.
                if (_bkg != (UnityEngine.Object)null)
                {
                    c.m_bkg = _bkg;
                }
                if (_openEffects != null)
                {
                    c.m_openEffects = _openEffects;
                }
                if (_closeEffects != null)
                {
                    c.m_closeEffects = _closeEffects;
                }
                child.SetActive(true);
                _container = c;
            }
            catch (Exception e)
            {
                // Non-fatal: the stone still keeps the site, it just has no slots.
                Plugin.Log.LogError(
                    $"AwayFromHome: building the Keeper Stone's store failed (non-fatal - the stone still "
                    + $"keeps the site, it just has no slots). Reason: {e}");
            }
        }

        /// <summary>How many item rows a Keeper Stone's zdo holds, read from its saved items.</summary>
        public static int StoredItemCount(ZDO stone)
        {
            if (stone == null)
            {
                return 0;
            }
            try
            {
                // A stone that has never held anything has no saved items and counts as 0.
                string items = stone.GetString(ZDOVars.s_items, "");
                if (string.IsNullOrEmpty(items))
                {
                    return 0;
                }
                // Only the count is needed: the header is the item format version and then the row
                // count - read those two ints and stop.
                ZPackage pkg = new ZPackage(items);
                // This skips the format version. Only the row count that follows is used.
                pkg.ReadInt();
                // A negative count from bad data is clamped to 0.
                return Mathf.Max(0, pkg.ReadInt());
            }
            catch
            {
                // Unreadable saved data counts as empty rather than throwing to the caller.
                return 0;
            }
        }

        /// <summary>How many items this store holds right now.</summary>
        public int ItemCount()
        {
            try
            {
                Inventory inv = _container != (UnityEngine.Object)null ? _container.GetInventory() : null;
                return inv != null ? inv.NrOfItems() : 0;
            }
            catch
            {
                return 0;
            }
        }
    }

    /// <summary>
    /// Restocks producers (smelters and the like) within reach of the Keeper Stone from the stone's own
    /// store: ore first, then fuel. Runs on the stone's owner every <see cref="TickSeconds"/>.
    /// Items reserved for feeding are not taken.
    /// </summary>
    public sealed class KeeperSupply : MonoBehaviour
    {
        /// <summary>Seconds between supply ticks.</summary>
        private const float TickSeconds = 2f;

        /// <summary>Seconds between producer scans.</summary>
        private const float RescanSeconds = 15f;

        /// <summary>Per producer, per tick, for ore and for fuel each.</summary>
        private const int PerProducerPerTick = 2;

        /// <summary>The whole tick, spread over producers.</summary>
        private const int MaxTransfersPerTick = 12;

        private ZNetView _nview;
        private KeeperStore _store;
        /// <summary>
        /// These are live components that can be destroyed between scans. TopUp checks each one
        /// before use.
        /// </summary>
        private readonly List<Smelter> _producers = new List<Smelter>();
        private float _rescanAt;
        private int _cursor;
        private int _lastReported = -1;

        /// <summary>Whether a prefab holds a producer, judged once per prefab per session.</summary>
        private static readonly Dictionary<int, bool> ProducerByPrefab = new Dictionary<int, bool>();

        /// <summary>Reused list for the zdo scan.</summary>
        private static readonly List<ZDO> Scratch = new List<ZDO>();

        /// <summary>Item names a producer must not be given (kept for feeding).</summary>
        private static readonly HashSet<string> Reserved = new HashSet<string>();

        /// <summary>Producers the last scan found.</summary>
        public int ProducerCount
        {
            get { return _producers.Count; }
        }

        private void Start()
        {
            _nview = GetComponent<ZNetView>();
            _store = GetComponent<KeeperStore>();
            if (_nview == null || !_nview.IsValid())
            {
                return;
            }
            // The first tick comes 2 s after Start, then one every 2 s.
            InvokeRepeating(nameof(Tick), TickSeconds, TickSeconds);
        }

        private void Tick()
        {
            try
            {
                if (!Configuration.restockProduction.Value)
                {
                    return;
                }
                if (_nview == null || !_nview.IsValid())
                {
                    return;
                }

                // Owner only.
                if (!_nview.IsOwner())
                {
                    return;
                }

                float reach = Configuration.productionReachMeters.Value;
                if (reach <= 0f)
                {
                    return;
                }

                Inventory store = _store != null && _store.Container != (UnityEngine.Object)null
                    ? _store.Container.GetInventory()
                    : null;
                if (store == null || store.NrOfItems() == 0)
                {
                    // Nothing to give: only keep the scan current.
                    if (UnityEngine.Time.time >= _rescanAt)
                    {
                        // Even with nothing to give, the scan is kept fresh so ProducerCount stays
                        // current.
                        Rescan(reach);
                    }
                    return;
                }

                if (UnityEngine.Time.time >= _rescanAt)
                {
                    Rescan(reach);
                }
                if (_producers.Count == 0)
                {
                    return;
                }

                Reserved.Clear();
                ZDO own = _nview.GetZDO();
                if (own != null && Configuration.autoFeed.Value)
                {
                    KeeperFeeder.CollectEdibleNames(transform.position, KeeperFeeder.FeedRange(own), Reserved);
                }

                int budget = MaxTransfersPerTick;
                int touched = 0;
                int n = _producers.Count;
                // The starting producer rotates by one each tick. When the budget runs out early,
                // the same producers do not always go first.
                for (int i = 0; i < n && budget > 0; i++)
                {
                    Smelter s = _producers[(_cursor + i) % n];
                    int moved = TopUp(s, store, budget);
                    budget -= moved;
                    if (moved > 0)
                    {
                        touched++;
                    }
                }
                _cursor++;

                if (touched > 0 && Configuration.verboseLogging.Value)
                {
                    Plugin.Log.LogInfo(
                        $"AwayFromHome: the Keeper Stone restocked {touched} of {n} producer(s) from its own slots.");
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogError(
                    $"AwayFromHome: the Keeper Stone's supply run failed a tick (non-fatal, it will try "
                    + $"again). Reason: {e}");
            }
        }

        /// <summary>
        /// Moves ore and fuel into one producer and returns how many items were moved.
        /// <paramref name="budget"/> is how many moves are left this tick.
        /// </summary>
        private int TopUp(Smelter s, Inventory inv, int budget)
        {
            if (s == (UnityEngine.Object)null)
            {
                return 0;
            }
            ZNetView nview = s.m_nview;
            // Ore and fuel are only sent to producers this peer owns. Other producers are skipped.
            if (nview == (UnityEngine.Object)null || !nview.IsValid() || !nview.IsOwner())
            {
                return 0;
            }
            int touched = 0;

            // Ore first.
            int cap = s.GetQueueSize();
            // The queue count is advanced locally for each ore sent rather than re-read. With a
            // queue of 8 and m_maxOre 10, at most 2 ore are added.
            for (int took = 0; cap < s.m_maxOre && took < PerProducerPerTick && touched < budget; cap++, took++, touched++)
            {
                ItemDrop.ItemData item = FirstAcceptedOre(s, inv);
                if (item == null)
                {
                    break;
                }
                // GetItem matches the shared name, but RPC_AddOre is sent the drop prefab's name.
                string name = item.m_dropPrefab.name;
                inv.RemoveItem(item, 1);
                nview.InvokeRPC("RPC_AddOre", name);
            }

            // Then fuel, one per step, never past the ceiling.
            if (s.m_fuelItem != (UnityEngine.Object)null
                && s.m_fuelItem.m_itemData != null
                && s.m_fuelItem.m_itemData.m_shared != null)
            {
                string fuel = s.m_fuelItem.m_itemData.m_shared.m_name;
                if (!Reserved.Contains(fuel))
                {
                    float cur = s.GetFuel();
                    // Fuel is added only while a whole unit fits. With m_maxFuel 10, fuel at 8.5
                    // takes one unit and fuel at 9.5 takes none.
                    for (int took = 0;
                         cur <= s.m_maxFuel - 1f && took < PerProducerPerTick && touched < budget;
                         cur++, took++, touched++)
                    {
                        ItemDrop.ItemData item = inv.GetItem(fuel, -1, false);
                        if (item == null)
                        {
                            break;
                        }
                        inv.RemoveOneItem(item);
                        // RPC_AddFuel takes no item name. It always adds the producer's own fuel
                        // item.
                        nview.InvokeRPC("RPC_AddFuel");
                    }
                }
            }

            // Ore and fuel moves are counted together against the tick's budget.
            return touched;
        }

        /// <summary>
        /// The first item in the store this producer will accept, in the order of its conversions.
        /// Reserved names are skipped.
        /// </summary>
        private static ItemDrop.ItemData FirstAcceptedOre(Smelter s, Inventory inv)
        {
            if (s.m_conversion == null)
            {
                return null;
            }
            // The order of m_conversion decides which ore is given first.
            foreach (Smelter.ItemConversion ic in s.m_conversion)
            {
                if (ic == null || ic.m_from == (UnityEngine.Object)null)
                {
                    continue;
                }
                ItemDrop from = ic.m_from;
                if (from.m_itemData == null || from.m_itemData.m_shared == null)
                {
                    continue;
                }
                string name = from.m_itemData.m_shared.m_name;
                if (Reserved.Contains(name))
                {
                    continue;
                }
                ItemDrop.ItemData item = inv.GetItem(name, -1, false);
                if (item != null && item.m_dropPrefab != (UnityEngine.Object)null
                    && s.IsItemAllowed(item.m_dropPrefab.name))
                {
                    return item;
                }
            }
            return null;
        }

        /// <summary>
        /// Looks for producers in the stone's zone and its neighbours, within <paramref name="reach"/>,
        /// judging each zdo by its prefab (<see cref="IsProducerPrefab"/>) before looking up its instance.
        /// </summary>
        private void Rescan(float reach)
        {
            // The next scan time is set before anything can return or throw, so a failed scan
            // waits 15 s instead of retrying every tick.
            _rescanAt = UnityEngine.Time.time + RescanSeconds;
            _producers.Clear();
            if (ZDOMan.instance == null || ZoneSystem.instance == null || ZNetScene.instance == null)
            {
                return;
            }
            try
            {
                Vector3 at = transform.position;
                // This compares squared distances, so no square root is needed. A reach of 20 m
                // compares against 400.
                float r2 = reach * reach;
                Scratch.Clear();
                ZoneCompat.FindSector(ZoneSystem.GetZone(at), 1, 0, Scratch);

                foreach (ZDO zdo in Scratch)
                {
                    if (zdo == null || !zdo.IsValid())
                    {
                        continue;
                    }
                    // The distance test comes first because it is cheaper than the prefab lookup.
                    if ((zdo.GetPosition() - at).sqrMagnitude > r2 || !IsProducerPrefab(zdo))
                    {
                        continue;
                    }
                    // A zdo with no loaded instance on this peer is skipped.
                    ZNetView view = ZNetScene.instance.FindInstance(zdo);
                    if (view == (UnityEngine.Object)null)
                    {
                        continue;
                    }
                    Smelter s = view.GetComponentInChildren<Smelter>();
                    if (s != (UnityEngine.Object)null)
                    {
                        _producers.Add(s);
                    }
                }
            }
            catch (Exception e)
            {
                _producers.Clear();
                Plugin.Log.LogError(
                    $"AwayFromHome: looking for producers near a Keeper Stone failed (non-fatal, nothing "
                    + $"is restocked this pass). Reason: {e}");
            }
            finally
            {
                // Scratch is shared by every stone, so it is emptied even after a failure.
                Scratch.Clear();
            }

            // A message is logged only when the count changes. Because _lastReported starts at -1,
            // the first scan always logs.
            if (Configuration.verboseLogging.Value && _producers.Count != _lastReported)
            {
                _lastReported = _producers.Count;
                Plugin.Log.LogInfo(
                    $"AwayFromHome: the Keeper Stone at ({transform.position.x:0}, {transform.position.z:0}) "
                    + $"can see {_producers.Count} producer(s) within {reach:0.#}m.");
            }
        }

        /// <summary>Whether a zdo's prefab holds a Smelter, cached per prefab. A prefab that cannot be
        /// resolved is not a producer.</summary>
        private static bool IsProducerPrefab(ZDO zdo)
        {
            int prefab = zdo.GetPrefab();
            bool known;
            if (ProducerByPrefab.TryGetValue(prefab, out known))
            {
                return known;
            }
            bool producer = false;
            try
            {
                GameObject go = ZNetScene.instance != (UnityEngine.Object)null
                    ? ZNetScene.instance.GetPrefab(prefab)
                    : null;
                // This also counts a Smelter on an inactive child of the prefab.
                producer = go != (UnityEngine.Object)null && go.GetComponentInChildren<Smelter>(true) != (UnityEngine.Object)null;
            }
            catch (Exception e)
            {
                Plugin.Log.LogError(
                    $"AwayFromHome: could not tell whether a prefab was a producer (treated as not). Reason: {e}");
            }
            // A false result, including one from an exception, is cached too, so that prefab is
            // not tried again this session.
            ProducerByPrefab[prefab] = producer;
            return producer;
        }
    }
}
