// Stand-in for the game's Character class (Valheim): health over the ZDO, damage, death and movement.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class Character : MonoBehaviour, Hoverable
{
    public enum Faction
    {
        Players, AnimalsVeg, ForestMonsters, Undead, Demon, MountainMonsters, SeaMonsters, PlainsMonsters,
        Boss, MistlandsMonsters, Dverger, PlayerSpawned
    }

    private static readonly List<Character> s_characters = new List<Character>();

    public string m_name = "";
    public Faction m_faction = Faction.AnimalsVeg;
    public Transform m_eye;
    public float m_walkSpeed = 5f;
    public float m_speed = 10f;
    public float m_runSpeed = 20f;
    public float m_turnSpeed = 300f;
    public float m_runTurnSpeed = 300f;
    public float m_acceleration = 1f;
    public float m_jumpForce = 10f;
    public float m_jumpForceForward;
    public float m_jumpForceTiredFactor = 0.7f;
    public float m_jumpStaminaUsage = 10f;
    public bool m_canSwim = true;
    public float m_swimDepth = 2f;
    public float m_swimSpeed = 2f;
    public float m_health = 10f;
    public HitData.DamageModifiers m_damageModifiers;

    public Action m_onDeath;

    [NonSerialized] public ZNetView m_nview;
    [NonSerialized] public Rigidbody m_body;
    [NonSerialized] public ZSyncAnimation m_zanim;
    protected CapsuleCollider m_collider;
    protected BaseAI m_baseAI;
    protected SEMan m_seman;

    [NonSerialized] public Vector3 m_moveDir = Vector3.zero;
    [NonSerialized] public Vector3 m_lookDir = Vector3.forward;
    [NonSerialized] public Vector3 m_currentVel = Vector3.zero;
    [NonSerialized] public Vector3 m_lastGroundNormal = Vector3.up;
    [NonSerialized] public Vector3 m_groundTiltNormal = Vector3.up;
    [NonSerialized] public Collider m_lastGroundCollider;
    [NonSerialized] public Rigidbody m_lastGroundBody;
    [NonSerialized] public float m_slippage;
    [NonSerialized] public HitData m_lastHit;
    protected int m_level = 1;
    protected bool m_run;
    protected bool m_walk;
    protected bool m_running;
    protected bool m_groundContact;
    protected bool m_dead;
    private bool m_tamed;
    private Vector3 m_pushForce = Vector3.zero;

    // How much of a wanted change of speed the body gets while in the air.
    private const float AirControl = 0.1f;

    public static List<Character> GetAllCharacters() => s_characters;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void Awake()
    {
        s_characters.Add(this);
        m_nview = GetComponent<ZNetView>();
        m_body = GetComponent<Rigidbody>();
        m_zanim = GetComponent<ZSyncAnimation>();
        m_collider = GetComponent<CapsuleCollider>();
        m_baseAI = GetComponent<BaseAI>();
        m_seman = new SEMan(this, m_nview);
        m_lookDir = transform.forward;
        if (m_nview == null || m_nview.GetZDO() == null) return;
        if (!IsPlayer())
        {
            m_tamed = m_nview.GetZDO().GetBool(ZDOVars.s_tamed, m_tamed);
            m_level = m_nview.GetZDO().GetInt(ZDOVars.s_level, 1);
            if (m_nview.IsOwner() && GetHealth() == GetMaxHealth()) SetupMaxHealth();
        }
        m_nview.Register<HitData>("RPC_Damage", RPC_Damage);
        m_nview.Register<bool>("RPC_SetTamed", RPC_SetTamed);
    }

    public virtual void OnDestroy()
    {
        s_characters.Remove(this);
    }

    public virtual bool IsPlayer() => false;

    public virtual bool InGodMode() => false;

    // ---- health, kept in the ZDO ----

    public float GetHealth()
    {
        var zdo = m_nview != null ? m_nview.GetZDO() : null;
        return zdo != null ? zdo.GetFloat(ZDOVars.s_health, GetMaxHealth()) : GetMaxHealth();
    }

    public void SetHealth(float health)
    {
        var zdo = m_nview != null ? m_nview.GetZDO() : null;
        if (zdo == null || !m_nview.IsOwner()) return;
        zdo.Set(ZDOVars.s_health, Mathf.Max(0f, health));
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public float GetMaxHealth()
    {
        var zdo = m_nview != null ? m_nview.GetZDO() : null;
        return zdo != null ? zdo.GetFloat(ZDOVars.s_maxHealth, m_health) : m_health;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetMaxHealth(float health)
    {
        var zdo = m_nview != null ? m_nview.GetZDO() : null;
        if (zdo == null) return;
        zdo.Set(ZDOVars.s_maxHealth, health);
        if (GetHealth() > health) SetHealth(health);
    }

    // A creature's health grows with its level (stars).
    protected virtual void SetupMaxHealth()
    {
        SetMaxHealth(m_health * m_level);
    }

    // ---- level and taming ----

    public int GetLevel() => m_level;

    public void SetLevel(int level)
    {
        if (level < 1) return;
        m_level = level;
        if (m_nview != null && m_nview.GetZDO() != null) m_nview.GetZDO().Set(ZDOVars.s_level, level);
        SetupMaxHealth();
    }

    public bool IsTamed()
    {
        var zdo = m_nview != null ? m_nview.GetZDO() : null;
        if (zdo != null) m_tamed = zdo.GetBool(ZDOVars.s_tamed, m_tamed);
        return m_tamed;
    }

    public void SetTamed(bool tamed)
    {
        if (m_nview == null || !m_nview.IsValid() || IsTamed() == tamed) return;
        m_nview.InvokeRPC("RPC_SetTamed", tamed);
    }

    private void RPC_SetTamed(long sender, bool tamed)
    {
        if (!m_nview.IsOwner()) return;
        m_tamed = tamed;
        m_nview.GetZDO().Set(ZDOVars.s_tamed, tamed);
    }

    // ---- damage and death ----

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Damage(HitData hit)
    {
        if (m_nview != null && m_nview.IsValid()) m_nview.InvokeRPC("RPC_Damage", hit);
    }

    // The owner takes the hit: resistances, health, push, then death if it was the last.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_Damage(long sender, HitData hit)
    {
        if (!m_nview.IsOwner() || GetHealth() <= 0f || IsDead() || InGodMode()) return;
        Character attacker = hit.GetAttacker();
        if (hit.HaveAttacker() && attacker == null) return;
        if (IsPlayer() && attacker != null && attacker.IsPlayer()) return;
        // Only resistances, health, push and death are handled here. The game's Character also
        // shows damage text, plays hit effects and builds up stagger while taking a hit.
        hit.ApplyResistance(GetDamageModifiers(), out _);
        m_lastHit = hit;
        SetHealth(GetHealth() - hit.GetTotalDamage());
        ApplyPushback(hit);
        CheckDeath();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public HitData.DamageModifiers GetDamageModifiers()
    {
        // Returns only the creature's own modifiers. The game's Character also folds the modifiers
        // from armour and status effects into the result.
        return m_damageModifiers.Clone();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CheckDeath()
    {
        if (IsDead()) return;
        if (GetHealth() <= 0f) OnDeath();
    }

    // Drops (through m_onDeath) and removes the creature from the world.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void OnDeath()
    {
        if (m_dead) return;
        m_dead = true;
        m_onDeath?.Invoke();
        if (ZNetScene.instance != null) ZNetScene.instance.Destroy(gameObject);
        else Destroy(gameObject);
    }

    public virtual bool IsDead() => m_dead;

    private void ApplyPushback(HitData hit)
    {
        if (hit.m_pushForce == 0f || m_body == null) return;
        Vector3 dir = hit.m_dir;
        dir.y = 0f;
        if (dir.sqrMagnitude < 1e-6f) return;
        Vector3 push = dir.normalized * (hit.m_pushForce / Mathf.Max(1f, m_body.mass) * 2.5f);
        if (push.magnitude > m_pushForce.magnitude) m_pushForce = push;
    }

    // No stagger animation is played, so nothing is ever staggering.
    public bool IsStaggering() => false;

    // ---- what the character is and where ----

    public virtual bool InAttack() => false;

    public virtual bool StartAttack(Character target, bool secondaryAttack) => false;

    protected virtual float GetAttackSpeedFactorMovement() => 1f;

    public virtual bool IsAttached() => false;

    public bool CanMove() => !IsDead() && !IsStaggering();

    public float GetRadius() => m_collider != null ? m_collider.radius : 0.5f;

    public Vector3 GetCenterPoint()
    {
        return m_collider != null ? transform.TransformPoint(m_collider.center) : transform.position + Vector3.up;
    }

    public Vector3 GetEyePoint() => m_eye != null ? m_eye.position : GetCenterPoint();

    public Vector3 GetHeadPoint() => GetEyePoint();

    public Vector3 GetVelocity() => m_body != null ? m_body.linearVelocity : Vector3.zero;

    public SEMan GetSEMan() => m_seman;

    public BaseAI GetBaseAI() => m_baseAI;

    public float InLiquidDepth()
    {
        if (ZoneSystem.instance == null) return 0f;
        return Mathf.Max(0f, ZoneSystem.instance.m_waterLevel - transform.position.y);
    }

    // ---- steering ----

    public void SetMoveDir(Vector3 dir)
    {
        m_moveDir = dir.magnitude > 1f ? dir.normalized : dir;
    }

    public void SetRun(bool run)
    {
        m_run = run;
    }

    public void SetWalk(bool walk)
    {
        m_walk = walk;
    }

    public bool IsRunning() => m_running;

    public virtual void SetLookDir(Vector3 dir, float transitionTime = 0f)
    {
        if (dir.sqrMagnitude < 1e-6f) return;
        m_lookDir = dir.normalized;
    }

    public Vector3 GetLookDir() => m_eye != null ? m_eye.forward : m_lookDir;

    public virtual bool HaveStamina(float amount = 0f) => true;

    public virtual void UseStamina(float stamina)
    {
    }

    public virtual void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null)
    {
    }

    // ---- hover: a creature shows its Tameable's text ----

    public virtual string GetHoverText()
    {
        var tame = GetComponent<Tameable>();
        return tame != null ? tame.GetHoverText() : "";
    }

    public virtual string GetHoverName()
    {
        var tame = GetComponent<Tameable>();
        if (tame != null) return tame.GetHoverName();
        return Localization.instance != null ? Localization.instance.Localize(m_name) : m_name;
    }

    // ---- movement: the body is pushed each physics step, the engine moves it over the ground ----

    public virtual void FixedUpdate()
    {
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner()) return;
        float dt = Time.fixedDeltaTime;
        m_pushForce = Vector3.MoveTowards(m_pushForce, Vector3.zero, 100f * dt);
        UpdateGroundContact();
        UpdateGroundTilt(dt);
        UpdateMotion(dt);
        CheckDeath();
    }

    // On the ground when the feet are at the ground's height and not moving away from it; the
    // ground's normal is taken from its height around the feet.
    private void UpdateGroundContact()
    {
        if (m_body == null) return;
        Vector3 p = m_body.position;
        // Ground is found by sampling Physics.GroundHeight here. The game's Character learns its
        // ground, and the ground's collider and body, from collision contacts during the physics
        // step.
        float ground = Physics.GroundHeight(p);
        m_groundContact = p.y <= ground + 0.05f;
        if (!m_groundContact) return;
        const float e = 0.25f;
        float dx = Physics.GroundHeight(p + new Vector3(e, 0f, 0f)) - Physics.GroundHeight(p - new Vector3(e, 0f, 0f));
        float dz = Physics.GroundHeight(p + new Vector3(0f, 0f, e)) - Physics.GroundHeight(p - new Vector3(0f, 0f, e));
        m_lastGroundNormal = new Vector3(-dx, 2f * e, -dz).normalized;
        m_groundContact = Vector3.Dot(m_body.linearVelocity, m_lastGroundNormal) <= 0.1f;
        m_lastGroundCollider = null;
        m_lastGroundBody = null;
    }

    public bool IsOnGround() => m_groundContact;

    // The body leans with the ground under it.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateGroundTilt(float dt)
    {
        Vector3 target = IsOnGround() ? m_lastGroundNormal : Vector3.up;
        m_groundTiltNormal = Vector3.Lerp(m_groundTiltNormal, target, Mathf.Clamp01(dt * 10f));
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateMotion(float dt)
    {
        if (IsAttached())
        {
            m_currentVel = Vector3.zero;
            UpdateAttached();
            return;
        }
        UpdateWalking(dt);
    }

    protected virtual void UpdateAttached()
    {
    }

    protected virtual bool CheckRun(Vector3 moveDir, float dt) => m_run && !m_walk && moveDir.magnitude > 0.1f;

    // Speed by gait, through the status effects, eased toward; in the air only a little control.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateWalking(float dt)
    {
        if (m_body == null) return;
        Vector3 moveDir = CanMove() ? m_moveDir : Vector3.zero;
        m_running = CheckRun(moveDir, dt);
        float speed = m_walk ? m_walkSpeed : m_running ? m_runSpeed : m_speed;
        if (InAttack()) speed *= GetAttackSpeedFactorMovement();
        m_seman.ApplyStatusEffectSpeedMods(ref speed, moveDir);
        Vector3 want = moveDir * speed;
        m_currentVel = Vector3.Lerp(m_currentVel, want, Mathf.Clamp01(m_acceleration * dt * 10f));
        if (IsOnGround())
            m_currentVel = Vector3.ProjectOnPlane(m_currentVel, m_lastGroundNormal);

        Vector3 vel = m_body.linearVelocity;
        // Walking drives the body's level speed; its vertical speed stays the body's own (gravity,
        // the ground under it, a jump), so a steep climb is slower than the walk wants.
        Vector3 change = m_currentVel + m_pushForce - vel;
        change.y = 0f;
        if (!IsOnGround()) change *= AirControl;
        m_body.linearVelocity = vel + change;

        if (moveDir.magnitude > 0.1f || InAttack()) UpdateRotation(m_running ? m_runTurnSpeed : m_turnSpeed, dt);
    }

    // Turns toward the level look direction at the turn speed (degrees a second).
    private void UpdateRotation(float turnSpeed, float dt)
    {
        Vector3 look = m_lookDir;
        look.y = 0f;
        if (look.sqrMagnitude < 1e-6f) return;
        Quaternion to = Quaternion.LookRotation(look.normalized);
        transform.rotation = Quaternion.RotateTowards(transform.rotation, to, turnSpeed * dt);
    }

    // Up and forward from the ground; a forced jump (a leap) needs no ground.
    public void Jump(bool force = false)
    {
        if (m_body == null || IsDead()) return;
        if (!force && (!IsOnGround() || InAttack() || IsStaggering())) return;
        bool tired = !HaveStamina(m_jumpStaminaUsage);
        if (!tired) UseStamina(m_jumpStaminaUsage);
        Vector3 vel = m_body.linearVelocity;
        Vector3 up = (m_lastGroundNormal + Vector3.up).normalized;
        float along = Vector3.Dot(up, vel);
        if (along < m_jumpForce) vel += up * (m_jumpForce - along);
        vel += (IsPlayer() ? m_moveDir : transform.forward) * m_jumpForceForward;
        if (tired) vel *= m_jumpForceTiredFactor;
        m_body.linearVelocity = vel;
        m_groundContact = false;
        if (m_zanim != null) m_zanim.SetTrigger("jump");
    }
}
