// Stand-in for the game's SapCollector (sap extractor): on a ResourceRoot, its owner's ticks drain the root and
// raise the sap level in its ZDO up to a maximum; extracting spawns the sap.
using System;
using UnityEngine;

public class SapCollector : MonoBehaviour
{
    public string m_name = "";
    public ItemDrop m_spawnItem;
    public Transform m_spawnPoint;
    public EffectList m_spawnEffect = new EffectList();
    public int m_maxLevel = 10;
    public float m_secPerUnit = 60f;
    public ResourceRoot m_root;
    public bool m_full;

    private ZNetView m_nview;

    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview == null || m_nview.GetZDO() == null)
        {
            return;
        }
        m_nview.Register("RPC_Extract", RPC_Extract);
        m_nview.Register("RPC_UpdateEffects", RPC_UpdateEffects);
    }

    public int GetLevel() => m_nview.GetZDO().GetInt(ZDOVars.s_level, 0);

    public string GetHoverText()
    {
        return m_name + " ( " + GetLevel() + " / " + m_maxLevel + " )";
    }

    public float GetTimeSinceLastUpdate()
    {
        ZDO zdo = m_nview.GetZDO();
        long now = ZNet.instance.GetTime().Ticks;
        long last = zdo.GetLong(ZDOVars.s_lastTime, now);
        zdo.Set(ZDOVars.s_lastTime, now);
        return (float)TimeSpan.FromTicks(Math.Max(0L, now - last)).TotalSeconds;
    }

    public void UpdateTick()
    {
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner())
        {
            return;
        }
        ZDO zdo = m_nview.GetZDO();
        float product = zdo.GetFloat(ZDOVars.s_product, 0f) + GetTimeSinceLastUpdate();
        if (product >= m_secPerUnit)
        {
            int units = (int)(product / m_secPerUnit);
            IncreseLevel(units);
            product -= units * m_secPerUnit;
        }
        zdo.Set(ZDOVars.s_product, product);
    }

    // Takes i units from the root, if it gives them, into the level.
    public void IncreseLevel(int i)
    {
        if (m_root != null && !m_root.Drain(i))
        {
            return;
        }
        m_nview.GetZDO().Set(ZDOVars.s_level, Mathf.Clamp(GetLevel() + i, 0, m_maxLevel));
        m_nview.InvokeRPC(ZNetView.Everybody, "RPC_UpdateEffects");
    }

    public void RPC_Extract(long caller)
    {
        int level = GetLevel();
        if (!m_nview.IsOwner() || level <= 0 || m_spawnItem == null)
        {
            return;
        }
        Vector3 point = m_spawnPoint != null ? m_spawnPoint.position : transform.position + Vector3.up;
        m_spawnEffect.Create(point, Quaternion.identity);
        for (int i = 0; i < level; i++)
        {
            Instantiate(m_spawnItem.gameObject, point, Quaternion.identity);
        }
        m_nview.GetZDO().Set(ZDOVars.s_level, 0);
        m_nview.InvokeRPC(ZNetView.Everybody, "RPC_UpdateEffects");
    }

    // Shows the collector full or not; kept as a flag here.
    public void RPC_UpdateEffects(long caller)
    {
        m_full = GetLevel() >= m_maxLevel;
    }
}
