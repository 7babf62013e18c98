// Stand-in for the game's item, crafting-station and chest prefabs (Valheim) that the mod names, built in code.
using System.Collections.Generic;
using UnityEngine;

// Stand-in only (not a game API): builds the prefabs.
public static partial class ItemPrefabs
{
    // Prefab, name token, type (M material, C consumable, T trophy, U utility), stack size, weight.
    private static readonly (string prefab, string token, char type, int stack, float weight)[] Items =
    {
        ("Wood", "item_wood", 'M', 50, 2f), ("Stone", "item_stone", 'M', 50, 2f), ("Resin", "item_resin", 'M', 100, 0.3f),
        ("Flint", "item_flint", 'M', 50, 1f), ("LeatherScraps", "item_leatherscraps", 'M', 50, 0.5f),
        ("DeerHide", "item_deerhide", 'M', 50, 1f), ("TrollHide", "item_trollhide", 'M', 50, 2f), ("Bronze", "item_bronze", 'M', 30, 6f),
        ("Iron", "item_iron", 'M', 30, 12f), ("Chain", "item_chain", 'M', 50, 4f), ("WolfPelt", "item_wolfpelt", 'M', 50, 1f),
        ("Silver", "item_silver", 'M', 30, 10f), ("LoxPelt", "item_loxpelt", 'M', 50, 1f), ("LinenThread", "item_linenthread", 'M', 50, 0.2f),
        ("BlackMetal", "item_blackmetal", 'M', 30, 12f), ("ScaleHide", "item_scalehide", 'M', 50, 1f), ("Carapace", "item_carapace", 'M', 50, 2f),
        ("JuteBlue", "item_jute_blue", 'M', 50, 1f), ("Eitr", "item_eitr", 'M', 50, 1f), ("YggdrasilWood", "item_yggdrasilwood", 'M', 50, 2f),
        ("AskHide", "item_askhide", 'M', 50, 1f), ("FlametalNew", "item_flametal", 'M', 30, 12f), ("MorgenSinew", "item_morgensinew", 'M', 50, 1f),
        ("CharredBone", "item_charredbone", 'M', 50, 1f), ("RawMeat", "item_boar_meat", 'M', 20, 1f),
        ("Raspberry", "item_raspberries", 'C', 50, 0.1f), ("Blueberries", "item_blueberries", 'C', 50, 0.1f), ("Mushroom", "item_mushroomcommon", 'C', 50, 0.1f),
        ("TrophyBoar", "item_trophy_boar", 'T', 20, 2f), ("SaddleLox", "item_saddle_lox", 'U', 1, 20f),
    };

    // Station prefab, name token, its extensions' prefabs.
    private static readonly (string prefab, string token, string[] extensions)[] Stations =
    {
        ("piece_workbench", "$piece_workbench", new[] { "piece_workbench_ext1", "piece_workbench_ext2" }),
        ("forge", "$piece_forge", new[] { "forge_ext1", "forge_ext2" }),
        ("piece_artisanstation", "$piece_artisanstation", new string[0]),
        ("blackforge", "$piece_blackforge", new[] { "blackforge_ext1", "blackforge_ext2" }),
    };

    // The items, the four crafting stations and their extensions, and the wooden chest, under one inactive
    // holder so that they never wake while their copies do. The item database takes those with an ItemDrop.
    public static List<GameObject> Build()
    {
        var holder = new GameObject("ItemPrefabs");
        holder.SetActive(false);
        var all = new List<GameObject>();
        foreach (var (prefab, token, type, stack, weight) in Items)
        {
            var go = Prefab(prefab, holder, all, new Vector3(0.3f, 0.2f, 0.3f));
            go.AddComponent<Rigidbody>();
            var shared = go.AddComponent<ItemDrop>().m_itemData.m_shared;
            shared.m_name = "$" + token;
            shared.m_description = "$" + token + "_description";
            shared.m_itemType = type == 'M' ? ItemDrop.ItemData.ItemType.Material : type == 'C' ? ItemDrop.ItemData.ItemType.Consumable
                : type == 'T' ? ItemDrop.ItemData.ItemType.Trophy : ItemDrop.ItemData.ItemType.Utility;
            shared.m_maxStackSize = stack;
            shared.m_weight = weight;
        }
        foreach (var (prefab, token, extensions) in Stations)
        {
            var station = Prefab(prefab, holder, all, new Vector3(2f, 1f, 1f)).AddComponent<CraftingStation>();
            station.m_name = station.GetComponent<Piece>().m_name = token;
            foreach (var ext in extensions)
            {
                var e = Prefab(ext, holder, all, Vector3.one);
                e.GetComponent<Piece>().m_name = token + "_ext";
                e.AddComponent<StationExtension>().m_craftingStation = station;
            }
        }
        var chest = Prefab("piece_chest_wood", holder, all, new Vector3(1.5f, 1f, 1f)).AddComponent<Container>();
        chest.m_name = chest.GetComponent<Piece>().m_name = "$piece_chestwood";
        chest.m_width = 5;
        chest.m_height = 2;
        return all;
    }

    // A networked object with a box to aim at (a piece unless it is an item), under the holder.
    private static GameObject Prefab(string name, GameObject holder, List<GameObject> all, Vector3 size)
    {
        var go = new GameObject(name);
        go.transform.SetParent(holder.transform, false);
        go.AddComponent<ZNetView>();
        var box = go.AddComponent<BoxCollider>();
        box.size = size;
        box.center = new Vector3(0f, size.y * 0.5f, 0f);
        if (size.x >= 1f) go.AddComponent<Piece>();
        all.Add(go);
        return go;
    }
}
