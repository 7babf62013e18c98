// Stand-in for the game's Container (Valheim): a chest's inventory, kept in its ZDO's "items", opened through the owner.
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class Container : MonoBehaviour, Hoverable, Interactable
{
    public string m_name = "Container";
    public Sprite m_bkg;
    public int m_width = 3;
    public int m_height = 2;
    // The object whose ZDO holds the contents, when it is not this one.
    public ZNetView m_rootObjectOverride;
    public EffectList m_openEffects = new EffectList();
    public EffectList m_closeEffects = new EffectList();
    public bool m_inUse;
    // The ZDO revision the contents were last read or written at.
    public uint m_lastRevision = uint.MaxValue;

    private ZNetView m_nview;
    private Inventory m_inventory;
    private string m_lastData = "";
    private bool m_loading;

    private void Awake()
    {
        m_nview = m_rootObjectOverride != null ? m_rootObjectOverride : GetComponent<ZNetView>();
        m_inventory = new Inventory(m_name, m_bkg, m_width, m_height);
        m_inventory.m_onChanged = OnContainerChanged;
        if (m_nview == null || m_nview.GetZDO() == null) return;
        m_nview.Register<long>("RequestOpen", RPC_RequestOpen);
        m_nview.Register<bool>("OpenRespons", RPC_OpenRespons);
        Load();
    }

    private void Update()
    {
        // Contents written elsewhere are read in while nobody has it open here.
        if (m_inUse || m_nview == null || !m_nview.IsValid()) return;
        var zdo = m_nview.GetZDO();
        if (zdo.DataRevision == m_lastRevision) return;
        if (zdo.GetString(ZDOVars.s_items, "") != m_lastData) Load();
        else m_lastRevision = zdo.DataRevision;
    }

    public Inventory GetInventory() => m_inventory;

    public bool IsInUse() => m_inUse;

    public void SetInUse(bool inUse)
    {
        if (m_inUse == inUse) return;
        m_inUse = inUse;
        (inUse ? m_openEffects : m_closeEffects).Create(transform.position, transform.rotation);
    }

    public string GetHoverText()
    {
        var text = m_name + (m_inventory.NrOfItems() == 0 ? " ( $piece_container_empty )" : "");
        return Localization.instance.Localize(text + "\n[<color=yellow><b>$KEY_Use</b></color>] $piece_container_open");
    }

    public string GetHoverName() => m_name;

    // Asks the owner to open it for this player.
    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        if (hold || m_nview == null || !m_nview.IsValid() || !(character is Player player)) return false;
        m_nview.InvokeRPC("RequestOpen", player.GetPlayerID());
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;

    // The owner's answer: refused while someone has it open.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RPC_RequestOpen(long uid, long playerID)
    {
        if (!m_nview.IsOwner()) return;
        bool free = !IsInUse();
        if (free) m_nview.GetZDO().SetOwner(uid);
        m_nview.InvokeRPC(uid, "OpenRespons", free);
    }

    private void RPC_OpenRespons(long uid, bool granted)
    {
        if (Player.m_localPlayer == null) return;
        if (!granted)
        {
            Player.m_localPlayer.Message(MessageHud.MessageType.Center, "$msg_inuse");
            return;
        }
        Load();
        InventoryGui.instance?.Show(this);
    }

    private void OnContainerChanged()
    {
        if (!m_loading && m_nview != null && m_nview.IsOwner()) Save();
    }

    // The contents into the ZDO's "items" string.
    public void Save()
    {
        var pkg = new ZPackage();
        m_inventory.Save(pkg);
        var zdo = m_nview.GetZDO();
        zdo.Set(ZDOVars.s_items, m_lastData = pkg.GetBase64());
        m_lastRevision = zdo.DataRevision;
    }

    // The contents from the ZDO, when it has changed since they were last read or written.
    public void Load()
    {
        var zdo = m_nview.GetZDO();
        if (zdo.DataRevision == m_lastRevision) return;
        m_lastRevision = zdo.DataRevision;
        m_lastData = zdo.GetString(ZDOVars.s_items, "");
        m_loading = true;
        if (m_lastData.Length > 0) m_inventory.Load(new ZPackage(m_lastData));
        else m_inventory.RemoveAll();
        m_loading = false;
    }
}
