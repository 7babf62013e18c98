/*
 * Holds the growth tuning numbers as public mutable fields with defaults: experience gains, size
 * limits for plain and born boars, per-level health and damage, the star size step and appetite.
 */
namespace PigRiding.Core
{
    public sealed class GrowTuning
    {
        public float XpPerStride = 2f;
        public float StrideMeters = 25f;
        public float XpPerKill = 15f;
        public float XpScale = 1f;

        public float PlainMaxSize = 1.3f;
        public float BornStartSize = 1.25f;
        /// <summary>
        /// The default 1.625 equals PlainMaxSize 1.3 times BornStartSize 1.25.
        /// </summary>
        public float BornMaxSize = 1.625f;

        public float PlainHealthPerLevel = 0.4f;
        public float BornHealthPerLevel = 5f;

        public float PlainDamagePerLevel = 0.1f;
        public float BornDamagePerLevel = 0.5f;

        public float StarSizeStep = 0.1f;
        public float BornStarPower = 6.25f;

        public float BornMaxTotal = 5.5f;

        // Appetite.
        public float AppetiteSizePower = 1f;
        public float AppetitePerLevel = 0.03f;
    }
}
