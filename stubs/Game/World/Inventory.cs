// Stand-in for the game's Inventory (not the real game): a width x height grid of item stacks
// with stacking, counting, removal and the save format Container keeps in its ZDO.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class Inventory
{
    public string m_name;
    public Sprite m_bkg;
    public int m_width;
    public int m_height;
    public List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();
    public Action m_onChanged;

    public Inventory(string name, Sprite bkg, int w, int h)
    {
        m_name = name;
        m_bkg = bkg;
        m_width = w;
        m_height = h;
    }

    public int GetWidth() => m_width;
    public int GetHeight() => m_height;
    public int NrOfItems() => m_inventory.Count;
    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;

    public int GetEmptySlots() => m_width * m_height - m_inventory.Count;

    public ItemDrop.ItemData GetItemAt(int x, int y)
    {
        foreach (ItemDrop.ItemData item in m_inventory)
            if (item.m_gridPos.x == x && item.m_gridPos.y == y) return item;
        return null;
    }

    /// <summary>First empty slot in reading order, or (-1,-1).</summary>
    public Vector2i FindEmptySlot()
    {
        for (int y = 0; y < m_height; y++)
            for (int x = 0; x < m_width; x++)
                if (GetItemAt(x, y) == null) return new Vector2i(x, y);
        return new Vector2i(-1, -1);
    }

    private static bool Matches(ItemDrop.ItemData item, string name, int quality, bool isPrefabName)
    {
        string have = isPrefabName ? item.PrefabName() : item.m_shared.m_name;
        return have == name && (quality < 0 || item.m_quality == quality);
    }

    /// <summary>First stack with this shared name (or prefab name), of any quality when -1.</summary>
    public ItemDrop.ItemData GetItem(string name, int quality = -1, bool isPrefabName = false)
    {
        foreach (ItemDrop.ItemData item in m_inventory)
            if (Matches(item, name, quality, isPrefabName)) return item;
        return null;
    }

    public int CountItems(string name, int quality = -1, bool matchWorldLevel = true)
    {
        int n = 0;
        foreach (ItemDrop.ItemData item in m_inventory)
            if (name == null || Matches(item, name, quality, false)) n += item.m_stack;
        return n;
    }

    /// <summary>How many more of this item fit: room left on like stacks plus empty slots.</summary>
    public int FreeStackSpace(ItemDrop.ItemData item)
    {
        int max = Math.Max(1, item.m_shared.m_maxStackSize);
        int room = GetEmptySlots() * max;
        foreach (ItemDrop.ItemData have in m_inventory)
            if (SameKind(have, item)) room += Math.Max(0, max - have.m_stack);
        return room;
    }

    public bool CanAddItem(ItemDrop.ItemData item, int stack = -1)
    {
        return FreeStackSpace(item) >= (stack < 0 ? item.m_stack : stack);
    }

    private static bool SameKind(ItemDrop.ItemData a, ItemDrop.ItemData b)
    {
        return a.m_shared.m_name == b.m_shared.m_name && a.m_quality == b.m_quality && a.m_variant == b.m_variant;
    }

    /// <summary>Adds the whole stack, onto like stacks first, then into empty slots; false
    /// (and nothing added) when it does not fit.</summary>
    public bool AddItem(ItemDrop.ItemData item)
    {
        if (item == null || !CanAddItem(item)) return false;
        int left = item.m_stack;
        int max = Math.Max(1, item.m_shared.m_maxStackSize);
        foreach (ItemDrop.ItemData have in m_inventory)
        {
            if (left <= 0) break;
            if (have == item || !SameKind(have, item) || have.m_stack >= max) continue;
            int put = Math.Min(left, max - have.m_stack);
            have.m_stack += put;
            left -= put;
        }
        bool first = true;
        while (left > 0)
        {
            ItemDrop.ItemData stack = first ? item : item.Clone();
            first = false;
            stack.m_stack = Math.Min(left, max);
            stack.m_gridPos = FindEmptySlot();
            m_inventory.Add(stack);
            left -= stack.m_stack;
        }
        Changed();
        return true;
    }

    /// <summary>Adds stack items of the item prefab with this name, looked up in ObjectDB.</summary>
    public ItemDrop.ItemData AddItem(string name, int stack, int quality = 1, int variant = 0, long crafterID = 0L, string crafterName = "")
    {
        GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(name) : null;
        ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
        if (drop == null) return null;
        ItemDrop.ItemData item = drop.m_itemData.Clone();
        item.m_dropPrefab = prefab;
        item.m_stack = stack;
        item.m_quality = quality;
        item.m_variant = variant;
        item.m_crafterID = crafterID;
        item.m_crafterName = crafterName;
        return AddItem(item) ? item : null;
    }

    /// <summary>Takes amount off the stack, removing it when it empties.</summary>
    public bool RemoveItem(ItemDrop.ItemData item, int amount)
    {
        if (!m_inventory.Contains(item)) return false;
        amount = Math.Min(amount, item.m_stack);
        item.m_stack -= amount;
        if (item.m_stack <= 0) m_inventory.Remove(item);
        Changed();
        return true;
    }

    public bool RemoveOneItem(ItemDrop.ItemData item) => RemoveItem(item, 1);

    /// <summary>Removes amount items with this shared name from any stacks.</summary>
    public void RemoveItem(string name, int amount, int itemQuality = -1, bool worldLevelBased = true)
    {
        foreach (ItemDrop.ItemData item in m_inventory.ToArray())
        {
            if (amount <= 0) break;
            if (!Matches(item, name, itemQuality, false)) continue;
            int take = Math.Min(amount, item.m_stack);
            item.m_stack -= take;
            amount -= take;
            if (item.m_stack <= 0) m_inventory.Remove(item);
        }
        Changed();
    }

    public void Changed()
    {
        m_onChanged?.Invoke();
    }

    public void Save(ZPackage pkg)
    {
        pkg.Write((int)Version.Item.Current);
        pkg.Write((ushort)m_inventory.Count);
        foreach (ItemDrop.ItemData item in m_inventory) item.Save(pkg);
    }

    /// <summary>Replaces the contents with what Save wrote; unknown prefabs are dropped.</summary>
    public void Load(ZPackage pkg)
    {
        int version = pkg.ReadInt();
        int count = version >= (int)Version.Item.GridPos ? pkg.ReadUShort() : pkg.ReadInt();
        m_inventory.Clear();
        for (int i = 0; i < count; i++)
        {
            var loaded = ItemDrop.ItemData.Load(pkg, (Version.Item)version);
            if (loaded.Item1) m_inventory.Add(loaded.Item2);
        }
        Changed();
    }

    public override string ToString()
    {
        var parts = new List<string>();
        foreach (ItemDrop.ItemData item in m_inventory)
            parts.Add($"{item.PrefabName()} x{item.m_stack} @({item.m_gridPos.x},{item.m_gridPos.y})");
        return $"{m_name} {m_width}x{m_height}: " + (parts.Count == 0 ? "empty" : string.Join(", ", parts));
    }
}
