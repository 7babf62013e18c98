// Stand-in for the game's Growup class (Valheim): a young creature is replaced by the grown one.
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class Growup : MonoBehaviour
{
    public float m_growTime = 60f;
    public GameObject m_grownPrefab;

    private BaseAI m_baseAI;
    private ZNetView m_nview;
    private float m_timer;

    private void Awake()
    {
        m_baseAI = GetComponent<BaseAI>();
        m_nview = GetComponent<ZNetView>();
    }

    private void Update()
    {
        m_timer += Time.deltaTime;
        if (m_timer < 10f) return;
        m_timer = 0f;
        GrowUpdate();
    }

    // Old enough: the grown creature takes its place, as tame and of the same level.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GrowUpdate()
    {
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner()) return;
        if (m_baseAI.GetTimeSinceSpawned().TotalSeconds <= m_growTime) return;
        var young = GetComponent<Character>();
        var grown = Instantiate(m_grownPrefab, transform.position, transform.rotation).GetComponent<Character>();
        if (young != null && grown != null)
        {
            grown.SetTamed(young.IsTamed());
            grown.SetLevel(young.GetLevel());
        }
        m_nview.Destroy();
    }
}
