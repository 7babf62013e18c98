// Stand-in for the game's InventoryGui (Valheim): the open container, the crafting window's lists, and crafting itself.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class InventoryGui : MonoBehaviour
{
    public Container m_currentContainer;
    // The station the window is open at; null when it shows no crafting.
    public CraftingStation m_currentStation;
    public List<RecipeDataPair> m_availableRecipes = new List<RecipeDataPair>();
    public Recipe m_craftRecipe;
    public ItemDrop.ItemData m_craftUpgradeItem;
    public int m_craftVariant;
    public bool m_multiCrafting;
    public int m_multiCraftAmount = 1;

    private bool m_visible;
    private bool m_upgradeTab;

    public static InventoryGui instance { get; private set; }

    private void Awake() => instance = this;

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public static bool IsVisible() => instance != null && instance.m_visible;

    // Opens the window with a container beside the inventory, or at a crafting station on its craft tab.
    public void Show(Container container, CraftingStation station = null)
    {
        if (m_currentContainer != null && m_currentContainer != container) m_currentContainer.SetInUse(false);
        m_visible = true;
        m_currentContainer = container;
        m_currentStation = station;
        container?.SetInUse(true);
        OnTabCraftPressed();
    }

    public void Hide()
    {
        m_currentContainer?.SetInUse(false);
        m_currentContainer = null;
        m_currentStation = null;
        m_visible = false;
        m_availableRecipes.Clear();
    }

    public void OnTabCraftPressed()
    {
        m_upgradeTab = false;
        UpdateRecipeList();
    }

    public void OnTabUpgradePressed()
    {
        m_upgradeTab = true;
        UpdateRecipeList();
    }

    // The station's entries: on the craft tab each recipe it makes new, on the upgrade tab each pair of an
    // inventory item and a recipe for it whose next quality the station's level allows.
    private void UpdateRecipeList()
    {
        m_availableRecipes.Clear();
        var player = Player.m_localPlayer;
        if (player == null || m_currentStation == null || ObjectDB.instance == null) return;
        int level = m_currentStation.GetLevel();
        foreach (var recipe in ObjectDB.instance.m_recipes)
        {
            if (recipe == null || !recipe.m_enabled || recipe.m_item == null || recipe.m_craftingStation == null
                || recipe.m_craftingStation.m_name != m_currentStation.m_name) continue;
            if (!m_upgradeTab)
            {
                if (!recipe.m_noCraftOnlyUpgrade && level >= recipe.GetRequiredStationLevel(1))
                    AddRecipeToList(player, recipe, null, player.HaveRequirements(recipe, false, 1));
                continue;
            }
            foreach (var item in player.GetInventory().GetAllItems())
            {
                int next = item.m_quality + 1;
                if (item.m_shared.m_name == recipe.m_item.m_itemData.m_shared.m_name && next <= item.m_shared.m_maxQuality
                    && level >= recipe.GetRequiredStationLevel(next))
                    AddRecipeToList(player, recipe, item, player.HaveRequirements(recipe, false, next));
            }
        }
        m_availableRecipes.Sort((a, b) => a.Recipe.m_listSortWeight.CompareTo(b.Recipe.m_listSortWeight));
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AddRecipeToList(Player player, Recipe recipe, ItemDrop.ItemData item, bool canCraft)
    {
        m_availableRecipes.Add(new RecipeDataPair(recipe, item, canCraft));
    }

    // Crafts m_craftRecipe when the player has what it takes: the cost of that quality (times the amount), then
    // an upgrade raises m_craftUpgradeItem one quality, a craft adds the item (m_multiCraftAmount of them with
    // m_multiCrafting).
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DoCrafting(Player player)
    {
        var recipe = m_craftRecipe;
        var upgrade = m_craftUpgradeItem;
        var inv = player.GetInventory();
        if (recipe == null || recipe.m_item == null || (upgrade != null && !inv.ContainsItem(upgrade))) return;
        int quality = upgrade != null ? upgrade.m_quality + 1 : 1;
        int amount = upgrade == null && m_multiCrafting ? Mathf.Max(1, m_multiCraftAmount) : 1;
        if (quality > recipe.m_item.m_itemData.m_shared.m_maxQuality || !player.HaveRequirements(recipe, false, quality, amount)) return;
        if (upgrade == null && !inv.HaveEmptySlot())
        {
            player.Message(MessageHud.MessageType.Center, "$inventory_full");
            return;
        }
        player.ConsumeResources(recipe.m_resources, quality, -1, amount);
        if (upgrade != null)
        {
            upgrade.m_quality = quality;
            upgrade.m_durability = upgrade.m_shared.m_maxDurability + upgrade.m_shared.m_durabilityPerLevel * (quality - 1);
        }
        for (int i = 0; upgrade == null && i < amount; i++)
        {
            inv.AddItem(recipe.m_item.gameObject.name, recipe.m_amount, quality, m_craftVariant,
                player.GetPlayerID(), player.GetPlayerName(), new Vector2i(-1, -1), true, true, true);
        }
        player.Message(MessageHud.MessageType.Center, (upgrade != null ? "$msg_upgraded " : "$msg_crafted ") + recipe.m_item.m_itemData.m_shared.m_name);
    }

    public struct RecipeDataPair
    {
        public RecipeDataPair(Recipe recipe, ItemDrop.ItemData item, bool canCraft)
        {
            Recipe = recipe;
            ItemData = item;
            CanCraft = canCraft;
        }

        public Recipe Recipe { get; }
        public ItemDrop.ItemData ItemData { get; }
        public bool CanCraft { get; }
    }
}
