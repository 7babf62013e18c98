/*
 * Drives the mod through the example world's text commands. Items are given, a station is opened,
 * its recipe listing is read and entries are crafted by their number, then the inventory is
 * checked for qualities and counts. The helpers strip each listing line's number and run "craft"
 * with it, so crafting and upgrading go through the same path. Tests cover making and upgrading a
 * saddle, binding war harnesses from part items, and rebuilding recipes when settings change or
 * arrive from the server. They also cover tooltips and per-quality icons.
 */
using System.IO;
using System.Linq;
using Jotunn.Managers;
using PigRiding.Core;
using PigRiding.Example;
using UnityEngine;
using Xunit;

namespace PigRiding.Tests
{
    /// <summary>Crafting and upgrading tack at the stations the settings name, binding war harnesses, tooltips.</summary>
    public class CraftingTests
    {
        /// <summary>
        /// The local player's inventory, read again on every call.
        /// </summary>
        private static Inventory Inv => Player.m_localPlayer.GetInventory();

        /// <summary>
        /// Qualities of every stack with the named drop prefab, sorted ascending, so asserts
        /// compare against a fixed array whatever the slot order; items without a drop prefab are
        /// skipped.
        /// </summary>
        private static int[] Qualities(string prefab) =>
            Inv.GetAllItems().Where(i => i.m_dropPrefab != null && i.m_dropPrefab.name == prefab)
                .Select(i => i.m_quality).OrderBy(q => q).ToArray();

        /// <summary>
        /// Total stack size of the named prefab across all slots.
        /// </summary>
        private static int Count(string prefab) =>
            Inv.GetAllItems().Where(i => i.m_dropPrefab != null && i.m_dropPrefab.name == prefab).Sum(i => i.m_stack);

        /// <summary>
        /// Each "name:amount[:quality]" entry becomes "give name amount [quality]"; any answer
        /// other than an empty string fails the test at once.
        /// </summary>
        private static void Give(Commands cmd, string items)
        {
            foreach (var part in items.Split(','))
                Assert.Equal("", cmd.Run("give " + part.Replace(':', ' ')));
        }

        /// <summary>The entry lines of the open station that start with <paramref name="what"/>, without their numbers.</summary>
        private static string[] Entries(Commands cmd, string what) =>
            cmd.Run("recipes").Split('\n').Select(l => l.Substring(l.IndexOf(' ') + 1)).Where(l => l.StartsWith(what)).ToArray();

        /// <summary>Crafts the open station's entry that starts with <paramref name="what"/>.</summary>
        private static string Craft(Commands cmd, string what)
        {
            // A listing line is the entry number, a space, then the entry text; First throws when
            // no entry starts with the text, and the number before the space is what "craft"
            // takes.
            var line = cmd.Run("recipes").Split('\n').First(l => l.Substring(l.IndexOf(' ') + 1).StartsWith(what));
            return cmd.Run("craft " + line.Split(' ')[0]);
        }

        /// <summary>
        /// Recipes are named per kind and quality; Single fails if one is missing or registered
        /// twice.
        /// </summary>
        private static Recipe RecipeFor(TackKind kind, int quality) =>
            ObjectDB.instance.m_recipes.Single(r => r.name == $"Recipe_PigRiding_{kind}_Q{quality}");

        /// <summary>
        /// Captures Console output while act runs, which is where the mod's warnings are read;
        /// finally puts the old writer back even if act throws.
        /// </summary>
        private static string Logged(System.Action act)
        {
            var log = new StringWriter();
            var console = System.Console.Out;
            System.Console.SetOut(log);
            try { act(); }
            finally { System.Console.SetOut(console); }
            return log.ToString();
        }

        [Fact]
        public void SaddleIsCraftedAtTheWorkbenchAndUpgradedOneQualityAtATimeAtTheForge()
        {
            var cmd = Boot.World(out _);
            // Amounts are chosen so the counts left over show exactly what each step took.
            Give(cmd, "DeerHide:10,LeatherScraps:30,Wood:10,Resin:5,TrollHide:5,Bronze:5,Iron:5");
            Assert.StartsWith("1 Workbench", cmd.Run("station piece_workbench"));
            Assert.Contains("craft Boar Saddle q1: DeerHide:4, LeatherScraps:6, Wood:4, Resin:2", Entries(cmd, "craft Boar Saddle q"));
            // A number past the list is answered like any other mistake, and the start goes on.
            Assert.EndsWith(Commands.Help, cmd.Run("craft 99"));
            // Crafting at q1 costs 4 DeerHide, 6 LeatherScraps, 4 Wood and 2 Resin, leaving 10 - 4
            // = 6, 30 - 6 = 24, 10 - 4 = 6 and 5 - 2 = 3.
            Assert.Contains("[message] Crafted Boar Saddle", Craft(cmd, "craft Boar Saddle q"));
            Assert.Equal(new[] { 1 }, Qualities("PigRiding_Saddle"));
            Assert.Equal(new[] { 6, 24, 6, 3 }, new[] { Count("DeerHide"), Count("LeatherScraps"), Count("Wood"), Count("Resin") });

            // At the forge only the step to the next quality is listed for the saddle held.
            cmd.Run("station forge");
            Assert.Equal(new[] { "upgrade Boar Saddle q2: TrollHide:3, Bronze:2, LeatherScraps:4" }, Entries(cmd, "upgrade Boar Saddle"));
            Craft(cmd, "upgrade Boar Saddle q2");
            Assert.Equal(new[] { 2 }, Qualities("PigRiding_Saddle"));
            // The upgrade to q2 costs what its setting says, as crafting did; so does q3 (not twice as much).
            Assert.Equal(new[] { 2, 3, 20 }, new[] { Count("TrollHide"), Count("Bronze"), Count("LeatherScraps") });
            Assert.Equal(new[] { "upgrade Boar Saddle q3: Iron:4, DeerHide:4, LeatherScraps:6" }, Entries(cmd, "upgrade Boar Saddle"));
            // q4 needs the forge at level 3, which this one (with both extensions) has.
            cmd.Run("give PigRiding_Saddle 1 3");
            // With saddles at q2 and q3 held, there is one upgrade entry for each, and the q3 one
            // leads to q4.
            Assert.Equal(2, Entries(cmd, "upgrade Boar Saddle").Length);
            Assert.Contains(Entries(cmd, "upgrade Boar Saddle"), e => e.StartsWith("upgrade Boar Saddle q4"));

            // Every kind's quality is made at the station and level its "6 - Stations" setting names.
            for (var q = 1; q <= 7; q++)
            {
                // Cfg.Stations is indexed from 0 for quality 1, and each value is "prefab:level".
                var (prefab, level) = RecipeText.Station(Cfg.Stations[q - 1].Value);
                var station = PrefabManager.Instance.GetPrefab(prefab).GetComponent<CraftingStation>();
                // War harnesses are checked only from q5, the lowest quality a binding yields.
                foreach (var kind in Items.Kinds.Where(k => q >= 5 || !TackRules.IsCombo(k)))
                {
                    Assert.Equal(station.m_name, RecipeFor(kind, q).m_craftingStation.m_name);
                    // The level is read for the recipe's own quality, so a recipe set up for the
                    // wrong quality fails here.
                    Assert.Equal(level, RecipeFor(kind, q).GetRequiredStationLevel(q));
                }
            }
        }

        [Fact]
        public void WarHarnessIsBoundFromTheCheapestPartsThatReachItsQualityAndUpgradedAtTheBlackForge()
        {
            var cmd = Boot.World(out _);
            // Saddles q6 and q5, light bardings q6 and q3, and saddlebags q4 and q5, plus the
            // binding and upgrade materials.
            Give(cmd, "PigRiding_Saddle:1:6,PigRiding_Saddle:1:5,PigRiding_LightBarding:1:6,PigRiding_LightBarding:1:3,"
                      + "PigRiding_Saddlebags:1:4,PigRiding_Saddlebags:1:5,LinenThread:20,LoxPelt:4,BlackMetal:8,Carapace:8,ScaleHide:4,JuteBlue:4");
            cmd.Run("station piece_artisanstation");
            // Every group reaches 5 (best saddle 6, barding 6, bags 5), so the harness is q5, and
            // the cheapest parts reaching 5 are used: saddle q5, barding q6 and bags q5.
            Assert.Contains("[message] Crafted Light Boar War Harness", Craft(cmd, "craft Light Boar War Harness"));
            Assert.Equal(new[] { 5 }, Qualities("PigRiding_LightWarHarness"));
            Assert.Equal(new[] { 6 }, Qualities("PigRiding_Saddle"));
            Assert.Equal(new[] { 3 }, Qualities("PigRiding_LightBarding"));
            Assert.Equal(new[] { 4 }, Qualities("PigRiding_Saddlebags"));
            // The binding costs 10 LinenThread, 2 LoxPelt and 4 BlackMetal: 20 - 10, 4 - 2 and 8 -
            // 4.
            Assert.Equal(new[] { 10, 2, 4 }, new[] { Count("LinenThread"), Count("LoxPelt"), Count("BlackMetal") });

            cmd.Run("station blackforge");
            // The q6 upgrade of the harness is offered at the black forge and costs only its own
            // materials.
            Assert.Equal(new[] { "upgrade Light Boar War Harness q6: Carapace:8, ScaleHide:4, JuteBlue:4" }, Entries(cmd, "upgrade Light Boar War Harness"));
            Assert.Contains("[message] Upgraded Light Boar War Harness", Craft(cmd, "upgrade Light Boar War Harness"));
            Assert.Equal(new[] { 6 }, Qualities("PigRiding_LightWarHarness"));
            // An upgrade binds nothing: the parts left stay.
            Assert.Equal(new[] { 6 }, Qualities("PigRiding_Saddle"));
            Assert.Equal(new[] { 4 }, Qualities("PigRiding_Saddlebags"));
        }

        [Fact]
        public void BindingIsRefusedUnderQualityFiveAndMakesOneHarnessEvenWithMultiCrafting()
        {
            var cmd = Boot.World(out _);
            // The saddlebags are only q4, so the parts reach min(7, 5, 4) = 4 and the entry is
            // listed as missing.
            Give(cmd, "PigRiding_Saddle:1:7,PigRiding_HeavyBarding:1:5,PigRiding_Saddlebags:1:4,LinenThread:20,LoxPelt:4,BlackMetal:8");
            cmd.Run("station piece_artisanstation");
            Assert.Equal(new[] { "craft Heavy Boar War Harness q1 (missing): PigRiding_Saddle:1, PigRiding_HeavyBarding:1, PigRiding_Saddlebags:1, LinenThread:10, LoxPelt:2, BlackMetal:4" },
                Entries(cmd, "craft Heavy Boar War Harness"));
            // Crafting anyway makes no harness and takes no materials; all 20 LinenThread stay.
            Craft(cmd, "craft Heavy Boar War Harness");
            Assert.Empty(Qualities("PigRiding_HeavyWarHarness"));
            Assert.Equal(20, Count("LinenThread"));

            // Two full sets at q5, and the window asks for two: one harness, at q5, from one set.
            Give(cmd, "PigRiding_Saddle:1:5,PigRiding_HeavyBarding:1:5,PigRiding_Saddlebags:1:5,PigRiding_Saddlebags:1:5");
            var gui = InventoryGui.instance;
            gui.m_multiCrafting = true;
            gui.m_multiCraftAmount = 2;
            Craft(cmd, "craft Heavy Boar War Harness");
            // Held now are saddles q7 and q5, bardings q5 and q5, and bags q4, q5 and q5. The
            // quality is min(7, 5, 5) = 5, and the q5 saddle, one q5 barding and one q5 bag are
            // used, leaving the rest. LinenThread falls by one set's cost, 20 - 10 = 10.
            Assert.Equal(new[] { 5 }, Qualities("PigRiding_HeavyWarHarness"));
            Assert.Equal(new[] { 7 }, Qualities("PigRiding_Saddle"));
            Assert.Equal(new[] { 5 }, Qualities("PigRiding_HeavyBarding"));
            Assert.Equal(new[] { 4, 5 }, Qualities("PigRiding_Saddlebags"));
            Assert.Equal(10, Count("LinenThread"));
            // Another item added afterwards keeps its own quality.
            cmd.Run("give PigRiding_HeavyWarHarness 1 7");
            Assert.Equal(new[] { 5, 7 }, Qualities("PigRiding_HeavyWarHarness"));
        }

        [Fact]
        public void ChangedCostsAndStationsRebuildTheRecipesAndUnknownNamesFallBack()
        {
            var cmd = Boot.World(out _);
            cmd.Run("station piece_workbench");
            // Section names take underscores for spaces; the new cost shows at once, and the entry
            // is marked missing because the inventory is empty.
            cmd.Run("set 7_-_Recipes SaddleQ1 Wood:1,Resin:3");
            Assert.Equal(new[] { "craft Boar Saddle q1 (missing): Wood:1, Resin:3" }, Entries(cmd, "craft Boar Saddle q"));

            // A cost naming an unknown item logs a warning that names it, and the entry goes back
            // to the default cost instead of keeping Wood:1 alone.
            var log = Logged(() => cmd.Run("set 7_-_Recipes SaddleQ1 Wood:1,Unobtainium:3"));
            Assert.Contains("[Warning", log);
            Assert.Contains("Unobtainium", log);
            Assert.Equal(new[] { "craft Boar Saddle q1 (missing): DeerHide:4, LeatherScraps:6, Wood:4, Resin:2" }, Entries(cmd, "craft Boar Saddle q"));

            // Moving quality 1 to the forge takes the entry off the open workbench's list, and it
            // appears at the forge.
            cmd.Run("set 6_-_Stations Quality1 forge:1");
            Assert.Empty(Entries(cmd, "craft Boar Saddle q"));
            cmd.Run("station forge");
            Assert.Single(Entries(cmd, "craft Boar Saddle q"));
            // A level the station does not reach hides its entries.
            cmd.Run("set 6_-_Stations Quality1 forge:4");
            Assert.Empty(Entries(cmd, "craft Boar Saddle q"));

            // An unknown station is reported, and the q1 recipe stays at the workbench with a
            // minimum level of 2.
            log = Logged(() => cmd.Run("set 6_-_Stations Quality1 nowhere:1"));
            Assert.Contains("No crafting station 'nowhere' for quality 1", log);
            Assert.Equal("$piece_workbench", RecipeFor(TackKind.Saddle, 1).m_craftingStation.m_name);
            Assert.Equal(2, RecipeFor(TackKind.Saddle, 1).m_minStationLevel);

            // The server's settings arriving rebuild the recipes from them.
            var recipe = RecipeFor(TackKind.Saddlebags, 3);
            // The recipe is emptied by hand, so only the rebuild raised by the synchronisation
            // event can restore its station and its costs, read here at quality 3.
            recipe.m_resources = new Piece.Requirement[0];
            recipe.m_craftingStation = null;
            SynchronizationManager.RaiseConfigurationSynchronized(true);
            Assert.Equal("$piece_forge", recipe.m_craftingStation.m_name);
            Assert.Equal("Iron:2, TrollHide:3, LeatherScraps:6",
                string.Join(", ", recipe.m_resources.Select(r => $"{r.m_resItem.name}:{r.GetAmount(3)}")));
            // After the rebuild, the mod's recipes still number 34.
            Assert.Equal(34, ObjectDB.instance.m_recipes.Count(r => r.name.StartsWith("Recipe_PigRiding_")));
        }

        [Fact]
        public void TooltipListsWhatTheTackDoesAndWhereItsNextQualityIsMade()
        {
            var cmd = Boot.World(out _);
            // A q1 saddle and a q7 heavy harness, plus Wood as an item that is not tack.
            Give(cmd, "PigRiding_Saddle:1:1,PigRiding_HeavyWarHarness:1:7,Wood:1");
            var saddle = cmd.Run("tooltip PigRiding_Saddle");
            Assert.Contains("Lets you ride the boar", saddle);
            Assert.Contains("Mount stamina: <color=orange>100</color>", saddle);
            Assert.Contains("Only a boar big enough to carry you can be ridden", saddle);
            // The saddle's next quality, q2, is made at the forge, which the tooltip names with
            // its biome.
            Assert.Contains("Next quality at: Forge (Black Forest)", saddle);
            Assert.DoesNotContain("armour", saddle);

            var harness = cmd.Run("tooltip PigRiding_HeavyWarHarness");
            // At q7 the heavy harness shows 220 stamina, 50 armour, +55 % health, -18 % speed,
            // fire resistance and 20 bag slots; q7 is the top, so no next quality is named.
            foreach (var line in new[] { "Lets you ride the boar", "Mount stamina: <color=orange>220</color>", "Boar armour: <color=orange>50</color>",
                         "Boar health: <color=orange>+55 %</color>", "Boar speed: <color=orange>-18 %</color>", "Resistant to fire",
                         "Saddlebags: <color=orange>20</color> slots", "Bound from a saddle, a Heavy Boar Barding and saddlebags of quality 5 or better" })
                Assert.Contains(line, harness);
            Assert.DoesNotContain("Next quality", harness);
            Assert.DoesNotContain("ride", cmd.Run("tooltip Wood"));

            // With RideMinSize 0 the size warning is left out.
            cmd.Run("set 1_-_General RideMinSize 0");
            Assert.DoesNotContain("Only a boar big enough", cmd.Run("tooltip PigRiding_Saddle"));

            // Each quality shows its own icon.
            var item = Inv.GetAllItems().First(i => i.m_dropPrefab.name == "PigRiding_Saddle");
            // Changes the item's quality in place to read each icon, so the item ends at q7;
            // icons[2] is quality 3.
            var icons = Enumerable.Range(1, 7).Select(q => { item.m_quality = q; return item.GetIcon(); }).ToArray();
            Assert.Equal(7, icons.Distinct().Count());
            Assert.Equal(Items.Icon(TackKind.Saddle, 3), icons[2]);
        }
    }
}
