// Stand-in for the game's ZRoutedRpc (not the real game): named calls routed between the server, its
// peers and the local player. Parameters travel serialized in a ZPackage; every call this process
// handles goes through RPC_RoutedRPC (rpc null when it originated here), which forwards it to the
// matching peers' connections and dispatches it to the registered handler or the target ZNetView.
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>A registered handler: reads its parameters from the package and calls the delegate.</summary>
public partial class RoutedMethod : ZRoutedRpc.RoutedMethodBase
{
    private readonly Delegate m_action;
    private readonly Type[] m_types;

    public RoutedMethod(Delegate action)
    {
        m_action = action;
        Type[] all = action.GetType().GetGenericArguments();
        m_types = all.Length > 0 ? new Type[all.Length - 1] : Type.EmptyTypes;
        if (all.Length > 0) Array.Copy(all, 1, m_types, 0, m_types.Length);
    }

    public void Invoke(long sender, ZPackage pkg)
    {
        object[] args = new object[m_types.Length + 1];
        args[0] = sender;
        ZRpc.Deserialize(m_types, pkg).CopyTo(args, 1);
        try { m_action.DynamicInvoke(args); }
        catch (System.Reflection.TargetInvocationException e) when (e.InnerException != null)
        {
            System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(e.InnerException).Throw();
        }
    }
}

public partial class ZRoutedRpc
{
    public interface RoutedMethodBase
    {
        void Invoke(long sender, ZPackage pkg);
    }

    public partial class RoutedRPCData
    {
        public long m_msgID;
        public long m_senderPeerID;
        public long m_targetPeerID;
        public ZDOID m_targetZDO;
        public int m_methodHash;
        public ZPackage m_parameters = new ZPackage();

        public void Serialize(ZPackage pkg)
        {
            pkg.Write(m_msgID);
            pkg.Write(m_senderPeerID);
            pkg.Write(m_targetPeerID);
            pkg.Write(m_targetZDO);
            pkg.Write(m_methodHash);
            pkg.Write(m_parameters);
        }

        public void Deserialize(ZPackage pkg)
        {
            m_msgID = pkg.ReadLong();
            m_senderPeerID = pkg.ReadLong();
            m_targetPeerID = pkg.ReadLong();
            m_targetZDO = pkg.ReadZDOID();
            m_methodHash = pkg.ReadInt();
            m_parameters = pkg.ReadPackage();
        }
    }

    public const long Everybody = 0L;
    public static ZRoutedRpc instance;
    public Action<long> m_onNewPeer;

    private readonly Dictionary<int, RoutedMethodBase> m_functions = new Dictionary<int, RoutedMethodBase>();
    private readonly List<ZNetPeer> m_peers = new List<ZNetPeer>();
    private readonly bool m_server;
    private long m_id;
    private int m_rpcMsgID = 1;

    public ZRoutedRpc(bool server)
    {
        m_server = server;
        instance = this;
    }

    public void SetUID(long uid) => m_id = uid;

    public void AddPeer(ZNetPeer peer)
    {
        m_peers.Add(peer);
        peer.m_rpc.Register("RoutedRPC", RPC_RoutedRPC);
        m_onNewPeer?.Invoke(peer.m_uid);
    }

    public void RemovePeer(ZNetPeer peer) => m_peers.Remove(peer);

    public void Register(string name, Action<long> f) => m_functions[name.GetStableHashCode()] = new RoutedMethod(f);
    public void Register<T>(string name, Action<long, T> f) => m_functions[name.GetStableHashCode()] = new RoutedMethod(f);
    public void Register<T, U>(string name, Action<long, T, U> f) => m_functions[name.GetStableHashCode()] = new RoutedMethod(f);
    public void Register<T, U, V, B, K>(string name, Action<long, T, U, V, B, K> f) => m_functions[name.GetStableHashCode()] = new RoutedMethod(f);
    public bool IsRegistered(string name) => m_functions.ContainsKey(name.GetStableHashCode());

    public void InvokeRoutedRPC(string methodName, params object[] parameters)
        => InvokeRoutedRPC(Everybody, methodName, parameters);

    public void InvokeRoutedRPC(long targetPeerID, string methodName, params object[] parameters)
        => InvokeRoutedRPC(targetPeerID, ZDOID.None, methodName, parameters);

    public void InvokeRoutedRPC(long targetPeerID, ZDOID targetZDO, string methodName, params object[] parameters)
    {
        RoutedRPCData data = new RoutedRPCData
        {
            m_msgID = m_id + m_rpcMsgID++,
            m_senderPeerID = m_id,
            m_targetPeerID = targetPeerID,
            m_targetZDO = targetZDO,
            m_methodHash = methodName.GetStableHashCode()
        };
        ZRpc.Serialize(parameters, data.m_parameters);
        if (!m_server)
        {
            // A client sends everything to the server; only calls meant for itself run here too.
            ZNetPeer server = m_peers.Find(p => p.m_server);
            if (server != null && targetPeerID != m_id) server.m_rpc.Invoke("RoutedRPC", Pack(data));
            if (targetPeerID == m_id || targetPeerID == Everybody) HandleRoutedRPC(data);
            return;
        }
        RPC_RoutedRPC(null, Pack(data));
    }

    private static ZPackage Pack(RoutedRPCData data)
    {
        ZPackage pkg = new ZPackage();
        data.Serialize(pkg);
        return pkg;
    }

    /// <summary>A routed call arriving on <paramref name="rpc"/> (null: made by this process).</summary>
    private void RPC_RoutedRPC(ZRpc rpc, ZPackage pkg)
    {
        pkg.SetPos(0);
        RoutedRPCData data = new RoutedRPCData();
        data.Deserialize(pkg);
        if (m_server && data.m_targetPeerID != m_id) RouteRPC(data, rpc);
        if (data.m_targetPeerID == m_id || data.m_targetPeerID == Everybody) HandleRoutedRPC(data);
    }

    private void RouteRPC(RoutedRPCData data, ZRpc from)
    {
        ZPackage pkg = Pack(data);
        foreach (ZNetPeer peer in m_peers)
        {
            if (peer.m_rpc == from || !peer.IsReady() || peer.m_uid == data.m_senderPeerID) continue;
            // Because ZRpc.Invoke only records, a forwarded call lands in that peer connection's
            // m_sent list and runs nowhere else unless it is handed to that connection's Receive,
            // unlike the game, where it travels to the peer.
            if (data.m_targetPeerID == Everybody || data.m_targetPeerID == peer.m_uid) peer.m_rpc.Invoke("RoutedRPC", pkg);
        }
    }

    private void HandleRoutedRPC(RoutedRPCData data)
    {
        data.m_parameters.SetPos(0);
        if (data.m_targetZDO.IsNone())
        {
            if (m_functions.TryGetValue(data.m_methodHash, out RoutedMethodBase method)) method.Invoke(data.m_senderPeerID, data.m_parameters);
            return;
        }
        ZDO zdo = ZDOMan.instance?.GetZDO(data.m_targetZDO);
        ZNetView view = zdo != null && ZNetScene.instance != null ? ZNetScene.instance.FindInstance(zdo) : null;
        if (view != null) view.HandleRoutedRPC(data);
    }
}
