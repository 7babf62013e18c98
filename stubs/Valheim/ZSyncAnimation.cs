// Stand-in for the game's ZSyncAnimation class (Valheim): animation values kept in the object's ZDO.
using UnityEngine;

public partial class ZSyncAnimation : MonoBehaviour
{
    // Where the game keeps synced animation values among a ZDO's ints and floats.
    private const int Base = 438569;

    private ZNetView m_nview;
    private string m_lastTrigger = "";

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
    }

    public static int GetHash(string name) => name.GetStableHashCode();

    private ZDO Zdo() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO() : null;

    public void SetBool(string name, bool value) => SetBool(GetHash(name), value);

    public void SetBool(int hash, bool value) => Zdo()?.Set(Base + hash, value);

    public bool GetBool(string name) => Zdo()?.GetBool(Base + GetHash(name)) ?? false;

    public void SetFloat(string name, float value) => SetFloat(GetHash(name), value);

    public void SetFloat(int hash, float value) => Zdo()?.Set(Base + hash, value);

    public float GetFloat(string name) => Zdo()?.GetFloat(Base + GetHash(name)) ?? 0f;

    // A trigger fires once; the last one fired is kept for who wants to know.
    public void SetTrigger(string name)
    {
        m_lastTrigger = name;
    }

    public string GetLastTrigger() => m_lastTrigger;
}
