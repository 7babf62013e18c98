/*
 * Plays boars through the example world's commands and frames to check growth from end to end. It
 * covers experience from kills and walking, and levels that change size, health and damage. It
 * also covers the Jofurr roll and its look, feeding against appetite, sleeping after a fall, and
 * litters carrying the blood. A boar's state is read from its BoarGrowth component, while commands
 * such as hit, status, hover and wait return what the player would see. Start sets the Jofurr
 * chance before anything spawns, because each boar is rolled only once, so a later change reaches
 * only boars spawned after it.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using PigRiding.Core;
using PigRiding.Example;
using PigRiding.Gameplay;
using UnityEngine;
using Xunit;

namespace PigRiding.Tests
{
    /// <summary>Growing boars: experience and levels, size and strength, feeding, the Jofurr, sleep, piglets.</summary>
    public class GrowthTests
    {
        /// <summary>
        /// The chance is written with the invariant culture so the setting gets a point, never a
        /// locale's comma.
        /// </summary>
        private static Commands Start(out StandInWorld world, float bornChance)
        {
            var cmd = Boot.World(out world);
            cmd.Run("set 3_-_Boarborn BoarbornChance " + bornChance.ToString(CultureInfo.InvariantCulture));
            return cmd;
        }

        /// <summary>
        /// Boot.Spawn takes the line without "spawn "; the id is what hit, status and a hit's "by"
        /// refer to.
        /// </summary>
        private static BoarGrowth Spawn(Commands cmd, string line, out int id)
        {
            var go = Boot.Spawn(cmd, line.Substring("spawn ".Length));
            id = cmd.Id(go);
            return go.GetComponent<BoarGrowth>();
        }

        private static BoarGrowth Spawn(Commands cmd, string line) => Spawn(cmd, line, out _);

        // Experience straight into the boar's data, as the self-test's TameBoar does.
        private static void Grown(StandInWorld world, BoarGrowth g, int level)
        {
            // The frame must pass before level, size or health are read back.
            g.NView.GetZDO().Set(Keys.Xp, GrowRules.XpFor(level));
            world.Frames(1);
        }

        /// <summary>
        /// Every object of the type found in the scene; used to tell new piglets and drops from the
        /// ones already there.
        /// </summary>
        private static List<T> All<T>() where T : Object => Object.FindObjectsByType<T>(FindObjectsSortMode.None).ToList();

        private static string Kill(Commands cmd, int by)
        {
            // A fresh boar takes a 500 blunt hit credited to the boar with id by, which kills it
            // and counts as that boar's kill.
            Spawn(cmd, "spawn Boar", out var prey);
            return cmd.Run($"hit {prey} 500 blunt by {by}");
        }

        [Fact]
        public void WalkingBesideThePlayerAndKillingBlowsRaiseTheLevel()
        {
            var cmd = Start(out _, 0f);
            var g = Spawn(cmd, "spawn Boar");
            cmd.Run("tame");
            cmd.Run("look 1");
            var hover = cmd.Run("hover");
            Assert.Contains("Level 1 · 0/50 XP", hover);
            Assert.Contains("Too small to carry you yet", hover);

            // A kill pays 15 experience, times XpScale (at most 20): 15 + 300 + 300 + 135 = 750 is level 6.
            Assert.StartsWith("it died", Kill(cmd, 1));
            // At XpScale 1 the first kill pays 15, short of the 50 for level 2.
            Assert.Equal(15f, g.Xp);
            Assert.Equal(1, g.Level);
            cmd.Run("set 2_-_Growing XpScale 20");
            Assert.Contains("[message] Boar has grown: level 4.", Kill(cmd, 1));
            // A never-hurt boar stays at full health as its maximum grows.
            Assert.Contains("health 22/22", cmd.Run("status 1"));
            // 315 + 300 = 615, then XpScale 9 pays 135, reaching 750: level 6 and the riding size,
            // hence the message.
            Kill(cmd, 1);
            cmd.Run("set 2_-_Growing XpScale 9");
            Assert.Contains("[message] Boar is big enough to carry you now.", Kill(cmd, 1));
            Assert.Equal(750f, g.Xp);
            Assert.Equal(6, g.Level);

            // 2 experience each 25 m walked beside the player.
            cmd.Run("set 2_-_Growing XpScale 1");
            // "e" makes the boar follow; 15 s forward covers 50 to 75 m, two whole 25 m strides,
            // so 750 + 4 = 754, and the hover shows 1050 for the next level.
            Assert.Contains("Boar follows", cmd.Run("e"));
            var from = g.transform.position;
            cmd.Run("move forward");
            cmd.Run("wait 15");
            cmd.Run("move none");
            cmd.Run("wait 2");
            Assert.InRange(Utils.DistanceXZ(g.transform.position, from), 50f, 75f);
            Assert.Equal(754f, g.Xp);
            hover = g.Tameable.GetHoverText();
            Assert.Contains("Level 6 · 754/1050 XP", hover);
            Assert.DoesNotContain("Too small", hover);

            cmd.Run("set 2_-_Growing XpScale 20");
            // Five more kills at 300 each reach level 10, where the hover shows no next threshold.
            for (var i = 0; i < 4; i++) Kill(cmd, 1);
            Assert.Contains("[message] Boar has grown: level 10.", Kill(cmd, 1));
            Assert.Contains("Level 10 · fully grown", g.Tameable.GetHoverText());
        }

        [Fact]
        public void ExperienceCountsOnlyForATameGrowingBoarAndNewsOnlyNearby()
        {
            var cmd = Start(out var world, 0f);
            // A wild boar's kill pays nothing; once tame, neither does a tame victim.
            var hunter = Spawn(cmd, "spawn Boar", out var h);
            // The kill made while the hunter is still wild pays nothing.
            Kill(cmd, h);
            Assert.Equal(0f, hunter.Xp);
            cmd.Run("tame");
            Spawn(cmd, "spawn Boar", out var victim);
            cmd.Run("tame");
            cmd.Run($"hit {victim} 500 blunt by {h}");
            Assert.Equal(0f, hunter.Xp);

            // Moved along while not following, and a jump of more than 15 m while following: no metres.
            var tame = Spawn(cmd, "spawn Boar", out var t);
            cmd.Run("tame");
            var at = tame.transform.position;
            // Six 10 m steps, two frames apart, made while the boar is not following add no
            // metres.
            for (var i = 1; i <= 6; i++)
            {
                tame.transform.position = at + Vector3.right * 10f * i;
                world.Frames(2);
            }
            tame.AI.SetFollowTarget(StandInWorld.Player.gameObject);
            // A 100 m jump while following is more than 15 m at once, so it is not counted; Walked
            // stays under 1 m.
            tame.transform.position = at + Vector3.right * 100f;
            world.Frames(2);
            Assert.InRange(tame.NView.GetZDO().GetFloat(Keys.Walked), 0f, 1f);
            Assert.Equal(0f, tame.Xp);

            // A level-up far from the player tells nobody.
            cmd.Run("set 2_-_Growing XpScale 10");
            // At XpScale 10 a kill pays 150; the player is sent 200 away first, so the level-up
            // message is not shown.
            cmd.Run("goto 0 200");
            var news = Kill(cmd, t);
            Assert.Equal(150f, tame.Xp);
            Assert.DoesNotContain("[message]", news);
        }

        [Fact]
        public void SizeAndStrengthFollowTheLevelTheJofurrAndTheStars()
        {
            var cmd = Start(out var world, 0f);
            var plain = Spawn(cmd, "spawn Boar");
            cmd.Run("tame");
            // A plain level-1 boar has 10 health and size 1, and it rides from level 6.
            Assert.StartsWith("Boar: health 10/10, size 1,", cmd.Run("status 1"));
            Assert.Equal(6, plain.RideLevel);
            Grown(world, plain, 5);
            Assert.False(plain.CanCarry);
            Grown(world, plain, 6);
            Assert.True(plain.CanCarry);
            // At level 6 health is 10 × 3 = 30, full because the boar was never hurt.
            Assert.Contains("health 30/30", cmd.Run("status 1"));
            Grown(world, plain, 10);
            Assert.Contains("size 1.3,", cmd.Run("status 1"));

            // The 3 after the name makes this boar size 1.3 at once, big enough to carry.
            var stars = Spawn(cmd, "spawn Boar 3", out var s);
            Assert.Contains("size 1.3,", cmd.Run($"status {s}"));
            Assert.True(stars.CanCarry);

            cmd.Run("set 3_-_Boarborn BoarbornChance 1");
            var born = Spawn(cmd, "spawn Boar", out var b);
            cmd.Run("tame");
            // A Jofurr has 10 × 5 = 50 health and size 1.25 at level 1.
            Assert.StartsWith("Jöfurr: health 50/50, size 1.25,", cmd.Run($"status {b}"));
            Spawn(cmd, "spawn Lox", out var lox);
            // Its 10 blunt hit does 15 to the Lox (× 1.5); at level 10 it has 10 × 50 = 500 health
            // and size 1.625, and the hit does 985 - 925 = 60 (× 6).
            Assert.StartsWith("health 985/1000", cmd.Run($"hit {lox} 10 blunt by {b}"));
            Grown(world, born, 10);
            Assert.StartsWith("Jöfurr: health 500/500, size 1.625,", cmd.Run($"status {b}"));
            Assert.StartsWith("health 925/1000", cmd.Run($"hit {lox} 10 blunt by {b}"));
        }

        // Lays berries in front of the player; returns after how many the boar was fed, and what is left.
        private static (int fedAfter, int left, string hoverBefore) Feed(Commands cmd, StandInWorld world, BoarGrowth g, int berries)
        {
            cmd.Run($"give Raspberry {berries}");
            // The drop is found as the one ItemDrop that was not there before.
            var before = All<ItemDrop>();
            cmd.Run($"drop Raspberry {berries}");
            var drop = All<ItemDrop>().Single(d => !before.Contains(d));
            int eaten = 0, fedAfter = -1;
            string hoverBefore = null;
            // Polls every half second, at most 200 times, counting a fall in the drop's stack as
            // portions eaten. While the boar is hungry the hover is saved, so it holds the text
            // from just before the last portion, and the loop ends once the boar is fed. A drop
            // eaten whole compares equal to null, as a destroyed Unity object does.
            for (var s = 0; s < 200 && fedAfter < 0 && drop != null; s++)
            {
                world.Wait(0.5f);
                var now = drop != null ? berries - drop.m_itemData.m_stack : berries;
                if (now == eaten) continue;
                eaten = now;
                if (!g.Tameable.IsHungry()) fedAfter = eaten;
                else hoverBefore = g.Tameable.GetHoverText();
            }
            // Thirty more seconds let any eating after the feed show in what is left.
            world.Wait(30f);
            return (fedAfter, drop != null ? drop.m_itemData.m_stack : 0, hoverBefore);
        }

        [Fact]
        public void ABigBoarEatsItsAppetiteBeforeAFeedCounts()
        {
            var cmd = Start(out var world, 1f);
            // With chance 1 this starred boar is a Jofurr, and its appetite near 4 asks for 4
            // berries.
            var big = Spawn(cmd, "spawn Boar 2");
            cmd.Run("tame");
            Assert.InRange(big.Appetite, 3.7f, 4.1f);
            Assert.Contains("Still hungry: 4 more to eat", big.Tameable.GetHoverText());
            // Of six berries it is fed after the fourth and leaves two; before the fourth, the
            // hover asked for 1 more.
            var (fedAfter, left, hover) = Feed(cmd, world, big, 6);
            Assert.Contains("Still hungry: 1 more to eat", hover);
            Assert.Equal(4, fedAfter);
            Assert.Equal(2, left);
            Assert.DoesNotContain("Still hungry", big.Tameable.GetHoverText());

            cmd.Run("set 3_-_Boarborn BoarbornChance 0");
            var young = Spawn(cmd, "spawn Boar");
            cmd.Run("tame");
            // A plain level-1 boar needs one berry and shows no hunger line.
            Assert.Equal(1f, young.Appetite, 3);
            Assert.DoesNotContain("Still hungry", young.Tameable.GetHoverText());
            (fedAfter, left, _) = Feed(cmd, world, young, 3);
            Assert.Equal(1, fedAfter);
            Assert.Equal(2, left);
        }

        [Fact]
        public void AJofurrIsRolledOnceForAWildBoarAndLooksItsOwn()
        {
            var cmd = Start(out var world, 1f);
            var born = Spawn(cmd, "spawn Boar");
            Assert.True(born.IsBorn);
            Assert.StartsWith("Jöfurr:", cmd.Run("status 1"));
            // The coat picks, in the same order, the description, the material-name suffix and the
            // saturation.
            var coat = new[] { "golden bristles", "ash-grey bristles", "night-black bristles" }[(int)born.Coat];
            Assert.Contains("Jöfurr · " + coat, born.Tameable.GetHoverText());
            var body = born.GetComponentsInChildren<SkinnedMeshRenderer>().First(r => !r.name.StartsWith("PigRiding"));
            Assert.EndsWith("_boarborn" + (int)born.Coat, body.sharedMaterial.name);
            Assert.Equal(new[] { 0.12f, -0.55f, -0.25f }[(int)born.Coat], body.sharedMaterial.GetFloat("_Saturation"), 3);
            // The prefab's material keeps its name and 0 saturation, so the look is changed on
            // this boar's own material only.
            var prefabBody = ZNetScene.instance.GetPrefab("Boar").GetComponentInChildren<SkinnedMeshRenderer>(true);
            Assert.DoesNotContain("_boarborn", prefabBody.sharedMaterial.name);
            Assert.Equal(0f, prefabBody.sharedMaterial.GetFloat("_Saturation"));
            Assert.Contains(born.GetComponentsInChildren<Transform>(), t => t.name == "PigRiding_Eyes");
            // Taming a Jofurr takes 2700 against 1800 for a plain boar.
            Assert.Equal(2700f, born.Tameable.m_tamingTime);

            // Rolled once: a later chance changes neither this one nor a plain one.
            cmd.Run("set 3_-_Boarborn BoarbornChance 0");
            var plain = Spawn(cmd, "spawn Boar");
            world.Frames(2);
            cmd.Run("set 3_-_Boarborn BoarbornChance 1");
            world.Frames(2);
            Assert.True(born.IsBorn);
            // BornState -1 marks a boar that was rolled plain, and it stays so after the chance
            // goes to 1.
            Assert.Equal(-1, plain.BornState);
            Assert.Equal("$enemy_boar", plain.Character.m_name);
            Assert.Equal(1800f, plain.Tameable.m_tamingTime);
            Assert.DoesNotContain(plain.GetComponentsInChildren<Transform>(), t => t.name == "PigRiding_Eyes");

            // A boar already tame when first seen is never made one.
            var tamed = Object.Instantiate(ZNetScene.instance.GetPrefab("Boar"), new Vector3(0f, 0f, 20f), Quaternion.identity);
            tamed.GetComponent<Tameable>().Tame();
            world.Frames(2);
            Assert.Equal(-1, tamed.GetComponent<BoarGrowth>().BornState);

            // TameBoarsGrow off: only the Jofurr grows.
            cmd.Run("tame");
            cmd.Run("set 2_-_Growing TameBoarsGrow false");
            Grown(world, plain, 6);
            Grown(world, born, 6);
            // With TameBoarsGrow off the plain boar ignores its experience: level 1 and 10 health.
            Assert.Equal(1, plain.Level);
            Assert.Equal(10f, plain.Character.GetMaxHealth());
            Assert.Equal(6, born.Level);

            // BoarsFollow makes boars commandable; off, a new boar keeps the game's own.
            Assert.True(plain.Tameable.m_commandable);
            cmd.Run("set 1_-_General BoarsFollow false");
            Assert.False(Spawn(cmd, "spawn Boar").Tameable.m_commandable);
        }

        [Fact]
        public void AFallenTameJofurrSleepsAndWakesButAPlayersBlowKills()
        {
            // Chance 1 holds only for the first boar; the plain and wild ones spawn at 0.
            var cmd = Start(out _, 1f);
            var born = Spawn(cmd, "spawn Boar", out var b);
            cmd.Run("set 3_-_Boarborn BoarbornChance 0");
            Spawn(cmd, "spawn Boar", out var plain);
            cmd.Run("tame");
            Spawn(cmd, "spawn Boar", out var wild);
            cmd.Run("set 3_-_Boarborn SleepSeconds 10");

            // A killing hit from another boar leaves the tame Jofurr at 1 health and asleep; a
            // second hit cannot take it lower.
            var fall = cmd.Run($"hit {b} 9999 blunt by {wild}");
            Assert.Contains("health 1/50", fall);
            Assert.Contains("[message] Jöfurr falls and sleeps off its wounds.", fall);
            Assert.True(born.Sleeping);
            Assert.StartsWith("health 1/50", cmd.Run($"hit {b} 9999 blunt by {wild}"));
            var gear = born.GetComponent<BoarGear>();
            // While it sleeps, neither leap nor charge happens.
            Assert.False(gear.Leap());
            Assert.False(gear.Charge(born.transform.forward));
            Assert.Contains("Sleeps off its wounds", born.Tameable.GetHoverText());

            // Waiting 10.5 s passes the 10 s sleep, and it wakes with 15 health.
            Assert.Contains("[message] Jöfurr wakes up.", cmd.Run("wait 10.5"));
            Assert.False(born.Sleeping);
            Assert.Equal(15f, born.Character.GetHealth(), 2);

            // A blow credited to the player still kills it, and a plain tame boar hit by a boar
            // dies as usual.
            Assert.StartsWith("it died", cmd.Run($"hit {b} 9999 blunt by me"));
            Assert.StartsWith("it died", cmd.Run($"hit {plain} 9999 blunt by {wild}"));
        }

        [Fact]
        public void OnlyATameJofurrSleepsAndOnlyWithSleepOn()
        {
            var cmd = Start(out _, 1f);
            Spawn(cmd, "spawn Boar", out var w);
            // A wild Jofurr dies from the hit.
            Assert.StartsWith("it died", cmd.Run($"hit {w} 9999"));

            var born = Spawn(cmd, "spawn Boar", out var b);
            cmd.Run("tame");
            Assert.StartsWith("health 1/50", cmd.Run($"hit {b} 9999"));
            Assert.True(born.Sleeping);

            Spawn(cmd, "spawn Boar", out var other);
            cmd.Run("tame");
            cmd.Run("set 3_-_Boarborn FallenBoarbornSleep false");
            // With FallenBoarbornSleep off, even a tame Jofurr dies.
            Assert.StartsWith("it died", cmd.Run($"hit {other} 9999"));
        }

        // The sow carries (to be due at once) and gives birth; the piglet grows up at once.
        private static (int blood, BoarGrowth grown) Litter(Commands cmd, BoarGrowth sow)
        {
            // The piglets already there are noted so the new one can be found after the wait.
            var piglets = All<Growup>();
            sow.NView.GetZDO().Set(ZDOVars.s_pregnant, 1L);
            cmd.Run("wait 10.5");
            var piglet = All<Growup>().Single(p => !piglets.Contains(p));
            // The piglet's Blood value is read from its data before it grows.
            var blood = piglet.GetComponent<ZNetView>().GetZDO().GetInt(Keys.Blood);
            var boars = All<BoarGrowth>();
            // A grow time of 0 lets the next 10.5 s wait turn the piglet into a boar, found as the
            // BoarGrowth not there before.
            piglet.m_growTime = 0f;
            cmd.Run("wait 10.5");
            return (blood, All<BoarGrowth>().Single(g => !boars.Contains(g)));
        }

        [Fact]
        public void AFedPairsLittersStopAtTheHerdLimit()
        {
            var cmd = Start(out _, 0f);
            var pair = new[] { Spawn(cmd, "spawn Boar"), Spawn(cmd, "spawn Boar") };
            cmd.Run("tame");
            // Four berries for two boars of appetite 1; after 30 s neither is hungry.
            cmd.Run("give Raspberry 4");
            cmd.Run("drop Raspberry 4");
            cmd.Run("wait 30");
            Assert.All(pair, g => Assert.False(g.Tameable.IsHungry()));
            // Two piglets make the herd four, its limit: the pair bears no more.
            Spawn(cmd, "spawn Boar_piggy");
            Spawn(cmd, "spawn Boar_piggy");
            // 300 s pass without a third piglet.
            cmd.Run("wait 300");
            Assert.Equal(2, All<Growup>().Count);
        }

        [Fact]
        public void AJofurrSowsPigletCarriesTheBloodAPlainSowsNone()
        {
            var cmd = Start(out _, 1f);
            // Spawned while the chance is 1, so this sow is a Jofurr; the plain sow comes after
            // the chance is set to 0.
            var sow = Spawn(cmd, "spawn Boar 1");
            cmd.Run("set 3_-_Boarborn BoarbornChance 0");
            var plainSow = Spawn(cmd, "spawn Boar");
            cmd.Run("tame");

            cmd.Run("set 3_-_Boarborn BoarbornInheritChance 1");
            // At inherit chance 1 the piglet carries blood 1 and grows into a tame Jofurr at
            // character level 2 with full health.
            var (blood, grown) = Litter(cmd, sow);
            Assert.Equal(1, blood);
            Assert.True(grown.IsBorn);
            Assert.True(grown.Character.IsTamed());
            Assert.Equal(2, grown.Character.GetLevel());
            Assert.Equal(grown.Character.GetMaxHealth(), grown.Character.GetHealth());

            cmd.Run("set 3_-_Boarborn BoarbornInheritChance 0");
            (blood, grown) = Litter(cmd, sow);
            Assert.Equal(1, blood);
            Assert.Equal(-1, grown.BornState);

            cmd.Run("set 3_-_Boarborn BoarbornInheritChance 1");
            cmd.Run("set 3_-_Boarborn BoarbornChance 1");
            (blood, grown) = Litter(cmd, plainSow);
            Assert.Equal(0, blood);
            Assert.Equal(-1, grown.BornState);
        }
    }
}
