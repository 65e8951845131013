// Stand-in for the game's Heightmap, TerrainComp and SnapToGround (not the real game): one flat
// heightmap per 64 m zone whose height edits are rebuilt when queued; one terrain compiler per zone
// keeping its edits (TCData) in its ZDO; and objects queued to be put on the ground.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class Heightmap : MonoBehaviour
{
    public const float ZoneSize = 64f;

    private static readonly List<Heightmap> s_heightmaps = new List<Heightmap>();

    /// <summary>The zone's natural ground height; the built height adds the terrain edits.</summary>
    public float m_baseHeight;
    private float m_height;
    private bool m_queuedRebuild = true;

    private void Awake()
    {
        s_heightmaps.Add(this);
        Regenerate();
    }

    private void OnDestroy() => s_heightmaps.Remove(this);

    /// <summary>Whether two positions lie in the same zone (zones centred on multiples of 64 m).</summary>
    public static bool SameZone(Vector3 a, Vector3 b)
    {
        return Cell(a.x) == Cell(b.x) && Cell(a.z) == Cell(b.z);
    }

    private static int Cell(float v) => Mathf.FloorToInt((v + ZoneSize / 2f) / ZoneSize);

    public static Heightmap FindHeightmap(Vector3 point)
    {
        foreach (Heightmap h in s_heightmaps)
            if (h != null && SameZone(h.transform.position, point)) return h;
        return null;
    }

    /// <summary>Whether any heightmap within radius of point waits for a rebuild.</summary>
    public static bool HaveQueuedRebuild(Vector3 point, float radius)
    {
        foreach (Heightmap h in s_heightmaps)
        {
            if (h == null || !h.m_queuedRebuild) continue;
            Vector3 c = h.transform.position;
            float dx = Mathf.Max(0f, Mathf.Abs(point.x - c.x) - ZoneSize / 2f);
            float dz = Mathf.Max(0f, Mathf.Abs(point.z - c.z) - ZoneSize / 2f);
            if (dx * dx + dz * dz <= radius * radius) return true;
        }
        return false;
    }

    public bool HaveQueuedRebuild() => m_queuedRebuild;

    public void QueueRebuild() => m_queuedRebuild = true;

    /// <summary>A queued rebuild is carried out on the heightmap's next frame, as the engine does.</summary>
    private void Update()
    {
        if (m_queuedRebuild) Regenerate();
    }

    /// <summary>Rebuilds the ground: base height plus the zone compiler's level edit.</summary>
    public void Regenerate()
    {
        TerrainComp comp = TerrainComp.FindTerrainCompiler(transform.position);
        m_height = m_baseHeight + (comp != null ? comp.GetLevelDelta() : 0f);
        m_queuedRebuild = false;
    }

    /// <summary>Ground height as last built (a queued edit shows after the next frame's rebuild).</summary>
    public float GetHeight(Vector3 point) => m_height;
}

public partial class TerrainComp : MonoBehaviour
{
    private static readonly List<TerrainComp> s_instances = new List<TerrainComp>();

    private ZNetView m_nview;
    private Heightmap m_hmap;
    private bool[] m_modifiedHeight;
    private float m_levelDelta;
    private int m_operations;

    /// <summary>Registers as its zone's compiler; when the zone already has one, the one with fewer
    /// operations goes (a tie keeps the arriving one), then the saved edits are loaded.</summary>
    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview == null || m_nview.GetZDO() == null) return;
        TerrainComp other = FindTerrainCompiler(transform.position);
        if (other != null && other != this)
        {
            TerrainComp loser = CountOperations(other) <= CountOperations(this) ? other : this;
            s_instances.Remove(loser);
            if (ZNetScene.instance != null) ZNetScene.instance.Destroy(loser.gameObject);
            if (loser == this) return;
        }
        s_instances.Add(this);
        m_hmap = Heightmap.FindHeightmap(transform.position);
        if (m_hmap != null) m_modifiedHeight = new bool[33 * 33];
        Load();
    }

    private void OnDestroy() => s_instances.Remove(this);

    public static TerrainComp FindTerrainCompiler(Vector3 pos)
    {
        foreach (TerrainComp c in s_instances)
            if (c != null && Heightmap.SameZone(c.transform.position, pos)) return c;
        return null;
    }

    public float GetLevelDelta() => m_levelDelta;

    public int GetOperations() => m_operations;

    private static int CountOperations(TerrainComp comp)
    {
        byte[] data = comp.m_nview != null && comp.m_nview.GetZDO() != null ? comp.m_nview.GetZDO().GetByteArray(ZDOVars.s_TCData) : null;
        if (data == null) return 0;
        ZPackage pkg = new ZPackage(Utils.Decompress(data));
        pkg.ReadInt();
        return pkg.ReadInt();
    }

    /// <summary>Reads the saved edits (TCData: version, operations, level delta) onto the heightmap;
    /// like the game's, it dereferences m_hmap and m_modifiedHeight without checking.</summary>
    public bool Load()
    {
        byte[] data = m_nview.GetZDO().GetByteArray(ZDOVars.s_TCData);
        if (data == null) return false;
        ZPackage pkg = new ZPackage(Utils.Decompress(data));
        pkg.ReadInt();
        m_operations = pkg.ReadInt();
        m_levelDelta = pkg.ReadSingle();
        for (int i = 0; i < m_modifiedHeight.Length; i++) m_modifiedHeight[i] = m_levelDelta != 0f;
        m_hmap.QueueRebuild();
        return true;
    }

    /// <summary>One more edit raising (or lowering) the zone's ground, saved to the ZDO.</summary>
    public void ApplyLevel(float delta)
    {
        m_levelDelta += delta;
        m_operations++;
        ZPackage pkg = new ZPackage();
        pkg.Write(1);
        pkg.Write(m_operations);
        pkg.Write(m_levelDelta);
        m_nview.GetZDO().Set(ZDOVars.s_TCData, Utils.Compress(pkg.GetArray()));
        if (m_hmap != null) m_hmap.QueueRebuild();
    }
}

public partial class SnapToGround : MonoBehaviour
{
    private static readonly List<SnapToGround> m_allSnappers = new List<SnapToGround>();

    public float m_offset;
    private bool m_inList;

    private void Awake()
    {
        if (m_inList) return;
        m_allSnappers.Add(this);
        m_inList = true;
    }

    private void OnDestroy()
    {
        if (m_inList) m_allSnappers.Remove(this);
        m_inList = false;
    }

    /// <summary>Puts the object m_offset above the ground; without a heightmap the ground is 0.</summary>
    public void Snap()
    {
        Heightmap hmap = Heightmap.FindHeightmap(transform.position);
        float ground = hmap != null ? hmap.GetHeight(transform.position) : 0f;
        Vector3 p = transform.position;
        transform.position = new Vector3(p.x, ground + m_offset, p.z);
        ZNetView nview = GetComponent<ZNetView>();
        if (nview != null && nview.GetZDO() != null && nview.IsOwner()) nview.GetZDO().SetPosition(transform.position);
    }

    /// <summary>Snaps and unqueues every queued object (the game runs this after objects are made).</summary>
    public static void SnappAll()
    {
        foreach (SnapToGround snapper in m_allSnappers.ToArray())
        {
            if (snapper == null) continue;
            snapper.Snap();
            snapper.m_inList = false;
        }
        m_allSnappers.Clear();
    }
}

/// <summary>A trader standing in a village; her Start is where the game sets her up.</summary>
public partial class Trader : MonoBehaviour, Hoverable, Interactable
{
    public string m_name = "Trader";
    public bool m_setUp;

    public void Start()
    {
        m_setUp = true;
    }

    public string GetHoverText() => m_name;

    public string GetHoverName() => m_name;

    /// <summary>Talking to her; the stand-in has no store window, so it only counts.</summary>
    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (hold) return false;
        m_talks++;
        return true;
    }

    public int m_talks;

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
}
