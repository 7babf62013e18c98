namespace PigRiding.Core
{
    /// <summary>
    /// The strength settings the tack stats are scaled by.
    /// </summary>
    public sealed class Tuning
    {
        /// <summary>Multiplies the armour of barding and war harnesses.</summary>
        public float ArmorScale = 1f;

        /// <summary>Multiplies the extra health of barding and war harnesses.</summary>
        public float HealthScale = 1f;
    }
}
