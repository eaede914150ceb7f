// Stand-in for the game's ZDOMan: creates and keeps every ZDO of this process, indexed by id and by world
// sector, with this process's session (peer) id as the owner of what it creates.
using System.Collections.Generic;
using UnityEngine;

public class ZDOMan
{
    public const int SectorWidth = 100;
    public const float SectorSize = 64f;

    public static ZDOMan instance;

    public long m_sessionID;
    public List<ZDO>[] m_objectsBySector = new List<ZDO>[SectorWidth * SectorWidth];
    public readonly Dictionary<ZDOID, ZDO> m_objectsByID = new();
    public readonly HashSet<ZDOID> m_forceSent = new();

    private uint m_nextUid = 1;
    private readonly Dictionary<ZDO, int> m_sectorOf = new();

    public ZDOMan(long sessionID)
    {
        m_sessionID = sessionID;
        instance = this;
    }

    public static long GetSessionID() => instance == null ? 0L : instance.m_sessionID;

    public ZDO CreateNewZDO(Vector3 position, int prefabHash)
    {
        var zdo = new ZDO(new ZDOID(m_sessionID, m_nextUid++));
        zdo.SetPrefab(prefabHash);
        zdo.SetOwner(m_sessionID);
        m_objectsByID[zdo.m_uid] = zdo;
        zdo.SetPosition(position);
        return zdo;
    }

    public ZDO GetZDO(ZDOID id)
    {
        return id.IsNone() ? null : m_objectsByID.TryGetValue(id, out ZDO zdo) ? zdo : null;
    }

    public void DestroyZDO(ZDO zdo)
    {
        m_objectsByID.Remove(zdo.m_uid);
        if (m_sectorOf.TryGetValue(zdo, out int sector))
        {
            m_objectsBySector[sector]?.Remove(zdo);
            m_sectorOf.Remove(zdo);
        }
    }

    public void UpdateSector(ZDO zdo)
    {
        if (!m_objectsByID.ContainsKey(zdo.m_uid))
        {
            return;
        }
        Vector3 p = zdo.GetPosition();
        int x = Mathf.Clamp(Mathf.FloorToInt(p.x / SectorSize) + SectorWidth / 2, 0, SectorWidth - 1);
        int y = Mathf.Clamp(Mathf.FloorToInt(p.z / SectorSize) + SectorWidth / 2, 0, SectorWidth - 1);
        int index = y * SectorWidth + x;
        if (m_sectorOf.TryGetValue(zdo, out int old))
        {
            if (old == index)
            {
                return;
            }
            m_objectsBySector[old]?.Remove(zdo);
        }
        (m_objectsBySector[index] ??= new List<ZDO>()).Add(zdo);
        m_sectorOf[zdo] = index;
    }

    // Every portal in the world: ZDOs whose prefab carries a TeleportWorld.
    public List<ZDO> GetPortalList()
    {
        var portals = new List<ZDO>();
        if (ZNetScene.instance == null)
        {
            return portals;
        }
        foreach (ZDO zdo in m_objectsByID.Values)
        {
            GameObject prefab = ZNetScene.instance.GetPrefab(zdo.GetPrefab());
            if (prefab != null && prefab.GetComponent<TeleportWorld>() != null)
            {
                portals.Add(zdo);
            }
        }
        return portals;
    }

    // Single process: nothing travels, the id is only noted as sent.
    public void ForceSendZDO(ZDOID id)
    {
        m_forceSent.Add(id);
    }

    /// <summary>
    /// peerID is ignored here; the game sends the ZDO to that one peer.
    /// </summary>
    public void ForceSendZDO(long peerID, ZDOID id)
    {
        m_forceSent.Add(id);
    }

    public void Update(float dt)
    {
        // The game's update sends and receives ZDO data; this stub only drops force-sent ids whose
        // ZDO is gone.
        m_forceSent.RemoveWhere(id => !m_objectsByID.ContainsKey(id));
    }
}
