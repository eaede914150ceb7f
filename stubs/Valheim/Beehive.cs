// Stand-in for the game's Beehive: the owner's updates add honey to the level in its ZDO as time passes, up to
// a maximum; extracting spawns the honey.
using System;
using UnityEngine;

public class Beehive : MonoBehaviour
{
    public string m_name = "";
    public ItemDrop m_honeyItem;
    public int m_maxHoney = 4;
    public float m_secPerUnit = 1200f;
    public Transform m_spawnPoint;

    private ZNetView m_nview;

    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview == null || m_nview.GetZDO() == null)
        {
            return;
        }
        m_nview.Register("RPC_Extract", RPC_Extract);
    }

    public int GetHoneyLevel() => m_nview.GetZDO().GetInt(ZDOVars.s_level, 0);

    public void UpdateBees()
    {
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner())
        {
            return;
        }
        ZDO zdo = m_nview.GetZDO();
        long now = ZNet.instance.GetTime().Ticks;
        long last = zdo.GetLong(ZDOVars.s_lastTime, now);
        zdo.Set(ZDOVars.s_lastTime, now);
        float product = zdo.GetFloat(ZDOVars.s_product, 0f) + (float)TimeSpan.FromTicks(Math.Max(0L, now - last)).TotalSeconds;
        if (product >= m_secPerUnit)
        {
            int units = (int)(product / m_secPerUnit);
            zdo.Set(ZDOVars.s_level, Mathf.Min(GetHoneyLevel() + units, m_maxHoney));
            product -= units * m_secPerUnit;
        }
        zdo.Set(ZDOVars.s_product, product);
    }

    public void RPC_Extract(long caller)
    {
        int level = GetHoneyLevel();
        if (!m_nview.IsOwner() || level <= 0 || m_honeyItem == null)
        {
            return;
        }
        Vector3 point = m_spawnPoint != null ? m_spawnPoint.position : transform.position + Vector3.up;
        for (int i = 0; i < level; i++)
        {
            Instantiate(m_honeyItem.gameObject, point, Quaternion.identity);
        }
        m_nview.GetZDO().Set(ZDOVars.s_level, 0);
    }
}
