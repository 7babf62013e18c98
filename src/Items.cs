/*
 * Registers the tack items by cloning a vanilla saddle once the vanilla prefabs exist, swapping
 * each clone's model for a built tack model and setting its stats, and renders seven quality icons
 * per kind unless running headless. AddItems runs from the OnVanillaPrefabsAvailable event and
 * unsubscribes itself. AddItem fills three static dictionaries (prefab per kind, kind per name
 * token, icons per kind) that Prefab, KindOf and Icon read later. Two Harmony postfixes on
 * ItemData use KindOf to recognise tack by its shared name, then swap in the per-quality icon or
 * append Describe's stat lines to the tooltip.
 */
using System;
using System.Collections.Generic;
using System.Text;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using PigRiding.Core;
using PigRiding.Visual;
using UnityEngine;

namespace PigRiding
{
    /// <summary>
    ///     The pieces of tack, as <c>CustomItem</c>s, each with its own name, description and an icon per quality.
    /// </summary>
    public static class Items
    {
        /// <summary>
        ///     The vanilla item every piece of tack is cloned from.
        /// </summary>
        private const string BasePrefab = "SaddleLox";

        /// <summary>
        ///     What each piece weighs (kg). Saddle 8 / light barding 10 / heavy barding 25 / saddlebags 5 /
        ///     light war harness 22 / heavy war harness 36.
        /// </summary>
        private static float Weight(TackKind k)
        {
            switch (k)
            {
                case TackKind.Saddle: return 8f;
                case TackKind.LightBarding: return 10f;
                case TackKind.HeavyBarding: return 25f;
                case TackKind.Saddlebags: return 5f;
                case TackKind.LightWarHarness: return 22f;
                // The default covers HeavyWarHarness and any other value, such as None, so any
                // kind not listed above weighs 36.
                default: return 36f;
            }
        }

        /// <summary>
        ///     Every piece of tack, in creative-tab order.
        /// </summary>
        public static readonly TackKind[] Kinds =
        {
            TackKind.Saddle, TackKind.LightBarding, TackKind.HeavyBarding, TackKind.Saddlebags, TackKind.LightWarHarness, TackKind.HeavyWarHarness
        };

        /// <summary>
        /// Written only after a clone succeeds, so Prefab returns null for a kind whose cloning
        /// failed or has not run yet.
        /// </summary>
        private static readonly Dictionary<TackKind, GameObject> Prefabs = new Dictionary<TackKind, GameObject>();
        /// <summary>
        /// Keyed by the "$"-prefixed name token stored in m_shared.m_name, which is how KindOf
        /// recognises an item instance as tack; a repeated token would overwrite the earlier kind.
        /// </summary>
        private static readonly Dictionary<string, TackKind> ByToken = new Dictionary<string, TackKind>();

        // Indexed [kind][quality - 1].
        private static readonly Dictionary<TackKind, Sprite[]> Icons = new Dictionary<TackKind, Sprite[]>();

        public static string PrefabName(TackKind k)
        {
            // Uses the enum's ToString, e.g. Saddle gives "PigRiding_Saddle".
            return "PigRiding_" + k;
        }

        /// <summary>
        /// Must be called before the event fires, or AddItems is never run.
        /// </summary>
        public static void Init()
        {
            // Cloning needs the vanilla prefabs to exist.
            PrefabManager.OnVanillaPrefabsAvailable += AddItems;
        }

        private static void AddItems()
        {
            try
            {
                // The try wraps the whole loop, so an exception in one kind skips every kind after
                // it.
                foreach (var kind in Kinds)
                {
                    AddItem(kind);
                }
            }
            catch (Exception e)
            {
                PigRidingPlugin.Log.LogError("Could not register the tack items: " + e);
            }
            finally
            {
                // Unsubscribing in finally means the items are added at most once per
                // subscription, even when registration throws.
                PrefabManager.OnVanillaPrefabsAvailable -= AddItems;
            }
        }

        private static void AddItem(TackKind kind)
        {
            // E.g. Saddle gives "$pr_saddle"; this string is both the item's m_name and its
            // ByToken key, and the base for its "_desc" token.
            var displayName = "$" + Lang.Token(kind);

            // One icon per quality.
            var icons = new Sprite[7];
            // A headless server has nothing to render with, so every icon slot stays null there.
            var dedicated = GUIManager.IsHeadless();

            // The quality-1 model becomes the item's own; on a headless server an empty object stands in.
            var measure = dedicated ? new GameObject("PigRiding_Item_" + kind) : TackModel.BuildItem(kind, 1);

            if (!dedicated)
            {
                // Quality 1 reuses measure, which becomes the item's own model and so is kept;
                // qualities 2 to 7 are built only to render their icon and destroyed right after.
                for (var q = 1; q <= 7; q++)
                {
                    var visual = q == 1 ? measure : TackModel.BuildItem(kind, q);
                    icons[q - 1] = RenderIcon(visual, kind);
                    if (q > 1)
                    {
                        UnityEngine.Object.DestroyImmediate(visual);
                    }
                }
            }

            // Stored even if cloning fails below and even when all slots are null; Icon then
            // yields null and GetIcon keeps the vanilla result.
            Icons[kind] = icons;

            var custom = new CustomItem(PrefabName(kind), BasePrefab);
            // On failure the model is destroyed so it is not left in the scene, and the kind never
            // reaches Prefabs or ByToken, so KindOf never reports it.
            if (custom.ItemPrefab == null)
            {
                UnityEngine.Object.Destroy(measure);
                PigRidingPlugin.Log.LogError($"Cloning {BasePrefab} for {kind} failed.");
                return;
            }

            // Reskin parents measure under the prefab, so measure must not be destroyed after this
            // point.
            Reskin(custom.ItemPrefab, measure);

            var shared = custom.ItemDrop.m_itemData.m_shared;
            shared.m_name = displayName;
            // E.g. "$pr_saddle_desc", a token Lang.Register adds for every piece.
            shared.m_description = displayName + "_desc";
            shared.m_itemType = ItemDrop.ItemData.ItemType.Misc;

            // One to a stack, up to seven qualities.
            shared.m_maxStackSize = 1;
            // Seven matches the seven icon slots and the seven entries of BiomeTokens.
            shared.m_maxQuality = 7;
            shared.m_weight = Weight(kind);
            shared.m_useDurability = false;
            shared.m_canBeReparied = false;
            // Tack may be taken through a portal.
            shared.m_teleportable = true;
            shared.m_value = 0;
            // Zero keeps the model the same size at every quality.
            shared.m_scaleByQuality = 0f;
            shared.m_questItem = false;

            // The quality-1 icon, when one was rendered.
            if (icons[0] != null)
            {
                // Only the quality-1 icon goes on the prefab; other qualities are supplied at run
                // time by IconPerQuality. If it is null the clone keeps the base prefab's icons.
                shared.m_icons = new[] { icons[0] };
            }

            ItemManager.Instance.AddItem(custom);
            // Filled after the item is handed to ItemManager, so lookups only see items that were
            // added.
            Prefabs[kind] = custom.ItemPrefab;
            ByToken[displayName] = kind;
        }

        public static GameObject Prefab(TackKind k)
        {
            return Prefabs.TryGetValue(k, out var p) ? p : null;
        }

        public static TackKind KindOf(ItemDrop.ItemData item)
        {
            // A null item or null shared data counts as not tack rather than throwing.
            if (item?.m_shared == null)
            {
                return TackKind.None;
            }

            // Any item whose shared name equals a registered token is treated as that tack kind;
            // every other name gives None.
            return ByToken.TryGetValue(item.m_shared.m_name, out var kind) ? kind : TackKind.None;
        }

        public static Sprite Icon(TackKind k, int quality)
        {
            // The clamped quality minus one picks the slot, so quality 3 reads the third icon; the
            // slot itself may be null.
            return Icons.TryGetValue(k, out var set) ? set[TackRules.ClampQuality(quality) - 1] : null;
        }

        /// <summary>
        ///     Replaces the cloned prefab's children, colliders and mesh with the tack model, and gives it a box
        ///     collider sized to that model.
        /// </summary>
        private static void Reskin(GameObject prefab, GameObject visual)
        {
            var t = prefab.transform;
            // Children are destroyed from the last index down, so removing one does not shift the
            // indices still to visit.
            for (var i = t.childCount - 1; i >= 0; i--)
            {
                // DestroyImmediate removes the objects at once, so the collider and bounds below
                // see the cleaned prefab rather than the base model.
                UnityEngine.Object.DestroyImmediate(t.GetChild(i).gameObject);
            }

            foreach (var c in prefab.GetComponents<Collider>())
            {
                UnityEngine.Object.DestroyImmediate(c);
            }

            var r = prefab.GetComponent<MeshRenderer>();
            if (r != null)
            {
                UnityEngine.Object.DestroyImmediate(r);
            }

            var f = prefab.GetComponent<MeshFilter>();
            if (f != null)
            {
                UnityEngine.Object.DestroyImmediate(f);
            }

            visual.name = "model";
            // Parented without keeping world position and then zeroed, so the model sits exactly
            // at the prefab's origin.
            visual.transform.SetParent(t, false);
            visual.transform.localPosition = Vector3.zero;
            visual.transform.localRotation = Quaternion.identity;

            // Bounds are taken after parenting, in the prefab root's space, so the box collider
            // lines up with the model.
            var meshes = LocalBounds(t, visual);
            var col = prefab.AddComponent<BoxCollider>();
            col.center = meshes.center;
            // A floor of 0.15 by 0.1 by 0.15 keeps a thin or tiny model pickable; the headless
            // empty object gets LocalBounds' 0.4 by 0.3 by 0.4 fallback, which is already above
            // it.
            col.size = Vector3.Max(meshes.size, new Vector3(0.15f, 0.1f, 0.15f));

            // The whole model hierarchy takes the prefab's layer in place of whatever layer it was
            // built with.
            SetLayer(visual, prefab.layer);
        }

        /// <summary>
        ///     The mesh bounds transformed into the item's own space, so the collider fits whichever way the
        ///     model happens to be pitched or scaled.
        /// </summary>
        private static Bounds LocalBounds(Transform root, GameObject visual)
        {
            // The flag keeps the first corner from being merged with an origin-centred empty box,
            // which would stretch the bounds out to the origin.
            var any = false;
            var total = new Bounds(Vector3.zero, Vector3.zero);

            // Inactive meshes are included too; filters without a mesh are skipped.
            foreach (var f in visual.GetComponentsInChildren<MeshFilter>(true))
            {
                if (f.sharedMesh == null)
                {
                    continue;
                }

                var local = f.sharedMesh.bounds;
                // Maps the mesh's own space to the root's space through world space, taking in
                // every rotation and scale between them.
                var m = root.worldToLocalMatrix * f.transform.localToWorldMatrix;

                for (var i = 0; i < 8; i++)
                {
                    // The three low bits of i choose the sign per axis: i = 5 (binary 101) gives
                    // +x, -y, +z, so the eight values cover all corners.
                    var corner = local.center + Vector3.Scale(local.extents, new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1));
                    var p = m.MultiplyPoint3x4(corner);
                    if (!any)
                    {
                        total = new Bounds(p, Vector3.zero);
                        any = true;
                    }
                    else
                    {
                        total.Encapsulate(p);
                    }
                }
            }

            // No meshes at all, as on the headless empty object, gives a 0.4 by 0.3 by 0.4 box at
            // the origin.
            return any ? total : new Bounds(Vector3.zero, new Vector3(0.4f, 0.3f, 0.4f));
        }

        /// <summary>
        /// Recurses through every descendant.
        /// </summary>
        private static void SetLayer(GameObject go, int layer)
        {
            go.layer = layer;
            foreach (Transform child in go.transform)
            {
                SetLayer(child.gameObject, layer);
            }
        }

        /// <summary>
        ///     A rendered icon from the real model, rotated for the thumbnail. Throwaway: the copy is destroyed.
        /// </summary>
        internal static Sprite RenderIcon(GameObject visual, TackKind kind, int size = 128)
        {
            GameObject copy = null;
            try
            {
                // A copy is rendered, at the origin with no rotation, so the request's Rotation
                // alone sets the viewing angle and the source model is left untouched.
                copy = UnityEngine.Object.Instantiate(visual);
                copy.transform.position = Vector3.zero;
                copy.transform.rotation = Quaternion.identity;
                return RenderManager.Instance.Render(new RenderManager.RenderRequest(copy)
                {
                    Rotation = Quaternion.Euler(22f, 140f, 0f),
                    Width = size,
                    Height = size,
                    ParticleSimulationTime = -1f,
                    UseCache = false
                });
            }
            catch (Exception e)
            {
                PigRidingPlugin.Log.LogWarning($"Icon for {kind} failed: {e.Message}");
                // A failed render leaves that quality's icon null, which callers treat as "keep
                // the vanilla icon".
                return null;
            }
            finally
            {
                if (copy != null)
                {
                    // Runs whether the render returned or threw, so no copy is left behind.
                    UnityEngine.Object.DestroyImmediate(copy);
                }
            }
        }

        /// <summary>What the item says about itself, for the tooltip and for crafting.</summary>
        internal static string Describe(TackKind k, int q, bool crafting)
        {
            // Stats come from TackRules for this kind and quality under the current config; each
            // line below is added only when its stat applies.
            var stats = TackRules.For(k, q, Cfg.Current);
            var sb = new StringBuilder();

            if (stats.Rideable)
            {
                sb.Append('\n').Append(Lang.T("pr_tt_ride"));
                sb.Append('\n').Append(Lang.T("pr_tt_stamina", Mathf.RoundToInt(stats.MountStamina)));
            }

            if (stats.Armor > 0f)
            {
                sb.Append('\n').Append(Lang.T("pr_tt_armor", Mathf.RoundToInt(stats.Armor)));
            }

            if (stats.HealthBonus > 0f)
            {
                // Fractions are shown as percent: HealthBonus 0.25 appears as "+25 %".
                sb.Append('\n').Append(Lang.T("pr_tt_health", Mathf.RoundToInt(stats.HealthBonus * 100f)));
            }

            if (stats.SpeedModifier != 0f)
            {
                // Speed can be negative: -0.1 appears as "-10 %".
                sb.Append('\n').Append(Lang.T("pr_tt_speed", Mathf.RoundToInt(stats.SpeedModifier * 100f)));
            }

            if (stats.FireResistant)
            {
                sb.Append('\n').Append(Lang.T("pr_tt_fire"));
            }

            if (stats.BagSlots > 0)
            {
                sb.Append('\n').Append(Lang.T("pr_tt_bags", stats.BagSlots));
            }

            if (TackRules.IsCombo(k))
            {
                var barding = Lang.L("$" + Lang.Token(TackRules.BardingPart(k)));
                // The fixed 5 is the binding quality, the same floor TackTooltip applies to
                // combos.
                sb.Append("\n\n").Append(Lang.T("pr_tt_bind", barding, 5));
            }

            sb.Append("\n\n").Append(Lang.T("pr_tt_use"));
            // The size note appears only for rideable tack and only while a minimum ride size is
            // configured.
            if (stats.Rideable && Cfg.RideMinSize.Value > 0f)
            {
                sb.Append(' ').Append(Lang.T("pr_tt_size"));
            }

            // Fully upgraded tack (quality 7) gets no next-quality line; a missing station name
            // also skips it.
            if (q < 7)
            {
                var station = Recipes.StationName(q + 1);
                if (!string.IsNullOrEmpty(station))
                {
                    // BiomeTokens[q] is the biome of quality q + 1: at quality 1 it reads the
                    // second entry, the black forest.
                    sb.Append('\n').Append(Lang.T("pr_tt_next", Lang.L(station), Lang.L(BiomeTokens[q])));
                }
            }

            return sb.ToString();
        }

        /// <summary>
        /// Seven entries, one per quality, indexed by quality minus one.
        /// </summary>
        private static readonly string[] BiomeTokens =
        {
            "$biome_meadows", "$biome_blackforest", "$biome_swamp", "$biome_mountain", "$biome_plains", "$biome_mistlands", "$biome_ashlands"
        };

        /// <summary>
        ///     Swaps in the icon for the item's own quality.
        /// </summary>
        [HarmonyPatch(typeof(ItemDrop.ItemData), nameof(ItemDrop.ItemData.GetIcon))]
        private static class IconPerQuality
        {
            private static void Postfix(ItemDrop.ItemData __instance, ref Sprite __result)
            {
                // Runs after vanilla GetIcon; items that are not tack keep the vanilla result.
                var kind = KindOf(__instance);
                if (kind == TackKind.None)
                {
                    return;
                }

                var i = Items.Icon(kind, __instance.m_quality);
                if (i != null)
                {
                    // Replaced only when a rendered icon exists, so headless or failed renders
                    // fall back to the vanilla icon.
                    __result = i;
                }
            }
        }

        /// <summary>
        ///     Adds the tack's own lines to its tooltip, and only to the tack's.
        /// </summary>
        [HarmonyPatch(typeof(ItemDrop.ItemData), nameof(ItemDrop.ItemData.GetTooltip), typeof(ItemDrop.ItemData), typeof(int), typeof(bool), typeof(float), typeof(int), typeof(bool))]
        private static class TackTooltip
        {
            private static void Postfix(ItemDrop.ItemData item, int qualityLevel, bool crafting, ref string __result)
            {
                // Every exception is caught and logged, so a fault here never breaks the tooltip
                // of any item.
                try
                {
                    var kind = KindOf(item);
                    if (kind == TackKind.None)
                    {
                        return;
                    }

                    // A combo is shown at no less than the quality it is bound at.
                    var q = TackRules.IsCombo(kind) ? Math.Max(qualityLevel, 5) : qualityLevel;
                    // Appended after the vanilla tooltip text.
                    __result += "\n" + Describe(kind, q, crafting);
                }
                catch (Exception e)
                {
                    PigRidingPlugin.Log.LogWarning("Tooltip: " + e.Message);
                }
            }
        }
    }
}
