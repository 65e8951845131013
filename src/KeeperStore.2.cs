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
    public sealed partial class KeeperStore : MonoBehaviour
    {
        /// <summary>Store footprint: four wide, two high.</summary>
        public const int Width = 4;
        public const int Height = 2;

        /// <summary>
        /// The chest look is shared by every store and harvested once. A store built before the
        /// harvest keeps Container defaults.
        /// </summary>
        private static Sprite _bkg;

        public Container Container
        {
            get { return _container; }
        }

        /// <summary>
        /// Takes a chest's look (inventory background and open/close effects) off a vanilla
        /// container, once per session.
        /// Borrow a vanilla Container's inventory background and open/close effects
        /// once, so our slots look right. Cosmetic, fail-quiet.
        /// </summary>
        public static void HarvestChestLook()
        {
            // Set before the scan so that a miss is not retried, and cleared only when ZNetScene
            // is not up yet.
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
                    // Takes the first container prefab that has a background; its effects are
                    // copied even when null, and Configure applies only the non-null ones.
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

        /// <summary>How many item rows a Keeper Stone's zdo holds, read from its saved items.</summary>
        /// Item count of a Keeper Stone's store, read straight from the ZDO blob.
        public static int StoredItemCount(ZDO stone)
        {
            // Unlike ItemCount, this reads the saved blob and needs no live store.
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
                // Only the count is needed, read by the same parse the store's width uses.
                return ReadExtent(new ZPackage(items).GetArray()).Count;
            }
            catch
            {
                // Unreadable saved data counts as empty rather than throwing to the caller.
                return 0;
            }
        }

    }

    /// <summary>
    /// Restocks producers (smelters and the like) within reach of the Keeper Stone from the stone's own
    /// store: ore first, then fuel. Runs on the stone's owner every <see cref="TickSeconds"/>.
    /// Items reserved for feeding are not taken.
    /// </summary>
    public sealed partial class KeeperSupply : MonoBehaviour
    {

        /// <summary>Seconds between producer scans.</summary>
        private const float RescanSeconds = 15f;

        /// <summary>The whole tick, spread over producers.</summary>
        private const int MaxTransfersPerTick = 12;

        private ZNetView _nview;
        private KeeperStore _store;
        /// <summary>
        /// These are live components that can be destroyed between scans. TopUp checks each one
        /// before use.
        /// </summary>
        private readonly List<Smelter> _producers = new List<Smelter>();

        /// <summary>Producers the last scan found.</summary>
        public int ProducerCount
        {
            get { return _producers.Count; }
        }

        /// <summary>
        /// The first item in the store this producer will accept, in the order of its conversions.
        /// Reserved names are skipped.
        /// </summary>
        /// <summary>First item the smelter both EXISTS as in this store and is ALLOWED to take.</summary>
        private static ItemDrop.ItemData FirstAcceptedOre(Smelter s, Inventory inv)
        {
            // Walks the conversions in the station's own list order, so when the store holds
            // several accepted ores the earliest listed one goes first; null ends TopUp's ore
            // loop.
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
        // Producers within reach: the stone's zone and the ring of zones around it.
        private void Rescan(float reach)
        {
            // The next scan time is set before anything can return or throw, so a failed scan
            // waits 15 s instead of retrying every tick.
            // The next rescan time is set first, so a failed scan still waits the full 15 seconds
            // before retrying.
            _rescanAt = UnityEngine.Time.time + RescanSeconds;
            // The list is emptied before the scan; when the game systems are missing it stays
            // empty and Tick sends nothing.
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
                // Distances are compared squared, so a 20 m reach becomes 400.
                float r2 = reach * reach;
                Scratch.Clear();
                // The zone search only gathers candidates; the distance test below is what
                // enforces reach.
                ZoneCompat.FindSector(ZoneSystem.GetZone(at), 1, 0, Scratch);
        // The cached prefab check runs before the instance lookup, and a ZDO with no
        // loaded instance is skipped.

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
                // A scan that throws part-way leaves no half-filled list behind.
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
            // The cache is filled the first time a prefab hash is seen and is never invalidated.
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
                // The true argument includes inactive children in the search.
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
