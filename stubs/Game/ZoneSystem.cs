// Stand-in for the game's ZoneSystem (not the real game): the world in 64 m zones. Each Update keeps the
// zones around the server's reference position and every peer's loaded, plus zones poked by code
// (PokeLocalZone keeps one for m_zoneTTL seconds); the rest unload. ZDOs in loaded zones get scene
// objects through ZNetScene, and lose them when their zone unloads. Ground is the zone's heightmap, or flat
// at m_groundHeight where there is none.
using System.Collections.Generic;
using UnityEngine;

public partial class ZoneSystem : MonoBehaviour
{
    public enum SpawnMode { Full, Client, Ghost }

    public static ZoneSystem instance;

    public const float c_ZoneSize = 64f;

    public int m_activeArea = 2;
    public int m_activeDistantArea = 1;
    /// <summary>Seconds a zone stays loaded after the last time something kept it.</summary>
    public float m_zoneTTL = 4f;
    public float m_groundHeight = 0f;

    /// <summary>Loaded zones and the seconds since each was last kept.</summary>
    private readonly Dictionary<Vector2s, float> m_loaded = new Dictionary<Vector2s, float>();
    private readonly HashSet<Vector2s> m_generated = new HashSet<Vector2s>();
    private readonly List<ZDO> m_scratch = new List<ZDO>();

    private void Awake()
    {
        instance = this;
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    private void Update()
    {
        if (ZNet.instance == null) return;
        CreateLocalZones(ZNet.instance.GetReferencePosition());
        if (ZNet.instance.IsServer())
            foreach (ZNetPeer peer in ZNet.instance.GetPeers()) CreateLocalZones(peer.GetRefPos());
        UpdateTTL(Time.deltaTime);
        CreateObjects();
    }

    public static Vector2s GetZone(Vector3 point)
    {
        return new Vector2s(Mathf.FloorToInt((point.x + c_ZoneSize / 2f) / c_ZoneSize),
                            Mathf.FloorToInt((point.z + c_ZoneSize / 2f) / c_ZoneSize));
    }

    public bool IsZoneLoaded(Vector2s zoneID) => m_loaded.ContainsKey(zoneID);

    public bool IsZoneGenerated(Vector2s zoneID) => m_generated.Contains(zoneID);

    /// <summary>Generates the zone; Full also loads it. Ghost generates without loading.</summary>
    public bool SpawnZone(Vector2s zoneID, SpawnMode mode, out GameObject root)
    {
        m_generated.Add(zoneID);
        root = mode == SpawnMode.Ghost ? null : new GameObject("Zone " + zoneID.x + "," + zoneID.y);
        if (mode != SpawnMode.Ghost) m_loaded[zoneID] = 0f;
        return true;
    }

    /// <summary>Loads the zone if needed and keeps it another m_zoneTTL seconds; true if it was not loaded.</summary>
    public bool PokeLocalZone(Vector2s zoneID)
    {
        bool fresh = !m_loaded.ContainsKey(zoneID);
        if (fresh) SpawnZone(zoneID, SpawnMode.Full, out _);
        m_loaded[zoneID] = 0f;
        return fresh;
    }

    /// <summary>Keeps every zone within m_activeArea of the point loaded.</summary>
    private void CreateLocalZones(Vector3 refPoint)
    {
        Vector2s centre = GetZone(refPoint);
        for (int y = centre.y - m_activeArea; y <= centre.y + m_activeArea; y++)
            for (int x = centre.x - m_activeArea; x <= centre.x + m_activeArea; x++)
                PokeLocalZone(new Vector2s(x, y));
    }

    private void UpdateTTL(float dt)
    {
        foreach (Vector2s zone in new List<Vector2s>(m_loaded.Keys))
        {
            float age = m_loaded[zone] + dt;
            if (age <= m_zoneTTL) { m_loaded[zone] = age; continue; }
            m_loaded.Remove(zone);
            if (ZDOMan.instance == null || ZNetScene.instance == null) continue;
            m_scratch.Clear();
            ZDOMan.instance.FindSectorObjects(zone, 0, 0, m_scratch, null);
            foreach (ZDO zdo in m_scratch) ZNetScene.instance.RemoveInstance(zdo);
        }
    }

    /// <summary>Every ZDO in a loaded zone without a scene object gets one.</summary>
    private void CreateObjects()
    {
        if (ZDOMan.instance == null || ZNetScene.instance == null) return;
        foreach (Vector2s zone in new List<Vector2s>(m_loaded.Keys))
        {
            m_scratch.Clear();
            ZDOMan.instance.FindSectorObjects(zone, 0, 0, m_scratch, null);
            foreach (ZDO zdo in m_scratch)
                if (ZNetScene.instance.FindInstance(zdo) == null) ZNetScene.instance.CreateObject(zdo);
        }
    }

    /// <summary>Ground height: the zone's heightmap as last built where there is one, else flat at m_groundHeight.</summary>
    public float GetGroundHeight(Vector3 p)
    {
        Heightmap hmap = Heightmap.FindHeightmap(p);
        return hmap != null ? hmap.GetHeight(p) : m_groundHeight;
    }

    /// <summary>
    /// Looks down from heightMargin above the point for solid ground; only loaded zones have any, and
    /// ground higher than the start of the look is missed.
    /// </summary>
    public bool GetSolidHeight(Vector3 p, out float height, int heightMargin = 1000)
    {
        height = p.y;
        if (!IsZoneLoaded(GetZone(p))) return false;
        float ground = GetGroundHeight(p);
        if (ground > p.y + heightMargin) return false;
        height = ground;
        return true;
    }
}
