/*
 * Checks the pure rules in PigRiding.Core apart from the game world. It covers what each tack kind
 * is built from, tack stats per quality and under tuning, how a war harness's quality and parts
 * are chosen, and experience thresholds. It also covers size, health, damage and appetite factors,
 * walking pay, the Jofurr roll and the reading of recipe and station text. Each test calls static
 * methods with fixed inputs and compares them with hand-worked numbers, so a changed formula in
 * TackRules or GrowRules shows up here as a changed expected value.
 */
using System.Collections.Generic;
using PigRiding.Core;
using Xunit;

namespace PigRiding.Tests
{
    public class CoreRulesTests
    {
        /// <summary>
        /// Default settings; every expected stat below is written against them, and
        /// TuningScalesArmourAndHealth shows how scaled ones move the same numbers.
        /// </summary>
        private static readonly Tuning Plain = new Tuning();
        /// <summary>
        /// Default growth settings, used by every GrowRules call below except the XpScale case in
        /// the walking test.
        /// </summary>
        private static readonly GrowTuning Grow = new GrowTuning();

        /// <summary>
        /// Fixes the tuning to Plain so only kind and quality vary.
        /// </summary>
        private static TackStats For(TackKind kind, int q) => TackRules.For(kind, q, Plain);

        [Fact]
        public void KindsSayWhatTheyAreMadeOf()
        {
            Assert.True(TackRules.IsRideable(TackKind.Saddle) && TackRules.IsRideable(TackKind.HeavyWarHarness));
            Assert.False(TackRules.IsRideable(TackKind.Saddlebags));
            Assert.True(TackRules.HasBags(TackKind.Saddlebags) && TackRules.HasBags(TackKind.LightWarHarness));
            Assert.False(TackRules.HasBags(TackKind.HeavyBarding));
            Assert.Equal(Barding.Light, TackRules.BardingOf(TackKind.LightWarHarness));
            Assert.Equal(Barding.Heavy, TackRules.BardingOf(TackKind.HeavyBarding));
            Assert.Equal(Barding.None, TackRules.BardingOf(TackKind.Saddle));
            Assert.True(TackRules.IsCombo(TackKind.LightWarHarness));
            Assert.False(TackRules.IsCombo(TackKind.Saddle));
            Assert.Equal(TackKind.HeavyBarding, TackRules.BardingPart(TackKind.HeavyWarHarness));
            // A light war harness is a saddle, light barding and saddlebags, in that order.
            Assert.Equal(new[] { TackKind.Saddle, TackKind.LightBarding, TackKind.Saddlebags },
                TackRules.Parts(TackKind.LightWarHarness));
        }

        [Fact]
        public void QualityIsClampedAndHealthKeepsItsShare()
        {
            // Qualities outside 1 to 7 are pulled to the nearer end.
            Assert.Equal(1, TackRules.ClampQuality(0));
            Assert.Equal(7, TackRules.ClampQuality(9));
            // A health of 50 out of 100 is half, and half of the new maximum 150 is 75, so a boar
            // keeps its share of health when its maximum changes.
            Assert.Equal(75f, TackRules.ScaleHealth(50f, 100f, 150f), 3);
        }

        [Fact]
        public void SaddleAndBardingStats()
        {
            Assert.Equal(120f, For(TackKind.Saddle, 2).MountStamina, 3);
            var heavy = For(TackKind.HeavyBarding, 1);
            // Heavy barding at q1 gives 8 armour, +10 % health and -18 % speed, and it neither
            // resists fire nor lets you ride; at q4 its armour is 26.
            Assert.Equal(8f, heavy.Armor, 3);
            Assert.Equal(0.1f, heavy.HealthBonus, 3);
            Assert.Equal(-0.18f, heavy.SpeedModifier, 3);
            Assert.False(heavy.FireResistant || heavy.Rideable);
            Assert.Equal(26f, For(TackKind.HeavyBarding, 4).Armor, 3);
            // Light barding at q7 costs no speed and resists fire, unlike heavy barding.
            var light = For(TackKind.LightBarding, 7);
            Assert.Equal(0.3f, light.HealthBonus, 3);
            Assert.Equal(0f, light.SpeedModifier);
            Assert.True(light.FireResistant);
            // TackKind.None has no stats at any quality.
            Assert.Equal(default(TackStats), For(TackKind.None, 7));
        }

        [Fact]
        public void HarnessesAndBags()
        {
            // At q6 the heavy harness is rideable, with 16 bag slots, 44 armour and +50 % health,
            // but no fire resistance.
            var heavy = For(TackKind.HeavyWarHarness, 6);
            Assert.True(heavy.Rideable);
            Assert.Equal(16, heavy.BagSlots);
            Assert.Equal(44f, heavy.Armor, 3);
            Assert.Equal(0.5f, heavy.HealthBonus, 3);
            Assert.False(heavy.FireResistant);
            Assert.Equal(12, For(TackKind.LightWarHarness, 5).BagSlots);
            var bags = For(TackKind.Saddlebags, 2);
            Assert.Equal((3, 2), (bags.BagWidth, bags.BagHeight));
            // The bag grid never exceeds 5 wide by 4 high at any quality of any kind with bags.
            foreach (var kind in new[] { TackKind.Saddlebags, TackKind.LightWarHarness, TackKind.HeavyWarHarness })
            {
                for (int q = 1; q <= 7; q++)
                    Assert.True(For(kind, q).BagWidth <= 5 && For(kind, q).BagHeight <= 4, $"{kind} q{q}");
            }
        }

        [Fact]
        public void TuningScalesArmourAndHealth()
        {
            // ArmorScale 2 doubles the q1 heavy barding armour from 8 to 16, and HealthScale 0.5
            // halves its health bonus from 0.1 to 0.05.
            var s = TackRules.For(TackKind.HeavyBarding, 1, new Tuning { ArmorScale = 2f, HealthScale = 0.5f });
            Assert.Equal(16f, s.Armor, 3);
            Assert.Equal(0.05f, s.HealthBonus, 3);
        }

        [Fact]
        public void BindingTakesTheQualityAllPartsReachAndTheCheapestParts()
        {
            // The result is the lowest of each group's best quality. With best saddle 6, best
            // barding 6 and best bags 4 that is 4, which is below five and gives 0, as an empty
            // bag group does; bags {4, 5} give min(6, 6, 5) = 5, and bags {7} give 6.
            int[] saddles = { 6, 5 }, bardings = { 6, 3 };
            Assert.Equal(0, TackRules.ComboQuality(saddles, bardings, new[] { 4 }));
            Assert.Equal(0, TackRules.ComboQuality(saddles, bardings, new int[0]));
            Assert.Equal(5, TackRules.ComboQuality(saddles, bardings, new[] { 4, 5 }));
            Assert.Equal(6, TackRules.ComboQuality(saddles, bardings, new[] { 7 }));
            // PickPart gives the index of the lowest quality that still reaches the target: at 5,
            // saddles {6, 5} pick index 1, bardings {6, 3} pick index 0, and {4, 3} reach nothing,
            // giving -1.
            Assert.Equal(1, TackRules.PickPart(saddles, 5));
            Assert.Equal(0, TackRules.PickPart(bardings, 5));
            Assert.Equal(-1, TackRules.PickPart(new[] { 4, 3 }, 5));
        }

        [Fact]
        public void ExperienceAndLevels()
        {
            // Level 2 starts at 50 experience and level 6 at 750; one point short stays a level
            // lower, and any amount past the top stops at level 10.
            Assert.Equal(0f, GrowRules.XpFor(1));
            Assert.Equal(50f, GrowRules.XpFor(2));
            Assert.Equal(750f, GrowRules.XpFor(6));
            Assert.Equal(1, GrowRules.LevelFor(49f));
            Assert.Equal(5, GrowRules.LevelFor(749f));
            Assert.Equal(6, GrowRules.LevelFor(750f));
            Assert.Equal(10, GrowRules.LevelFor(1e6f));
        }

        [Fact]
        public void SizesAndStars()
        {
            // A plain boar grows from size 1 at level 1 to 1.3 at level 10; a Jofurr is 1.25 times
            // that, 1.25 and then 1.625.
            Assert.Equal(1f, GrowRules.Size(1, false, Grow), 3);
            Assert.Equal(1.3f, GrowRules.Size(10, false, Grow), 3);
            Assert.Equal(1.25f, GrowRules.Size(1, true, Grow), 3);
            Assert.Equal(1.625f, GrowRules.Size(10, true, Grow), 3);
            // The asserted values show a Jofurr's factor of 1.1 lifted to 1.2 while 1.4 passes
            // through unchanged.
            Assert.Equal(1.3f, GrowRules.StarFactor(1f, 4, false, Grow), 3);
            Assert.Equal(1.4f, GrowRules.StarFactor(1.4f, 3, true, Grow), 3);
            Assert.Equal(1.2f, GrowRules.StarFactor(1.1f, 3, true, Grow), 3);
            // For a plain boar the total is the level size times the star factor: 1.3 × 1.2 at
            // level 10.
            Assert.Equal(1.3f * 1.2f, GrowRules.Total(10, false, 1.2f, Grow), 3);
            Assert.Equal(3.906f, GrowRules.Total(1, true, 1.2f, Grow), 2);
            Assert.Equal(5.5f, GrowRules.Total(1, true, 1.4f, Grow), 3);
        }

        [Fact]
        public void RidingSize()
        {
            // Any size carries when the minimum is 0, and 1.1 falls short of 1.15; with 1.15
            // required the ride level is 6 at star factor 1, 3 at 1.1, 1 at 1.2, and 0 when 2 is
            // required.
            Assert.True(GrowRules.CanCarry(0.5f, 0f));
            Assert.False(GrowRules.CanCarry(1.1f, 1.15f));
            Assert.Equal(6, GrowRules.RideLevelFor(false, 1f, 1.15f, Grow));
            Assert.Equal(3, GrowRules.RideLevelFor(false, 1.1f, 1.15f, Grow));
            Assert.Equal(1, GrowRules.RideLevelFor(false, 1.2f, 1.15f, Grow));
            Assert.Equal(0, GrowRules.RideLevelFor(false, 1f, 2f, Grow));
        }

        [Fact]
        public void HealthAndDamage()
        {
            // Health factor is 3 for a plain level-6 boar, 5 for a level-1 Jofurr and 50 at level
            // 10; the damage factors are 1, 1.5 and 6.
            Assert.Equal(3f, GrowRules.HealthFactor(6, false, Grow), 3);
            Assert.Equal(5f, GrowRules.HealthFactor(1, true, Grow), 3);
            Assert.Equal(50f, GrowRules.HealthFactor(10, true, Grow), 3);
            Assert.Equal(1f, GrowRules.DamageFactor(1, false, Grow), 3);
            Assert.Equal(1.5f, GrowRules.DamageFactor(1, true, Grow), 3);
            Assert.Equal(6f, GrowRules.DamageFactor(10, true, Grow), 3);
        }

        [Fact]
        public void AppetiteAndMeals()
        {
            // Appetite is the size times a level factor, 1.27 at level 10.
            Assert.Equal(1f, GrowRules.Appetite(1f, 1, Grow), 3);
            Assert.Equal(1.3f * 1.27f, GrowRules.Appetite(1.3f, 10, Grow), 3);
            // One portion is added to those eaten: 2 + 1 = 3 is still under 3.9, so not fed, with
            // 3 reported; 3 + 1 = 4 against 4.0000005 counts as fed, so a float a hair above a
            // whole number asks for no fifth portion, and the count goes back to 0.
            Assert.False(GrowRules.EatPortion(2f, 3.9f, out float left));
            Assert.Equal(3f, left);
            Assert.True(GrowRules.EatPortion(3f, 4.0000005f, out left));
            Assert.Equal(0f, left);
            // The shortfall is rounded up: 3.9 - 3 leaves 1, and 4.0000005 - 2 leaves 2, not 3.
            Assert.Equal(1, GrowRules.PortionsLeft(3f, 3.9f));
            Assert.Equal(2, GrowRules.PortionsLeft(2f, 4.0000005f));
        }

        [Fact]
        public void WalkingPaysWholeStridesAndBirthIsARoll()
        {
            // Pay is 2 per whole 25 m stride: 60 m is two strides, 4 experience, with 10 m carried
            // over; 24 m pays nothing and keeps all 24 m; XpScale 2 turns the 4 into 8.
            Assert.Equal(4f, GrowRules.XpForWalk(60f, Grow, out float rest), 3);
            Assert.Equal(10f, rest, 3);
            Assert.Equal(0f, GrowRules.XpForWalk(24f, Grow, out rest));
            Assert.Equal(24f, rest, 3);
            Assert.Equal(8f, GrowRules.XpForWalk(60f, new GrowTuning { XpScale = 2f }, out _), 3);
            // The roll must be strictly below the chance: 0.04 is born, 0.05 against 0.05 is not.
            Assert.True(GrowRules.IsBorn(0.04f, 0.05f));
            Assert.False(GrowRules.IsBorn(0.05f, 0.05f));
        }

        [Fact]
        public void RecipeTextIsRead()
        {
            var bad = new List<string>();
            // Entries are split on commas and trimmed; one without an amount, or with an amount
            // that is not a number, goes to the bad list as written, and good entries keep their
            // order.
            var parts = RecipeText.Parse("Wood:4, Resin:2,Flint,Stone:x", bad);
            Assert.Equal(new[] { new KeyValuePair<string, int>("Wood", 4), new KeyValuePair<string, int>("Resin", 2) }, parts);
            Assert.Equal(new[] { "Flint", "Stone:x" }, bad);
            // A null bad list is accepted, and the malformed entry is just dropped.
            Assert.Single(RecipeText.Parse("Wood:4,Bad", null));
            Assert.Equal(new KeyValuePair<string, int>("forge", 3), RecipeText.Station("forge:3"));
            // Patterns are a comma list with optional spaces; a trailing * matches by prefix,
            // otherwise the whole name must match, so Boar_piggy does not match Boar.
            Assert.True(RecipeText.Matches("Boar", "Boar,Wolf*"));
            Assert.True(RecipeText.Matches("Wolf_cub", "Boar, Wolf*"));
            Assert.False(RecipeText.Matches("Boar_piggy", "Boar,Wolf*"));
        }
    }
}
