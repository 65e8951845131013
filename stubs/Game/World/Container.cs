// Stand-in for the game's Container (not the real game): a chest whose Inventory is kept in the
// ZDO of its ZNetView (or of m_rootObjectOverride), saved on every change and re-read by Load.
using UnityEngine;

public partial class Container : MonoBehaviour, Hoverable, Interactable
{
    public enum PrivacySetting { Private, Group, Public }

    public string m_name = "Container";
    public Sprite m_bkg;
    public int m_width = 3;
    public int m_height = 2;
    public PrivacySetting m_privacy = PrivacySetting.Public;
    public bool m_checkGuardStone;
    public bool m_autoDestroyEmpty;
    public EffectList m_openEffects = new EffectList();
    public EffectList m_closeEffects = new EffectList();
    public ZNetView m_rootObjectOverride;

    public ZNetView m_nview;
    public Inventory m_inventory;
    private bool m_loading;

    /// <summary>Who opened it last (Interact), and whether it is open.</summary>
    public Humanoid m_openedBy;
    public bool m_inUse;

    private void Awake()
    {
        m_nview = m_rootObjectOverride != null ? m_rootObjectOverride : GetComponent<ZNetView>();
        m_inventory = new Inventory(m_name, m_bkg, m_width, m_height);
        m_inventory.m_onChanged += OnContainerChanged;
        if (m_nview == null || m_nview.GetZDO() == null) return;
        Load();
    }

    public Inventory GetInventory() => m_inventory;

    /// <summary>Re-reads the items from the ZDO (what another peer or an earlier session saved).</summary>
    public void Load()
    {
        ZDO zdo = m_nview != null ? m_nview.GetZDO() : null;
        if (zdo == null || m_inventory == null) return;
        string data = zdo.GetString(ZDOVars.s_items, "");
        if (data.Length == 0) return;
        m_loading = true;
        try { m_inventory.Load(new ZPackage(data)); }
        finally { m_loading = false; }
    }

    public void Save()
    {
        ZDO zdo = m_nview != null ? m_nview.GetZDO() : null;
        if (zdo == null) return;
        ZPackage pkg = new ZPackage();
        m_inventory.Save(pkg);
        zdo.Set(ZDOVars.s_items, pkg.GetBase64());
    }

    private void OnContainerChanged()
    {
        if (m_loading) return;
        Save();
        if (m_autoDestroyEmpty && m_inventory.NrOfItems() == 0 && m_nview != null && m_nview.IsOwner()
            && ZNetScene.instance != null)
            ZNetScene.instance.Destroy(gameObject);
    }

    public bool IsInUse() => m_inUse;

    public bool CheckAccess(long playerID)
    {
        if (m_privacy != PrivacySetting.Private) return true;
        ZDO zdo = m_nview != null ? m_nview.GetZDO() : null;
        long creator = zdo != null ? zdo.GetLong(ZDOVars.s_creator, 0L) : 0L;
        return creator == 0L || creator == playerID;
    }

    /// <summary>Opens the chest for the user; a hold does nothing.</summary>
    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (hold) return false;
        Player player = user as Player;
        if (player != null && !CheckAccess(player.GetPlayerID())) return true;
        Load();
        m_openedBy = user;
        m_inUse = true;
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;

    public string GetHoverName() => m_name;

    public string GetHoverText() => m_name + (m_inventory != null && m_inventory.NrOfItems() == 0 ? " ( Empty )" : "");
}
