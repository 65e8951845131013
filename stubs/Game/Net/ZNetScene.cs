// Stand-in for the game's ZNetScene (not the real game): the prefab registry (by name hash) and the
// live instance of every ZDO. ZoneSystem asks it to instantiate the ZDOs of loaded zones (CreateObject)
// and to remove the scene objects of zones that unload (RemoveInstance); the ZDOs themselves stay.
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

    public void AddInstance(ZDO zdo, ZNetView nview) => m_instances[zdo] = nview;
    public void RemoveInstance(ZDO zdo, ZNetView nview)
    {
        if (m_instances.TryGetValue(zdo, out ZNetView v) && v == nview) m_instances.Remove(zdo);
    }

    /// <summary>The ZDO's zone unloaded: its scene object goes, the ZDO stays.</summary>
    public void RemoveInstance(ZDO zdo)
    {
        if (zdo == null || !m_instances.TryGetValue(zdo, out ZNetView nview)) return;
        m_instances.Remove(zdo);
        if (nview == null) return;
        nview.ResetZDO();
        Object.Destroy(nview.gameObject);
    }
    public ZNetView FindInstance(ZDO zdo) => zdo != null && m_instances.TryGetValue(zdo, out ZNetView v) && v != null ? v : null;
    public GameObject FindInstance(ZDOID id)
    {
        ZNetView v = FindInstance(ZDOMan.instance?.GetZDO(id));
        return v != null ? v.gameObject : null;
    }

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
}
