using System.Collections.Generic;
using UnityEngine;

namespace AwayFromHome
{
    /// <summary>
    /// Attaches to a Keeper Stone instance. Every second, while the stone is
    /// awake in the world and owned here, it looks for hungry tamed animals
    /// nearby. When it finds some, it puts out one item from the stone's
    /// container that one of those animals actually eats, near that animal, and
    /// leaves it there: the animal comes and eats it, and its own hunger logic
    /// does all the rest.
    ///
    /// Feeding stops while any pen is frozen (its owner is away).
    ///
    /// It only sees animals in Valheim's own loaded range.
    /// </summary>
    public sealed class KeeperFeeder : MonoBehaviour
    {
        private ZNetView _nview;
        private KeeperStore _store;

        /// <summary>The container reach the stone was built with.</summary>
        private const float StoneReach = 8f;

        // The ZDO key holding the id of the item the stone last put out.
        public const string ServingKey = "afh_serving";

        private const float TickSeconds = 1f;

        /// <summary>How far in front of the stone a served item is put when the
        /// animal it is for is already close.</summary>
        private const float ServeDistance = 1.6f;

        /// <summary>The feed range used when the stone is not inside a pen.</summary>
        private const float DefaultFeedRange = 12f;

        private void Start()
        {
            _nview = GetComponent<ZNetView>();
            _store = GetComponent<KeeperStore>();

            // With an invalid view at start, the repeating tick is never scheduled for this
            // instance.
            if (_nview == null || !_nview.IsValid()) return;

            // The first tick comes after one second, then one every second.
            InvokeRepeating(nameof(Tick), TickSeconds, TickSeconds);
        }

        private void Tick()
        {
            ZDO zdo;
            try
            {
                if (!Configuration.autoFeed.Value) return;
                if (_nview == null || !_nview.IsValid()) return;
                // Only the owner of the stone's ZDO feeds, so several players near the stone do
                // not each put out food.
                if (!_nview.IsOwner()) return;

                // A pen that is not actively minded (frozen: the owner is away)
                // does not feed.
                if (LivestockPin.FrozenCount > 0) return;

                zdo = _nview.GetZDO();
                if (zdo == null) return;

                float feedRange = FeedRange(zdo);    // a pen's OUTER boundary, else the leash

                // Step one: is anything actually hungry? If not, there is
                // nothing to put out.
                List<Character> hungry;
                // When nothing is hungry, the list stays null and nothing is served, but
                // perception is still widened.
                if (!AnyHungryNearby(feedRange, out hungry))
                {
                    WidenPerception(feedRange);
                    return;
                }

                // If whatever was served last is still lying there and still wanted,
                // leave it alone rather than put out another.
                if (ServingAlive(zdo))
                {
                    if (ServingWanted(zdo, hungry)) { WidenPerception(feedRange); return; }
                    // What lies there is eaten by no hungry animal: the pointer is cleared so a
                    // new item is served, and the old item stays on the ground.
                    zdo.Set(ServingKey, ZDOID.None);
                }

                // Serve one item that a hungry animal eats.
                Serve(zdo, hungry);

                // Make the tamed animals in range look far enough to find the food.
                WidenPerception(feedRange);
            }
            catch (System.Exception e)
            {
                // A runtime failure must never propagate into the game loop: log it and
                // carry on rather than taking the whole stone down with it.
                Plugin.Log.LogError($"AwayFromHome: the Keeper Stone's feeder failed a tick (non-fatal, it will try again). Reason: {e}");
            }
        }

        /// <summary>The stone's feed range: its pen's outer boundary when it
        /// is inside one, else the default leash.</summary>
        internal static float FeedRange(ZDO stone)
        {
            PenArea pen = LivestockPin.PenFor(stone);
            // Example: outside a pen the range is 12 m; inside one it is the pen's outer radius.
            return pen.IsNone ? DefaultFeedRange : pen.OuterRadius;
        }

        /// <summary>Adds the names of every item that a tamed animal within the
        /// given range of the centre eats.</summary>
        internal static void CollectEdibleNames(Vector3 centre, float range, HashSet<string> into)
        {
            // Squared distances avoid a square root per animal.
            float rangeSq = range * range;
            foreach (BaseAI baseAi in BaseAI.BaseAIInstances)
            {
                if (baseAi == null) continue;
                if ((baseAi.transform.position - centre).sqrMagnitude > rangeSq) continue;
                if (baseAi.GetComponent<Tameable>() == null) continue;
                MonsterAI monster = baseAi as MonsterAI;
                // Only MonsterAI carries a consume list. The set is never cleared here, so names
                // add to what the caller already holds, each once.
                if (monster == null || monster.m_consumeItems == null) continue;
                foreach (ItemDrop kind in monster.m_consumeItems)
                {
                    if (kind == null || kind.m_itemData == null || kind.m_itemData.m_shared == null) continue;
                    into.Add(kind.m_itemData.m_shared.m_name);
                }
            }
        }

        /// <summary>Clears the serving pointer when the last serve was eaten (its item no
        /// longer exists) or was never made.</summary>
        private bool ServingAlive(ZDO stone)
        {
            ZDOID servedId = stone.GetZDOID(ServingKey);
            if (servedId == ZDOID.None) return false;
            // A missing ZDOMan counts as the serving being gone, and the pointer is cleared too.
            ZDO servedZdo = ZDOMan.instance != null ? ZDOMan.instance.GetZDO(servedId) : null;
            if (servedZdo == null || !servedZdo.IsValid())
            {
                stone.Set(ServingKey, ZDOID.None); // eaten, or never existed (already discarded)
                return false;
            }
            return true;
        }

        /// <summary>True when at least one hungry animal will eat the currently
        /// served item. When none does, the stone may serve something else.</summary>
        private static bool ServingWanted(ZDO stone, List<Character> hungry)
        {
            try
            {
                ZDOID servedId = stone.GetZDOID(ServingKey);
                if (servedId == ZDOID.None) return false;
                ZDO servedZdo = ZDOMan.instance != null ? ZDOMan.instance.GetZDO(servedId) : null;
                if (servedZdo == null || !servedZdo.IsValid()) return false;

                // The prefab is looked up from the hash in the served ZDO; a prefab without
                // ItemDrop counts as not wanted.
                GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(servedZdo.GetPrefab()) : null;
                ItemDrop item = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
                if (item == null || item.m_itemData == null || item.m_itemData.m_shared == null) return false;

                return AnyoneEats(hungry, item.m_itemData.m_shared.m_name);
            }
            catch (System.Exception e)
            {
                Plugin.Log.LogError($"AwayFromHome: could not tell what the Keeper Stone's current serving was (non-fatal, leaving it alone). Reason: {e}");
                return true; // when in doubt, do not put out a second serving
            }
        }

        // Scratch list: Tick runs every second for every awake, owned stone, and
        // this is pure scratch inside one synchronous call.
        private static readonly List<ItemDrop.ItemData> ScratchItems = new List<ItemDrop.ItemData>();

        /// <summary>Puts out one item from the stone's container that a hungry
        /// animal nearby will actually eat, near that animal, remembers it as
        /// the current serving and takes it out of the container.</summary>
        private void Serve(ZDO stone, List<Character> hungry)
        {
            // Nothing is served without the stone's container.
            Inventory inventory = _store != null && _store.Container != null ? _store.Container.GetInventory() : null;
            if (inventory == null) return;

            // Snapshot FIRST: removing items mutates Inventory's own list as
            // their stacks empty.
            ScratchItems.Clear();
            ScratchItems.AddRange(inventory.GetAllItems());
            if (ScratchItems.Count == 0) return; // nothing here for anybody

            // Items are tried in container order; the first one a hungry animal eats is served,
            // one unit per tick.
            foreach (ItemDrop.ItemData item in ScratchItems)
            {
                if (item == null || item.m_shared == null) continue;
                Character eater = FirstEater(hungry, item.m_shared.m_name);
                if (eater == null) continue;           // nothing nearby eats this kind
                if (item.m_dropPrefab == null) continue;

                Vector3 at = ServePoint(eater);
                // The integer Random.Range excludes its upper bound, giving a whole-degree yaw
                // from 0 to 359.
                Quaternion rotation = Quaternion.Euler(0f, Random.Range(0, 360), 0f);

                // An amount of 1 drops a single unit even from a stack.
                ItemDrop dropped = ItemDrop.DropItem(item, 1, at, rotation);
                if (dropped == null) continue;

                // Remember what was put out, so it is not served again while it lies there.
                ZNetView itemView = dropped.GetComponent<ZNetView>();
                // If the dropped object has no ZDO, no serving is recorded and the next tick may
                // put out another.
                if (itemView != null && itemView.GetZDO() != null)
                    stone.Set(ServingKey, itemView.GetZDO().m_uid);

                // The served item leaves the container.
                inventory.RemoveOneItem(item);

                if (Configuration.verboseLogging.Value)
                    Plugin.Log.LogInfo($"AwayFromHome: the Keeper Stone put out one {item.m_shared.m_name} for {hungry.Count} hungry animal(s).");

                return;
            }
        }

        /// <summary>Where the served item goes: on the ground a little in front of
        /// the stone when the animal it is for is within 8 m of the stone, else
        /// about a metre from the animal, on the stone's side of it.</summary>
        private Vector3 ServePoint(Character target)
        {
            Vector3 ahead = transform.position + transform.forward * ServeDistance;
            if (target == null) return ParkOnGround(ahead);

            Vector3 animal = target.transform.position;
            // The squared distance is compared with 8 m squared.
            if ((animal - transform.position).sqrMagnitude <= StoneReach * StoneReach) return ParkOnGround(ahead);

            Vector3 away = transform.position - animal;
            away.y = 0f;
            // Flattened to a horizontal direction; an animal straight above or below the stone has
            // none, so world forward is used. Example: an animal 20 m east of the stone gets the
            // item 18.8 m east.
            away = away.sqrMagnitude > 0.01f ? away.normalized : Vector3.forward;
            return ParkOnGround(animal + away * 1.2f);
        }

        /// <summary>Puts the point at ground height where the zone system knows it.</summary>
        private static Vector3 ParkOnGround(Vector3 at)
        {
            // When no solid height is found, the point keeps its height.
            if (ZoneSystem.instance != null && ZoneSystem.instance.GetSolidHeight(at, out float ground, 1000))
                at.y = ground;
            return at;
        }

        private bool AnyHungryNearby(float leash, out List<Character> hungry)
        {
            hungry = null;
            float rangeSq = leash * leash;
            Vector3 here = transform.position;

            foreach (BaseAI baseAi in BaseAI.BaseAIInstances)
            {
                if (baseAi == null) continue;
                Character character = baseAi.GetComponent<Character>();
                if (character == null) continue;
                // Measured from the Character's position against the squared leash.
                if ((character.transform.position - here).sqrMagnitude > rangeSq) continue;
                Tameable tame = baseAi.GetComponent<Tameable>();
                if (tame == null) continue;
                ZNetView view = baseAi.GetComponent<ZNetView>();
                // Animals without a ZDO are never counted hungry.
                ZDO zdo = view != null ? view.GetZDO() : null;
                if (zdo != null && IsHungryByZdo(zdo, tame))
                    (hungry ?? (hungry = new List<Character>())).Add(character);
            }
            return hungry != null && hungry.Count > 0;
        }

        /// <summary>True when the animal has never been fed, or its last feeding
        /// is longer ago than its fed duration.</summary>
        internal static bool IsHungryByZdo(ZDO zdo, Tameable tame)
        {
            // Without ZNet there is no game time to compare, so nothing counts as hungry.
            if (ZNet.instance == null) return false;
            // Stored as DateTime ticks; 0 or absent means never fed, which counts as hungry.
            long lastFeeding = zdo.GetLong(ZDOVars.s_tameLastFeeding, 0L);
            if (lastFeeding <= 0L) return true;
            System.DateTime fedAt = new System.DateTime(lastFeeding);
            // Compared against network game time. Example: a fed duration of 600 s with the last
            // feeding 601 s ago counts as hungry.
            return (ZNet.instance.GetTime() - fedAt).TotalSeconds > tame.m_fedDuration;
        }

        /// <summary>True when any of the hungry animals eats the named item.</summary>
        private static bool AnyoneEats(List<Character> hungry, string itemName)
        {
            return FirstEater(hungry, itemName) != null;
        }

        private static Character FirstEater(List<Character> hungry, string itemName)
        {
            foreach (Character character in hungry)
            {
                MonsterAI ai = character.GetComponent<MonsterAI>();
                if (ai == null || ai.m_consumeItems == null) continue;
                foreach (ItemDrop food in ai.m_consumeItems)
                {
                    if (food == null || food.m_itemData == null || food.m_itemData.m_shared == null) continue;
                    // Matched by the shared item name; the first hungry animal in BaseAI instance
                    // order wins.
                    if (food.m_itemData.m_shared.m_name == itemName) return character;
                }
            }
            return null;
        }

        /// <summary>Widens how far tamed animals within the stone's leash LOOK for
        /// food, to cover the leash plus two metres. The write only ever raises
        /// the range, so repeating it is harmless.</summary>
        private void WidenPerception(float leash)
        {
            // Example: a 12 m leash gives a 14 m search range.
            float searchRange = leash + 2f;
            float rangeSq = leash * leash;
            Vector3 here = transform.position;
            foreach (BaseAI baseAi in BaseAI.BaseAIInstances)
            {
                MonsterAI monster = baseAi as MonsterAI;
                if (monster == null) continue;
                if ((monster.transform.position - here).sqrMagnitude > rangeSq) continue;
                if (monster.GetComponent<Tameable>() == null) continue;
                // Only raises; a larger range is left as is, and nothing here lowers it later.
                if (monster.m_consumeSearchRange < searchRange)
                    monster.m_consumeSearchRange = searchRange;
            }
        }
    }
}
