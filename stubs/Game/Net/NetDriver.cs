// Stand-in driver for the game's networking (not the real game): starts and stops a server session the
// way the game does (ZNet wakes and creates ZDOMan and ZRoutedRpc, then ZNet.Start runs so patches on it
// fire), adds simulated remote peers and lets them send routed calls.
using System.Collections.Generic;
using UnityEngine;

namespace StandIn
{
    /// <summary>A simulated connection's socket: only its host name matters (admin list).</summary>
    public partial class NetSocket : ISocket
    {
        private readonly string m_host;
        public NetSocket(string host) { m_host = host; }
        public string GetHostName() => m_host;
    }

    public static partial class Net
    {
        private static GameObject s_root;

        /// <summary>Starts a listen server (local player on it) or a dedicated one.</summary>
        public static ZNet StartServer(long sessionID = 0L, bool dedicated = false)
        {
            if (ZNet.instance != null) Shutdown();
            if (ZNetScene.instance == null) new GameObject("_ZNetScene").AddComponent<ZNetScene>();
            return Open(true, dedicated, sessionID);
        }

        /// <summary>
        /// Joins as a client: this process is no longer the server (synced values are the server's as it last
        /// set them), and the server is a peer with uid <paramref name="serverUid"/> on its own connection.
        /// </summary>
        public static ZNet StartClient(long serverUid, long sessionID = 0L)
        {
            if (ZNet.instance != null) Shutdown();
            ZNet znet = Open(false, false, sessionID);
            znet.AddPeer(new ZNetPeer(new NetSocket("server"), true) { m_uid = serverUid, m_playerName = "Server" });
            return znet;
        }

        /// <summary>ZNet wakes in the given role, and its Start runs.</summary>
        private static ZNet Open(bool server, bool dedicated, long sessionID)
        {
            Sync.IsSourceOfTruth = server;
            ZNet.SetServer(server, dedicated, sessionID);
            s_root = new GameObject("_NetworkRoot");
            ZNet znet = s_root.AddComponent<ZNet>();
            // Unity runs Start once, before the next Update; it runs here so the world is up on return.
            znet.m_started = true;
            znet.Start();
            return znet;
        }

        public static void Shutdown()
        {
            if (ZNet.instance == null) return;
            ZNet.instance.Shutdown();
            Object.DestroyImmediate(s_root != null ? s_root : ZNet.instance.gameObject);
            ZNet.instance = null;
            s_root = null;
        }

        /// <summary>
        /// A remote player joins: a peer with its own connection, a character ZDO (player id, name) at
        /// <paramref name="position"/>, and host name <paramref name="host"/> (default its uid).
        /// </summary>
        public static ZNetPeer AddPeer(long uid, string name, Vector3 position = default, long playerID = 0L, string host = null)
        {
            ZNetPeer peer = new ZNetPeer(new NetSocket(host ?? uid.ToString()), false)
            {
                m_uid = uid,
                m_playerName = name,
                m_refPos = position
            };
            if (ZDOMan.instance != null)
            {
                ZDO character = ZDOMan.instance.CreateNewZDO(new ZDOID(uid, 1U), position, "Player".GetStableHashCode());
                character.SetOwner(uid);
                character.Persistent = false;
                character.Set(ZDOVars.s_playerID, playerID != 0L ? playerID : uid);
                character.Set(ZDOVars.s_playerName, name);
                peer.m_characterID = character.m_uid;
            }
            ZNet.instance.AddPeer(peer);
            return peer;
        }

        /// <summary>The peer sends a routed call to everybody over its connection.</summary>
        public static void SendFrom(long uid, string method, params object[] parameters)
            => SendAs(uid, uid, method, parameters);

        /// <summary>The same, with the call claiming <paramref name="sender"/> as its sender.</summary>
        public static void SendAs(long uid, long sender, string method, params object[] parameters)
        {
            ZNetPeer peer = ZNet.instance.GetPeer(uid);
            var data = new ZRoutedRpc.RoutedRPCData
            {
                m_msgID = uid + 1,
                m_senderPeerID = sender,
                m_targetPeerID = ZRoutedRpc.Everybody,
                m_targetZDO = ZDOID.None,
                m_methodHash = method.GetStableHashCode()
            };
            ZRpc.Serialize(parameters, data.m_parameters);
            ZPackage pkg = new ZPackage();
            data.Serialize(pkg);
            peer.m_rpc.Receive("RoutedRPC", pkg);
        }

        /// <summary>Routed calls the server sent to the peer, oldest first (method hash and parameters).</summary>
        public static List<ZRoutedRpc.RoutedRPCData> Received(long uid)
        {
            var list = new List<ZRoutedRpc.RoutedRPCData>();
            ZNetPeer peer = ZNet.instance?.GetPeer(uid);
            if (peer == null) return list;
            foreach (KeyValuePair<string, ZPackage> sent in peer.m_rpc.m_sent)
            {
                if (sent.Key != "RoutedRPC") continue;
                ZPackage pkg = new ZPackage(sent.Value.GetArray());
                var data = new ZRoutedRpc.RoutedRPCData();
                data.Deserialize(pkg.ReadPackage());
                list.Add(data);
            }
            return list;
        }
    }
}
