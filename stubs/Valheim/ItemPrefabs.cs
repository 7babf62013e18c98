// Stand-in for the game's item, crafting-station and chest prefabs (Valheim) the mod names, built in code.
using System.Collections.Generic;
using UnityEngine;

/// <summary>Stand-in only (not a game API): builds the prefabs.</summary>
public static partial class ItemPrefabs
{
    // Prefab name, name token, type, stack size, weight.
    private static readonly (string prefab, string token, ItemDrop.ItemData.ItemType type, int stack, float weight)[] Items =
    {
        ("Wood", "item_wood", ItemDrop.ItemData.ItemType.Material, 50, 2f),
        ("Stone", "item_stone", ItemDrop.ItemData.ItemType.Material, 50, 2f),
        ("Resin", "item_resin", ItemDrop.ItemData.ItemType.Material, 100, 0.3f),
        ("Flint", "item_flint", ItemDrop.ItemData.ItemType.Material, 50, 1f),
        ("LeatherScraps", "item_leatherscraps", ItemDrop.ItemData.ItemType.Material, 50, 0.5f),
        ("DeerHide", "item_deerhide", ItemDrop.ItemData.ItemType.Material, 50, 1f),
        ("TrollHide", "item_trollhide", ItemDrop.ItemData.ItemType.Material, 50, 2f),
        ("Bronze", "item_bronze", ItemDrop.ItemData.ItemType.Material, 30, 6f),
        ("Iron", "item_iron", ItemDrop.ItemData.ItemType.Material, 30, 12f),
        ("Chain", "item_chain", ItemDrop.ItemData.ItemType.Material, 50, 4f),
        ("WolfPelt", "item_wolfpelt", ItemDrop.ItemData.ItemType.Material, 50, 1f),
        ("Silver", "item_silver", ItemDrop.ItemData.ItemType.Material, 30, 10f),
        ("LoxPelt", "item_loxpelt", ItemDrop.ItemData.ItemType.Material, 50, 1f),
        ("LinenThread", "item_linenthread", ItemDrop.ItemData.ItemType.Material, 50, 0.2f),
        ("BlackMetal", "item_blackmetal", ItemDrop.ItemData.ItemType.Material, 30, 12f),
        ("ScaleHide", "item_scalehide", ItemDrop.ItemData.ItemType.Material, 50, 1f),
        ("Carapace", "item_carapace", ItemDrop.ItemData.ItemType.Material, 50, 2f),
        ("JuteBlue", "item_jute_blue", ItemDrop.ItemData.ItemType.Material, 50, 1f),
        ("Eitr", "item_eitr", ItemDrop.ItemData.ItemType.Material, 50, 1f),
        ("YggdrasilWood", "item_yggdrasilwood", ItemDrop.ItemData.ItemType.Material, 50, 2f),
        ("AskHide", "item_askhide", ItemDrop.ItemData.ItemType.Material, 50, 1f),
        ("FlametalNew", "item_flametal", ItemDrop.ItemData.ItemType.Material, 30, 12f),
        ("MorgenSinew", "item_morgensinew", ItemDrop.ItemData.ItemType.Material, 50, 1f),
        ("CharredBone", "item_charredbone", ItemDrop.ItemData.ItemType.Material, 50, 1f),
        ("RawMeat", "item_boar_meat", ItemDrop.ItemData.ItemType.Material, 20, 1f),
        ("Raspberry", "item_raspberries", ItemDrop.ItemData.ItemType.Consumable, 50, 0.1f),
        ("Blueberries", "item_blueberries", ItemDrop.ItemData.ItemType.Consumable, 50, 0.1f),
        ("Mushroom", "item_mushroomcommon", ItemDrop.ItemData.ItemType.Consumable, 50, 0.1f),
        ("TrophyBoar", "item_trophy_boar", ItemDrop.ItemData.ItemType.Trophy, 20, 2f),
        ("SaddleLox", "item_saddle_lox", ItemDrop.ItemData.ItemType.Utility, 1, 20f),
    };

    // Station prefab, name token, extension prefabs.
    private static readonly (string prefab, string token, string extToken, string[] extensions)[] Stations =
    {
        ("piece_workbench", "$piece_workbench", "$piece_workbench_ext", new[] { "piece_workbench_ext1", "piece_workbench_ext2" }),
        ("forge", "$piece_forge", "$piece_forge_ext", new[] { "forge_ext1", "forge_ext2" }),
        ("piece_artisanstation", "$piece_artisanstation", "", new string[0]),
        ("blackforge", "$piece_blackforge", "$piece_blackforge_ext", new[] { "blackforge_ext1", "blackforge_ext2" }),
    };

    /// <summary>
    /// The items, the four crafting stations with their extensions and the wooden chest, each under one
    /// inactive holder so that they never wake while their copies do. ObjectDB takes the ones with an ItemDrop.
    /// </summary>
    public static List<GameObject> Build()
    {
        var holder = new GameObject("ItemPrefabs");
        holder.SetActive(false);
        var all = new List<GameObject>();

        foreach (var (prefab, token, type, stack, weight) in Items)
        {
            var go = Prefab(prefab, holder, new Vector3(0.3f, 0.2f, 0.3f));
            go.AddComponent<Rigidbody>();
            var shared = go.AddComponent<ItemDrop>().m_itemData.m_shared;
            shared.m_name = "$" + token;
            shared.m_description = "$" + token + "_description";
            shared.m_itemType = type;
            shared.m_maxStackSize = stack;
            shared.m_weight = weight;
            all.Add(go);
        }

        foreach (var (prefab, token, extToken, extensions) in Stations)
        {
            var go = Prefab(prefab, holder, new Vector3(2f, 1f, 1f));
            go.AddComponent<Piece>().m_name = token;
            var station = go.AddComponent<CraftingStation>();
            station.m_name = token;
            all.Add(go);
            foreach (var ext in extensions)
            {
                var e = Prefab(ext, holder, new Vector3(1f, 1f, 1f));
                e.AddComponent<Piece>().m_name = extToken;
                e.AddComponent<StationExtension>().m_craftingStation = station;
                all.Add(e);
            }
        }

        var chest = Prefab("piece_chest_wood", holder, new Vector3(1.5f, 1f, 1f));
        chest.AddComponent<Piece>().m_name = "$piece_chestwood";
        var container = chest.AddComponent<Container>();
        container.m_name = "$piece_chestwood";
        container.m_width = 5;
        container.m_height = 2;
        all.Add(chest);
        return all;
    }

    // A networked object with a box to aim at, under the holder.
    private static GameObject Prefab(string name, GameObject holder, Vector3 size)
    {
        var go = new GameObject(name);
        go.transform.SetParent(holder.transform, false);
        go.AddComponent<ZNetView>();
        var box = go.AddComponent<BoxCollider>();
        box.size = size;
        box.center = new Vector3(0f, size.y * 0.5f, 0f);
        return go;
    }
}
