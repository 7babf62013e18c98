// Stand-in for the game's ZNetView and ZNetScene (Valheim): scene objects bound to their ZDO, RPCs on one peer, prefabs by name.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class ZNetView : MonoBehaviour
{
    /// <summary>An RPC target meaning every peer.</summary>
    public const long Everybody = 0L;

    public bool m_persistent = true;

    private ZDO m_zdo;
    private readonly Dictionary<int, Action<long, object[]>> m_functions = new Dictionary<int, Action<long, object[]>>();

    private void Awake()
    {
        if (ZDOMan.instance == null) return;
        m_zdo = ZDOMan.instance.CreateNewZDO(transform.position, Utils.GetPrefabName(gameObject).GetStableHashCode());
        m_zdo.SetRotation(transform.rotation);
        ZNetScene.instance?.AddInstance(m_zdo, this);
    }

    private void OnDestroy()
    {
        if (m_zdo != null) ZNetScene.instance?.RemoveInstance(m_zdo);
    }

    public ZDO GetZDO() => m_zdo;
    public bool IsValid() => m_zdo != null && m_zdo.IsValid();
    public bool IsOwner() => IsValid() && m_zdo.IsOwner();
    public bool HasOwner() => IsValid() && m_zdo.HasOwner();
    public void ClaimOwnership() => m_zdo?.SetOwner(ZDOMan.GetSessionID());
    public void ResetZDO() => m_zdo = null;

    /// <summary>Destroys the object and its ZDO.</summary>
    public void Destroy() => ZNetScene.instance.Destroy(gameObject);

    public void Register(string name, Action<long> f)
    {
        m_functions[name.GetStableHashCode()] = (sender, args) => f(sender);
    }

    public void Register<T>(string name, Action<long, T> f)
    {
        m_functions[name.GetStableHashCode()] = (sender, args) => f(sender, Arg<T>(args, 0));
    }

    public void Register<T, U>(string name, Action<long, T, U> f)
    {
        m_functions[name.GetStableHashCode()] = (sender, args) => f(sender, Arg<T>(args, 0), Arg<U>(args, 1));
    }

    public void Register<T, U, V>(string name, Action<long, T, U, V> f)
    {
        m_functions[name.GetStableHashCode()] = (sender, args) => f(sender, Arg<T>(args, 0), Arg<U>(args, 1), Arg<V>(args, 2));
    }

    public void Unregister(string name)
    {
        m_functions.Remove(name.GetStableHashCode());
    }

    /// <summary>Calls the handler on the object's owner (here: this peer, when it owns the object).</summary>
    public void InvokeRPC(string method, params object[] parameters)
    {
        if (m_zdo == null) return;
        InvokeRPC(m_zdo.GetOwner(), method, parameters);
    }

    /// <summary>
    /// Calls the handler at once when the target is this peer or everybody, with this peer as sender.
    /// Another target is a peer that is not here: the call goes nowhere.
    /// </summary>
    public void InvokeRPC(long targetID, string method, params object[] parameters)
    {
        long me = ZDOMan.GetSessionID();
        if (targetID != Everybody && targetID != me) return;
        if (!IsValid() || !m_functions.TryGetValue(method.GetStableHashCode(), out var f)) return;
        f(me, parameters ?? new object[0]);
    }

    // What the receiver gets: a package arrives as a fresh copy read from its start, a number in the handler's type.
    private static T Arg<T>(object[] args, int i)
    {
        object o = i < args.Length ? args[i] : null;
        if (o is ZPackage pkg) o = pkg.Copy();
        if (o == null || o is T) return (T)o;
        return (T)Convert.ChangeType(o, typeof(T));
    }
}

public partial class ZNetScene : MonoBehaviour
{
    public List<GameObject> m_prefabs = new List<GameObject>();
    public List<GameObject> m_nonNetViewPrefabs = new List<GameObject>();
    public readonly Dictionary<int, GameObject> m_namedPrefabs = new Dictionary<int, GameObject>();
    private readonly Dictionary<ZDO, ZNetView> m_instances = new Dictionary<ZDO, ZNetView>();

    public static ZNetScene instance { get; private set; }

    private void Awake()
    {
        instance = this;
        UpdateNamedPrefabs();
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    private void UpdateNamedPrefabs()
    {
        foreach (var list in new[] { m_prefabs, m_nonNetViewPrefabs })
        foreach (var p in list)
        {
            if (p != null) m_namedPrefabs[p.name.GetStableHashCode()] = p;
        }
    }

    public GameObject GetPrefab(string name) => GetPrefab(name.GetStableHashCode());

    public GameObject GetPrefab(int hash)
    {
        if (m_namedPrefabs.TryGetValue(hash, out var p) && p != null) return p;
        // Prefabs put into the lists after Awake are picked up here.
        UpdateNamedPrefabs();
        return m_namedPrefabs.TryGetValue(hash, out p) ? p : null;
    }

    internal void AddInstance(ZDO zdo, ZNetView view) => m_instances[zdo] = view;
    internal void RemoveInstance(ZDO zdo) => m_instances.Remove(zdo);

    public ZNetView FindInstance(ZDO zdo) => zdo != null && m_instances.TryGetValue(zdo, out var v) ? v : null;

    /// <summary>Destroys a networked object together with its ZDO.</summary>
    public void Destroy(GameObject go)
    {
        var view = go.GetComponent<ZNetView>();
        if (view != null && view.GetZDO() != null)
        {
            var zdo = view.GetZDO();
            RemoveInstance(zdo);
            view.ResetZDO();
            ZDOMan.instance?.DestroyZDO(zdo);
        }
        UnityEngine.Object.Destroy(go);
    }
}
