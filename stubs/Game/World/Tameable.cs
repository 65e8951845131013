// Stand-in for the game's Tameable (not the real game): hunger and taming kept in the creature's
// ZDO (last feeding as DateTime ticks of world time, taming time left, tamed flag). Eating an item
// (OnConsumedItem, called by MonsterAI) feeds it; while fed, an untamed creature tames over time.
using System;
using UnityEngine;

public partial class Tameable : MonoBehaviour
{
    public float m_fedDuration = 30f;
    public float m_tamingTime = 1800f;
    public bool m_startsTamed;

    public ZNetView m_nview;
    public Character m_character;
    public MonsterAI m_monsterAI;
    private bool m_started;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_character = GetComponent<Character>();
        m_monsterAI = GetComponent<MonsterAI>();
    }

    private void Start()
    {
        if (m_started || m_nview == null || m_nview.GetZDO() == null) return;
        m_started = true;
        if (m_startsTamed && m_nview.IsOwner()) m_nview.GetZDO().Set(ZDOVars.s_tamed, true);
        InvokeRepeating(nameof(TamingUpdate), 3f, 3f);
    }

    private ZDO Zdo => m_nview != null ? m_nview.GetZDO() : null;

    public bool IsTamed() => Zdo != null && Zdo.GetBool(ZDOVars.s_tamed, false);

    /// <summary>Never fed, or fed longer ago than m_fedDuration in world time.</summary>
    public bool IsHungry()
    {
        if (Zdo == null || ZNet.instance == null) return false;
        long last = Zdo.GetLong(ZDOVars.s_tameLastFeeding, 0L);
        if (last <= 0L) return true;
        return (ZNet.instance.GetTime() - new DateTime(last)).TotalSeconds > m_fedDuration;
    }

    public float GetRemainingTime() => Zdo != null ? Zdo.GetFloat(ZDOVars.s_tameTimeLeft, m_tamingTime) : m_tamingTime;

    /// <summary>The creature ate item: it is fed as of now (world time).</summary>
    public void OnConsumedItem(ItemDrop item)
    {
        if (Zdo == null || ZNet.instance == null || !m_nview.IsOwner()) return;
        ResetFeedingTimer();
    }

    public void ResetFeedingTimer()
    {
        Zdo.Set(ZDOVars.s_tameLastFeeding, ZNet.instance.GetTime().Ticks);
    }

    public void Tame()
    {
        if (Zdo == null || IsTamed()) return;
        Zdo.Set(ZDOVars.s_tamed, true);
        Zdo.Set(ZDOVars.s_tameTimeLeft, 0f);
    }

    /// <summary>On the owner, every 3 s: a fed, untamed creature gets closer to tame.</summary>
    private void TamingUpdate()
    {
        if (Zdo == null || !m_nview.IsOwner() || IsTamed() || IsHungry()) return;
        float left = GetRemainingTime() - 3f;
        Zdo.Set(ZDOVars.s_tameTimeLeft, Mathf.Max(0f, left));
        if (left <= 0f) Tame();
    }

    public string GetHoverText()
    {
        string name = m_character != null ? m_character.m_name : gameObject.name;
        if (IsTamed()) return name + (IsHungry() ? " ( Tame, Hungry )" : " ( Tame, Happy )");
        int percent = (int)((1f - Mathf.Clamp01(GetRemainingTime() / m_tamingTime)) * 100f);
        return name + $" ( Taming {percent}%{(IsHungry() ? ", Hungry" : "")} )";
    }
}
