// Stand-in for the game's ZNet: this game's network session. One process is server and client at once; other
// peers are entries in m_peers that stand for the games a test plays.
using System;
using System.Collections.Generic;
using UnityEngine;

public class ZNet : MonoBehaviour
{
    public static ZNet instance;
    public static long s_uid = 1L;

    public bool m_isServer = true;
    public bool m_isDedicated;
    public double m_netTime = 2000.0;
    public List<ZNetPeer> m_peers = new List<ZNetPeer>();

    public void Awake()
    {
        instance = this;
        new ZDOMan(s_uid);
        new ZRoutedRpc(m_isServer);
    }

    public void OnDestroy()
    {
        if (instance == this)
        {
            instance = null;
        }
    }

    public void Update()
    {
        m_netTime += Time.deltaTime;
    }

    public static long GetUID() => s_uid;

    public bool IsServer() => m_isServer;

    public bool IsDedicated() => m_isDedicated;

    public List<ZNetPeer> GetPeers() => m_peers;

    public ZNetPeer GetPeer(long uid) => m_peers.Find(peer => peer.m_uid == uid);

    public ZNetPeer GetServerPeer() => m_isServer ? null : m_peers.Find(peer => peer.m_server);

    public DateTime GetTime() => new DateTime((long)(m_netTime * TimeSpan.TicksPerSecond));

    public double GetTimeSeconds() => m_netTime;
}
