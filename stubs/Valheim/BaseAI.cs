// Stand-in for the game's BaseAI class (Valheim): steering, idle wandering, friend or foe.
using System;
using UnityEngine;

public partial class BaseAI : MonoBehaviour
{
    public float m_viewRange = 50f;
    public bool m_avoidWater = true;
    public float m_jumpInterval;
    public float m_randomMoveInterval = 5f;
    public float m_randomMoveRange = 4f;

    protected ZNetView m_nview;
    protected Character m_character;
    protected Vector3 m_spawnPoint;

    private bool m_alerted;
    private float m_randomMoveTimer;
    private bool m_haveRandomTarget;
    private Vector3 m_randomMoveTarget;

    protected virtual void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_character = GetComponent<Character>();
        m_spawnPoint = transform.position;
        var zdo = m_nview != null ? m_nview.GetZDO() : null;
        if (zdo != null && zdo.GetLong("spawntime", 0L) == 0L)
            zdo.Set("spawntime", ZNet.instance.GetTime().Ticks);
    }

    protected virtual void FixedUpdate()
    {
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner()) return;
        UpdateAI(Time.fixedDeltaTime);
    }

    // Thinks one step; false when this creature cannot act at all.
    public virtual bool UpdateAI(float dt)
    {
        return m_character != null && !m_character.IsDead();
    }

    public void SetAlerted(bool alert)
    {
        m_alerted = alert;
    }

    public bool IsAlerted() => m_alerted;

    public TimeSpan GetTimeSinceSpawned()
    {
        long ticks = m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetLong("spawntime", 0L) : 0L;
        if (ticks == 0L) return TimeSpan.Zero;
        return ZNet.instance.GetTime() - new DateTime(ticks);
    }

    // Steers one step along dir, turning to face it.
    public void MoveTowards(Vector3 dir, bool run)
    {
        dir.y = 0f;
        dir = dir.normalized;
        m_character.SetRun(run);
        m_character.SetMoveDir(dir);
        if (dir.sqrMagnitude > 0f) m_character.SetLookDir(dir);
    }

    public void StopMoving()
    {
        m_character.SetMoveDir(Vector3.zero);
    }

    // True once within distance of the point.
    public bool MoveTo(float dt, Vector3 point, float distance, bool run)
    {
        // Heads straight for the point over level ground, with no path search. The game's BaseAI
        // plans a route with its pathfinding here instead.
        var to = point - transform.position;
        to.y = 0f;
        if (to.magnitude <= Mathf.Max(distance, 0.2f))
        {
            StopMoving();
            return true;
        }
        MoveTowards(to, run);
        return false;
    }

    // Wanders around the spawn point: a new spot every m_randomMoveInterval seconds.
    protected void IdleMovement(float dt)
    {
        m_randomMoveTimer += dt;
        if (m_randomMoveTimer > m_randomMoveInterval)
        {
            m_randomMoveTimer = 0f;
            var r = UnityEngine.Random.insideUnitSphere * m_randomMoveRange;
            m_randomMoveTarget = m_spawnPoint + new Vector3(r.x, 0f, r.z);
            m_haveRandomTarget = m_randomMoveRange > 0f;
        }
        if (!m_haveRandomTarget || MoveTo(dt, m_randomMoveTarget, 0.5f, false))
        {
            m_haveRandomTarget = false;
            StopMoving();
        }
    }

    // Tame creatures side with each other and with players; otherwise factions decide.
    public static bool IsEnemy(Character a, Character b)
    {
        if (a == null || b == null || a == b) return false;
        bool tameA = a.IsTamed(), tameB = b.IsTamed();
        if (tameA || tameB)
        {
            if (tameA && tameB) return false;
            if ((tameA && b.IsPlayer()) || (tameB && a.IsPlayer())) return false;
            return true;
        }
        return a.m_faction != b.m_faction;
    }
}
