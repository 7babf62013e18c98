// Stand-in for the game's ObjectDB, Recipe, Piece (+Requirement), CraftingStation and StationExtension (Valheim).
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class ObjectDB : MonoBehaviour
{
    public List<GameObject> m_items = new List<GameObject>();
    public List<Recipe> m_recipes = new List<Recipe>();

    private readonly Dictionary<int, GameObject> m_itemByHash = new Dictionary<int, GameObject>();

    public static ObjectDB instance { get; private set; }

    /// <summary>Takes over as the item database and builds its lookup; mods hook in here to add their items and recipes.</summary>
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

    /// <summary>Rebuilds the lookup by name from m_items.</summary>
    public void UpdateRegisters()
    {
        m_itemByHash.Clear();
        foreach (var item in m_items)
        {
            if (item != null) m_itemByHash[item.name.GetStableHashCode()] = item;
        }
    }

    public GameObject GetItemPrefab(string name) => GetItemPrefab(name.GetStableHashCode());

    public GameObject GetItemPrefab(int hash)
    {
        if (m_itemByHash.TryGetValue(hash, out var item) && item != null) return item;
        // Items put into m_items since the last lookup was built are picked up here.
        UpdateRegisters();
        return m_itemByHash.TryGetValue(hash, out item) ? item : null;
    }

    /// <summary>The first recipe that makes this item.</summary>
    public Recipe GetRecipe(ItemDrop.ItemData item)
    {
        foreach (var r in m_recipes)
        {
            if (r != null && r.m_item != null && r.m_item.m_itemData.m_shared.m_name == item.m_shared.m_name) return r;
        }
        return null;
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

    /// <summary>The station level a quality needs: the recipe's minimum for quality 1, one more for each quality above.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public int GetRequiredStationLevel(int quality)
    {
        return Mathf.Max(1, m_minStationLevel) + Mathf.Max(0, quality - 1);
    }
}

public partial class Piece : MonoBehaviour
{
    public string m_name = "";
    public Requirement[] m_resources = new Requirement[0];

    [Serializable]
    public partial class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
        public int m_amountPerLevel = 1;
        public bool m_recover = true;

        /// <summary>What one item of this quality costs: m_amount to make it, m_amountPerLevel per level for an upgrade.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public int GetAmount(int qualityLevel)
        {
            return qualityLevel <= 1 ? m_amount : (qualityLevel - 1) * m_amountPerLevel;
        }
    }
}

public partial class CraftingStation : MonoBehaviour, Hoverable, Interactable
{
    public string m_name = "";
    public Sprite m_icon;
    public bool m_craftRequireRoof = true;
    public bool m_craftRequireFire = true;
    public float m_rangeBuild = 20f;

    /// <summary>Opens the crafting window at this station for the local player.</summary>
    public bool Interact(Humanoid user, bool repeat, bool alt)
    {
        if (repeat || !(user is Player player) || player != Player.m_localPlayer || InventoryGui.instance == null) return false;
        InventoryGui.instance.Show(null, this);
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;

    /// <summary>1, plus one for each kind of its extensions standing within their reach.</summary>
    public int GetLevel(bool checkExtensions = true)
    {
        if (!checkExtensions) return 1;
        var kinds = new HashSet<string>();
        var me = Utils.GetPrefabName(gameObject);
        foreach (var ext in StationExtension.s_extensions)
        {
            if (ext == null || !ext.isActiveAndEnabled || ext.m_craftingStation == null || ext.m_craftingStation.name != me) continue;
            if (Vector3.Distance(ext.transform.position, transform.position) > ext.m_maxStationDistance) continue;
            kinds.Add(Utils.GetPrefabName(ext.gameObject));
        }
        return 1 + kinds.Count;
    }

    public string GetHoverText()
    {
        return Localization.instance.Localize(m_name + " ( $item_quality " + GetLevel() + " )\n[<color=yellow><b>$KEY_Use</b></color>] $piece_use");
    }

    public string GetHoverName() => m_name;
}

/// <summary>A piece that raises the level of a crafting station near it.</summary>
public partial class StationExtension : MonoBehaviour
{
    internal static readonly List<StationExtension> s_extensions = new List<StationExtension>();

    public CraftingStation m_craftingStation;
    public float m_maxStationDistance = 5f;

    private void Awake()
    {
        s_extensions.Add(this);
    }

    private void OnDestroy()
    {
        s_extensions.Remove(this);
    }
}
