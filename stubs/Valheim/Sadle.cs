// Stand-in for the game's Sadle class (Valheim): the saddle a rider mounts, steers through, and its stamina.
using System;
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class Sadle : MonoBehaviour, Interactable, Hoverable, IDoodadController
{
    public enum Speed
    {
        Stop,
        Walk,
        Run
    }

    public string m_hoverText = "";
    public Vector3 m_hoverOffset;
    public float m_maxUseRange = 10f;
    public Transform m_attachPoint;
    public Vector3 m_detachOffset = new Vector3(0f, 0.5f, 0f);
    public string m_attachAnimation = "attach_chair";
    public float m_maxStamina = 100f;
    public float m_runStaminaDrain = 10f;
    public float m_swimStaminaDrain = 10f;
    public float m_staminaRegenDelay = 1f;
    public float m_staminaRegen = 10f;
    public float m_staminaRegenHungry = 10f;
    public EffectList m_drownEffects = new EffectList();
    public Sprite m_mountIcon;

    [NonSerialized] public ZNetView m_nview;
    [NonSerialized] public Speed m_speed;
    [NonSerialized] public Vector3 m_controlDir;
    private Character m_character;
    private Tameable m_tambable;
    private MonsterAI m_monsterAI;

    private bool m_haveValidUser;
    private float m_staminaRegenTimer;

    private void Awake()
    {
        m_character = GetComponentInParent<Character>();
        m_nview = m_character.GetComponent<ZNetView>();
        m_tambable = m_character.GetComponent<Tameable>();
        m_monsterAI = m_character.GetComponent<MonsterAI>();
        m_nview.Register<long>("RequestControl", RPC_RequestControl);
        m_nview.Register<long>("ReleaseControl", RPC_ReleaseControl);
        m_nview.Register<bool>("RequestRespons", RPC_RequestRespons);
        m_nview.Register<Vector3, int>("Controls", RPC_Controls);
    }

    private void FixedUpdate()
    {
        if (m_nview == null || !m_nview.IsValid()) return;
        CalculateHaveValidUser();
        if (m_nview.IsOwner()) UpdateStamina(Time.fixedDeltaTime);
    }

    // ---- mounting ----

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Interact(Humanoid character, bool repeat, bool alt)
    {
        if (repeat || !m_nview.IsValid() || !InUseDistance(character) || !m_character.IsTamed()) return false;
        if (alt)
        {
            m_nview.InvokeRPC("RemoveSaddle", character.transform.position);
            return true;
        }
        var player = character as Player;
        if (player == null) return false;
        m_nview.InvokeRPC("RequestControl", player.GetPlayerID());
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool UseItem(Humanoid user, ItemDrop.ItemData item)
    {
        return false;
    }

    // The owner grants the seat to one rider at a time.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RPC_RequestControl(long sender, long playerID)
    {
        if (!m_nview.IsOwner()) return;
        CalculateHaveValidUser();
        if (GetUser() == playerID || !HaveValidUser())
        {
            m_nview.GetZDO().Set(ZDOVars.s_user, playerID);
            ResetControlls();
            m_nview.InvokeRPC(sender, "RequestRespons", true);
        }
        else
        {
            m_nview.InvokeRPC(sender, "RequestRespons", false);
        }
    }

    private void RPC_RequestRespons(long sender, bool granted)
    {
        var player = Player.m_localPlayer;
        if (player == null) return;
        if (!granted)
        {
            player.Message(MessageHud.MessageType.Center, "$msg_inuse");
            return;
        }
        player.StartDoodadControl(this);
        if (m_attachPoint != null)
            player.AttachStart(m_attachPoint, m_character.gameObject, false, false, false, m_attachAnimation, m_detachOffset, null);
        CalculateHaveValidUser();
    }

    public void OnUseStop(Player player)
    {
        m_nview.InvokeRPC("ReleaseControl", player.GetPlayerID());
        if (m_attachPoint != null) player.AttachStop();
    }

    private void RPC_ReleaseControl(long sender, long playerID)
    {
        if (!m_nview.IsOwner() || GetUser() != playerID) return;
        m_nview.GetZDO().Set(ZDOVars.s_user, 0L);
        ResetControlls();
        CalculateHaveValidUser();
    }

    public long GetUser() => m_nview.IsValid() ? m_nview.GetZDO().GetLong(ZDOVars.s_user, 0L) : 0L;

    public bool HaveValidUser() => m_haveValidUser;

    // A user counts while that player is alive and within reach of the seat.
    public void CalculateHaveValidUser()
    {
        m_haveValidUser = false;
        long user = GetUser();
        if (user == 0L) return;
        foreach (var c in Character.GetAllCharacters())
            if (c is Player p && p.GetPlayerID() == user)
            {
                m_haveValidUser = !p.IsDead() && InUseDistance(p);
                return;
            }
    }

    public bool InUseDistance(Humanoid human)
    {
        return Vector3.Distance(human.transform.position, m_attachPoint.position) < m_maxUseRange;
    }

    // ---- steering ----

    // The rider's keys: forward walks (or runs) where the rider looks, back or nothing stops.
    public void ApplyControlls(Vector3 moveDir, Vector3 lookDir, bool run, bool autoRun, bool block)
    {
        var speed = Speed.Stop;
        var dir = Vector3.zero;
        lookDir.y = 0f;
        // Speed is set afresh on every call, so letting go of the keys stops the mount here, while
        // in the game a mount holds its pace until the rider slows it.
        if (moveDir.z > -0.5f && moveDir.magnitude > 0.5f && lookDir.sqrMagnitude > 0.0001f)
        {
            speed = run || autoRun ? Speed.Run : Speed.Walk;
            dir = (Quaternion.LookRotation(lookDir.normalized) * moveDir).normalized;
        }
        m_nview.InvokeRPC("Controls", dir, (int)speed);
    }

    private void RPC_Controls(long sender, Vector3 rideDir, int rideSpeed)
    {
        if (!m_nview.IsOwner()) return;
        m_controlDir = rideDir;
        m_speed = (Speed)rideSpeed;
    }

    private void ResetControlls()
    {
        m_controlDir = Vector3.zero;
        m_speed = Speed.Stop;
    }

    // Moves the mount as its rider steers; false when there is no rider or nothing to do.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool UpdateRiding(float dt)
    {
        if (!isActiveAndEnabled || !m_character.IsTamed() || !HaveValidUser()) return false;
        if (m_speed == Speed.Stop || m_controlDir.sqrMagnitude < 0.0001f) return false;
        bool run = m_speed == Speed.Run && GetStamina() > 0f;
        m_character.SetWalk(m_speed == Speed.Walk);
        m_monsterAI.MoveTowards(m_controlDir, run);
        // Stamina drains only for running in this stub, and m_swimStaminaDrain and m_drownEffects
        // go unused, while the game also drains stamina while the mount swims.
        if (run) UseStamina(m_runStaminaDrain * dt);
        return true;
    }

    public Component GetControlledComponent() => m_character;

    public Vector3 GetPosition() => transform.position;

    public bool IsValid() => this != null;

    // ---- stamina, kept in the creature's ZDO ----

    public float GetMaxStamina() => m_maxStamina;

    public float GetStamina() => m_nview.IsValid() ? m_nview.GetZDO().GetFloat("stamina", GetMaxStamina()) : 0f;

    public void SetStamina(float stamina)
    {
        m_nview.GetZDO().Set("stamina", stamina);
    }

    public void UseStamina(float v)
    {
        if (v == 0f) return;
        SetStamina(Mathf.Max(0f, GetStamina() - v));
        m_staminaRegenTimer = m_staminaRegenDelay;
    }

    // Comes back per second after a short rest, slower when hungry.
    private void UpdateStamina(float dt)
    {
        m_staminaRegenTimer -= dt;
        if (m_staminaRegenTimer > 0f || m_character.InAttack()) return;
        float max = GetMaxStamina(), stamina = GetStamina();
        if (stamina == max) return;
        float regen = m_tambable != null && m_tambable.IsHungry() ? m_staminaRegenHungry : m_staminaRegen;
        SetStamina(stamina > max ? max : Mathf.Min(max, stamina + regen * dt));
    }

    // ---- hover ----

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverText()
    {
        var player = Player.m_localPlayer;
        if (player == null || !InUseDistance(player))
            return Localization.instance.Localize("<color=#888888>$piece_toofar</color>");
        return Localization.instance.Localize(m_hoverText + "\n[<color=yellow><b>$KEY_Use</b></color>] $hud_ride"
            + "\n[<color=yellow><b>$KEY_AltPlace + $KEY_Use</b></color>] $hud_saddle_remove");
    }

    public string GetHoverName() => Localization.instance.Localize(m_hoverText);
}
