// Stand-in for the game's ZDO, ZDOID and ZDOVars (Valheim): an object's network data, kept by key.
using System.Collections.Generic;
using UnityEngine;

public partial struct ZDOID
{
    public ZDOID(long userID, uint id)
    {
        UserID = userID;
        ID = id;
    }

    public long UserID { get; }
    public uint ID { get; }
}

public partial class ZDO
{
    public ZDOID m_uid;
    private long m_owner;
    private int m_prefab;
    // Values by key hash and type: a key set as an int is not the same value as that key set as a string.
    private readonly Dictionary<(int, System.Type), object> m_values = new Dictionary<(int, System.Type), object>();

    public ZDO(ZDOID id) => m_uid = id;

    // Raised by every change, so a reader can tell that what it read before is stale.
    public uint DataRevision { get; private set; }

    // False once ZDOMan has destroyed it.
    public bool Valid { get; internal set; } = true;

    public bool IsValid() => Valid;
    public int GetPrefab() => m_prefab;
    public void SetPrefab(int prefab) => m_prefab = prefab;
    public long GetOwner() => m_owner;
    public void SetOwner(long uid) => m_owner = uid;
    public bool HasOwner() => m_owner != 0L;
    public bool IsOwner() => m_owner == ZDOMan.GetSessionID();

    private void Put<T>(int hash, T value)
    {
        m_values[(hash, typeof(T))] = value;
        DataRevision++;
    }

    private T Get<T>(int hash, T defaultValue) => m_values.TryGetValue((hash, typeof(T)), out var v) ? (T)v : defaultValue;

    public void Set(int hash, int value) => Put(hash, value);
    public void Set(int hash, bool value) => Put(hash, value ? 1 : 0);
    public void Set(int hash, long value) => Put(hash, value);
    public void Set(int hash, float value) => Put(hash, value);
    public void Set(int hash, string value) => Put(hash, value);
    public void Set(string name, int value) => Put(name.GetStableHashCode(), value);
    public void Set(string name, long value) => Put(name.GetStableHashCode(), value);
    public void Set(string name, float value) => Put(name.GetStableHashCode(), value);
    public void Set(string name, string value) => Put(name.GetStableHashCode(), value);

    public int GetInt(int hash, int defaultValue = 0) => Get(hash, defaultValue);
    public bool GetBool(int hash, bool defaultValue = false) => Get(hash, defaultValue ? 1 : 0) != 0;
    public long GetLong(int hash, long defaultValue = 0L) => Get(hash, defaultValue);
    public float GetFloat(int hash, float defaultValue = 0f) => Get(hash, defaultValue);
    public string GetString(int hash, string defaultValue = "") => Get(hash, defaultValue);
    /// <summary>
    /// No Set here takes a byte array, so this always returns the default, while the game's ZDO can
    /// store byte arrays.
    /// </summary>
    public byte[] GetByteArray(int hash, byte[] defaultValue = null) => Get(hash, defaultValue);
    public int GetInt(string name, int defaultValue = 0) => Get(name.GetStableHashCode(), defaultValue);
    public long GetLong(string name, long defaultValue = 0L) => Get(name.GetStableHashCode(), defaultValue);
    public float GetFloat(string name, float defaultValue = 0f) => Get(name.GetStableHashCode(), defaultValue);
    public string GetString(string name, string defaultValue = "") => Get(name.GetStableHashCode(), defaultValue);
}

// The hashed keys of the values the game keeps in a ZDO.
public static partial class ZDOVars
{
    public static readonly int s_health = "health".GetStableHashCode();
    public static readonly int s_maxHealth = "max_health".GetStableHashCode();
    public static readonly int s_level = "level".GetStableHashCode();
    public static readonly int s_tamed = "tamed".GetStableHashCode();
    public static readonly int s_tameLastFeeding = "TameLastFeeding".GetStableHashCode();
    public static readonly int s_haveSaddleHash = "HaveSaddle".GetStableHashCode();
    public static readonly int s_user = "user".GetStableHashCode();
    public static readonly int s_pregnant = "pregnant".GetStableHashCode();
    public static readonly int s_items = "items".GetStableHashCode();
    public static readonly int s_stack = "stack".GetStableHashCode();
    public static readonly int s_quality = "quality".GetStableHashCode();
    public static readonly int s_variant = "variant".GetStableHashCode();
    public static readonly int s_durability = "durability".GetStableHashCode();
    public static readonly int s_crafterID = "crafterID".GetStableHashCode();
    public static readonly int s_crafterName = "crafterName".GetStableHashCode();
}
