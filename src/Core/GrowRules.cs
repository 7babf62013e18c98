using System;

namespace PigRiding.Core
{
    /// <summary>
    /// How a boar levels and grows: experience, size, strength and appetite.
    /// </summary>
    public static class GrowRules
    {
        private const int MaxLevel = 10;

        // A float a hair above a whole number of portions still counts as that number.
        private const float Slack = 0.001f;

        /// <summary>Experience needed for a level: 0, 50, 150, ... each level 50 more than the last.</summary>
        public static float XpFor(int level) => 25f * level * (level - 1);

        /// <summary>The level an amount of experience has reached, 1 to 10.</summary>
        public static int LevelFor(float xp)
        {
            int level = 1;
            while (level < MaxLevel && xp >= XpFor(level + 1)) level++;
            return level;
        }

        /// <summary>
        /// Size from growing alone, linear from level 1 to 10: plain 1 to PlainMaxSize, born
        /// BornStartSize to BornMaxSize.
        /// </summary>
        public static float Size(int level, bool born, GrowTuning t)
        {
            float from = born ? t.BornStartSize : 1f;
            float to = born ? t.BornMaxSize : t.PlainMaxSize;
            return from + (to - from) * (level - 1) / (MaxLevel - 1);
        }

        /// <summary>
        /// Size from stars (character level - 1), StarSizeStep each; with Starborn loaded, the
        /// model's shown star when that is larger.
        /// </summary>
        public static float StarFactor(float shownStar, int characterLevel, bool starborn, GrowTuning t)
        {
            float own = 1f + t.StarSizeStep * (characterLevel - 1);
            return starborn ? Math.Max(own, shownStar) : own;
        }

        /// <summary>
        /// The whole size. A born boar's stars count to the power BornStarPower, up to BornMaxTotal.
        /// </summary>
        public static float Total(int level, bool born, float starFactor, GrowTuning t)
        {
            if (!born) return Size(level, false, t) * starFactor;
            return Math.Min(t.BornMaxTotal, Size(level, true, t) * MathF.Pow(starFactor, t.BornStarPower));
        }

        /// <summary>Big enough for a rider; a minimum of 0 lets every boar carry.</summary>
        public static bool CanCarry(float total, float rideMinSize) => total >= rideMinSize;

        /// <summary>The first level at which the boar carries a rider, 0 if none does.</summary>
        public static int RideLevelFor(bool born, float starFactor, float rideMinSize, GrowTuning t)
        {
            for (int level = 1; level <= MaxLevel; level++)
            {
                if (CanCarry(Total(level, born, starFactor, t), rideMinSize)) return level;
            }
            return 0;
        }

        /// <summary>Max health factor: plain 1 + PlainHealthPerLevel a level above 1, born BornHealthPerLevel a level.</summary>
        public static float HealthFactor(int level, bool born, GrowTuning t) =>
            born ? t.BornHealthPerLevel * level : 1f + t.PlainHealthPerLevel * (level - 1);

        /// <summary>Damage factor: plain 1 + PlainDamagePerLevel a level above 1, born 1 + BornDamagePerLevel a level.</summary>
        public static float DamageFactor(int level, bool born, GrowTuning t) =>
            born ? 1f + t.BornDamagePerLevel * level : 1f + t.PlainDamagePerLevel * (level - 1);

        /// <summary>Portions a feed takes: Total^AppetiteSizePower, and AppetitePerLevel more a level above 1.</summary>
        public static float Appetite(float total, int level, GrowTuning t) =>
            MathF.Pow(total, t.AppetiteSizePower) * (1f + t.AppetitePerLevel * (level - 1));

        /// <summary>
        /// Eats one portion. True once the appetite is reached, and the meal starts again at 0.
        /// </summary>
        public static bool EatPortion(float eaten, float appetite, out float left)
        {
            left = eaten + 1f;
            if (left < appetite - Slack) return false;
            left = 0f;
            return true;
        }

        /// <summary>Whole portions still to eat.</summary>
        public static int PortionsLeft(float eaten, float appetite) =>
            (int)MathF.Ceiling(appetite - eaten - Slack);

        /// <summary>
        /// Experience for metres walked: XpPerStride (times XpScale) each whole StrideMeters; the
        /// metres left over come back in <paramref name="rest"/>.
        /// </summary>
        public static float XpForWalk(float walked, GrowTuning t, out float rest)
        {
            float strides = MathF.Floor(walked / t.StrideMeters);
            rest = walked - strides * t.StrideMeters;
            return strides * t.XpPerStride * t.XpScale;
        }

        /// <summary>A random roll under the chance makes a boar born.</summary>
        public static bool IsBorn(float roll, float chance) => roll < chance;
    }
}
