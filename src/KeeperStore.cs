/*
 * Gives each Keeper Stone a vanilla Container child that keeps its items on the stone's own ZDO,
 * sized from config. HarvestChestLook copies a vanilla chest's background and open and close
 * effects. EnsureTemplate puts an inactive, configured Container on the stone prefab. Each live
 * stone's Start then adopts or builds that child, widening it when saved items reach past the
 * configured width. ReadExtent parses the saved item blob, EffectiveWidth turns the result into a
 * width, and StoredItemCount reuses the parse to count items with no live store.
 */
using System;
using UnityEngine;

namespace AwayFromHome
{
    /// <summary>
    /// An ordinary vanilla Container child on the Keeper Stone, storing its items
    /// on the stone's ZDO.
    /// </summary>
    public sealed partial class KeeperStore : MonoBehaviour
    {
        // The size is a server-wide config value, clamped to MinSize..MaxSize.
        public const int DefaultWidth = 4; // 4x2, the classic chest
        public const int DefaultHeight = 2;
        public const int MinSize = 1;
        public const int MaxSize = 8;
        /// <summary>
        /// Floor width used when the saved positions cannot be read.
        /// </summary>
        private const int WidestBefore1019 = 4;

        public const string ChildName = "AFH_Store";

        // ZDO key marking a serving follower with its stone's identity.
        public const string ServingOfKey = "afh_serving_of";

        /// <summary>
        /// The dormant store template placed on the Keeper Stone prefab.
        /// </summary>
        private static Container _template;
        private static EffectList _openEffects;
        private static EffectList _closeEffects;
        private static bool _harvested;

        /// <summary>
        /// Set by Start only once the store is active; it stays null on a stone without a valid ZDO
        /// or when building fails, and the hover treats that as having no store.
        /// </summary>
        private Container _container;
        private ZNetView _nview;

        public static int ConfiguredWidth
        {
            // The config value is clamped to 1..8, so 12 gives 8 and 0 gives 1; a missing config
            // entry uses the default.
            get { return Mathf.Clamp(Configuration.storeWidth != null ? Configuration.storeWidth.Value : DefaultWidth, MinSize, MaxSize); }
        }

        public static int ConfiguredHeight
        {
            get { return Mathf.Clamp(Configuration.storeHeight != null ? Configuration.storeHeight.Value : DefaultHeight, MinSize, MaxSize); }
        }

        /// <summary>
        /// Put an inactive store child with a configured Container on the Keeper Stone
        /// prefab and remember it as the template.
        /// </summary>
        public static void EnsureTemplate(GameObject prefab)
        {
            try
            {
                if (prefab == null) return;
                // Reuses a child of the same name so repeated calls do not stack holders, and the
                // holder is forced inactive either way so the Container does not wake on the
                // prefab.
                Transform existing = prefab.transform.Find(ChildName);
                GameObject holder;
                if (existing == null)
                {
                    holder = new GameObject(ChildName);
                    holder.SetActive(false);
                    holder.transform.SetParent(prefab.transform, false);
                }
                else
                {
                    holder = existing.gameObject;
                    holder.SetActive(false);
                }
                Container container = holder.GetComponent<Container>();
                if (container == null) container = holder.AddComponent<Container>();
                // The template gets the plain configured size because a prefab holds no saved
                // items.
                Configure(container, prefab.GetComponent<ZNetView>(), ConfiguredWidth, ConfiguredHeight);
                _template = container;
            }
            catch (Exception e)
            {
                Plugin.Log.LogError("AwayFromHome: putting the store template on the Keeper Stone prefab failed (non-fatal - stones still get their store, but a vacuum mod will not see them). Reason: " + e);
            }
        }

        public static Container Template { get { return _template; } }

        /// <summary>
        /// Re-read the configured slot size onto the template.
        /// </summary>
        public static void RefreshTemplate()
        {
            try
            {
                if (_template == null) return;
                // Only the template is resized; stones that already ran Start keep the width they
                // were built with.
                _template.m_width = ConfiguredWidth;
                _template.m_height = ConfiguredHeight;
            }
            catch (Exception e)
            {
                Plugin.Log.LogError("AwayFromHome: resizing the store template failed (non-fatal). Reason: " + e);
            }
        }

        private static void Configure(Container c, ZNetView root, int width, int height)
        {
            // Pointing the Container at the stone's ZNetView is what makes it read and write the
            // stone's ZDO instead of needing its own.
            c.m_rootObjectOverride = root;
            c.m_name = KeeperStone.NameToken;
            c.m_width = width;
            c.m_height = height;
            c.m_privacy = Container.PrivacySetting.Public;
            c.m_checkGuardStone = true;                  // guard-stone area access
            c.m_autoDestroyEmpty = false;                // a store does not vanish when emptied
            if (_bkg != null) c.m_bkg = _bkg;
            if (_openEffects != null) c.m_openEffects = _openEffects;
            if (_closeEffects != null) c.m_closeEffects = _closeEffects;
        }

        /// <summary>What a store blob occupies: its item count and the furthest
        /// column and row in use, if the positions could be read.</summary>
        public struct StoreExtent
        {
            public int Count;
            public int MaxX;
            public int MaxY;
            public bool PositionsKnown;
        }

        public static StoreExtent ReadExtent(byte[] blob)
        {
            // Starts from nothing found with positions known, so a missing or empty blob gives
            // Count 0 and MaxX -1, and EffectiveWidth then keeps the configured width.
            StoreExtent e = new StoreExtent { Count = 0, MaxX = -1, MaxY = -1, PositionsKnown = true };
            if (blob == null || blob.Length == 0) return e;
            try
            {
                ZPackage pkg = new ZPackage(blob);
                int version = pkg.ReadInt();
                // Below this version the count is read but no items are parsed, so positions count
                // as known only when there are no items.
                if (version < 108)
                {
                    e.Count = Mathf.Max(0, pkg.ReadInt());
                    e.PositionsKnown = e.Count == 0;
                    return e;
                }
                // The count is a ushort and cannot be negative; each item is loaded in full only
                // to read its grid position.
                e.Count = pkg.ReadUShort();
                for (int i = 0; i < e.Count; i++)
                {
                    ItemDrop.ItemData item = ItemDrop.ItemData.Load(pkg, (Version.Item)version).Item2;
                    if (item.m_gridPos.x > e.MaxX) e.MaxX = item.m_gridPos.x;
                    if (item.m_gridPos.y > e.MaxY) e.MaxY = item.m_gridPos.y;
                }
                return e;
            }
            catch
            {
                // A parse error leaves the positions unknown unless no items were counted, which
                // sends EffectiveWidth to its WidestBefore1019 floor.
                e.PositionsKnown = e.Count == 0;
                return e;
            }
        }

        /// <summary>What a store must be built wide to hold: the configured span, or one
        /// past the last occupied column when data sits beyond it. Floored at
        /// WidestBefore1019 when the positions cannot be read.</summary>
        public static int EffectiveWidth(int configured, StoreExtent e)
        {
            // Configured 4 with MaxX 6 gives 7; unknown positions with configured 2 give
            // WidestBefore1019, that is 4; a configured 0 is first raised to 1.
            int c = Mathf.Max(MinSize, configured);
            return e.PositionsKnown ? Mathf.Max(c, e.MaxX + 1) : Mathf.Max(c, WidestBefore1019);
        }

        private void Start()
        {
            try
            {
                _nview = GetComponent<ZNetView>();
                if (_nview == null || !_nview.IsValid()) return; // ghost - no ZDO, nothing to store into

                Transform existingTransform = transform.Find(ChildName);
                Container child = existingTransform != null ? existingTransform.GetComponent<Container>() : null;
                // An active child is adopted unchanged and is not resized; only a missing or
                // inactive child goes through Configure below.
                if (child != null && existingTransform.gameObject.activeSelf)
                {
                    _container = child; // already active: leave it as it is
                    return;
                }

                GameObject host;
                if (existingTransform == null)
                {
                    host = new GameObject(ChildName);
                    host.SetActive(false); // configure before the Container wakes
                    host.transform.SetParent(transform, false);
                }
                else
                {
                    host = existingTransform.gameObject;
                    host.SetActive(false);
                }

                // An inactive child copied from the prefab template already has a Container, which
                // is reconfigured instead of being replaced.
                Container store = child != null ? child : host.AddComponent<Container>();
                // A store whose saved items sit beyond the configured width is kept
                // wide enough that none of them is out of reach.
                int effectiveWidth = EffectiveWidth(ConfiguredWidth,
                    ReadExtent(new ZPackage(_nview.GetZDO().GetString(ZDOVars.s_items, "")).GetArray()));
                if (effectiveWidth > ConfiguredWidth)
                {
                    Plugin.Log.LogInfo("AwayFromHome: a Keeper Stone has items out to column " + effectiveWidth
                        + " - kept " + effectiveWidth + " wide (StoreWidth is " + ConfiguredWidth + "), so nothing in its store is lost.");
                }
                Configure(store, _nview, effectiveWidth, ConfiguredHeight);
                // Activated only after Configure, so that the Container's Awake sees the final
                // root and size.
                host.SetActive(true);

                _container = store;
            }
            catch (Exception e)
            {
                Plugin.Log.LogError("AwayFromHome: building the Keeper Stone's store failed (non-fatal - the stone still keeps the site, it just has no slots). Reason: " + e);
            }
        }

        /// <summary>
        /// The store's inventory, reloaded from the ZDO first when possible.
        /// </summary>
        public Inventory FreshInventory()
        {
            if (_container == null) return null;
            // Load re-reads the items from the ZDO; if it throws, a warning is logged and the
            // inventory already in memory is returned.
            try { _container.Load(); }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("AwayFromHome: reloading the Keeper Stone's store before using it failed (using the copy in memory). Reason: " + e.Message);
            }
            return _container.GetInventory();
        }

        /// <summary>
        /// Stamp a serving follower's ZDO with its stone's identity (hash of the
        /// site uid; 0 would read as "no key set").
        /// </summary>
        public static void MarkServing(ZDO serving, ZDO stone)
        {
            if (serving == null || stone == null) return;
            // The uid's hash can be 0, which would read as no key, so 0 is stored as 1 instead.
            int key = stone.m_uid.GetHashCode();
            serving.Set(ServingOfKey, key != 0 ? key : 1);
        }

        /// <summary>Non-destructive peek at the store's item count (0 if unknown/empty).</summary>
        /// <summary>How many items this store holds right now.</summary>
        public int ItemCount()
        {
            try
            {
                // Reads the live inventory without reloading it, unlike FreshInventory; a missing
                // store or any error gives 0.
                Inventory inv = _container != null ? _container.GetInventory() : null;
                return inv != null ? inv.NrOfItems() : 0;
            }
            catch { return 0; }
        }
    }
}
