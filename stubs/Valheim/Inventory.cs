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

    public ItemDrop.ItemData GetItemAt(int x, int y)
    {
        foreach (var item in m_inventory)
        {
            if (item.m_gridPos.x == x && item.m_gridPos.y == y) return item;
        }
        return null;
    }

    /// <summary>The first free slot, row by row.</summary>
    public bool FindEmptySlot(out Vector2i slot)
    {
        for (int y = 0; y < m_height; y++)
        for (int x = 0; x < m_width; x++)
        {
            if (GetItemAt(x, y) != null) continue;
            slot = new Vector2i(x, y);
            return true;
        }
        slot = new Vector2i(-1, -1);
        return false;
    }

    /// <summary>How many of an item (by its shared name) the inventory holds; quality -1 counts every quality.</summary>
    public int CountItems(string name, int quality = -1, bool matchWorldLevel = true)
    {
        int n = 0;
        foreach (var item in m_inventory)
        {
            if (item.m_shared.m_name == name && (quality < 0 || item.m_quality == quality)) n += item.m_stack;
        }
        return n;
    }

    /// <summary>Adds an item (the object itself), filling stacks of the same item first, then a free slot.</summary>
    public bool AddItem(ItemDrop.ItemData item)
    {
        int left = Fill(item.m_shared.m_name, item.m_quality, item.m_stack, item.m_shared.m_maxStackSize);
        if (left == 0)
        {
            Changed();
            return true;
        }
        if (!FindEmptySlot(out var slot))
        {
            if (left != item.m_stack) Changed();
            return false;
        }
        item.m_stack = left;
        item.m_gridPos = slot;
        m_inventory.Add(item);
        Changed();
        return true;
    }

    /// <summary>Adds an amount of an item prefab, as many stacks as it takes.</summary>
    public ItemDrop.ItemData AddItem(GameObject prefab, int amount)
    {
        var shared = prefab.GetComponent<ItemDrop>().m_itemData.m_shared;
        ItemDrop.ItemData first = null;
        while (amount > 0)
        {
            int stack = Mathf.Min(amount, Mathf.Max(1, shared.m_maxStackSize));
            var added = Add(prefab, stack, 1, 0, 0L, "", new Vector2i(-1, -1), true, true, true);
            if (added == null) break;
            first = first ?? added;
            amount -= stack;
        }
        return first;
    }

    public ItemDrop.ItemData AddItem(string name, int stack, int quality, int variant, long crafterID, string crafterName, bool fillStacks = true, bool notify = true)
    {
        return AddItem(name, stack, quality, variant, crafterID, crafterName, new Vector2i(-1, -1), fillStacks, true, notify);
    }

    /// <summary>
    /// Makes a new item from the prefab called <paramref name="name"/> and puts it into the slot
    /// <paramref name="position"/> ((-1, -1): anywhere; taken: any free slot if <paramref name="anySlot"/>).
    /// With <paramref name="fillStacks"/> it tops up stacks of the same item first. Returns the item, or
    /// the stack it went into, or null when there is no room or no such prefab.
    /// </summary>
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
        item.m_dropPrefab = prefab;
        item.m_stack = Mathf.Min(stack, Mathf.Max(1, item.m_shared.m_maxStackSize));
        item.m_quality = Mathf.Clamp(quality, 1, Mathf.Max(1, item.m_shared.m_maxQuality));
        item.m_variant = variant;
        item.m_crafterID = crafterID;
        item.m_crafterName = crafterName ?? "";
        item.m_durability = item.m_shared.m_maxDurability + item.m_shared.m_durabilityPerLevel * (item.m_quality - 1);
        item.m_equipped = false;

        ItemDrop.ItemData into = null;
        if (fillStacks)
        {
            foreach (var other in m_inventory)
            {
                if (other.m_shared.m_name == item.m_shared.m_name && other.m_quality == item.m_quality
                    && other.m_stack + item.m_stack <= other.m_shared.m_maxStackSize)
                {
                    into = other;
                    break;
                }
            }
        }

        if (into != null)
        {
            into.m_stack += item.m_stack;
            item = into;
        }
        else
        {
            bool inGrid = position.x >= 0 && position.y >= 0 && position.x < m_width && position.y < m_height;
            if (inGrid && GetItemAt(position.x, position.y) == null) item.m_gridPos = position;
            else if ((!inGrid || anySlot) && FindEmptySlot(out var slot)) item.m_gridPos = slot;
            else return null;
            m_inventory.Add(item);
        }

        if (notify) Changed();
        return item;
    }

    /// <summary>Moves an amount of an item from another inventory into this one.</summary>
    public bool MoveItemToThis(Inventory fromInventory, ItemDrop.ItemData item, int amount)
    {
        amount = Mathf.Min(amount, item.m_stack);
        var moved = item.Clone();
        moved.m_stack = amount;
        moved.m_equipped = false;
        int before = CountItems(item.m_shared.m_name);
        bool all = AddItem(moved);
        int taken = CountItems(item.m_shared.m_name) - before;
        if (taken > 0) fromInventory.RemoveItem(item, taken);
        return all;
    }

    // Tops up stacks of this item; returns what is left over.
    private int Fill(string name, int quality, int amount, int maxStack)
    {
        foreach (var other in m_inventory)
        {
            if (amount == 0) break;
            if (other.m_shared.m_name != name || other.m_quality != quality) continue;
            int room = maxStack - other.m_stack;
            if (room <= 0) continue;
            int put = Mathf.Min(room, amount);
            other.m_stack += put;
            amount -= put;
        }
        return amount;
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

    /// <summary>Removes an amount of an item by its shared name (quality -1: any), the lowest qualities first if asked.</summary>
    public void RemoveItem(string name, int amount, int itemQuality = -1, bool lowestQualityFirst = true)
    {
        var matching = m_inventory.FindAll(i => i.m_shared.m_name == name && (itemQuality < 0 || i.m_quality == itemQuality));
        if (lowestQualityFirst) matching.Sort((a, b) => a.m_quality.CompareTo(b.m_quality));
        foreach (var item in matching)
        {
            if (amount <= 0) break;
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
        int count = pkg.ReadInt();
        for (int i = 0; i < count; i++)
        {
            string name = pkg.ReadString();
            int stack = pkg.ReadInt();
            float durability = pkg.ReadSingle();
            var pos = new Vector2i(pkg.ReadInt(), pkg.ReadInt());
            bool equipped = pkg.ReadBool();
            int quality = pkg.ReadInt();
            int variant = pkg.ReadInt();
            long crafterID = pkg.ReadLong();
            string crafterName = pkg.ReadString();
            var item = AddItem(name, stack, quality, variant, crafterID, crafterName, pos, false, true, false);
            if (item == null) continue;
            item.m_durability = durability;
            item.m_equipped = equipped;
        }
        Changed();
    }
}
