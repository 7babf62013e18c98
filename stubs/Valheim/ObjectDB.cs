// Stand-in for the game's ObjectDB, Recipe, Piece (+Requirement), CraftingStation and StationExtension (Valheim).
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class ObjectDB : MonoBehaviour
{
    public List<GameObject> m_items = new List<GameObject>();
    public List<Recipe> m_recipes = new List<Recipe>();

    private readonly Dictionary<int, GameObject> m_itemByHash = new Dictionary<int, GameObject>();

    public static ObjectDB instance { get; private set; }

    // Becomes the item database and builds its lookup; mods hook in here to add items and recipes.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake()
    {
        instance = this;
        UpdateRegisters();
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    // The lookup by name, from m_items.
    public void UpdateRegisters()
    {
        m_itemByHash.Clear();
        foreach (var item in m_items)
        {
            if (item != null) m_itemByHash[item.name.GetStableHashCode()] = item;
        }
    }

    public GameObject GetItemPrefab(string name)
    {
        int hash = name.GetStableHashCode();
        // Items put into m_items since the lookup was built are taken in on a miss.
        if (!m_itemByHash.TryGetValue(hash, out var item) || item == null) UpdateRegisters();
        return m_itemByHash.TryGetValue(hash, out item) ? item : null;
    }

}

public partial class Recipe : ScriptableObject
{
    public ItemDrop m_item;
    public int m_amount = 1;
    public bool m_enabled = true;
    public CraftingStation m_craftingStation;
    public CraftingStation m_repairStation;
    public int m_minStationLevel = 1;
    public Piece.Requirement[] m_resources = new Piece.Requirement[0];
    public bool m_noCraftOnlyUpgrade;
    public int m_listSortWeight = 100;

    // The station level a quality needs: the minimum for quality 1 and one more for each quality above.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public int GetRequiredStationLevel(int quality) => Mathf.Max(1, m_minStationLevel) + Mathf.Max(0, quality - 1);
}

public partial class Piece : MonoBehaviour
{
    public string m_name = "";

    [System.Serializable]
    public partial class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
        public int m_amountPerLevel = 1;
        public bool m_recover = true;

        // What making an item of this quality costs: m_amount for a new one, m_amountPerLevel per level for an upgrade.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public int GetAmount(int qualityLevel) => qualityLevel <= 1 ? m_amount : (qualityLevel - 1) * m_amountPerLevel;
    }
}

public partial class CraftingStation : MonoBehaviour, Hoverable, Interactable
{
    public string m_name = "";
    public bool m_craftRequireRoof = true;
    public bool m_craftRequireFire = true;
    public float m_rangeBuild = 20f;

    // Opens the crafting window at this station for the local player.
    public bool Interact(Humanoid user, bool repeat, bool alt)
    {
        if (repeat || user != Player.m_localPlayer || InventoryGui.instance == null) return false;
        InventoryGui.instance.Show(null, this);
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;

    // 1, and one more for each kind of its extensions standing within their reach.
    public int GetLevel(bool checkExtensions = true)
    {
        var kinds = new HashSet<string>();
        foreach (var ext in StationExtension.s_extensions)
        {
            if (checkExtensions && ext.isActiveAndEnabled && ext.m_craftingStation != null && ext.m_craftingStation.m_name == m_name
                && Vector3.Distance(ext.transform.position, transform.position) <= ext.m_maxStationDistance)
                kinds.Add(Utils.GetPrefabName(ext.gameObject));
        }
        return 1 + kinds.Count;
    }

    public string GetHoverText() => Localization.instance.Localize(m_name + " ( $item_quality " + GetLevel() + " )\n[<color=yellow><b>$KEY_Use</b></color>] $piece_use");

    public string GetHoverName() => m_name;
}

// A piece that raises the level of its crafting station standing near it.
public partial class StationExtension : MonoBehaviour
{
    internal static readonly List<StationExtension> s_extensions = new List<StationExtension>();

    public CraftingStation m_craftingStation;
    public float m_maxStationDistance = 5f;

    private void Awake() => s_extensions.Add(this);

    private void OnDestroy() => s_extensions.Remove(this);
}
