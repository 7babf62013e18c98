/*
 * Checks how the plug-in starts: it boots a world and reads back the config, translations, items,
 * recipes, added components and Harmony patches. It also runs the example program on scripted
 * console text and starts the self-test as a separate process that writes a report file. Several
 * tests swap console input or output, or an environment variable, and restore them in finally,
 * because these are process-wide and would leak into later tests.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using HarmonyLib;
using PigRiding.Core;
using PigRiding.Example;
using PigRiding.Gameplay;
using UnityEngine;
using Xunit;

namespace PigRiding.Tests
{
    /// <summary>The plug-in's start in the stand-in game, its settings, and its self-test's start.</summary>
    public class StartTests
    {
        /// <summary>
        /// True if any patched method lists the owner among its patch owners; used to see patches
        /// appear at start and vanish when the plug-in object is destroyed.
        /// </summary>
        private static bool OwnsPatches(string owner) =>
            Harmony.GetAllPatchedMethods().Any(m => Harmony.GetPatchInfo(m).Owners.Contains(owner));

        [Fact]
        public void PluginStartRegistersItemsRecipesTranslationsAndPatches()
        {
            var cmd = Boot.World(out var world);
            var cfg = File.ReadAllText(world.ConfigPath);
            // Every config section header must be written to the file on first start.
            foreach (var section in new[] { "1 - General", "2 - Growing", "3 - Boarborn", "4 - Riding", "5 - Strength", "6 - Stations", "7 - Recipes", "9 - Client" })
                Assert.Contains("[" + section + "]", cfg);

            Assert.Equal("Boar Saddle", Localization.instance.Localize("$pr_saddle"));
            // Switching language changes what the same token localizes to.
            cmd.Run("lang German");
            Assert.Equal("Ebersattel", Localization.instance.Localize("$pr_saddle"));

            foreach (var kind in Items.Kinds)
            {
                Assert.NotNull(ObjectDB.instance.GetItemPrefab(Items.PrefabName(kind)));
                // Every kind has an icon for each quality from 1 through 7.
                for (var q = 1; q <= 7; q++) Assert.NotNull(Items.Icon(kind, q));
            }
            // Recipes are counted by the tack kind of what they make, so recipes for other items
            // are left out; exactly 34 must be registered.
            Assert.Equal(34, ObjectDB.instance.m_recipes.Count(r => Items.KindOf(r.m_item.m_itemData) != TackKind.None));

            var boar = Boot.Spawn(cmd, "Boar");
            Assert.NotNull(boar.GetComponent<BoarGear>());
            Assert.NotNull(boar.GetComponent<BoarGrowth>());
            // A lox gets neither component; only boars gain them.
            var lox = Boot.Spawn(cmd, "Lox");
            Assert.Null(lox.GetComponent<BoarGear>());
            Assert.Null(lox.GetComponent<BoarGrowth>());

            Assert.True(OwnsPatches(PigRidingPlugin.PluginGuid));
            // Destroying the plug-in object removes its own patches, while Jotunn's patches stay.
            UnityEngine.Object.Destroy(world.Plugin);
            world.Frames(1);
            Assert.False(OwnsPatches(PigRidingPlugin.PluginGuid));
            Assert.True(OwnsPatches(Jotunn.Main.ModGuid));
        }

        [Fact]
        public void ANoGraphicsStartRegistersItemsWithoutModelsOrIconsAndStillGivesThem()
        {
            var shown = new StringWriter();
            // Console in and out are saved so finally can restore them even if Main throws.
            var (input, output) = (System.Console.In, System.Console.Out);
            // Scripted input: one give for each tack item, then inv to list the inventory, then
            // quit to end the program.
            System.Console.SetIn(new StringReader(string.Join("\n", Items.Kinds.Select(k => "give " + Items.PrefabName(k))) + "\ninv\nquit\n"));
            System.Console.SetOut(shown);
            try { Program.Main(new[] { Boot.NewFolder(), "-nographics" }); }
            finally
            {
                System.Console.SetIn(input);
                System.Console.SetOut(output);
            }
            foreach (var kind in Items.Kinds)
            {
                var prefab = ObjectDB.instance.GetItemPrefab(Items.PrefabName(kind));
                Assert.NotNull(prefab);
                // No mesh filter anywhere under the prefab, inactive children included.
                Assert.Empty(prefab.GetComponentsInChildren<MeshFilter>(true));
                Assert.Null(Items.Icon(kind, 1));
                // The inv listing shows each item with its prefab name and a count of 1.
                Assert.Contains($"({Items.PrefabName(kind)}) x1", shown.ToString());
            }
        }

        [Fact]
        public void AWrongKeyOrABlowAtWhatIsNoCreatureIsAnsweredAndTheStartGoesOn()
        {
            var cmd = Boot.World(out _);
            // A bad key name is answered with text starting with "? ", and the run goes on.
            Assert.StartsWith("? ", cmd.Run("key NotAKey"));
            // station prints the new piece's id first, so the first word is taken.
            var bench = cmd.Run("station piece_workbench").Split(' ')[0];
            Assert.StartsWith("? not a creature: " + bench, cmd.Run($"hit {bench} 5"));
            Assert.StartsWith("? not a creature: " + bench, cmd.Run("status " + bench));
        }

        [Fact]
        public void OldDefaultsMoveToTheNewOnesAndChosenValuesStay()
        {
            var folder = Boot.NewFolder();
            var dir = Path.Combine(folder, "BepInEx", "config");
            Directory.CreateDirectory(dir);
            // RideMinSize 1.2 and PlainMaxSize 1.5 must move to 1.15 and 1.3, while
            // BoarbornMaxSize 3 is kept, both in its entry and in the growth settings.
            File.WriteAllText(Path.Combine(dir, PigRidingPlugin.PluginGuid + ".cfg"),
                "[1 - General]\nRideMinSize = 1.2\n\n[2 - Growing]\nPlainMaxSize = 1.5\nBoarbornMaxSize = 3\n");
            var cmd = Boot.World(out _, folder);
            Assert.Equal(1.15f, Cfg.RideMinSize.Value);
            Assert.Equal(1.3f, Cfg.PlainMaxSize.Value);
            Assert.Equal(3f, Cfg.BornMaxSize.Value);
            Assert.Equal(3f, Cfg.Grow.BornMaxSize);

            cmd.Run("set 5_-_Strength ArmorScale 2");
            Assert.Equal(2f, Cfg.Current.ArmorScale);
            // With ArmorScale at 2, heavy barding at quality 1 gives armor 16.
            Assert.Equal(16f, TackRules.For(TackKind.HeavyBarding, 1, Cfg.Current).Armor);
        }

        [Fact]
        public void SelfTestNeedsASaveFolder()
        {
            var log = new StringWriter();
            var console = System.Console.Out;
            System.Console.SetOut(log);
            // This variable turns the self-test on; without -savedir the start must log a refusal
            // and create no SelfTest object.
            Environment.SetEnvironmentVariable("PIGRIDING_SELFTEST", Boot.NewFolder());
            try
            {
                Boot.World(out _);
            }
            finally
            {
                // Cleared in finally so later boots in the same process do not start the
                // self-test.
                Environment.SetEnvironmentVariable("PIGRIDING_SELFTEST", null);
                System.Console.SetOut(console);
            }
            Assert.Contains("Self test needs -savedir", log.ToString());
            Assert.Empty(UnityEngine.Object.FindObjectsByType<Dev.SelfTest>(FindObjectsSortMode.None));
        }

        /// <summary>Starts the example with the self-test and the given scene flags; returns its report.</summary>
        private static string SelfTestReport(params string[] flags)
        {
            var folder = Boot.NewFolder();
            var report = Path.Combine(folder, "out");
            // Runs the example as a separate dotnet process with its own folder and save folder,
            // so its process-wide state stays apart from the test runner's.
            var start = new ProcessStartInfo("dotnet")
            {
                ArgumentList = { Path.Combine(AppContext.BaseDirectory, "Example.dll"), folder, "-savedir", Path.Combine(folder, "save") },
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
            };
            start.Environment["PIGRIDING_SELFTEST"] = report;
            // Each flag becomes an environment variable set to 1, naming a scene to play.
            foreach (var flag in flags) start.Environment["PIGRIDING_SELFTEST_" + flag] = "1";
            using var game = Process.Start(start);
            // Reading output to the end keeps the child from stalling on a full pipe; it must then
            // exit within 60 s.
            game.StandardOutput.ReadToEnd();
            Assert.True(game.WaitForExit(60000));
            // Trailing whitespace is trimmed so EndsWith and the $-anchored pattern match against
            // the last line.
            return File.ReadAllText(Path.Combine(report, "report.txt")).TrimEnd();
        }

        [Fact]
        public void SelfTestWritesItsReportAndQuits()
        {
            Assert.EndsWith("RESULT pass 0 fail 0", SelfTestReport());
        }

        [Fact]
        public void SelfTestScenesPlayInTheStandInWorld()
        {
            // GROW's shared setup needs the main scene's EnvMan; what it left undone failed the feeding checks.
            // RIDE compares the charge's gore with the plain one, which it once read from the charge's own hits.
            var report = SelfTestReport("WORLD", "GROW", "RIDE");
            Assert.DoesNotContain("Exception", report);
            // At least one pass and no fails: the count must start with 1 to 9, so "pass 0" does
            // not match.
            Assert.Matches(@"RESULT pass [1-9]\d* fail 0$", report);
        }
    }
}
