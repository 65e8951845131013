// Stand-in for the game's Character / Humanoid / Player (not the real game): a creature with a
// name and network view, one with an inventory, and the player who knows recipes, checks build
// costs and places pieces (PlacePiece instantiates the prefab, pays its cost and sets its creator).
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class Character : MonoBehaviour, Hoverable
{
    public static readonly List<Character> s_characters = new List<Character>();

    public string m_name = "";
    public ZNetView m_nview;

    protected virtual void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        s_characters.Add(this);
    }

    protected virtual void OnDestroy()
    {
        s_characters.Remove(this);
    }

    public string GetHoverName() => m_name;

    /// <summary>A tame creature shows its taming state; others just their name.</summary>
    public virtual string GetHoverText()
    {
        Tameable tame = GetComponent<Tameable>();
        return tame != null ? tame.GetHoverText() : m_name;
    }

    /// <summary>A message for this character's screen; only the local player has one.</summary>
    public virtual void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null)
    {
    }
}

public partial class Humanoid : Character
{
    public Inventory m_inventory = new Inventory("Inventory", null, 8, 4);

    public Inventory GetInventory() => m_inventory;
}

public partial class Player : Humanoid
{
    public enum RequirementMode { CanBuild, IsKnown }

    public static Player m_localPlayer;
    public static readonly List<Player> s_players = new List<Player>();

    public HashSet<string> m_knownRecipes = new HashSet<string>();
    public HashSet<string> m_knownMaterial = new HashSet<string>();
    /// <summary>The build table of the tool in hand (the hammer).</summary>
    public PieceTable m_buildPieces;
    /// <summary>The game's "no cost" build mode: placing takes nothing from the inventory.</summary>
    public bool m_noPlacementCost;

    private long m_playerID;
    private string m_playerName = "";

    protected override void Awake()
    {
        base.Awake();
        s_players.Add(this);
    }

    protected override void OnDestroy()
    {
        base.OnDestroy();
        s_players.Remove(this);
        if (m_localPlayer == this) m_localPlayer = null;
    }

    public void SetLocalPlayer() => m_localPlayer = this;

    public void SetPlayerID(long playerID, string name)
    {
        m_playerID = playerID;
        m_playerName = name;
        m_name = name;
    }

    public long GetPlayerID() => m_playerID;

    public override void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null)
    {
        if (this == m_localPlayer && MessageHud.instance != null)
            MessageHud.instance.ShowMessage(type, msg, amount, icon);
    }

    /// <summary>Seeing an item teaches its material name.</summary>
    public void AddKnownItem(ItemDrop.ItemData item)
    {
        if (m_knownMaterial.Add(item.m_shared.m_name)) UpdateKnownRecipesList();
    }

    /// <summary>A piece becomes known once every one of its materials is known; the build table
    /// is then refreshed.</summary>
    public void UpdateKnownRecipesList()
    {
        if (m_buildPieces == null) return;
        foreach (GameObject prefab in m_buildPieces.m_pieces)
        {
            Piece piece = prefab != null ? prefab.GetComponent<Piece>() : null;
            if (piece != null && piece.m_enabled && HaveRequirements(piece, RequirementMode.IsKnown))
                m_knownRecipes.Add(piece.m_name);
        }
        m_buildPieces.UpdateAvailable(m_knownRecipes, this, false, m_noPlacementCost);
    }

    public bool HaveRequirements(Piece piece, RequirementMode mode)
    {
        foreach (Piece.Requirement req in piece.m_resources)
        {
            if (req == null || req.m_resItem == null) continue;
            string material = req.m_resItem.m_itemData.m_shared.m_name;
            if (mode == RequirementMode.IsKnown)
            {
                if (!m_knownMaterial.Contains(material)) return false;
            }
            else if (!m_noPlacementCost && m_inventory.CountItems(material) < req.m_amount)
            {
                return false;
            }
        }
        return true;
    }

    private void ConsumeResources(Piece.Requirement[] requirements)
    {
        foreach (Piece.Requirement req in requirements)
        {
            if (req != null && req.m_resItem != null && req.m_amount > 0)
                m_inventory.RemoveItem(req.m_resItem.m_itemData.m_shared.m_name, req.m_amount);
        }
    }

    /// <summary>Builds the piece at the spot: refused without the materials, otherwise the cost is
    /// paid, the object made and its creator recorded.</summary>
    private bool PlacePiece(Piece piece, Vector3 pos, Quaternion rot)
    {
        if (!HaveRequirements(piece, RequirementMode.CanBuild))
        {
            Message(MessageHud.MessageType.Center, "$msg_missingrequirement");
            return false;
        }
        GameObject go = UnityEngine.Object.Instantiate(piece.gameObject, pos, rot);
        if (!m_noPlacementCost) ConsumeResources(piece.m_resources);
        Piece placed = go.GetComponent<Piece>();
        if (placed != null) placed.SetCreator(m_playerID);
        ZNetView nview = go.GetComponent<ZNetView>();
        if (nview != null && nview.GetZDO() != null) nview.GetZDO().Set(ZDOVars.s_creatorName, m_playerName);
        LastPlaced = go;
        return true;
    }

    /// <summary>The build action (what the game does on a click with the hammer): goes through
    /// PlacePiece, so its patches fire. Returns the placed object or null.</summary>
    public GameObject TryPlacePiece(Piece piece, Vector3 pos, Quaternion rot)
    {
        LastPlaced = null;
        return PlacePiece(piece, pos, rot) ? LastPlaced : null;
    }

    /// <summary>The use key on an object: the first Interactable on it or its parents.</summary>
    public bool Interact(GameObject go, bool hold, bool alt)
    {
        Interactable target = go != null ? go.GetComponentInParent<Interactable>() : null;
        return target != null && target.Interact(this, hold, alt);
    }

    /// <summary>What the last successful PlacePiece made (the stand-in's driver reads it).</summary>
    public GameObject LastPlaced { get; private set; }
}
