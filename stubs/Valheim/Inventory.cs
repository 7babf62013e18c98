// Stand-in for the game's Inventory (Valheim): items on a grid of slots, stacked by name and quality.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class Inventory
{
    public string m_name;
    public Sprite m_bkg;
    public int m_width;
    public int m_height;
    public Action m_onChanged;

    private readonly List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();

    public Inventory(string name, Sprite bkg, int w, int h)
    {
        m_name = name;
        m_bkg = bkg;
        m_width = w;
        m_height = h;
    }

    public int GetWidth() => m_width;
    public int GetHeight() => m_height;
    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;
    public int NrOfItems() => m_inventory.Count;
    public bool ContainsItem(ItemDrop.ItemData item) => m_inventory.Contains(item);
    public bool HaveEmptySlot() => FindEmptySlot(out _);

    private void Changed() => m_onChanged?.Invoke();

    // The first free slot, row by row.
    private bool FindEmptySlot(out Vector2i slot)
    {
        for (int y = 0; y < m_height; y++)
        for (int x = 0; x < m_width; x++)
        {
            slot = new Vector2i(x, y);
            if (!Taken(slot)) return true;
        }
        slot = new Vector2i(-1, -1);
        return false;
    }

    private bool Taken(Vector2i slot) => m_inventory.Exists(i => i.m_gridPos.x == slot.x && i.m_gridPos.y == slot.y);

    // How many of an item (by its shared name) there are; quality -1 counts every quality.
    public int CountItems(string name, int quality = -1, bool matchWorldLevel = true)
    {
        // matchWorldLevel goes unread in this stub, whose items carry no world level; the game's
        // Inventory uses it to leave out items below the current world level.
        int n = 0;
        foreach (var item in m_inventory)
        {
            if (item.m_shared.m_name == name && (quality < 0 || item.m_quality == quality)) n += item.m_stack;
        }
        return n;
    }

    // Adds the item itself: first into stacks of the same item, what is left into a free slot.
    public bool AddItem(ItemDrop.ItemData item)
    {
        foreach (var other in m_inventory)
        {
            if (item.m_stack == 0) break;
            if (other == item || other.m_shared.m_name != item.m_shared.m_name || other.m_quality != item.m_quality) continue;
            int put = Mathf.Min(other.m_shared.m_maxStackSize - other.m_stack, item.m_stack);
            if (put <= 0) continue;
            other.m_stack += put;
            item.m_stack -= put;
        }
        bool room = item.m_stack == 0 || FindEmptySlot(out item.m_gridPos);
        if (room && item.m_stack > 0) m_inventory.Add(item);
        Changed();
        return room;
    }

    // An amount of an item prefab, in as many stacks as it takes.
    public ItemDrop.ItemData AddItem(GameObject prefab, int amount)
    {
        ItemDrop.ItemData first = null;
        for (int stack; amount > 0; amount -= stack)
        {
            stack = Mathf.Min(amount, Mathf.Max(1, prefab.GetComponent<ItemDrop>().m_itemData.m_shared.m_maxStackSize));
            var added = Add(prefab, stack, 1, 0, 0L, "", new Vector2i(-1, -1), true, true, true);
            if (added == null) break;
            first = first ?? added;
        }
        return first;
    }

    public ItemDrop.ItemData AddItem(string name, int stack, int quality, int variant, long crafterID, string crafterName, bool fillStacks = true, bool notify = true)
    {
        return AddItem(name, stack, quality, variant, crafterID, crafterName, new Vector2i(-1, -1), fillStacks, true, notify);
    }

    // A new item from the prefab called name, put into the slot position ((-1, -1): any; taken: any free one if
    // anySlot), or with fillStacks onto a stack of the same item. Returns the item or its stack; null when it
    // does not fit or there is no such prefab.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public ItemDrop.ItemData AddItem(string name, int stack, int quality, int variant, long crafterID, string crafterName,
        Vector2i position, bool fillStacks, bool anySlot, bool notify)
    {
        var prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(name) : null;
        return prefab != null ? Add(prefab, stack, quality, variant, crafterID, crafterName, position, fillStacks, anySlot, notify) : null;
    }

    private ItemDrop.ItemData Add(GameObject prefab, int stack, int quality, int variant, long crafterID, string crafterName,
        Vector2i position, bool fillStacks, bool anySlot, bool notify)
    {
        var drop = prefab.GetComponent<ItemDrop>();
        if (drop == null || stack <= 0) return null;
        var item = drop.m_itemData.Clone();
        var shared = item.m_shared;
        item.m_dropPrefab = prefab;
        item.m_stack = Mathf.Min(stack, Mathf.Max(1, shared.m_maxStackSize));
        item.m_quality = Mathf.Clamp(quality, 1, Mathf.Max(1, shared.m_maxQuality));
        item.m_variant = variant;
        item.m_crafterID = crafterID;
        item.m_crafterName = crafterName ?? "";
        item.m_durability = shared.m_maxDurability + shared.m_durabilityPerLevel * (item.m_quality - 1);
        item.m_equipped = false;

        var into = fillStacks ? m_inventory.Find(o => o.m_shared.m_name == shared.m_name && o.m_quality == item.m_quality
            && o.m_stack + item.m_stack <= o.m_shared.m_maxStackSize) : null;
        if (into != null)
        {
            into.m_stack += item.m_stack;
            item = into;
        }
        else
        {
            bool inGrid = position.x >= 0 && position.y >= 0 && position.x < m_width && position.y < m_height;
            if (inGrid && !Taken(position)) item.m_gridPos = position;
            else if ((inGrid && !anySlot) || !FindEmptySlot(out item.m_gridPos)) return null;
            m_inventory.Add(item);
        }
        if (notify) Changed();
        return item;
    }

    // Moves an amount of an item from another inventory into this one.
    public bool MoveItemToThis(Inventory fromInventory, ItemDrop.ItemData item, int amount)
    {
        var moved = item.Clone();
        moved.m_stack = Mathf.Min(amount, item.m_stack);
        moved.m_equipped = false;
        int before = CountItems(item.m_shared.m_name);
        bool all = AddItem(moved);
        fromInventory.RemoveItem(item, CountItems(item.m_shared.m_name) - before);
        return all;
    }

    public bool RemoveItem(ItemDrop.ItemData item)
    {
        if (!m_inventory.Remove(item)) return false;
        Changed();
        return true;
    }

    public bool RemoveItem(ItemDrop.ItemData item, int amount)
    {
        if (!m_inventory.Contains(item)) return false;
        item.m_stack -= Mathf.Min(amount, item.m_stack);
        if (item.m_stack <= 0) m_inventory.Remove(item);
        Changed();
        return true;
    }

    // An amount of an item by its shared name (quality -1: any), the lowest qualities first if asked.
    public void RemoveItem(string name, int amount, int itemQuality = -1, bool lowestQualityFirst = true)
    {
        var matching = m_inventory.FindAll(i => i.m_shared.m_name == name && (itemQuality < 0 || i.m_quality == itemQuality));
        if (lowestQualityFirst) matching.Sort((a, b) => a.m_quality.CompareTo(b.m_quality));
        foreach (var item in matching)
        {
            int take = Mathf.Min(amount, item.m_stack);
            item.m_stack -= take;
            amount -= take;
            if (item.m_stack <= 0) m_inventory.Remove(item);
        }
        Changed();
    }

    public void RemoveAll()
    {
        m_inventory.Clear();
        Changed();
    }

    public void Save(ZPackage pkg)
    {
        // This stream starts with the item count, with no version number ahead of it as in the
        // game's Inventory, and it leaves out fields the game saves such as custom data and world
        // level, so neither format reads the other.
        pkg.Write(m_inventory.Count);
        foreach (var item in m_inventory)
        {
            pkg.Write(item.m_dropPrefab != null ? item.m_dropPrefab.name : "");
            pkg.Write(item.m_stack);
            pkg.Write(item.m_durability);
            pkg.Write(item.m_gridPos.x);
            pkg.Write(item.m_gridPos.y);
            pkg.Write(item.m_equipped);
            pkg.Write(item.m_quality);
            pkg.Write(item.m_variant);
            pkg.Write(item.m_crafterID);
            pkg.Write(item.m_crafterName ?? "");
        }
    }

    public void Load(ZPackage pkg)
    {
        m_inventory.Clear();
        for (int i = pkg.ReadInt(); i > 0; i--)
        {
            string name = pkg.ReadString();
            int stack = pkg.ReadInt();
            float durability = pkg.ReadSingle();
            var pos = new Vector2i(pkg.ReadInt(), pkg.ReadInt());
            bool equipped = pkg.ReadBool();
            var item = AddItem(name, stack, pkg.ReadInt(), pkg.ReadInt(), pkg.ReadLong(), pkg.ReadString(), pos, false, true, false);
            if (item == null) continue;
            item.m_durability = durability;
            item.m_equipped = equipped;
        }
        Changed();
    }
}
