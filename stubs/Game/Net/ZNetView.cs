// Stand-in for the game's ZNetView (not the real game): ties a GameObject to its ZDO. On Awake it takes
// the ZDO ZNetScene is instantiating (m_initZDO) or creates a new one at its position, and registers
// with ZNetScene; its RPCs are routed calls aimed at the ZDO's owner.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class ZNetView : MonoBehaviour
{
    /// <summary>Set by ZNetScene.CreateObject: the ZDO the next waking view takes instead of a new one.</summary>
    public static ZDO m_initZDO;
    public static bool m_useInitZDO;
    /// <summary>While true, waking views get no ZDO (prefabs, ghosts).</summary>
    public static bool m_forceDisableInit;

    public bool m_persistent = true;
    public bool m_distant;
    public ZDO.ObjectType m_type;

    private ZDO m_zdo;
    private readonly Dictionary<int, ZRoutedRpc.RoutedMethodBase> m_functions = new Dictionary<int, ZRoutedRpc.RoutedMethodBase>();

    private void Awake()
    {
        if (m_forceDisableInit || ZDOMan.instance == null) return;
        if (m_useInitZDO && m_initZDO != null)
        {
            m_zdo = m_initZDO;
            m_initZDO = null;
            m_useInitZDO = false;
            transform.position = m_zdo.GetPosition();
            transform.rotation = m_zdo.GetRotation();
        }
        else
        {
            m_zdo = ZDOMan.instance.CreateNewZDO(transform.position, GetPrefabName().GetStableHashCode());
            m_zdo.Persistent = m_persistent;
            m_zdo.Type = m_type;
            m_zdo.Distant = m_distant;
            m_zdo.SetRotation(transform.rotation);
        }
        ZNetScene.instance?.AddInstance(m_zdo, this);
    }

    private void OnDestroy()
    {
        if (m_zdo != null && ZNetScene.instance != null) ZNetScene.instance.RemoveInstance(m_zdo, this);
    }

    public string GetPrefabName() => Utils.GetPrefabName(gameObject);
    public ZDO GetZDO() => m_zdo;
    public bool IsValid() => m_zdo != null && m_zdo.IsValid();
    public bool IsOwner() => IsValid() && m_zdo.IsOwner();
    public void ResetZDO() => m_zdo = null;
    public void ClaimOwnership()
    {
        if (IsValid() && !IsOwner()) m_zdo.SetOwner(ZDOMan.GetSessionID());
    }

    public void Register(string name, Action<long> f) => m_functions[name.GetStableHashCode()] = new RoutedMethod(f);
    public void Register<T, U>(string name, Action<long, T, U> f) => m_functions[name.GetStableHashCode()] = new RoutedMethod(f);

    /// <summary>Runs <paramref name="method"/> on whoever owns the ZDO (here, when this process does).</summary>
    public void InvokeRPC(string method, params object[] parameters)
    {
        if (!IsValid() || ZRoutedRpc.instance == null) return;
        ZRoutedRpc.instance.InvokeRoutedRPC(m_zdo.GetOwner(), m_zdo.m_uid, method, parameters);
    }

    internal void HandleRoutedRPC(ZRoutedRpc.RoutedRPCData data)
    {
        if (m_functions.TryGetValue(data.m_methodHash, out ZRoutedRpc.RoutedMethodBase method))
            method.Invoke(data.m_senderPeerID, data.m_parameters);
    }
}
