// Stand-in for the game's ItemDrop (not the real game): an item lying in the world, its ItemData
// (stack, grid position, shared definition) and the item save format that Inventory writes.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class ItemDrop : MonoBehaviour
{
    public enum ItemType
    {
        None, Material, Consumable, OneHandedWeapon, Bow, Shield, Helmet, Chest, Ammo, Customization,
        Legs, Hands, Trophy, TwoHandedWeapon, Torch, Misc, Shoulder, Utility, Tool, Attach_Atgeir, Fish
    }

    /// <summary>What every item of one kind shares: name, kind, stack size, build table.</summary>
    [Serializable]
    public partial class SharedData
    {
        public string m_name = "";
        public ItemType m_itemType = ItemType.Material;
        public int m_maxStackSize = 1;
        public float m_food;
        public PieceTable m_buildPieces;
    }

    /// <summary>One stack of items: in an inventory, or lying in the world.</summary>
    [Serializable]
    public partial class ItemData
    {
        public int m_stack = 1;
        public float m_durability = 100f;
        public int m_quality = 1;
        public int m_variant;
        public int m_worldLevel;
        public long m_crafterID;
        public string m_crafterName = "";
        public bool m_equipped;
        public bool m_cheated;
        public Vector2i m_gridPos;
        public SharedData m_shared = new SharedData();
        [NonSerialized] public GameObject m_dropPrefab;

        public ItemData Clone()
        {
            return (ItemData)MemberwiseClone();
        }

        /// <summary>Prefab name of the item, as saved and as RPCs name it.</summary>
        public string PrefabName()
        {
            return m_dropPrefab != null ? Utils.GetPrefabName(m_dropPrefab) : m_shared.m_name;
        }

        public void Save(ZPackage pkg)
        {
            pkg.Write(PrefabName());
            pkg.Write(m_stack);
            pkg.Write(m_durability);
            pkg.Write(m_gridPos.x);
            pkg.Write(m_gridPos.y);
            pkg.Write(m_quality);
            pkg.Write(m_variant);
            pkg.Write(m_crafterID);
            pkg.Write(m_crafterName ?? "");
            pkg.Write(m_worldLevel);
        }

        /// <summary>Reads one item written by Save. Item1 tells whether its prefab is known.</summary>
        public static ValueTuple<bool, ItemData> Load(ZPackage pkg, Version.Item version)
        {
            string name = pkg.ReadString();
            ItemData item = new ItemData
            {
                m_stack = pkg.ReadInt(),
                m_durability = pkg.ReadSingle(),
            };
            int x = pkg.ReadInt();
            item.m_gridPos = new Vector2i(x, pkg.ReadInt());
            item.m_quality = pkg.ReadInt();
            item.m_variant = pkg.ReadInt();
            item.m_crafterID = pkg.ReadLong();
            item.m_crafterName = pkg.ReadString();
            if (version >= Version.Item.WorldLevel) item.m_worldLevel = pkg.ReadInt();
            GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(name) : null;
            ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            if (drop == null)
            {
                item.m_shared = new SharedData { m_name = name, m_maxStackSize = Math.Max(1, item.m_stack) };
                return (false, item);
            }
            item.m_shared = drop.m_itemData.m_shared;
            item.m_dropPrefab = prefab;
            return (true, item);
        }
    }

    /// <summary>Every item lying in the world (creatures look here for food).</summary>
    public static readonly List<ItemDrop> s_instances = new List<ItemDrop>();

    public ItemData m_itemData = new ItemData();
    public ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_itemData.m_dropPrefab == null && ObjectDB.instance != null)
            m_itemData.m_dropPrefab = ObjectDB.instance.GetItemPrefab(Utils.GetPrefabName(gameObject));
        s_instances.Add(this);
        Load();
    }

    private void OnDestroy()
    {
        s_instances.Remove(this);
    }

    /// <summary>Reads the stack size from the item's ZDO, where one was saved.</summary>
    public void Load()
    {
        ZDO zdo = m_nview != null ? m_nview.GetZDO() : null;
        if (zdo == null) return;
        int stack = zdo.GetInt("stack", 0);
        if (stack > 0) m_itemData.m_stack = stack;
    }

    public void Save()
    {
        ZDO zdo = m_nview != null ? m_nview.GetZDO() : null;
        if (zdo != null) zdo.Set("stack", m_itemData.m_stack);
    }

    /// <summary>Removes this item from the world (eaten, picked up).</summary>
    public void DestroyInWorld()
    {
        s_instances.Remove(this);
        if (ZNetScene.instance != null && m_nview != null && m_nview.GetZDO() != null)
            ZNetScene.instance.Destroy(gameObject);
        else
            Destroy(gameObject);
    }

    /// <summary>Puts amount of the item (its whole stack when amount is 0 or less) into the world.</summary>
    public static ItemDrop DropItem(ItemData item, int amount, Vector3 position, Quaternion rotation)
    {
        if (item == null || item.m_dropPrefab == null) return null;
        GameObject go = Instantiate(item.m_dropPrefab, position, rotation);
        ItemDrop drop = go.GetComponent<ItemDrop>();
        if (drop == null) return null;
        drop.m_itemData = item.Clone();
        drop.m_itemData.m_equipped = false;
        drop.m_itemData.m_dropPrefab = item.m_dropPrefab;
        if (amount > 0) drop.m_itemData.m_stack = amount;
        drop.Save();
        return drop;
    }
}

/// <summary>Save format versions of the game's data.</summary>
public static partial class Version
{
    public enum Item
    {
        First = 100,
        GridPos = 108,
        WorldLevel = 110,
        Current = 110
    }
}
