// Stand-in for the game's Procreation class (Valheim): tame creatures fall in love, carry and give birth.
using System;
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class Procreation : MonoBehaviour
{
    public float m_updateInterval = 10f;
    public float m_totalCheckRange = 10f;
    public int m_maxCreatures = 4;
    public float m_partnerCheckRange = 3f;
    public float m_pregnancyChance = 0.5f;
    public float m_pregnancyDuration = 10f;
    public int m_requiredLovePoints = 4;
    public GameObject m_offspring;
    public int m_minOffspringLevel;
    public float m_spawnOffset = 2f;

    private ZNetView m_nview;
    private Character m_character;
    private BaseAI m_baseAI;
    private Tameable m_tameable;
    private float m_timer;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_character = GetComponent<Character>();
        m_baseAI = GetComponent<BaseAI>();
        m_tameable = GetComponent<Tameable>();
    }

    private void Update()
    {
        m_timer += Time.deltaTime;
        if (m_timer < m_updateInterval) return;
        m_timer = 0f;
        Procreate();
    }

    // One step: a carrying mother gives birth when due; otherwise a fed, calm tame with a
    // partner near gains love, and enough love makes it pregnant.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Procreate()
    {
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner() || !m_character.IsTamed()) return;
        var zdo = m_nview.GetZDO();
        if (IsPregnant())
        {
            if (!IsDue()) return;
            zdo.Set(ZDOVars.s_pregnant, 0L);
            var go = Instantiate(m_offspring, transform.position - transform.forward * m_spawnOffset,
                Quaternion.LookRotation(-transform.forward, Vector3.up));
            var child = go.GetComponent<Character>();
            if (child != null)
            {
                child.SetTamed(m_character.IsTamed());
                child.SetLevel(Mathf.Max(m_minOffspringLevel, m_character.GetLevel()));
            }
            return;
        }
        if (UnityEngine.Random.value > m_pregnancyChance) return;
        if ((m_baseAI != null && m_baseAI.IsAlerted()) || (m_tameable != null && m_tameable.IsHungry())) return;
        // The herd in range counts the grown and their young; partners are grown ones only.
        int kin = 0, partners = 0;
        string me = Utils.GetPrefabName(gameObject);
        string young = m_offspring != null ? Utils.GetPrefabName(m_offspring) : me;
        foreach (var c in Character.GetAllCharacters())
        {
            if (c == null) continue;
            string name = Utils.GetPrefabName(c.gameObject);
            if (name != me && name != young) continue;
            float d = Vector3.Distance(c.transform.position, transform.position);
            if (d <= m_totalCheckRange) kin++;
            if (name == me && d <= m_partnerCheckRange && c.IsTamed()) partners++;
        }
        if (partners < 2 || kin >= m_maxCreatures) return;
        int love = zdo.GetInt("lovePoints", 0) + 1;
        if (love < m_requiredLovePoints)
        {
            zdo.Set("lovePoints", love);
            return;
        }
        zdo.Set("lovePoints", 0);
        // No love or birth effects play in this stub, while the game's Procreation shows effects
        // as love grows and when young are born.
        zdo.Set(ZDOVars.s_pregnant, ZNet.instance.GetTime().Ticks);
    }

    public bool IsPregnant() => m_nview.GetZDO().GetLong(ZDOVars.s_pregnant, 0L) != 0L;

    private bool IsDue()
    {
        var since = new DateTime(m_nview.GetZDO().GetLong(ZDOVars.s_pregnant, 0L));
        return (ZNet.instance.GetTime() - since).TotalSeconds > m_pregnancyDuration;
    }
}
