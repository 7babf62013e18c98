// Stand-in for the game's ZNet, ZNetPeer and ZDOMan (Valheim): one peer that hosts its own world.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class ZNetPeer
{
    public long m_uid;
}

public partial class ZNet : MonoBehaviour
{
    private static bool s_isServer = true;
    private static World s_world;

    // Network time in seconds: it starts an hour into the world and runs with the game.
    public double m_netTime = 3600.0;
    private readonly List<ZNetPeer> m_peers = new List<ZNetPeer>();

    public static ZNet instance { get; private set; }

    private void Awake()
    {
        instance = this;
        new ZDOMan();
    }

    private void Update() => m_netTime += Time.deltaTime;

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public DateTime GetTime() => new DateTime(TimeSpan.FromSeconds(m_netTime).Ticks);
    public bool IsServer() => s_isServer;

    // The other peers: there are none.
    public List<ZNetPeer> GetPeers() => m_peers;

    // The server as a client sees it; null on the server itself.
    public ZNetPeer GetServerPeer() => s_isServer || m_peers.Count == 0 ? null : m_peers[0];

    public static void SetServer(bool server, bool openServer, bool publicServer, string serverName, string password, World world)
    {
        s_isServer = server;
        s_world = world;
    }


    // Forgets a remote host: this peer hosts.
    public static void ResetServerHost() => s_isServer = true;
}

public partial class ZDOMan
{
    private static long s_sessionID;
    private readonly Dictionary<ZDOID, ZDO> m_objects = new Dictionary<ZDOID, ZDO>();
    private uint m_nextUid = 1;

    public ZDOMan()
    {
        if (s_sessionID == 0L) s_sessionID = 1L + new System.Random().Next();
        instance = this;
    }

    public static ZDOMan instance { get; private set; }

    // This peer's id: the owner of what it makes and the sender of its RPCs.
    public static long GetSessionID() => s_sessionID;

    public ZDO CreateNewZDO(Vector3 position, int prefabHash)
    {
        var zdo = new ZDO(new ZDOID(s_sessionID, m_nextUid++));
        zdo.SetOwner(s_sessionID);
        zdo.SetPrefab(prefabHash);
        m_objects[zdo.m_uid] = zdo;
        return zdo;
    }

    public ZDO GetZDO(ZDOID id) => m_objects.TryGetValue(id, out var zdo) ? zdo : null;

    public void DestroyZDO(ZDO zdo)
    {
        zdo.Valid = false;
        m_objects.Remove(zdo.m_uid);
    }

    // Sends an object's data to the other peers at once: there are none.
    public void ForceSendZDO(ZDOID id)
    {
    }
}
