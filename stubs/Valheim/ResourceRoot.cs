// Stand-in for the game's ResourceRoot (ancient root): a level of sap in its ZDO that regrows over time up to
// a maximum and is drained by sap extractors.
using System;
using UnityEngine;

public class ResourceRoot : MonoBehaviour
{
    public float m_maxLevel = 50f;
    public float m_regenPerSec = 0.0025f;

    private ZNetView m_nview;

    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview != null && m_nview.IsOwner() && m_nview.GetZDO().GetFloat(ZDOVars.s_level, -1f) < 0f)
        {
            m_nview.GetZDO().Set(ZDOVars.s_level, m_maxLevel);
        }
    }

    public float GetLevel() => m_nview.GetZDO().GetFloat(ZDOVars.s_level, m_maxLevel);

    public bool CanDrain(float amount) => GetLevel() > amount;

    public bool Drain(float amount)
    {
        if (!m_nview.IsValid() || !CanDrain(amount))
        {
            return false;
        }
        m_nview.GetZDO().Set(ZDOVars.s_level, GetLevel() - amount);
        return true;
    }

    public virtual void UpdateTick()
    {
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner())
        {
            return;
        }
        ZDO zdo = m_nview.GetZDO();
        long now = ZNet.instance.GetTime().Ticks;
        long last = zdo.GetLong(ZDOVars.s_lastTime, now);
        zdo.Set(ZDOVars.s_lastTime, now);
        float seconds = (float)TimeSpan.FromTicks(Math.Max(0L, now - last)).TotalSeconds;
        zdo.Set(ZDOVars.s_level, Mathf.Min(GetLevel() + seconds * m_regenPerSec, m_maxLevel));
    }
}
