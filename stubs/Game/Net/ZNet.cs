// Stand-in for the game's ZNet, ZNetPeer, ZRpc and ISocket (not the real game): the session (server or
// client), its peers, admin list, reference position and world time, which advances on the server
// while a player is present. Peers are simulated in-process (see StandIn.Net); a ZRpc keeps what it sent.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public partial interface ISocket
{
    string GetHostName();
}

/// <summary>One connection: it dispatches arriving packages to registered handlers and records what it sends.</summary>
public partial class ZRpc
{
    private readonly ISocket m_socket;
    private readonly Dictionary<int, Action<ZRpc, ZPackage>> m_functions = new Dictionary<int, Action<ZRpc, ZPackage>>();
    /// <summary>Every call sent over this connection, in order (method name, serialized parameters).</summary>
    public readonly List<KeyValuePair<string, ZPackage>> m_sent = new List<KeyValuePair<string, ZPackage>>();

    public ZRpc(ISocket socket) { m_socket = socket; }

    public void Register(string name, Action<ZRpc, ZPackage> f) => m_functions[name.GetStableHashCode()] = f;

    /// <summary>
    /// Nothing is written to m_socket here: the serialized call is only appended to m_sent, unlike
    /// the game's ZRpc, which sends it over its socket.
    /// </summary>
    public void Invoke(string method, params object[] parameters)
    {
        ZPackage pkg = new ZPackage();
        Serialize(parameters, pkg);
        m_sent.Add(new KeyValuePair<string, ZPackage>(method, pkg));
    }

    /// <summary>A package arriving on this connection for <paramref name="method"/>.</summary>
    public bool Receive(string method, ZPackage pkg)
    {
        if (!m_functions.TryGetValue(method.GetStableHashCode(), out Action<ZRpc, ZPackage> f)) return false;
        pkg.SetPos(0);
        f(this, pkg);
        return true;
    }

    public static void Serialize(object[] parameters, ZPackage pkg)
    {
        foreach (object p in parameters)
        {
            switch (p)
            {
                case int v: pkg.Write(v); break;
                case uint v: pkg.Write(v); break;
                case long v: pkg.Write(v); break;
                case ulong v: pkg.Write(v); break;
                case short v: pkg.Write(v); break;
                case ushort v: pkg.Write(v); break;
                case byte v: pkg.Write(v); break;
                case float v: pkg.Write(v); break;
                case double v: pkg.Write(v); break;
                case bool v: pkg.Write(v); break;
                case string v: pkg.Write(v); break;
                case byte[] v: pkg.Write(v); break;
                case ZPackage v: pkg.Write(v); break;
                case ZDOID v: pkg.Write(v); break;
                case Vector3 v: pkg.Write(v); break;
                case Vector2s v: pkg.Write(v); break;
                case Quaternion v: pkg.Write(v); break;
                case List<string> v: pkg.Write(v.Count); foreach (string s in v) pkg.Write(s); break;
                case null: throw new ArgumentNullException(nameof(parameters), "A routed parameter is null.");
                default: throw new NotSupportedException("Cannot serialize a " + p.GetType().Name + ".");
            }
        }
    }

    public static object[] Deserialize(Type[] types, ZPackage pkg)
    {
        object[] result = new object[types.Length];
        for (int i = 0; i < types.Length; i++) result[i] = Read(types[i], pkg);
        return result;
    }

    private static object Read(Type t, ZPackage pkg)
    {
        if (t == typeof(int)) return pkg.ReadInt();
        if (t == typeof(uint)) return pkg.ReadUInt();
        if (t == typeof(long)) return pkg.ReadLong();
        if (t == typeof(ulong)) return pkg.ReadULong();
        if (t == typeof(short)) return pkg.ReadShort();
        if (t == typeof(ushort)) return pkg.ReadUShort();
        if (t == typeof(byte)) return pkg.ReadByte();
        if (t == typeof(float)) return pkg.ReadSingle();
        if (t == typeof(double)) return pkg.ReadDouble();
        if (t == typeof(bool)) return pkg.ReadBool();
        if (t == typeof(string)) return pkg.ReadString();
        if (t == typeof(byte[])) return pkg.ReadByteArray();
        if (t == typeof(ZPackage)) return pkg.ReadPackage();
        if (t == typeof(ZDOID)) return pkg.ReadZDOID();
        if (t == typeof(Vector3)) return pkg.ReadVector3();
        if (t == typeof(Vector2s)) return pkg.ReadVector2s();
        if (t == typeof(Quaternion)) return pkg.ReadQuaternion();
        if (t == typeof(List<string>))
        {
            int n = pkg.ReadInt();
            var list = new List<string>(n);
            for (int i = 0; i < n; i++) list.Add(pkg.ReadString());
            return list;
        }
        throw new NotSupportedException("Cannot deserialize a " + t.Name + ".");
    }
}

public partial class ZNetPeer
{
    public ZRpc m_rpc;
    public ISocket m_socket;
    public long m_uid;
    public bool m_server;
    public Vector3 m_refPos;
    public ZDOID m_characterID = ZDOID.None;
    public string m_playerName = "";
    /// <summary>ZDO ids this peer was sent by ZDOMan's sync passes, in order.</summary>
    public readonly List<ZDOID> m_sentZDOs = new List<ZDOID>();

    public ZNetPeer(ISocket socket, bool server)
    {
        m_socket = socket;
        m_rpc = new ZRpc(socket);
        m_server = server;
    }

    public bool IsReady() => m_uid != 0L;
    public Vector3 GetRefPos() => m_refPos;
}

public partial class ZNet : MonoBehaviour
{
    public static ZNet instance;
    /// <summary>How the next ZNet wakes (the game's main menu sets these before loading the world).</summary>
    private static bool m_isServer = true;
    private static bool m_isDedicated;
    private static long m_nextSessionID;

    public double m_netTime = 2040.0;
    public readonly List<ZNetPeer> m_peers = new List<ZNetPeer>();
    public readonly List<string> m_adminList = new List<string>();
    private Vector3 m_referencePosition = Vector3.zero;
    private ZDOMan m_zdoMan;
    private ZRoutedRpc m_routedRpc;
    internal bool m_worldStarted;

    public static void SetServer(bool server, bool dedicated, long sessionID = 0L)
    {
        m_isServer = server;
        m_isDedicated = dedicated;
        m_nextSessionID = sessionID;
    }

    private void Awake()
    {
        instance = this;
        long session = m_nextSessionID != 0L ? m_nextSessionID : GenerateUID();
        m_routedRpc = new ZRoutedRpc(m_isServer);
        m_zdoMan = new ZDOMan(session);
        m_routedRpc.SetUID(session);
    }

    /// <summary>Seeded, so every run of the host or the tests gets the same sessions in the same order.</summary>
    private static readonly System.Random s_uids = new System.Random(1);
    private static long GenerateUID() => ((long)s_uids.Next(1, int.MaxValue) << 16) + s_uids.Next(65536) + 1;

    public void Start()
    {
        m_worldStarted = true;
        Debug.Log("ZNet started as " + (m_isServer ? (m_isDedicated ? "dedicated server" : "server") : "client")
            + ", session " + ZDOMan.GetSessionID());
    }

    private void Update()
    {
        UpdateNetTime(Time.deltaTime);
        m_zdoMan?.Update(Time.deltaTime);
    }

    /// <summary>The server's clock only runs while someone is playing.</summary>
    private void UpdateNetTime(float dt)
    {
        if (!IsServer()) return;
        if (GetNrOfPlayers() > 0) m_netTime += dt;
    }

    /// <summary>
    /// The save argument is ignored and nothing is written, unlike the game's ZNet, which saves the
    /// world on shutdown when save is true.
    /// </summary>
    public void Shutdown(bool save = true)
    {
        m_worldStarted = false;
        foreach (ZNetPeer peer in m_peers.ToList()) Disconnect(peer);
        m_zdoMan?.ShutDown();
        m_zdoMan = null;
        if (ZRoutedRpc.instance == m_routedRpc) ZRoutedRpc.instance = null;
        m_routedRpc = null;
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public bool IsServer() => m_isServer;
    public int GetNrOfPlayers() => m_peers.Count(p => p.IsReady()) + (m_isDedicated ? 0 : 1);

    public DateTime GetTime() => new DateTime((long)(m_netTime * 1000.0) * 10000L);
    public void SetNetTime(double time) => m_netTime = time;

    public Vector3 GetReferencePosition() => m_referencePosition;

    public List<ZNetPeer> GetPeers() => m_peers;
    public ZNetPeer GetPeer(long uid) => m_peers.FirstOrDefault(p => p.m_uid == uid);
    public ZNetPeer GetPeer(ZRpc rpc) => rpc == null ? null : m_peers.FirstOrDefault(p => p.m_rpc == rpc);
    public ZNetPeer GetServerPeer() => m_isServer ? null : m_peers.FirstOrDefault(p => p.m_server);

    public bool IsAdmin(string hostName) => m_adminList.Contains(hostName);

    /// <summary>A new connection that has finished its handshake (uid, name, character).</summary>
    public void AddPeer(ZNetPeer peer)
    {
        m_peers.Add(peer);
        m_zdoMan?.AddPeer(peer);
        m_routedRpc?.AddPeer(peer);
    }

    public void Disconnect(ZNetPeer peer)
    {
        if (!m_peers.Remove(peer)) return;
        m_zdoMan?.RemovePeer(peer);
        m_routedRpc?.RemovePeer(peer);
    }
}
