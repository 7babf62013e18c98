using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Managers;
using PigRiding.Core;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace PigRiding
{
    /// <summary>
    /// Tack recipes, built from the configuration: each cost is "Item:amount" pairs separated by
    /// commas, and each of the seven qualities names its own crafting station.
    /// </summary>
    public static class Recipes
    {
        // Our recipes and what they make, so the patches below can tell them apart.
        private static readonly Dictionary<Recipe, Info> Ours = new Dictionary<Recipe, Info>();
        /// <summary>
        /// One recipe object per kind and quality, kept across rebuilds, so repeated calls to Apply
        /// edit the same recipes instead of adding new ones to the database.
        /// </summary>
        private static readonly Dictionary<(TackKind, int), Recipe> Pool =
            new Dictionary<(TackKind, int), Recipe>();
        /// <summary>
        /// Indexed by quality minus one and filled by Apply, so all empty until it first runs.
        /// </summary>
        private static readonly string[] StationNames = new string[7];

        /// <summary>
        /// A cost that is always the same amount, whatever the quality or station level.
        /// </summary>
        public sealed class FixedRequirement : Piece.Requirement
        {
            /// <summary>
            /// Charged whatever the quality being made, through the GetAmount patch below.
            /// </summary>
            public int Fixed;
            public TackKind Part; // not None: a "+"-combination's part
        }

        private sealed class Info
        {
            public TackKind Kind;
            public int Makes;
            /// <summary>
            /// Only a "+"-combination's quality-5 recipe binds; its other qualities are ordinary
            /// upgrades.
            /// </summary>
            public bool Bind => TackRules.IsCombo(Kind) && Makes == 5;
        }

        /// <summary>
        /// Each call subscribes again, so calling this twice makes every change rebuild twice.
        /// </summary>
        public static void Init()
        {
            foreach (var set in Cfg.Recipes.Values)
            foreach (var e in set)
            {
                // A null entry means that quality has no recipe.
                if (e != null)
                    e.SettingChanged += (_, __) => Apply();
            }

            foreach (var e in Cfg.Stations)
                e.SettingChanged += (_, __) => Apply();

            // Also once the server's configuration has arrived.
            SynchronizationManager.OnConfigurationSynchronized += (_, __) => Apply();
        }

        [HarmonyPatch(typeof(ObjectDB), nameof(ObjectDB.Awake))]
        private static class AddToObjectDB
        {
            /// <summary>
            /// Runs after the other Awake postfixes, so items they add can already be named in a
            /// cost.
            /// </summary>
            [HarmonyPriority(Priority.Last)]
            private static void Postfix() => Apply();
        }

        public static void Apply()
        {
            var db = ObjectDB.instance;
            // Nothing to look costs up in yet; a later Awake, setting change or synchronization
            // rebuilds.
            if (db == null || db.m_items == null || db.m_items.Count == 0) return;
            // Only in the game world's scene.
            if (SceneManager.GetActiveScene().name != "main") return;

            try
            {
                for (int q = 1; q <= 7; q++)
                {
                    var st = StationFor(q, out _);
                    StationNames[q - 1] = st != null ? st.m_name : "";
                }

                foreach (TackKind kind in Items.Kinds)
                {
                    if (!Cfg.Recipes.TryGetValue(kind, out var set)) continue;
                    for (int q = 1; q <= 7; q++)
                    {
                        if (set[q - 1] == null) continue;
                        var recipe = Fill(db, kind, q, set[q - 1]);
                        // The pooled recipe is already listed after the first run; adding it again
                        // would list it twice.
                        if (recipe != null && !db.m_recipes.Contains(recipe))
                            db.m_recipes.Add(recipe);
                    }
                }
            }
            catch (System.Exception e)
            {
                // A failure leaves the recipes built before it in place and the rest unchanged.
                PigRidingPlugin.Log.LogError("Could not set up the tack recipes: " + e);
            }
        }

        /// <summary>
        /// Sets a recipe's cost from its entry in the configuration file, reusing the same
        /// recipe object each time, so this can be repeated whenever the settings change.
        /// </summary>
        private static Recipe Fill(ObjectDB db, TackKind kind, int makes, ConfigEntry<string> costEntry)
        {
            var prefab = Items.Prefab(kind);
            if (prefab == null) return null;
            // Rebuilt each time and stored in Ours below, so a changed setting replaces it.
            var info = new Info { Kind = kind, Makes = makes };

            var reqs = new List<Piece.Requirement>();
            // Part is set so the ConsumeResources patch removes exactly one chosen item of each
            // part rather than any by name.
            if (info.Bind)
            {
                // A "+"-combination also takes one of each of its parts.
                foreach (var partKind in TackRules.Parts(kind))
                {
                    var partPrefab = Items.Prefab(partKind);
                    // A part with no prefab is left out, so the recipe then asks for fewer parts.
                    if (partPrefab == null) continue;
                    reqs.Add(new FixedRequirement
                    {
                        m_resItem = partPrefab.GetComponent<ItemDrop>(),
                        m_amount = 1, Fixed = 1, Part = partKind, m_recover = false,
                    });
                }
            }

            // One unknown name discards the whole configured cost, not just that entry; unknown
            // names in the default itself are dropped without a warning.
            var costs = Costs(db, costEntry.Value, out var bad);
            if (bad.Count > 0)
            {
                PigRidingPlugin.Log.LogWarning(
                    $"Recipe {costEntry.Definition.Key}: unknown entries {string.Join(", ", bad)}; using the default \"{costEntry.DefaultValue}\".");
                costs = Costs(db, (string)costEntry.DefaultValue, out _);
            }
            reqs.AddRange(costs);

            // Also recreated when Unity has destroyed the pooled object, which then compares equal
            // to null.
            if (!Pool.TryGetValue((kind, makes), out var recipe) || recipe == null)
            {
                recipe = ScriptableObject.CreateInstance<Recipe>();
                recipe.name = $"Recipe_PigRiding_{kind}_Q{makes}";
                // Not saved, not shown in the hierarchy and not unloaded as unused.
                recipe.hideFlags = HideFlags.HideAndDontSave;
                Pool[(kind, makes)] = recipe;
            }

            // The station is null when neither the setting nor its default names a known one.
            var station = StationFor(makes, out int level);
            recipe.m_item = prefab.GetComponent<ItemDrop>();
            recipe.m_amount = 1;
            recipe.m_enabled = true;
            recipe.m_craftingStation = station;
            recipe.m_repairStation = null;
            recipe.m_minStationLevel = level;
            recipe.m_resources = reqs.ToArray();
            // Above quality 1 a recipe only upgrades, unless it binds a "+"-combination.
            recipe.m_noCraftOnlyUpgrade = makes > 1 && !info.Bind;
            // Keeps our tack together in the list, ordered by kind.
            recipe.m_listSortWeight = 100 + (int)kind;
            // Keyed by the pooled object, so a rebuild overwrites rather than adds.
            Ours[recipe] = info;
            return recipe;
        }

        /// <param name="cost">Resources, "Item:amount,Item:amount".</param>
        private static List<Piece.Requirement> Costs(ObjectDB db, string cost, out List<string> bad)
        {
            bad = new List<string>();
            var reqs = new List<Piece.Requirement>();
            // Each part is a name and an amount; names with no item prefab go into bad, and the
            // caller then falls back to the default.
            foreach (var part in RecipeText.Parse(cost, bad))
            {
                var p = db.GetItemPrefab(part.Key);
                if (p == null) { bad.Add(part.Key); continue; }
                reqs.Add(new FixedRequirement
                {
                    m_resItem = p.GetComponent<ItemDrop>(), m_amount = part.Value,
                    Fixed = part.Value, m_amountPerLevel = 0,
                });
            }
            return reqs;
        }

        private static CraftingStation StationFor(int quality, out int level)
        {
            // The setting holds a station prefab name and a level; an empty name means no station
            // and gives no warning.
            var entry = Cfg.Stations[quality - 1];
            var ask = RecipeText.Station(entry.Value);
            level = ask.Value;
            var st = Station(ask.Key);
            if (st == null && !string.IsNullOrEmpty(ask.Key))
            {
                // An unknown station: fall back to the default station for that quality.
                var fallback = RecipeText.Station((string)entry.DefaultValue);
                PigRidingPlugin.Log.LogWarning(
                    $"No crafting station '{ask.Key}' for quality {quality}; using {fallback.Key}:{fallback.Value}.");
                level = fallback.Value;
                // If the default is unknown too, the result is null.
                st = Station(fallback.Key);
            }
            return st;
        }

        private static CraftingStation Station(string prefab)
        {
            if (string.IsNullOrEmpty(prefab)) return null;
            GameObject go = null;
            // A lookup that throws counts as no station.
            try { go = PrefabManager.Instance.GetPrefab(prefab); } catch (System.Exception) { return null; }
            return go != null ? go.GetComponent<CraftingStation>() : null;
        }

        /// <summary>
        /// The name of the crafting station a quality is made at, for a tooltip.
        /// </summary>
        public static string StationName(int quality)
        {
            // Outside 1 to 7, or before Apply has run, the name is empty.
            if (quality < 1 || quality > 7) return "";
            return StationNames[quality - 1] ?? "";
        }

        // ==================================================================
        // behaviour
        // ==================================================================
        [HarmonyPatch(typeof(Piece.Requirement), nameof(Piece.Requirement.GetAmount))]
        private static class FixedAmount
        {
            // Our requirements always charge their fixed amount.
            private static bool Prefix(Piece.Requirement __instance, ref int __result)
            {
                // Skips the game's own amount, so a cost stays the same at every quality.
                if (__instance is FixedRequirement f) { __result = f.Fixed; return false; }
                return true;
            }
        }

        /// <summary>
        /// Our recipes need the station level they name, and at least level 1.
        /// </summary>
        [HarmonyPatch(typeof(Recipe), nameof(Recipe.GetRequiredStationLevel))]
        private static class StationLevel
        {
            private static bool Prefix(Recipe __instance, ref int __result)
            {
                if (!IsOurs(__instance, out var info)) return true;
                // Example: a configured level of 0 still needs a level-1 station.
                __result = Mathf.Max(1, __instance.m_minStationLevel);
                return false;
            }
        }

        /// <summary>
        /// When upgrading an item, only the recipe that makes its next quality is listed, and never
        /// a "+"-combination's.
        /// </summary>
        [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.AddRecipeToList))]
        private static class OnlyTheNextQuality
        {
            private static bool Prefix(Recipe recipe, ItemDrop.ItemData item)
            {
                if (item == null || !IsOurs(recipe, out var info)) return true;
                // Example: for a quality-2 item only the recipe making quality 3 is offered.
                return !info.Bind && info.Makes == item.m_quality + 1;
            }
        }

        /// <summary>
        /// A "+"-combination can only be crafted when its parts in the inventory give it a quality.
        /// </summary>
        [HarmonyPatch(typeof(Player), nameof(Player.HaveRequirementItems))]
        private static class BindNeedsGoodParts
        {
            private static void Postfix(Player __instance, Recipe piece, bool discover, ref bool __result)
            {
                // Only tightens a positive answer, and leaves discovery to the game's own check.
                if (!__result || discover || !IsOurs(piece, out var info) || !info.Bind) return;
                __result = BindQuality(__instance.GetInventory(), info.Kind) > 0;
            }
        }

        [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.DoCrafting))]
        private static class BindStart
        {
            private static void Prefix(InventoryGui __instance, Player player)
            {
                // Cleared first so a value left from an earlier craft never reaches a plain one.
                _binding = 0;
                if (__instance.m_craftUpgradeItem != null) return; // an upgrade of a combination is not binding, ever
                if (!IsOurs(__instance.m_craftRecipe, out var info) || !info.Bind) return;
                // One at a time, because the quality is read from the parts still in the
                // inventory.
                __instance.m_multiCrafting = false;
                // The level is the better of what the parts allow and the recipe's own quality.
                _binding = System.Math.Max(BindQuality(player.GetInventory(), info.Kind), info.Makes);
            }

            /// <summary>
            /// Runs even when crafting throws, so the quality never carries over to later item
            /// additions.
            /// </summary>
            private static void Finalizer() { _binding = 0; }
        }

        [HarmonyPatch(typeof(Inventory), nameof(Inventory.AddItem),
            new[] { typeof(string), typeof(int), typeof(int), typeof(int),
                    typeof(long), typeof(string), typeof(Vector2i), typeof(bool), typeof(bool), typeof(bool) })]
        private static class BindQualityOut
        {
            private static void Prefix(string name, ref int quality)
            {
                if (_binding <= 0) return;
                // Other items added while _binding is set keep their own quality.
                if (name != Items.PrefabName(TackKind.LightWarHarness) &&
                    name != Items.PrefabName(TackKind.HeavyWarHarness)) return;
                // A binding recipe makes one of these two harnesses at the quality set when
                // crafting started.
                quality = _binding;
            }
        }

        // ==================================================================
        // helpers
        // ==================================================================
        /// <summary>The quality the recipe produces, for a "+"-combination.</summary>
        private static int _binding;

        private static bool IsOurs(Recipe r, out Info info)
        {
            info = null;
            return r != null && Ours.TryGetValue(r, out info);
        }

        // ==================================================================
        // "+"-combination parts
        // ==================================================================
        private static List<int> Qualities(Inventory inv, TackKind part)
        {
            var result = new List<int>();
            var prefab = Items.Prefab(part);
            if (prefab == null || inv == null) return result;
            // Items are matched by their shared name, not by prefab, so any item carrying that
            // name counts.
            var name = prefab.GetComponent<ItemDrop>().m_itemData.m_shared.m_name;
            foreach (var item in inv.GetAllItems())
            {
                if (item.m_shared.m_name == name) result.Add(item.m_quality);
            }
            return result;
        }

        /// <summary>
        /// The quality a "+"-combination may be made at, from the qualities of its parts in the
        /// inventory. Zero when it cannot be crafted.
        /// </summary>
        internal static int BindQuality(Inventory inv, TackKind combo)
        {
            // Needs at least three parts; only the first three are weighed.
            var parts = TackRules.Parts(combo);
            return TackRules.ComboQuality(Qualities(inv, parts[0]), Qualities(inv, parts[1]), Qualities(inv, parts[2]));
        }

        [HarmonyPatch(typeof(Player), nameof(Player.ConsumeResources))]
        private static class BindTakesParts
        {
            // Only a binding recipe with parts is handled here; anything else is left to the game.
            private static bool Prefix(Player __instance, Piece.Requirement[] requirements)
            {
                // Handled only while binding and only when a requirement is a part.
                if (_binding <= 0 || requirements == null || !requirements.Any(r =>
                        r is FixedRequirement f && f.Part != TackKind.None)) return true;
                var inv = __instance.GetInventory();
                foreach (var req in requirements)
                {
                    if (req.m_resItem == null) continue;
                    if (req is FixedRequirement f && f.Part != TackKind.None)
                    {
                        // One item of this part, the one picked for the binding's quality.
                        var name = req.m_resItem.m_itemData.m_shared.m_name;
                        // One item per part, the index PickPart returns; a negative index removes
                        // nothing.
                        var tacks = inv.GetAllItems().Where(i => i.m_shared.m_name == name).ToList();
                        int pick = TackRules.PickPart(tacks.Select(i => i.m_quality).ToList(), _binding);
                        if (pick >= 0) inv.RemoveItem(tacks[pick]);
                        continue;
                    }
                    // Other costs are removed by name; GetAmount returns the fixed amount for
                    // ours.
                    inv.RemoveItem(req.m_resItem.m_itemData.m_shared.m_name, req.GetAmount(1), -1, true);
                }
                // The game's removal is skipped, or the parts would be removed again by name.
                return false;
            }
        }
    }
}
