// Stand-in for the game's ZNetScene (not the real game): the prefab registry (by name hash) and the
// live instance of every ZDO. Each frame it instantiates the ZDOs of loaded zones (ZoneSystem.IsZoneLoaded,
// or the active area around ZNet's reference position when there is no ZoneSystem) and removes instances
// of persistent ZDOs whose zone is no longer loaded; the ZDOs themselves stay.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public partial class ZNetScene : MonoBehaviour
{
    public const int ActiveArea = 2;
    public const int ActiveDistantArea = 1;

    public static ZNetScene instance;

    /// <summary>Filled before the scene wakes (inactive GameObject), like the game's serialized list.</summary>
    public List<GameObject> m_prefabs = new List<GameObject>();
    public List<GameObject> m_nonNetViewPrefabs = new List<GameObject>();
    public readonly Dictionary<int, GameObject> m_namedPrefabs = new Dictionary<int, GameObject>();
    private readonly Dictionary<ZDO, ZNetView> m_instances = new Dictionary<ZDO, ZNetView>();

    private void Awake()
    {
        instance = this;
        foreach (GameObject prefab in m_prefabs.Concat(m_nonNetViewPrefabs))
            if (prefab != null) m_namedPrefabs[prefab.name.GetStableHashCode()] = prefab;
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public GameObject GetPrefab(string name) => GetPrefab(name.GetStableHashCode());
    public GameObject GetPrefab(int hash) => m_namedPrefabs.TryGetValue(hash, out GameObject go) ? go : null;
    public int GetPrefabHash(GameObject go) => Utils.GetPrefabName(go).GetStableHashCode();
    public bool HasPrefab(int hash) => m_namedPrefabs.ContainsKey(hash);

    public void AddInstance(ZDO zdo, ZNetView nview) => m_instances[zdo] = nview;
    public void RemoveInstance(ZDO zdo, ZNetView nview)
    {
        if (m_instances.TryGetValue(zdo, out ZNetView v) && v == nview) m_instances.Remove(zdo);
    }
    public bool HaveInstance(ZDO zdo) => m_instances.ContainsKey(zdo);
    public ZNetView FindInstance(ZDO zdo) => zdo != null && m_instances.TryGetValue(zdo, out ZNetView v) && v != null ? v : null;
    public GameObject FindInstance(ZDOID id)
    {
        ZNetView v = FindInstance(ZDOMan.instance?.GetZDO(id));
        return v != null ? v.gameObject : null;
    }
    public List<ZNetView> GetInstances() => m_instances.Values.Where(v => v != null).ToList();

    /// <summary>Removes the object; its ZDO too when this process owns it.</summary>
    public void Destroy(GameObject go)
    {
        if (go == null) return;
        ZNetView nview = go.GetComponent<ZNetView>();
        ZDO zdo = nview != null ? nview.GetZDO() : null;
        if (zdo != null)
        {
            nview.ResetZDO();
            m_instances.Remove(zdo);
            if (zdo.IsOwner() && ZDOMan.instance != null) ZDOMan.instance.DestroyZDO(zdo);
        }
        Object.Destroy(go);
    }

    /// <summary>ZDOMan destroyed a ZDO: its instance goes too.</summary>
    public void OnZDODestroyed(ZDO zdo)
    {
        ZNetView nview = FindInstance(zdo);
        m_instances.Remove(zdo);
        if (nview == null) return;
        nview.ResetZDO();
        Object.Destroy(nview.gameObject);
    }

    /// <summary>Instantiates the ZDO's prefab around it (its ZNetView takes the ZDO on Awake).</summary>
    public GameObject CreateObject(ZDO zdo)
    {
        GameObject prefab = GetPrefab(zdo.GetPrefab());
        if (prefab == null) return null;
        ZNetView.m_initZDO = zdo;
        ZNetView.m_useInitZDO = true;
        try
        {
            GameObject go = Object.Instantiate(prefab, zdo.GetPosition(), zdo.GetRotation());
            if (!go.activeSelf) go.SetActive(true);
            return go;
        }
        finally
        {
            ZNetView.m_initZDO = null;
            ZNetView.m_useInitZDO = false;
        }
    }

    private bool IsLoaded(Vector2s zone)
    {
        if (ZoneSystem.instance != null) return ZoneSystem.instance.IsZoneLoaded(zone);
        Vector2s refZone = ZoneSystem.GetZone(ZNet.instance != null ? ZNet.instance.GetReferencePosition() : Vector3.zero);
        return Mathf.Abs(zone.x - refZone.x) <= ActiveArea && Mathf.Abs(zone.y - refZone.y) <= ActiveArea;
    }

    /// <summary>True when every known ZDO in the zones around the point has its instance.</summary>
    public bool IsAreaReady(Vector3 point)
    {
        if (ZDOMan.instance == null) return false;
        Vector2s zone = ZoneSystem.GetZone(point);
        if (!IsLoaded(zone)) return false;
        var zdos = new List<ZDO>();
        ZDOMan.instance.FindSectorObjects(zone, 1, 0, zdos);
        return zdos.All(z => !IsLoaded(z.GetSector()) || !HasPrefab(z.GetPrefab()) || HaveInstance(z));
    }

    private void Update() => CreateDestroyObjects();

    public void CreateDestroyObjects()
    {
        if (ZDOMan.instance == null) return;
        foreach (KeyValuePair<Vector2s, List<ZDO>> sector in ZDOMan.instance.m_objectsBySector.ToList())
        {
            if (!IsLoaded(sector.Key)) continue;
            foreach (ZDO zdo in sector.Value.ToList())
                if (zdo.IsValid() && !HaveInstance(zdo)) CreateObject(zdo);
        }
        foreach (KeyValuePair<ZDO, ZNetView> pair in m_instances.ToList())
        {
            ZDO zdo = pair.Key;
            if (pair.Value == null) { m_instances.Remove(zdo); continue; }
            if (!zdo.IsValid() || (zdo.Persistent && !IsLoaded(zdo.GetSector())))
            {
                m_instances.Remove(zdo);
                pair.Value.ResetZDO();
                Object.Destroy(pair.Value.gameObject);
            }
        }
    }
}
