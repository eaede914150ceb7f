// Stand-in for the game's Tameable: a tamed creature's feeding clock (last feeding time in its ZDO); it is
// hungry once m_fedDuration seconds have passed since it last ate.
using System;
using UnityEngine;

public class Tameable : MonoBehaviour
{
    public float m_fedDuration = 30f;
    public float m_unsummonDistance;
    public bool m_startsTamed;

    private ZNetView m_nview;

    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        MonsterAI ai = GetComponent<MonsterAI>();
        if (ai != null)
        {
            ai.m_tamable = this;
            ai.m_onConsumedItem = OnConsumedItem;
        }
    }

    public bool IsHungry()
    {
        if (m_nview == null || !m_nview.IsValid())
        {
            return false;
        }
        long fed = m_nview.GetZDO().GetLong(ZDOVars.s_tameLastFeeding, 0L);
        return fed == 0L || (ZNet.instance.GetTime() - new DateTime(fed)).TotalSeconds > m_fedDuration;
    }

    public void OnConsumedItem(ItemDrop item)
    {
        ResetFeedingTimer();
    }

    public void ResetFeedingTimer()
    {
        if (m_nview != null && m_nview.IsValid())
        {
            m_nview.GetZDO().Set(ZDOVars.s_tameLastFeeding, ZNet.instance.GetTime().Ticks);
        }
    }
}
