// Stand-in for the game's ZNetView and ZNetScene (Valheim): objects bound to their ZDO, RPCs on one peer, prefabs by name.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class ZNetView : MonoBehaviour
{
    // An RPC target meaning every peer.
    public const long Everybody = 0L;

    private ZDO m_zdo;
    private readonly Dictionary<int, Action<long, object[]>> m_functions = new Dictionary<int, Action<long, object[]>>();

    private void Awake()
    {
        if (ZDOMan.instance == null) return;
        m_zdo = ZDOMan.instance.CreateNewZDO(transform.position, Utils.GetPrefabName(gameObject).GetStableHashCode());
    }

    public ZDO GetZDO() => m_zdo;
    public bool IsValid() => m_zdo != null && m_zdo.IsValid();
    public bool IsOwner() => IsValid() && m_zdo.IsOwner();
    public void ClaimOwnership() => m_zdo?.SetOwner(ZDOMan.GetSessionID());
    public void ResetZDO() => m_zdo = null;

    // Destroys the object and its ZDO.
    public void Destroy() => ZNetScene.instance.Destroy(gameObject);

    public void Register(string name, Action<long> f) => Add(name, (s, a) => f(s));
    public void Register<T>(string name, Action<long, T> f) => Add(name, (s, a) => f(s, Arg<T>(a, 0)));
    public void Register<T, U>(string name, Action<long, T, U> f) => Add(name, (s, a) => f(s, Arg<T>(a, 0), Arg<U>(a, 1)));
    public void Register<T, U, V>(string name, Action<long, T, U, V> f) => Add(name, (s, a) => f(s, Arg<T>(a, 0), Arg<U>(a, 1), Arg<V>(a, 2)));

    private void Add(string name, Action<long, object[]> f) => m_functions[name.GetStableHashCode()] = f;

    // To the object's owner.
    public void InvokeRPC(string method, params object[] parameters)
    {
        if (m_zdo != null) InvokeRPC(m_zdo.GetOwner(), method, parameters);
    }

    // Runs the handler at once when the target is this peer or everybody, with this peer as the sender;
    // any other target is a peer that is not here.
    public void InvokeRPC(long targetID, string method, params object[] parameters)
    {
        long me = ZDOMan.GetSessionID();
        if (targetID != Everybody && targetID != me) return;
        if (IsValid() && m_functions.TryGetValue(method.GetStableHashCode(), out var f)) f(me, parameters ?? new object[0]);
    }

    // What the receiver gets: a package as a fresh copy read from its start, a number in the handler's type.
    private static T Arg<T>(object[] args, int i)
    {
        object o = i < args.Length ? args[i] : null;
        if (o is ZPackage pkg) o = new ZPackage(pkg.GetArray());
        return o == null || o is T ? (T)o : (T)Convert.ChangeType(o, typeof(T));
    }
}

public partial class ZNetScene : MonoBehaviour
{
    public List<GameObject> m_prefabs = new List<GameObject>();
    public readonly Dictionary<int, GameObject> m_namedPrefabs = new Dictionary<int, GameObject>();

    public static ZNetScene instance { get; private set; }

    private void Awake() => instance = this;

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public GameObject GetPrefab(string name) => GetPrefab(name.GetStableHashCode());

    public GameObject GetPrefab(int hash)
    {
        if (m_namedPrefabs.TryGetValue(hash, out var p) && p != null) return p;
        // Prefabs put into m_prefabs since the last lookup are taken in here.
        foreach (var prefab in m_prefabs)
        {
            if (prefab != null) m_namedPrefabs[prefab.name.GetStableHashCode()] = prefab;
        }
        return m_namedPrefabs.TryGetValue(hash, out p) ? p : null;
    }

    // Destroys a networked object together with its ZDO.
    public void Destroy(GameObject go)
    {
        var view = go.GetComponent<ZNetView>();
        if (view != null && view.GetZDO() != null)
        {
            ZDOMan.instance?.DestroyZDO(view.GetZDO());
            view.ResetZDO();
        }
        UnityEngine.Object.Destroy(go);
    }
}
