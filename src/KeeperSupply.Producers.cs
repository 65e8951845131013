using System;
using System.Collections.Generic;
using UnityEngine;

namespace AwayFromHome
{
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
                if (ic == null || ic.m_from == null)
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
                if (item != null && item.m_dropPrefab != null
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
                    if (view == null)
                    {
                        continue;
                    }
                    Smelter s = view.GetComponentInChildren<Smelter>();
                    if (s != null)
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
                GameObject go = ZNetScene.instance != null
                    ? ZNetScene.instance.GetPrefab(prefab)
                    : null;
                // This also counts a Smelter on an inactive child of the prefab.
                // The true argument includes inactive children in the search.
                producer = go != null && go.GetComponentInChildren<Smelter>(true) != null;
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
