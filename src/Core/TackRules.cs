using System;
using System.Collections.Generic;

namespace PigRiding.Core
{
    /// <summary>
    /// What each piece of tack is made of and what it does at each quality.
    /// </summary>
    public static class TackRules
    {
        private const int MaxQuality = 7;
        // The lowest quality a war harness is bound at.
        private const int BindQuality = 5;

        public static bool IsRideable(TackKind kind) =>
            kind == TackKind.Saddle || IsCombo(kind);

        public static bool HasBags(TackKind kind) =>
            kind == TackKind.Saddlebags || IsCombo(kind);

        public static Barding BardingOf(TackKind kind)
        {
            switch (kind)
            {
                case TackKind.LightBarding:
                case TackKind.LightWarHarness:
                    return Barding.Light;
                case TackKind.HeavyBarding:
                case TackKind.HeavyWarHarness:
                    return Barding.Heavy;
                default:
                    return Barding.None;
            }
        }

        /// <summary>A war harness: saddle, barding and saddlebags bound into one piece.</summary>
        public static bool IsCombo(TackKind kind) =>
            kind == TackKind.LightWarHarness || kind == TackKind.HeavyWarHarness;

        /// <summary>The barding a war harness is bound from; None for anything else.</summary>
        public static TackKind BardingPart(TackKind combo)
        {
            switch (combo)
            {
                case TackKind.LightWarHarness: return TackKind.LightBarding;
                case TackKind.HeavyWarHarness: return TackKind.HeavyBarding;
                default: return TackKind.None;
            }
        }

        /// <summary>The pieces a war harness is bound from: saddle, its barding, saddlebags.</summary>
        public static TackKind[] Parts(TackKind combo) =>
            new[] { TackKind.Saddle, BardingPart(combo), TackKind.Saddlebags };

        public static int ClampQuality(int quality) => Math.Max(1, Math.Min(MaxQuality, quality));

        /// <summary>
        /// Health after the maximum changes from <paramref name="oldMax"/> to
        /// <paramref name="newMax"/>, at the same share of the maximum.
        /// </summary>
        public static float ScaleHealth(float health, float oldMax, float newMax) =>
            health / oldMax * newMax;

        /// <summary>
        /// The stats of a piece at a quality; a war harness adds up its saddle, barding and bags.
        /// </summary>
        public static TackStats For(TackKind kind, int quality, Tuning tuning)
        {
            var s = new TackStats();
            bool combo = IsCombo(kind);

            if (IsRideable(kind))
            {
                // 100 at quality 1, 20 more a quality; a hundredth of it comes back a second.
                s.Rideable = true;
                s.MountStamina = 80f + 20f * quality;
                s.MountStaminaRegen = s.MountStamina / 100f;
            }

            var barding = BardingOf(kind);
            if (barding != Barding.None)
            {
                // Heavy: 6 q + 2 armour, 5 q + 5 % health, 18 % slower. Light: half the armour,
                // 4 q + 2 % health, full speed. A harness binds its barding one quality up, with
                // 10 % more health. Only quality 7 (flametal) resists fire.
                int q = combo ? quality + 1 : quality;
                bool heavy = barding == Barding.Heavy;
                s.Armor = (heavy ? 6f * q + 2f : 3f * q + 1f) * tuning.ArmorScale;
                float health = (heavy ? 5f * q + 5f : 4f * q + 2f) + (combo ? 10f : 0f);
                s.HealthBonus = health / 100f * tuning.HealthScale;
                s.SpeedModifier = heavy ? -0.18f : 0f;
                s.FireResistant = quality >= MaxQuality;
            }

            if (HasBags(kind))
            {
                // A column, then a row, a quality: 2 × 2 at quality 1, never past the container's
                // 5 × 4. A harness's bags are one quality down; its barding takes their room.
                int q = combo ? quality - 1 : quality;
                s.BagWidth = Math.Min(5, 2 + q / 2);
                s.BagHeight = Math.Min(4, 2 + (q - 1) / 2);
            }

            return s;
        }

        /// <summary>
        /// The quality a war harness is bound at from the qualities of the parts at hand: the
        /// highest that all three reach, or 0 when a part is missing or that is under 5.
        /// </summary>
        public static int ComboQuality(IReadOnlyList<int> saddles, IReadOnlyList<int> bardings, IReadOnlyList<int> bags)
        {
            int q = Math.Min(Best(saddles), Math.Min(Best(bardings), Best(bags)));
            return q >= BindQuality ? q : 0;
        }

        /// <summary>
        /// The part to bind at quality <paramref name="quality"/>: the index of the lowest quality
        /// that reaches it, so the better ones are kept. -1 if none does.
        /// </summary>
        public static int PickPart(IReadOnlyList<int> qualities, int quality)
        {
            int pick = -1;
            for (int i = 0; i < qualities.Count; i++)
            {
                if (qualities[i] >= quality && (pick < 0 || qualities[i] < qualities[pick])) pick = i;
            }
            return pick;
        }

        private static int Best(IReadOnlyList<int> qualities)
        {
            int best = 0;
            foreach (int q in qualities) best = Math.Max(best, q);
            return best;
        }
    }
}
