/*
 * Xunit tests that drive a booted world through text commands and check what tack does on a boar:
 * the messages, the BoarGear state, the values stored on the ZDO, inventories, status effects and
 * renderers. Each test builds its own world with Boot.World and spawns its own animals. Helpers
 * stack on one another: Spawn spawns and optionally tames, Boar wraps it for BoarGear, Look aims,
 * and Use and Press aim before acting, so the item or key goes to the point that was just aimed
 * at. Several tests use goto to stand where the seat or a second boar can be reached.
 */
using System.Linq;
using PigRiding.Core;
using PigRiding.Example;
using PigRiding.Gameplay;
using UnityEngine;
using Xunit;

namespace PigRiding.Tests
{
    /// <summary>Tack on a boar from the start: on, off, what it does, the bags, hover, the model.</summary>
    public class TackTests
    {
        // Points in the boar's own space: the seat, a bag, the neck (barding), the shoulder.
        private const string Seat = " 0 1 -0.04", Bag = " 0.31 0.74 -0.33", Neck = " 0 0.8 0.5", Shoulder = " -0.25 0.55 0.35";
        /// <summary>
        /// The local player; Has reads its inventory and one test reads its hover object.
        /// </summary>
        private static Player Me => Player.m_localPlayer;

        /// <summary>
        /// Defaults to a tame two-star boar, which is big enough to take any tack in these tests.
        /// </summary>
        private static BoarGear Boar(Commands cmd, int stars = 2, bool tame = true) =>
            Spawn(cmd, "Boar", stars, tame).GetComponent<BoarGear>();

        private static Character Spawn(Commands cmd, string prefab, int stars = 2, bool tame = true)
        {
            // The spawn command takes the prefab and star count joined by a space, e.g. "Boar 2".
            var c = Boot.Spawn(cmd, prefab + " " + stars).GetComponent<Character>();
            // Tame runs right after the spawn with no target, so it must not be separated from the
            // spawn by another command.
            if (tame) cmd.Run("tame");
            return c;
        }

        /// <summary>
        /// The point strings start with a space, so Seat yields "look &lt;id&gt; 0 1 -0.04"; an
        /// empty at leaves only the id.
        /// </summary>
        private static string Look(Commands cmd, Component c, string at = "") => cmd.Run("look " + cmd.Id(c.gameObject) + at);

        /// <summary>Gives the piece, aims at the boar, uses it; returns the messages.</summary>
        private static string Use(Commands cmd, Component boar, string item, int quality, string at = Shoulder)
        {
            // Gives one piece of the given quality, so Has can later show whether it was used up
            // or kept.
            cmd.Run($"give {item} 1 {quality}");
            Look(cmd, boar, at);
            return cmd.Run("use " + item);
        }

        /// <summary>Aims at a point in the boar's space and presses a key; returns the messages.</summary>
        private static string Press(Commands cmd, Component boar, string at, string key)
        {
            Look(cmd, boar, at);
            return cmd.Run(key);
        }

        /// <summary>
        /// Matches by drop prefab name, so it stays true while any stack of the item remains.
        /// </summary>
        private static bool Has(string item) => Me.GetInventory().GetAllItems().Any(i => i.m_dropPrefab.name == item);

        /// <summary>
        /// Picks the first loose drop of that kind in the scene and returns null when there is
        /// none, which one test asserts.
        /// </summary>
        private static ItemDrop Dropped(TackKind kind) =>
            Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None).FirstOrDefault(d => Items.KindOf(d.m_itemData) == kind);

        private static float Speed(Character c)
        {
            // Starts from 10 so the result reads directly: 10 means no speed modifier, 8.2 means
            // 18% slower.
            var speed = 10f;
            c.GetSEMan().ApplyStatusEffectSpeedMods(ref speed, Vector3.forward);
            return speed;
        }

        /// <summary>How much health a slash of that size takes through the game's damage pipeline.</summary>
        private static float Takes(Commands cmd, Character c, float slash)
        {
            // Health lost is the difference before and after the hit, so the hit must leave the
            // animal alive.
            var before = c.GetHealth();
            cmd.Run($"hit {cmd.Id(c.gameObject)} {slash} slash");
            return before - c.GetHealth();
        }

        [Fact]
        public void PutTackOn()
        {
            var cmd = Boot.World(out _);
            var boar = Boar(cmd);
            Assert.Contains("[message] Boar now wears the Boar Saddle (quality 3).", Use(cmd, boar, "PigRiding_Saddle", 3));
            Assert.Equal(TackKind.Saddle, boar.Kind);
            Assert.Equal(3, boar.Quality);
            // The crafter name and id from the item are kept on the boar's ZDO; the test player is
            // "Rider" with id 1.
            Assert.Equal("Rider", boar.NView.GetZDO().GetString(Keys.CrafterName, ""));
            Assert.Equal(1L, boar.NView.GetZDO().GetLong(Keys.CrafterId, 0L));
            // The piece leaves the inventory once it is put on.
            Assert.False(Has("PigRiding_Saddle"));
        }

        [Fact]
        public void PutOnIsRefusedAndThePieceKept()
        {
            var cmd = Boot.World(out _);
            var wild = Boar(cmd, tame: false);
            Assert.Contains("Only a tame boar lets you put tack on it.", Use(cmd, wild, "PigRiding_Saddlebags", 1));
            Object.Destroy(wild.gameObject);
            var lox = Spawn(cmd, "Lox");
            Assert.Contains("The Heavy Boar Barding only fits a boar.", Use(cmd, lox, "PigRiding_HeavyBarding", 1));
            Object.Destroy(lox.gameObject);
            var small = Boar(cmd, stars: 0);
            // A zero-star boar is refused for size, and it stays bare.
            Assert.Contains("Boar is too small to carry you. It grows big enough at level 6.", Use(cmd, small, "PigRiding_Saddle", 1));
            Assert.Equal(TackKind.None, small.Kind);
            Object.Destroy(small.gameObject);
            // Tack used on a worn saddle goes to its boar, which already wears something.
            var worn = Boar(cmd);
            Use(cmd, worn, "PigRiding_Saddle", 1);
            // Steps back to where the seat point can be aimed at.
            cmd.Run("goto -2.5 3");
            Assert.Contains("Boar already wears the Boar Saddle (quality 1). Take it off first.",
                Use(cmd, worn, "PigRiding_LightBarding", 2, Seat));
            Assert.Equal(TackKind.Saddle, worn.Kind);
            // Every refused piece must still be in the inventory; the item name is the failure
            // message.
            foreach (var kept in new[] { "PigRiding_Saddlebags", "PigRiding_HeavyBarding", "PigRiding_Saddle", "PigRiding_LightBarding" })
                Assert.True(Has(kept), kept);
        }

        [Fact]
        public void TakeTackOff()
        {
            var cmd = Boot.World(out _);
            var boar = Boar(cmd);
            Use(cmd, boar, "PigRiding_Saddle", 3);
            cmd.Run("goto -2.5 3");
            // Shift+E at the seat takes the saddle off and drops it.
            Assert.Contains("[message] You take the Boar Saddle off.", Press(cmd, boar, Seat, "alt-e"));
            Assert.Equal(TackKind.None, boar.Kind);
            var saddle = Dropped(TackKind.Saddle).m_itemData;
            // The dropped saddle carries back the quality and crafter that the ZDO held.
            Assert.Equal((3, "Rider", 1L), (saddle.m_quality, saddle.m_crafterName, saddle.m_crafterID));

            // A worn part takes it off too.
            cmd.Run("goto 0 0");
            Assert.Contains("now wears", Use(cmd, boar, "PigRiding_HeavyBarding", 2));
            Assert.Contains("[message] You take the Heavy Boar Barding off.", Press(cmd, boar, Neck, "alt-e"));
            Assert.Equal(TackKind.None, boar.Kind);
            Assert.Equal(2, Dropped(TackKind.HeavyBarding).m_itemData.m_quality);
        }

        [Fact]
        public void TakeOffIsRefusedWhileTheBagsAreOpenOrFull()
        {
            var cmd = Boot.World(out _);
            var boar = Boar(cmd);
            Use(cmd, boar, "PigRiding_Saddlebags", 2);
            Press(cmd, boar, Bag, "e");
            // With the bags open, take-off is refused.
            Assert.Contains("[message] Someone has the saddlebags open.", cmd.Run("alt-e"));
            cmd.Run("give Wood 3");
            cmd.Run("put Wood 3");
            // Three wood fill one slot of the six that quality 2 bags hold.
            Assert.StartsWith("Boar – Saddlebags (1/6)\n", cmd.Run("hover"));
            cmd.Run("close");
            Assert.False(InventoryGui.IsVisible());
            // Once closed but not empty, take-off is still refused and nothing is dropped.
            Assert.Contains("[message] Empty the saddlebags first.", cmd.Run("alt-e"));
            Assert.Equal(TackKind.Saddlebags, boar.Kind);
            Assert.Null(Dropped(TackKind.Saddlebags));

            // Emptied with take and shut, they come off.
            cmd.Run("e");
            cmd.Run("take Wood 3");
            Assert.StartsWith("Boar – Saddlebags (0/6)\n", cmd.Run("hover"));
            Assert.True(Has("Wood"));
            cmd.Run("close");
            // Empty and shut, the bags now come off.
            cmd.Run("alt-e");
            Assert.Equal(TackKind.None, boar.Kind);
        }

        [Fact]
        public void ARiddenBoarKeepsItsTackAndItsBagsShut()
        {
            var cmd = Boot.World(out _);
            var boar = Boar(cmd);
            Use(cmd, boar, "PigRiding_LightWarHarness", 5);
            cmd.Run("goto -2.5 3");
            // E at the seat mounts the boar.
            Press(cmd, boar, Seat, "e");
            Assert.True(boar.IsRidden);

            // A rider cannot aim at the boar, so these are what another player's E would call.
            boar.Saddle.Interact(Me, false, true);
            // A short wait lets the refusal message show up in the output.
            Assert.Contains("[message] Someone is riding this boar.", cmd.Run("wait 0.02"));
            boar.GetComponentsInChildren<TackPart>().First(p => p.name == "PigRiding_Bags").Interact(Me, false, false);
            Assert.Contains("[message] Someone is riding this boar.", cmd.Run("wait 0.02"));
            // The bags' own container asks its owner, who refuses under the game's answer.
            boar.Bags.Interact(Me, false, false);
            // The container refuses with the game's own text, and no inventory window opens.
            Assert.Contains("[message] In use", cmd.Run("wait 0.02"));
            Assert.False(InventoryGui.IsVisible());
            Assert.Equal(TackKind.LightWarHarness, boar.Kind);
        }

        [Fact]
        public void WhatTackDoes()
        {
            var cmd = Boot.World(out _);
            var boar = Boar(cmd, 9);
            var c = boar.Character;
            // A nine-star boar starts at 100 health and takes an unmodified speed.
            Assert.Equal(100f, c.GetMaxHealth());
            Use(cmd, boar, "PigRiding_HeavyBarding", 1);
            // Quality 1 heavy barding raises max health by 10% and fills the new health too.
            Assert.Equal(110f, c.GetMaxHealth(), 0.01f);
            Assert.Equal(110f, c.GetHealth(), 0.01f);
            Assert.Equal(8.2f, Speed(c), 0.001f);
            // A 100 slash takes 92 instead of 100 with this barding on.
            Assert.Equal(92f, Takes(cmd, c, 100f), 0.01f);
            Assert.Equal(HitData.DamageModifier.Normal, c.GetDamageModifiers().m_fire);

            Assert.Contains("off", Press(cmd, boar, Neck, "alt-e"));
            Use(cmd, boar, "PigRiding_HeavyBarding", 4);
            // At quality 4 a 40 slash is expected to take 40·40/(4·26), about 15.38.
            Assert.Equal(40f * 40f / (4f * 26f), Takes(cmd, c, 40f), 0.01f);
            Assert.Contains("off", Press(cmd, boar, Neck, "alt-e"));
            Assert.Contains("now wears", Use(cmd, boar, "PigRiding_LightBarding", 7));
            // Quality 7 light barding makes the boar resistant to fire.
            Assert.Equal(HitData.DamageModifier.Resistant, c.GetDamageModifiers().m_fire);

            // Taking the barding off restores max health, speed, the fire modifier and full
            // damage, e.g. a 3 slash takes 3.
            Press(cmd, boar, Neck, "alt-e");
            Assert.Equal(TackKind.None, boar.Kind);
            Assert.Equal(100f, c.GetMaxHealth());
            Assert.Equal(10f, Speed(c));
            Assert.Equal(HitData.DamageModifier.Normal, c.GetDamageModifiers().m_fire);
            Assert.Equal(3f, Takes(cmd, c, 3f), 0.001f);
        }

        [Fact]
        public void SaddlebagsOpenLikeAChestKeepTheirContentsOnTheBoarAndDropWithIt()
        {
            var cmd = Boot.World(out _);
            var boar = Boar(cmd);
            Use(cmd, boar, "PigRiding_Saddlebags", 2);
            // E at the bag point opens the bags like a chest.
            Press(cmd, boar, Bag, "e");
            Assert.True(InventoryGui.IsVisible());
            Assert.Same(boar.Bags, InventoryGui.instance.m_currentContainer);
            var bags = boar.Bags.GetInventory();
            // Quality 2 bags are 3 by 2, the six slots that hover reports.
            Assert.Equal((3, 2), (bags.GetWidth(), bags.GetHeight()));
            cmd.Run("give Wood 5");
            cmd.Run("put Wood 5");
            // Reloading the ZDO's items string into an inventory of the same size shows the wood
            // is stored on the boar itself.
            var stored = new Inventory("", null, 3, 2);
            stored.Load(new ZPackage(boar.NView.GetZDO().GetString(ZDOVars.s_items, "")));
            Assert.Equal(5, stored.CountItems("$item_wood"));
            cmd.Run("close");

            // A war harness at q5 has 12 slots.
            var big = Boar(cmd);
            cmd.Run("goto 3 0");
            Use(cmd, big, "PigRiding_LightWarHarness", 5);
            Press(cmd, big, Bag, "e");
            Assert.Same(big.Bags, InventoryGui.instance.m_currentContainer);
            Assert.Equal(12, big.Bags.GetInventory().GetWidth() * big.Bags.GetInventory().GetHeight());
            cmd.Run("close");

            // A 1000 hit kills the first boar, which drops its bags with their quality and all
            // five wood, counted across stacks.
            Assert.Contains("it died", cmd.Run($"hit {cmd.Id(boar.gameObject)} 1000"));
            Assert.Equal(2, Dropped(TackKind.Saddlebags).m_itemData.m_quality);
            var wood = Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None).Where(d => d.m_itemData.m_shared.m_name == "$item_wood");
            Assert.Equal(5, wood.Sum(d => d.m_itemData.m_stack));
        }

        [Fact]
        public void HoverNamesTheTackAndEachPartSpeaksForItself()
        {
            var cmd = Boot.World(out _);
            var boar = Boar(cmd);
            Use(cmd, boar, "PigRiding_Saddlebags", 2);
            Look(cmd, boar, Shoulder);
            // At the shoulder the hover lands on the Tameable, whose text lists what the boar
            // wears.
            Assert.IsAssignableFrom<Tameable>(Me.GetHoverObject().GetComponent<Tameable>());
            Assert.Contains("\nWears: Boar Saddlebags (quality 2)\n", cmd.Run("hover"));
            Look(cmd, boar, Bag);
            // At the bag point the hover lands on a TackPart, which names its own slot count.
            Assert.NotNull(Me.GetHoverObject().GetComponent<TackPart>());
            Assert.StartsWith("Boar – Saddlebags (0/6)\n", cmd.Run("hover"));

            var war = Boar(cmd);
            cmd.Run("goto 3 0");
            Use(cmd, war, "PigRiding_HeavyWarHarness", 5);
            Look(cmd, war, Neck);
            // The whole hover text on the neck: the boar's own line, what it wears, pet, and
            // take-off.
            Assert.Equal("Boar ( Tame, Hungry )\nWears: Heavy Boar War Harness (quality 5)\n[<color=yellow><b>E</b></color>] Pet\n"
                         + "[<color=yellow><b>LeftShift + E</b></color>] Take off Heavy Boar War Harness", cmd.Run("hover"));
            // Steps to where the seat can be aimed at; the seat's hover offers ride instead of
            // pet.
            cmd.Run("goto 0.5 3");
            Look(cmd, war, Seat);
            Assert.Equal("Boar – Heavy Boar War Harness (quality 5)\n[<color=yellow><b>E</b></color>] Ride\n"
                         + "[<color=yellow><b>LeftShift + E</b></color>] Take off Heavy Boar War Harness", cmd.Run("hover"));
        }

        [Fact]
        public void TheModelIsBuiltOnTheBodyAndGoesWithTheTack()
        {
            var cmd = Boot.World(out _);
            var boar = Boar(cmd);
            // The boar's own body renderer; everything else found later was added by the tack.
            var body = boar.Rig.Body;
            var lod = boar.GetComponentInChildren<LODGroup>();
            Use(cmd, boar, "PigRiding_HeavyWarHarness", 5);

            var added = boar.GetComponentsInChildren<Renderer>().Where(r => r != body).ToList();
            var rigid = added.OfType<MeshRenderer>().ToList();
            var shells = added.OfType<SkinnedMeshRenderer>().ToList();
            Assert.NotEmpty(rigid);
            Assert.NotEmpty(shells);
            // Rigid meshes under frames that hang from the body's bones.
            Assert.All(rigid, r => Assert.Contains(r.transform.parent.parent, body.bones));
            Assert.All(rigid, r => Assert.True(r.GetComponent<MeshFilter>().sharedMesh.vertexCount > 0));
            // Draped shells skinned to the body's own bones, placed like it.
            Assert.All(shells, s => Assert.Equal(body.bones, s.bones));
            Assert.All(shells, s => Assert.Equal(s.sharedMesh.vertexCount, s.sharedMesh.boneWeights.Length));
            Assert.All(shells, s => Assert.Same(body.transform.parent, s.transform.parent));
            // Every LOD level lists all the added renderers.
            Assert.All(lod.GetLODs(), l => Assert.Subset(l.renderers.ToHashSet(), added.Cast<Renderer>().ToHashSet()));

            Press(cmd, boar, Neck, "alt-e");
            Assert.Equal(TackKind.None, boar.Kind);
            // After take-off only the body renderer remains.
            Assert.Equal(new Renderer[] { body }, boar.GetComponentsInChildren<Renderer>());

            // Each kind's item shows its own model.
            foreach (var kind in Items.Kinds)
                Assert.Contains(Items.Prefab(kind).GetComponentsInChildren<MeshFilter>(true), f => f.sharedMesh != null && f.sharedMesh.vertexCount > 0);
        }
    }
}
