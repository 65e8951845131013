// Stand-in for the game's Smelter (not the real game): kilns, smelters and furnaces. Queued ore,
// fuel, bake timer and start time live in the ZDO of the station's ZNetView; RPC_AddOre and
// RPC_AddFuel fill it, and every second the owner turns ore into its output by the world time
// (ZNet.GetTime) that passed since the stored start time.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class Smelter : MonoBehaviour
{
    [Serializable]
    public partial class ItemConversion
    {
        public ItemDrop m_from;
        public ItemDrop m_to;
    }

    public string m_name = "Smelter";
    public ItemDrop m_fuelItem;
    public int m_maxOre = 10;
    public int m_maxFuel = 10;
    public int m_fuelPerProduct = 4;
    public float m_secPerProduct = 10f;
    public List<ItemConversion> m_conversion = new List<ItemConversion>();
    public Transform m_outputPoint;

    public ZNetView m_nview;
    private bool m_registered;

    /// <summary>Everything this station has put out, by output prefab name (for the host and tests).</summary>
    public readonly Dictionary<string, int> m_produced = new Dictionary<string, int>();

    private void Awake()
    {
        Hook();
    }

    private void Start()
    {
        Hook();
    }

    private void Hook()
    {
        if (m_registered) return;
        m_nview = GetComponent<ZNetView>();
        if (m_nview == null || m_nview.GetZDO() == null) return;
        m_registered = true;
        m_nview.Register<string, bool>("RPC_AddOre", RPC_AddOre);
        m_nview.Register("RPC_AddFuel", RPC_AddFuel);
        InvokeRepeating(nameof(UpdateSmelter), 1f, 1f);
    }

    private ZDO Zdo => m_nview != null ? m_nview.GetZDO() : null;

    public bool IsItemAllowed(string itemName) => GetItemConversion(itemName) != null;

    public ItemConversion GetItemConversion(string itemName)
    {
        foreach (ItemConversion c in m_conversion)
            if (c != null && c.m_from != null && c.m_from.gameObject.name == itemName) return c;
        return null;
    }

    public int GetQueueSize() => Zdo != null ? Zdo.GetInt(ZDOVars.s_queued, 0) : 0;

    public float GetFuel() => Zdo != null ? Zdo.GetFloat(ZDOVars.s_fuel, 0f) : 0f;

    public float GetBakeTimer() => Zdo != null ? Zdo.GetFloat(ZDOVars.s_bakeTimer, 0f) : 0f;

    /// <summary>The ore prefab names in the queue, first to be processed first.</summary>
    public List<string> GetQueue()
    {
        var list = new List<string>();
        for (int i = 0; i < GetQueueSize(); i++) list.Add(Zdo.GetString("item" + i, ""));
        return list;
    }

    private void QueueOre(string name)
    {
        int n = GetQueueSize();
        Zdo.Set("item" + n, name);
        Zdo.Set(ZDOVars.s_queued, n + 1);
    }

    private string GetQueuedOre() => GetQueueSize() > 0 ? Zdo.GetString("item0", "") : "";

    private void RemoveOneOre()
    {
        int n = GetQueueSize();
        if (n == 0) return;
        for (int i = 0; i < n - 1; i++) Zdo.Set("item" + i, Zdo.GetString("item" + (i + 1), ""));
        Zdo.Set("item" + (n - 1), "");
        Zdo.Set(ZDOVars.s_queued, n - 1);
    }

    /// <summary>Queues one ore (a prefab name this station converts) on the station's owner.</summary>
    public void RPC_AddOre(long sender, string name, bool cheat)
    {
        if (!m_nview.IsOwner()) return;
        if (!IsItemAllowed(name) || GetQueueSize() >= m_maxOre) return;
        QueueOre(name);
    }

    /// <summary>Adds one unit of the station's fuel on its owner, while a whole unit fits.</summary>
    public void RPC_AddFuel(long sender)
    {
        if (!m_nview.IsOwner() || m_fuelItem == null) return;
        float fuel = GetFuel();
        if (fuel > m_maxFuel - 1f) return;
        Zdo.Set(ZDOVars.s_fuel, fuel + 1f);
    }

    /// <summary>World seconds since the stored start time, which is then moved to now.</summary>
    private double GetDeltaTime()
    {
        DateTime now = ZNet.instance.GetTime();
        long start = Zdo.GetLong(ZDOVars.s_startTime, now.Ticks);
        Zdo.Set(ZDOVars.s_startTime, now.Ticks);
        double delta = (now - new DateTime(start)).TotalSeconds;
        return delta < 0 ? 0 : delta;
    }

    /// <summary>On the owner: bakes queued ore for the world time that passed, burning fuel
    /// at m_fuelPerProduct per m_secPerProduct; each finished unit is put out.</summary>
    public void UpdateSmelter()
    {
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner() || ZNet.instance == null) return;
        double left = GetDeltaTime();
        float bake = GetBakeTimer();
        float fuel = GetFuel();
        float per = Mathf.Max(0.01f, m_secPerProduct);
        while (left > 1e-6 && GetQueueSize() > 0)
        {
            double step = Math.Min(left, per - bake);
            if (m_fuelItem != null)
            {
                if (fuel <= 0f) break;
                double burn = step * m_fuelPerProduct / per;
                if (burn > fuel) { step = fuel * per / Math.Max(1, m_fuelPerProduct); burn = fuel; }
                fuel = Mathf.Max(0f, fuel - (float)burn);
            }
            bake += (float)step;
            left -= step;
            if (bake >= per - 1e-4f)
            {
                bake = 0f;
                string ore = GetQueuedOre();
                RemoveOneOre();
                Produce(ore);
            }
        }
        Zdo.Set(ZDOVars.s_bakeTimer, GetQueueSize() > 0 ? bake : 0f);
        Zdo.Set(ZDOVars.s_fuel, fuel);
    }

    private void Produce(string ore)
    {
        ItemConversion c = GetItemConversion(ore);
        if (c == null || c.m_to == null) return;
        string name = c.m_to.gameObject.name;
        m_produced[name] = (m_produced.TryGetValue(name, out int n) ? n : 0) + 1;
        Transform at = m_outputPoint != null ? m_outputPoint : transform;
        ItemDrop.ItemData item = c.m_to.m_itemData.Clone();
        item.m_dropPrefab = c.m_to.gameObject;
        item.m_stack = 1;
        ItemDrop.DropItem(item, 1, at.position + at.forward, at.rotation);
    }

    public string GetHoverText()
    {
        return $"{m_name} ( {GetQueueSize()}/{m_maxOre} ore, {GetFuel():0.#}/{m_maxFuel} fuel )";
    }
}
