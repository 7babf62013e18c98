// Stand-in for the game's ItemDrop with ItemData and SharedData, and EffectList (Valheim): items in hand and on the ground.
using System;
using System.Runtime.CompilerServices;
using System.Text;
using UnityEngine;

public partial class ItemDrop : MonoBehaviour, Hoverable, Interactable
{
    public ItemData m_itemData = new ItemData();

    private ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_itemData.m_dropPrefab == null && ObjectDB.instance != null)
            m_itemData.m_dropPrefab = ObjectDB.instance.GetItemPrefab(Utils.GetPrefabName(gameObject));
        if (m_nview != null && m_nview.IsValid()) Load();
    }

    // The item's own values into the object's ZDO.
    public void Save()
    {
        if (m_nview == null || !m_nview.IsOwner()) return;
        var zdo = m_nview.GetZDO();
        zdo.Set(ZDOVars.s_stack, m_itemData.m_stack);
        zdo.Set(ZDOVars.s_quality, m_itemData.m_quality);
        zdo.Set(ZDOVars.s_variant, m_itemData.m_variant);
        zdo.Set(ZDOVars.s_durability, m_itemData.m_durability);
        zdo.Set(ZDOVars.s_crafterID, m_itemData.m_crafterID);
        zdo.Set(ZDOVars.s_crafterName, m_itemData.m_crafterName ?? "");
    }

    // The item's values back from the ZDO; what it does not hold stays.
    public void Load()
    {
        var zdo = m_nview.GetZDO();
        m_itemData.m_stack = zdo.GetInt(ZDOVars.s_stack, m_itemData.m_stack);
        m_itemData.m_quality = zdo.GetInt(ZDOVars.s_quality, m_itemData.m_quality);
        m_itemData.m_variant = zdo.GetInt(ZDOVars.s_variant, m_itemData.m_variant);
        m_itemData.m_durability = zdo.GetFloat(ZDOVars.s_durability, m_itemData.m_durability);
        m_itemData.m_crafterID = zdo.GetLong(ZDOVars.s_crafterID, m_itemData.m_crafterID);
        m_itemData.m_crafterName = zdo.GetString(ZDOVars.s_crafterName, m_itemData.m_crafterName);
    }

    public void SetStack(int stack)
    {
        m_itemData.m_stack = Mathf.Clamp(stack, 1, Mathf.Max(1, m_itemData.m_shared.m_maxStackSize));
        Save();
    }

    // An item on the ground: a new object of its prefab holding a copy of it (amount 0: the whole stack).
    public static ItemDrop DropItem(ItemData item, int amount, Vector3 position, Quaternion rotation)
    {
        var prefab = item.m_dropPrefab;
        if (prefab == null) return null;
        var drop = Instantiate(prefab, position, rotation).GetComponent<ItemDrop>();
        drop.m_itemData = item.Clone();
        drop.m_itemData.m_dropPrefab = prefab;
        drop.m_itemData.m_equipped = false;
        if (amount > 0) drop.m_itemData.m_stack = amount;
        drop.Save();
        return drop;
    }

    public string GetHoverText()
    {
        var text = m_itemData.m_shared.m_name + (m_itemData.m_quality > 1 ? "[" + m_itemData.m_quality + "]" : "")
            + (m_itemData.m_stack > 1 ? " x" + m_itemData.m_stack : "");
        return Localization.instance.Localize(text + "\n[<color=yellow><b>$KEY_Use</b></color>] $inventory_pickup");
    }

    public string GetHoverName() => m_itemData.m_shared.m_name;

    // Picks the item up.
    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        // This stub adds the item straight to the user's inventory and destroys the object itself,
        // where the game's ItemDrop hands the pick-up to the user's Pickup method.
        if (hold || !user.GetInventory().AddItem(m_itemData)) return false;
        user.Message(MessageHud.MessageType.TopLeft, "$msg_added " + m_itemData.m_shared.m_name, m_itemData.m_stack, m_itemData.GetIcon());
        ZNetScene.instance.Destroy(gameObject);
        return true;
    }

    public bool UseItem(Humanoid user, ItemData item) => false;

    [Serializable]
    public partial class ItemData
    {
        public int m_stack = 1;
        public float m_durability = 100f;
        public int m_quality = 1;
        public int m_variant;
        public long m_crafterID;
        public string m_crafterName = "";
        public Vector2i m_gridPos;
        public bool m_equipped;
        public SharedData m_shared = new SharedData();

        // The item's prefab, found at run time: not copied with the object the item sits in.
        [NonSerialized]
        public GameObject m_dropPrefab;

        // A copy of the item's own values; the shared data stays shared.
        public ItemData Clone() => (ItemData)MemberwiseClone();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public Sprite GetIcon()
        {
            var icons = m_shared.m_icons;
            return icons != null && icons.Length > 0 ? icons[Mathf.Clamp(m_variant, 0, icons.Length - 1)] : null;
        }

        // The damage at its own quality.
        public HitData.DamageTypes GetDamage()
        {
            var damage = m_shared.m_damages;
            if (m_quality > 1) damage.Add(m_shared.m_damagesPerLevel, m_quality - 1);
            return damage;
        }

        // Description, crafter, quality and weight, unlocalized.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static string GetTooltip(ItemData item, int qualityLevel, bool crafting, float worldLevel, int stackOverride = -1, bool compact = false)
        {
            // worldLevel goes unread here, and the game's tooltip also lists stats such as
            // durability, damage and armor, which this stub leaves out.
            var sb = new StringBuilder();
            if (!compact) sb.Append(item.m_shared.m_description).Append('\n');
            if (!crafting && !string.IsNullOrEmpty(item.m_crafterName)) sb.Append("\n$item_crafter: <color=orange>" + item.m_crafterName + "</color>");
            if (item.m_shared.m_maxQuality > 1) sb.Append("\n$item_quality: <color=orange>" + qualityLevel + "</color>");
            float weight = item.m_shared.m_weight * (stackOverride >= 0 ? stackOverride : item.m_stack);
            return sb.Append("\n$item_weight: <color=orange>" + weight.ToString("0.0") + "</color>").ToString();
        }

        public enum ItemType
        {
            Material = 1, Consumable = 2, OneHandedWeapon = 3, Bow = 4, Shield = 5, Helmet = 6, Chest = 7, Legs = 11,
            Trophy = 13, TwoHandedWeapon = 14, Torch = 15, Misc = 16, Shoulder = 17, Utility = 18, Tool = 19, Attach_Atgeir = 20
        }

        [Serializable]
        public partial class SharedData
        {
            public string m_name = "";
            public string m_description = "";
            public ItemType m_itemType = ItemType.Misc;
            public Sprite[] m_icons = new Sprite[0];
            public int m_maxStackSize = 1;
            public int m_maxQuality = 1;
            public float m_weight = 1f;
            public int m_value;
            public bool m_teleportable = true;
            public bool m_questItem;
            public float m_scaleByQuality;
            public bool m_useDurability;
            public float m_maxDurability = 100f;
            public float m_durabilityPerLevel = 50f;
            public bool m_canBeReparied = true;
            public float m_armor;
            public float m_armorPerLevel;
            public float m_movementModifier;
            public string m_setName = "";
            public HitData.DamageTypes m_damages;
            public HitData.DamageTypes m_damagesPerLevel;
            public float m_attackForce = 30f;
            public Attack m_attack = new Attack();
            public EffectList m_hitEffect = new EffectList();
            public EffectList m_triggerEffect = new EffectList();
            public float m_aiAttackRange = 2f;
            public float m_aiAttackRangeMin;
            public float m_aiAttackInterval = 2f;
            public float m_aiAttackMaxAngle = 5f;
        }
    }
}

// Effects (sounds, particles) made at a point: copies of their prefabs.
[Serializable]
public partial class EffectList
{
    public EffectData[] m_effectPrefabs = new EffectData[0];

    public void Create(Vector3 basePos, Quaternion baseRot, Transform baseParent = null, float scale = 1f)
    {
        // This returns nothing, unlike the game's EffectList.Create, which returns the objects it
        // made and also applies per-effect options such as attaching to the parent and random
        // rotation.
        foreach (var e in m_effectPrefabs)
        {
            if (e == null || !e.m_enabled || e.m_prefab == null) continue;
            UnityEngine.Object.Instantiate(e.m_prefab, basePos, baseRot, baseParent).transform.localScale *= scale;
        }
    }

    [Serializable]
    public partial class EffectData
    {
        public GameObject m_prefab;
        public bool m_enabled = true;
    }
}
