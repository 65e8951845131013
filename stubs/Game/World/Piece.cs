// Stand-in for the game's Piece (not the real game): a buildable object with its build cost,
// category and creator (kept in its ZDO), plus PieceTable (a tool's build menu), CraftingStation
// and CircleProjector (a station's area outline).
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class Piece : MonoBehaviour
{
    public enum PieceCategory { Misc, Crafting, Building, Furniture, Max }

    [Flags]
    public enum UsageTagFlags { Normal = 1, Building = 2, Crafting = 4, Storage = 8 }

    [Serializable]
    public partial class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
        public bool m_recover = true;
    }

    /// <summary>Every piece standing in the world (instances that woke).</summary>
    public static readonly List<Piece> s_allPieces = new List<Piece>();

    public string m_name = "";
    public string m_description = "";
    public bool m_enabled = true;
    public PieceCategory m_category;
    public UsageTagFlags m_usage = UsageTagFlags.Normal;
    public Sprite m_icon;
    public CraftingStation m_craftingStation;
    public string m_dlc = "";
    public Requirement[] m_resources = new Requirement[0];
    public bool m_groundPiece;
    public bool m_allowedInDungeons;
    public bool m_canRotate = true;

    public ZNetView m_nview;
    private long m_creator;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        s_allPieces.Add(this);
        if (m_nview != null && m_nview.GetZDO() != null)
            m_creator = m_nview.GetZDO().GetLong(ZDOVars.s_creator, 0L);
    }

    private void OnDestroy()
    {
        s_allPieces.Remove(this);
    }

    /// <summary>Records who built it; the game stores the id in the piece's ZDO.</summary>
    public void SetCreator(long uid)
    {
        m_creator = uid;
        if (m_nview != null && m_nview.GetZDO() != null && m_nview.IsOwner())
            m_nview.GetZDO().Set(ZDOVars.s_creator, uid);
    }
}

/// <summary>A tool's build menu: the prefabs it can place and, after UpdateAvailable, the pieces
/// a player may pick, by category.</summary>
public partial class PieceTable : MonoBehaviour
{
    public List<GameObject> m_pieces = new List<GameObject>();
    public List<Piece.PieceCategory> m_categories = new List<Piece.PieceCategory>();
    public List<Piece> m_availablePieces = new List<Piece>();
    public List<List<Piece>> m_availablePiecesByCategory = new List<List<Piece>>();

    public void UpdateAvailable(HashSet<string> knownRecipes, Player player, bool hideUnavailable, bool noPlacementCost)
    {
        m_availablePieces.Clear();
        m_availablePiecesByCategory.Clear();
        m_categories.Clear();
        for (int i = 0; i < (int)Piece.PieceCategory.Max; i++) m_availablePiecesByCategory.Add(new List<Piece>());
        foreach (GameObject prefab in m_pieces)
        {
            Piece piece = prefab != null ? prefab.GetComponent<Piece>() : null;
            if (piece == null || !piece.m_enabled) continue;
            if (!noPlacementCost && !knownRecipes.Contains(piece.m_name)) continue;
            if (hideUnavailable && !player.HaveRequirements(piece, Player.RequirementMode.CanBuild)) continue;
            m_availablePieces.Add(piece);
            m_availablePiecesByCategory[(int)piece.m_category].Add(piece);
            if (!m_categories.Contains(piece.m_category)) m_categories.Add(piece.m_category);
        }
    }
}

public partial class CraftingStation : MonoBehaviour
{
    public string m_name = "";
    public float m_rangeBuild = 10f;
    public GameObject m_areaMarker;
}

/// <summary>Draws a ring of segment objects on the ground around its owner.</summary>
public partial class CircleProjector : MonoBehaviour
{
    public float m_radius = 5f;
    public GameObject m_prefab;
    public LayerMask m_mask;
}
