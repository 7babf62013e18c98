// Stand-in for the game's ZSyncAnimation class (Valheim): animation values set on the animator and kept in the object's ZDO.
using UnityEngine;

public partial class ZSyncAnimation : MonoBehaviour
{
    // Where the game keeps synced animation values among a ZDO's ints and floats.
    private const int Base = 438569;

    private ZNetView m_nview;
    private Animator m_animator;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_animator = GetComponentInChildren<Animator>();
    }

    public static int GetHash(string name) => Animator.StringToHash(name);

    private ZDO Zdo() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO() : null;

    public void SetBool(string name, bool value) => SetBool(GetHash(name), value);

    public void SetBool(int hash, bool value)
    {
        if (m_animator != null) m_animator.SetBool(hash, value);
        Zdo()?.Set(Base + hash, value);
    }

    public void SetFloat(string name, float value) => SetFloat(GetHash(name), value);

    public void SetFloat(int hash, float value)
    {
        if (m_animator != null) m_animator.SetFloat(hash, value);
        Zdo()?.Set(Base + hash, value);
    }

    public void SetTrigger(string name)
    {
        if (m_animator != null) m_animator.SetTrigger(name);
    }
}
