// Stand-in for the game's HitData class (Valheim): a hit's damage, push and attacker.
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class HitData
{
    public enum DamageModifier
    {
        Normal, Resistant, Weak, Immune, Ignore, VeryResistant, VeryWeak, SlightlyResistant, SlightlyWeak
    }

    public partial struct DamageTypes
    {
        /// <summary>
        /// The game's DamageTypes also has chop, pickaxe, lightning and spirit damage; this stub
        /// has none of them, so Add, Modify, totals, armour and resistances see only these seven
        /// fields.
        /// </summary>
        public float m_damage;
        public float m_blunt;
        public float m_slash;
        public float m_pierce;
        public float m_fire;
        public float m_frost;
        public float m_poison;

        public void Add(DamageTypes other, int multiplier = 1)
        {
            m_damage += other.m_damage * multiplier;
            m_blunt += other.m_blunt * multiplier;
            m_slash += other.m_slash * multiplier;
            m_pierce += other.m_pierce * multiplier;
            m_fire += other.m_fire * multiplier;
            m_frost += other.m_frost * multiplier;
            m_poison += other.m_poison * multiplier;
        }

        public void Modify(float multiplier)
        {
            m_damage *= multiplier;
            m_blunt *= multiplier;
            m_slash *= multiplier;
            m_pierce *= multiplier;
            m_fire *= multiplier;
            m_frost *= multiplier;
            m_poison *= multiplier;
        }

        public float GetTotalDamage()
        {
            return m_damage + m_blunt + m_slash + m_pierce + m_fire + m_frost + m_poison;
        }

        // Armour: a hit at or under twice the armour does d*d/(4*ac), above it d - ac, spread over
        // the damage types in proportion.
        public void ApplyArmor(float ac)
        {
            float total = GetTotalDamage();
            if (ac <= 0f || total <= 0f) return;
            Modify((ac < total / 2f ? total - ac : total * total / (ac * 4f)) / total);
        }
    }

    public partial struct DamageModifiers
    {
        public DamageModifier m_blunt;
        public DamageModifier m_slash;
        public DamageModifier m_pierce;
        public DamageModifier m_fire;
        public DamageModifier m_frost;
        public DamageModifier m_poison;

        public DamageModifiers Clone() => this;
    }

    public DamageTypes m_damage;
    public float m_pushForce;
    public float m_staggerMultiplier = 1f;
    public Vector3 m_point = Vector3.zero;
    public Vector3 m_dir = Vector3.zero;
    private Character m_attacker;

    public void SetAttacker(Character attacker)
    {
        m_attacker = attacker;
    }

    // Null when nobody struck the hit, or the attacker is gone.
    public Character GetAttacker()
    {
        return m_attacker != null ? m_attacker : null;
    }

    public bool HaveAttacker() => !ReferenceEquals(m_attacker, null);

    public float GetTotalDamage() => m_damage.GetTotalDamage();

    public void ApplyArmor(float ac)
    {
        m_damage.ApplyArmor(ac);
    }

    // Each damage type is scaled by the target's modifier for it; the modifier of the largest
    // damage type is reported back.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ApplyResistance(DamageModifiers modifiers, out DamageModifier significantModifier)
    {
        significantModifier = DamageModifier.Normal;
        float largest = 0f;
        Apply(ref m_damage.m_blunt, modifiers.m_blunt, ref significantModifier, ref largest);
        Apply(ref m_damage.m_slash, modifiers.m_slash, ref significantModifier, ref largest);
        Apply(ref m_damage.m_pierce, modifiers.m_pierce, ref significantModifier, ref largest);
        Apply(ref m_damage.m_fire, modifiers.m_fire, ref significantModifier, ref largest);
        Apply(ref m_damage.m_frost, modifiers.m_frost, ref significantModifier, ref largest);
        Apply(ref m_damage.m_poison, modifiers.m_poison, ref significantModifier, ref largest);
    }

    private static void Apply(ref float damage, DamageModifier mod, ref DamageModifier significant, ref float largest)
    {
        if (damage > largest)
        {
            largest = damage;
            significant = mod;
        }
        damage *= Factor(mod);
    }

    private static float Factor(DamageModifier mod)
    {
        switch (mod)
        {
            case DamageModifier.Resistant: return 0.5f;
            case DamageModifier.Weak: return 1.5f;
            case DamageModifier.Immune: return 0f;
            case DamageModifier.Ignore: return 0f;
            case DamageModifier.VeryResistant: return 0.25f;
            case DamageModifier.VeryWeak: return 2f;
            case DamageModifier.SlightlyResistant: return 0.75f;
            case DamageModifier.SlightlyWeak: return 1.25f;
            default: return 1f;
        }
    }
}
