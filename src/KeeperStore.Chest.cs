using System;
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
                    if (prefab == null)
                    {
                        continue;
                    }
                    // Takes the first container prefab that has a background; its effects are
                    // copied even when null, and Configure applies only the non-null ones.
                    Container c = prefab.GetComponent<Container>();
                    // The first container with a background wins, in the order of ZNetScene's
                    // prefab list.
                    if (c == null || c.m_bkg == null)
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
}
