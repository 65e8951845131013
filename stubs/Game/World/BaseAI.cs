// Stand-in for the game's BaseAI and MonsterAI (not the real game): every creature's AI is listed
// in BaseAI.BaseAIInstances; a disabled AI (enabled = false) stands still. MonsterAI walks a
// hungry Tameable to the nearest item it eats (m_consumeItems, within m_consumeSearchRange) and
// eats it, which feeds the Tameable and removes the item from the world.
using System.Collections.Generic;
using UnityEngine;

public partial class BaseAI : MonoBehaviour
{
    private static readonly List<BaseAI> m_instances = new List<BaseAI>();

    public static List<BaseAI> BaseAIInstances => m_instances;

    public float m_walkSpeed = 2f;

    public ZNetView m_nview;
    public Character m_character;

    protected virtual void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_character = GetComponent<Character>();
        if (!m_instances.Contains(this)) m_instances.Add(this);
    }

    protected virtual void OnDestroy()
    {
        m_instances.Remove(this);
    }

    /// <summary>Steps toward goal at walk speed for dt seconds; true once within dist.</summary>
    public bool MoveTo(float dt, Vector3 goal, float dist)
    {
        Vector3 to = goal - transform.position;
        to.y = 0f;
        if (to.magnitude <= dist) return true;
        Vector3 step = to.normalized * Mathf.Min(m_walkSpeed * dt, to.magnitude);
        transform.position = transform.position + step;
        ZDO zdo = m_nview != null ? m_nview.GetZDO() : null;
        if (zdo != null && m_nview.IsOwner()) zdo.SetPosition(transform.position);
        return (goal - transform.position).magnitude <= dist;
    }

    public bool IsOwner() => m_nview != null && m_nview.IsValid() && m_nview.IsOwner();
}

public partial class MonsterAI : BaseAI
{
    public List<ItemDrop> m_consumeItems = new List<ItemDrop>();
    public float m_consumeRange = 2f;
    public float m_consumeSearchRange = 5f;

    private Tameable m_tamable;
    private ItemDrop m_consumeTarget;

    protected override void Awake()
    {
        base.Awake();
        m_tamable = GetComponent<Tameable>();
    }

    private void Update()
    {
        if (!IsOwner()) return;
        UpdateConsumeItem(Time.deltaTime);
    }

    /// <summary>A hungry tame looks for food in range, walks to it and eats it.</summary>
    public bool UpdateConsumeItem(float dt)
    {
        if (m_tamable == null || m_consumeItems == null || m_consumeItems.Count == 0 || !m_tamable.IsHungry())
        {
            m_consumeTarget = null;
            return false;
        }
        if (m_consumeTarget == null) m_consumeTarget = FindClosestConsumableItem(m_consumeSearchRange);
        if (m_consumeTarget == null) return false;
        if (!MoveTo(dt, m_consumeTarget.transform.position, m_consumeRange)) return true;
        ItemDrop eaten = m_consumeTarget;
        m_consumeTarget = null;
        m_tamable.OnConsumedItem(eaten);
        if (eaten.m_itemData.m_stack > 1)
        {
            eaten.m_itemData.m_stack--;
            eaten.Save();
        }
        else
        {
            eaten.DestroyInWorld();
        }
        return true;
    }

    public bool CanConsume(ItemDrop.ItemData item)
    {
        foreach (ItemDrop food in m_consumeItems)
            if (food != null && food.m_itemData.m_shared.m_name == item.m_shared.m_name) return true;
        return false;
    }

    private ItemDrop FindClosestConsumableItem(float maxRange)
    {
        ItemDrop best = null;
        float bestDist = maxRange;
        foreach (ItemDrop item in ItemDrop.s_instances)
        {
            if (item == null || item.m_itemData == null || !CanConsume(item.m_itemData)) continue;
            float d = Vector3.Distance(item.transform.position, transform.position);
            if (d <= bestDist) { best = item; bestDist = d; }
        }
        return best;
    }
}
