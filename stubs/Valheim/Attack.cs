// Stand-in for the game's Attack class (Valheim): a weapon's swing and the melee hit it lands.
using System;
using System.Runtime.CompilerServices;
using UnityEngine;

[Serializable]
public partial class Attack
{
    public enum AttackType { Horizontal, Vertical, Projectile, None, Area, TriggerProjectile }

    // No animation is played: the hit lands this long into the swing, and the swing ends after
    // the whole time.
    public const float HitTime = 0.35f;
    public const float Duration = 0.8f;

    public AttackType m_attackType = AttackType.Horizontal;
    public string m_attackAnimation = "";
    public int m_attackRandomAnimations;
    public float m_attackStamina = 20f;
    public float m_speedFactor = 0.2f;
    public float m_staggerMultiplier = 1f;
    public float m_attackRange = 1.5f;
    public float m_attackHeight = 0.6f;
    public float m_attackOffset;
    public float m_attackAngle = 90f;
    public float m_attackRayWidth;
    public float m_attackHeightChar1;
    public float m_attackHeightChar2;
    public EffectList m_startEffect = new EffectList();

    [NonSerialized] private Humanoid m_character;
    [NonSerialized] private ItemDrop.ItemData m_weapon;
    [NonSerialized] private float m_time;
    [NonSerialized] private bool m_hitDone;

    public Attack Clone() => (Attack)MemberwiseClone();

    // Begins the swing if the attacker has the stamina for it.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Start(Humanoid character, Rigidbody body, ZSyncAnimation zanim, ItemDrop.ItemData weapon)
    {
        if (character == null || weapon == null) return false;
        if (m_attackStamina > 0f && !character.HaveStamina(m_attackStamina + 0.1f)) return false;
        character.UseStamina(m_attackStamina);
        m_character = character;
        m_weapon = weapon;
        m_time = 0f;
        m_hitDone = false;
        if (zanim != null && !string.IsNullOrEmpty(m_attackAnimation)) zanim.SetTrigger(m_attackAnimation);
        m_startEffect.Create(character.transform.position, character.transform.rotation);
        return true;
    }

    public void Update(float dt)
    {
        m_time += dt;
        if (!m_hitDone && m_time >= HitTime)
        {
            m_hitDone = true;
            if (m_character != null) DoMeleeAttack();
        }
    }

    public bool IsDone() => m_time >= Duration || m_character == null;

    // Every enemy within reach in front of the attacker, within the swing's angle and height,
    // takes the weapon's damage and push.
    private void DoMeleeAttack()
    {
        Transform t = m_character.transform;
        Vector3 forward = t.forward;
        Vector3 origin = t.position + Vector3.up * m_attackHeight + forward * m_attackOffset;
        foreach (Character c in Character.GetAllCharacters().ToArray())
        {
            if (c == null || c == m_character || c.IsDead()) continue;
            if (!BaseAI.IsEnemy(m_character, c)) continue;
            Vector3 centre = c.GetCenterPoint();
            Vector3 to = centre - origin;
            Vector3 flat = new Vector3(to.x, 0f, to.z);
            if (flat.magnitude - c.GetRadius() > m_attackRange) continue;
            if (flat.sqrMagnitude > 1e-4f && Vector3.Angle(forward, flat) > m_attackAngle / 2f) continue;
            if (Mathf.Abs(to.y) > m_attackRange) continue;

            var hit = new HitData
            {
                m_damage = m_weapon.GetDamage(),
                m_pushForce = m_weapon.m_shared.m_attackForce,
                m_staggerMultiplier = m_staggerMultiplier,
                m_point = centre,
                m_dir = flat.sqrMagnitude > 1e-4f ? flat.normalized : forward,
            };
            hit.SetAttacker(m_character);
            hit.m_damage.Modify(LevelDamageFactor());
            c.Damage(hit);
        }
    }

    // Creatures with stars hit harder: half again for each level above the first.
    private float LevelDamageFactor()
    {
        if (m_character.IsPlayer()) return 1f;
        return 1f + Mathf.Max(0, m_character.GetLevel() - 1) * 0.5f;
    }
}
