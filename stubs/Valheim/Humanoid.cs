// Stand-in for the game's Humanoid class (Valheim): a character with an inventory, equipment and attacks.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class Humanoid : Character
{
    public GameObject[] m_defaultItems = new GameObject[0];
    public GameObject[] m_randomWeapon = new GameObject[0];

    protected Inventory m_inventory = new Inventory("Inventory", null, 8, 4);
    [NonSerialized] public ItemDrop.ItemData m_rightItem;
    [NonSerialized] public ItemDrop.ItemData m_leftItem;
    // Armour and the like, by slot (its item type).
    private readonly Dictionary<ItemDrop.ItemData.ItemType, ItemDrop.ItemData> m_worn =
        new Dictionary<ItemDrop.ItemData.ItemType, ItemDrop.ItemData>();
    protected Attack m_currentAttack;
    protected Attack m_previousAttack;
    private bool m_defaultItemsGiven;

    public override void Awake()
    {
        base.Awake();
        // Each copy of a prefab carries its own inventory.
        m_inventory = new Inventory("Inventory", null, 8, 4);
    }

    public virtual void Start()
    {
        if (!IsPlayer()) GiveDefaultItems();
    }

    public Inventory GetInventory() => m_inventory;

    // The creature's own items (its weapon first) go into its inventory; what is not a weapon is worn.
    private void GiveDefaultItems()
    {
        if (m_defaultItemsGiven) return;
        m_defaultItemsGiven = true;
        foreach (var prefab in m_defaultItems)
        {
            var drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            if (drop == null) continue;
            var item = drop.m_itemData.Clone();
            item.m_dropPrefab = prefab;
            if (!m_inventory.AddItem(item)) continue;
            if (!IsWeapon(item)) EquipItem(item, false);
        }
    }

    private static bool IsWeapon(ItemDrop.ItemData item)
    {
        var t = item.m_shared.m_itemType;
        return t == ItemDrop.ItemData.ItemType.OneHandedWeapon || t == ItemDrop.ItemData.ItemType.TwoHandedWeapon
            || t == ItemDrop.ItemData.ItemType.Bow || t == ItemDrop.ItemData.ItemType.Torch
            || t == ItemDrop.ItemData.ItemType.Attach_Atgeir;
    }

    // Puts the item in the slot its type belongs to; false for things that are not worn.
    public bool EquipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null) return false;
        var type = item.m_shared.m_itemType;
        if (IsWeapon(item) || type == ItemDrop.ItemData.ItemType.Tool) Swap(ref m_rightItem, item);
        else if (type == ItemDrop.ItemData.ItemType.Shield) Swap(ref m_leftItem, item);
        else if (type == ItemDrop.ItemData.ItemType.Chest || type == ItemDrop.ItemData.ItemType.Legs
            || type == ItemDrop.ItemData.ItemType.Helmet || type == ItemDrop.ItemData.ItemType.Shoulder
            || type == ItemDrop.ItemData.ItemType.Utility)
        {
            m_worn.TryGetValue(type, out var slot);
            Swap(ref slot, item);
            m_worn[type] = item;
        }
        else return false;
        return true;
    }

    private static void Swap(ref ItemDrop.ItemData slot, ItemDrop.ItemData item)
    {
        if (slot != null) slot.m_equipped = false;
        slot = item;
        item.m_equipped = true;
    }

    public ItemDrop.ItemData GetCurrentWeapon()
    {
        if (m_rightItem != null) return m_rightItem;
        if (m_leftItem != null && IsWeapon(m_leftItem)) return m_leftItem;
        return null;
    }

    // ---- attacks ----

    public override bool InAttack() => m_currentAttack != null;

    protected override float GetAttackSpeedFactorMovement() =>
        m_currentAttack != null ? m_currentAttack.m_speedFactor : 1f;

    // Swings the current weapon: a copy of its attack starts and runs until it is done.
    public override bool StartAttack(Character target, bool secondaryAttack)
    {
        if (InAttack() || !CanMove() || IsAttached()) return false;
        var weapon = GetCurrentWeapon();
        if (weapon == null) return false;
        var attack = weapon.m_shared.m_attack.Clone();
        if (!attack.Start(this, m_body, m_zanim, weapon)) return false;
        m_currentAttack = attack;
        return true;
    }

    public override void FixedUpdate()
    {
        base.FixedUpdate();
        if (m_currentAttack == null) return;
        m_currentAttack.Update(Time.fixedDeltaTime);
        if (!m_currentAttack.IsDone()) return;
        m_previousAttack = m_currentAttack;
        m_currentAttack = null;
    }

    // The item is used on what the player is aiming at, or worn, or it says it cannot be used.
    public void UseItem(Inventory inventory, ItemDrop.ItemData item, bool fromInventoryGui)
    {
        if (inventory == null) inventory = m_inventory;
        if (!inventory.ContainsItem(item)) return;
        GameObject hover = GetHoverObject();
        Hoverable hoverable = hover != null ? hover.GetComponentInParent<Hoverable>() : null;
        if (hoverable != null && !fromInventoryGui)
        {
            var interactable = hover.GetComponentInParent<Interactable>();
            if (interactable != null && interactable.UseItem(this, item)) return;
        }
        if (EquipItem(item)) return;
        if (fromInventoryGui) return;
        string name = Localization.instance.Localize(item.m_shared.m_name);
        Message(MessageHud.MessageType.Center, hoverable != null
            ? "Can't use " + name + " on " + hoverable.GetHoverName()
            : "Use " + name + " on what?");
    }

    public virtual GameObject GetHoverObject() => null;
}
