namespace PigRiding.Core
{
    /// <summary>
    /// What a piece of tack of one quality does. The default value is what no tack does: nothing.
    /// </summary>
    public struct TackStats
    {
        public bool Rideable;
        public float MountStamina;
        /// <summary>Mount stamina regained per second.</summary>
        public float MountStaminaRegen;
        public float Armor;
        /// <summary>Extra maximum health as a fraction: 0.25 is +25 %.</summary>
        public float HealthBonus;
        /// <summary>Change of speed as a fraction: -0.18 is 18 % slower.</summary>
        public float SpeedModifier;
        public bool FireResistant;
        public int BagWidth;
        public int BagHeight;

        public int BagSlots => BagWidth * BagHeight;
    }
}
