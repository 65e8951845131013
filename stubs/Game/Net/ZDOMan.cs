// Stand-in for the game's ZDOMan (not the real game): creates, indexes (by id, by sector, by prefab
// scan) and destroys ZDOs, and builds each peer's sync list (CreateSyncList) on its send interval.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public partial class ZDOMan
{
    /// <summary>What one remote peer has been sent, by ZDO id and revision.</summary>
    public partial class ZDOPeer
    {
        public ZNetPeer m_peer;
        public readonly Dictionary<ZDOID, (uint data, ushort owner)> m_zdos = new Dictionary<ZDOID, (uint, ushort)>();
        public readonly HashSet<ZDOID> m_forceSend = new HashSet<ZDOID>();

        public bool ShouldSend(ZDO zdo)
            => m_forceSend.Contains(zdo.m_uid) || !m_zdos.TryGetValue(zdo.m_uid, out var sent)
               || zdo.DataRevision > sent.data || zdo.OwnerRevision > sent.owner;
    }

    public static ZDOMan instance;
    private static long s_sessionID;

    public readonly Dictionary<ZDOID, ZDO> m_objectsByID = new Dictionary<ZDOID, ZDO>();
    public readonly Dictionary<Vector2s, List<ZDO>> m_objectsBySector = new Dictionary<Vector2s, List<ZDO>>();
    public readonly List<ZDOPeer> m_peers = new List<ZDOPeer>();
    public readonly List<ZDOID> m_destroySendList = new List<ZDOID>();
    public float m_sendInterval = 0.05f;
    private float m_sendTimer;
    private uint m_nextUid = 1;

    public ZDOMan(long sessionID)
    {
        instance = this;
        s_sessionID = sessionID;
    }

    public static long GetSessionID() => s_sessionID;

    public void ShutDown()
    {
        m_objectsByID.Clear();
        m_objectsBySector.Clear();
        m_peers.Clear();
        if (instance == this) instance = null;
    }

    public ZDO CreateNewZDO(Vector3 position, int prefabHash)
    {
        ZDOID id = new ZDOID(s_sessionID, m_nextUid++);
        while (m_objectsByID.ContainsKey(id)) id = new ZDOID(s_sessionID, m_nextUid++);
        return CreateNewZDO(id, position, prefabHash);
    }

    public ZDO CreateNewZDO(ZDOID uid, Vector3 position, int prefabHash = 0)
    {
        ZDO zdo = new ZDO { m_uid = uid };
        zdo.SetPrefab(prefabHash);
        zdo.SetOwnerInternal(s_sessionID);
        m_objectsByID[uid] = zdo;
        zdo.SetPosition(position);
        AddToSector(zdo, zdo.GetSector());
        return zdo;
    }

    public ZDO GetZDO(ZDOID id)
    {
        if (id == ZDOID.None) return null;
        return m_objectsByID.TryGetValue(id, out ZDO zdo) ? zdo : null;
    }

    private void AddToSector(ZDO zdo, Vector2s sector)
    {
        if (!m_objectsBySector.TryGetValue(sector, out List<ZDO> list))
            m_objectsBySector[sector] = list = new List<ZDO>();
        if (!list.Contains(zdo)) list.Add(zdo);
    }

    private void RemoveFromSector(ZDO zdo, Vector2s sector)
    {
        if (m_objectsBySector.TryGetValue(sector, out List<ZDO> list)) list.Remove(zdo);
    }

    /// <summary>Called by ZDO.SetPosition when the object crosses into another sector.</summary>
    public void ZDOSectorInvalidated(ZDO zdo, Vector2s oldSector)
    {
        if (!m_objectsByID.ContainsKey(zdo.m_uid)) return;
        RemoveFromSector(zdo, oldSector);
        AddToSector(zdo, zdo.GetSector());
    }

    /// <summary>Destroys the ZDO everywhere: instance (through ZNetScene), index and peers.</summary>
    public void DestroyZDO(ZDO zdo)
    {
        if (zdo == null || !zdo.m_valid) return;
        if (!zdo.IsOwner()) return;
        m_destroySendList.Add(zdo.m_uid);
        // The ZDO is destroyed at once here, while the game's DestroyZDO only queues the id on
        // m_destroySendList and the object goes when that list is next sent, so here it is gone
        // before the call returns.
        HandleDestroyedZDO(zdo.m_uid);
    }

    public void HandleDestroyedZDO(ZDOID uid)
    {
        ZDO zdo = GetZDO(uid);
        if (zdo == null) return;
        ZNetScene.instance?.OnZDODestroyed(zdo);
        m_objectsByID.Remove(uid);
        RemoveFromSector(zdo, zdo.GetSector());
        foreach (ZDOPeer peer in m_peers) peer.m_zdos.Remove(uid);
        zdo.m_valid = false;
    }

    // ----- sector queries -----
    public void FindSectorObjects(Vector2s sector, int area, int distantArea, List<ZDO> sectorObjects, List<ZDO> distantSectorObjects = null)
    {
        // These are the same zones as the game's query, but walked row by row, where the game goes
        // ring by ring outward from sector, so the objects come back in another order.
        for (int y = sector.y - area; y <= sector.y + area; y++)
            for (int x = sector.x - area; x <= sector.x + area; x++)
                FindObjects(new Vector2s(x, y), sectorObjects);
        List<ZDO> distant = distantSectorObjects ?? sectorObjects;
        for (int r = area + 1; r <= area + distantArea; r++)
            for (int y = sector.y - r; y <= sector.y + r; y++)
                for (int x = sector.x - r; x <= sector.x + r; x++)
                    if (Math.Max(Math.Abs(x - sector.x), Math.Abs(y - sector.y)) == r)
                        FindDistantObjects(new Vector2s(x, y), distant);
    }

    public void FindObjects(Vector2s sector, List<ZDO> objects)
    {
        if (m_objectsBySector.TryGetValue(sector, out List<ZDO> list)) objects.AddRange(list);
    }

    public void FindDistantObjects(Vector2s sector, List<ZDO> objects)
    {
        if (m_objectsBySector.TryGetValue(sector, out List<ZDO> list)) objects.AddRange(list.Where(z => z.Distant));
    }

    /// <summary>Walks up to 400 sectors per call from <paramref name="index"/>; true once every sector was walked.</summary>
    public bool GetAllZDOsWithPrefabIterative(string prefab, List<ZDO> zdos, ref int index)
    {
        int hash = prefab.GetStableHashCode();
        List<Vector2s> sectors = m_objectsBySector.Keys.OrderBy(s => s.y).ThenBy(s => s.x).ToList();
        if (index >= sectors.Count) return true;
        for (int n = 0; index < sectors.Count && n < 400; index++, n++)
            zdos.AddRange(m_objectsBySector[sectors[index]].Where(z => z.GetPrefab() == hash));
        return false;
    }

    // ----- peers and sync -----
    public void AddPeer(ZNetPeer netPeer) => m_peers.Add(new ZDOPeer { m_peer = netPeer });
    public void RemovePeer(ZNetPeer netPeer) => m_peers.RemoveAll(p => p.m_peer == netPeer);

    public void Update(float dt)
    {
        m_sendTimer += dt;
        if (m_sendTimer < m_sendInterval) return;
        m_sendTimer = 0f;
        foreach (ZDOPeer peer in m_peers.ToList()) SendZDOs(peer);
    }

    /// <summary>Builds the peer's sync list and records what it was sent (the peer's sent list).</summary>
    private void SendZDOs(ZDOPeer peer)
    {
        var toSync = new List<ZDO>();
        // Nothing is sent here: the game packs the listed ZDOs into a package over the peer's
        // connection, and this stub only records them as sent.
        CreateSyncList(peer, toSync);
        foreach (ZDO zdo in toSync)
        {
            peer.m_zdos[zdo.m_uid] = (zdo.DataRevision, zdo.OwnerRevision);
            peer.m_forceSend.Remove(zdo.m_uid);
            peer.m_peer.m_sentZDOs.Add(zdo.m_uid);
        }
    }

    /// <summary>Everything near the peer's reference position it has not yet got in this revision.</summary>
    public void CreateSyncList(ZDOPeer peer, List<ZDO> toSync)
    {
        Vector2s zone = ZoneSystem.GetZone(peer.m_peer.GetRefPos());
        var near = new List<ZDO>();
        var distant = new List<ZDO>();
        FindSectorObjects(zone, ZNetScene.ActiveArea, ZNetScene.ActiveDistantArea, near, distant);
        // Every due object is listed; the game also sorts the list by priority and distance before
        // sending, which this stub does not.
        foreach (ZDO zdo in near.Concat(distant))
            if (peer.ShouldSend(zdo)) toSync.Add(zdo);
        foreach (ZDOID id in peer.m_forceSend)
        {
            ZDO zdo = GetZDO(id);
            if (zdo != null && !toSync.Contains(zdo)) toSync.Add(zdo);
        }
    }
}
