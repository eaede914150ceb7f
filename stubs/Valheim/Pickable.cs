// Stand-in for the game's Pickable (berry bush, mushroom...): picking drops its item and leaves it picked (in
// its ZDO, with the time) until its respawn time has passed.
using System;
using UnityEngine;

public class Pickable : MonoBehaviour
{
    public GameObject m_itemPrefab;
    public int m_amount = 1;
    public string m_overrideName = "";
    public bool m_defaultPicked;
    public float m_respawnTimeMinutes;
    public float m_respawnTimeInitMin;
    public float m_respawnTimeInitMax;
    public GameObject m_hideWhenPicked;
    public EffectList m_pickEffector = new EffectList();

    public bool m_picked;
    private ZNetView m_nview;

    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview == null || m_nview.GetZDO() == null)
        {
            return;
        }
        m_nview.Register<int>("RPC_Pick", RPC_Pick);
        m_nview.Register<bool>("RPC_SetPicked", RPC_SetPicked);
        SetPicked(m_nview.GetZDO().GetBool(ZDOVars.s_picked, m_defaultPicked));
    }

    public bool GetPicked() => m_picked;

    public string GetHoverName()
    {
        if (!string.IsNullOrEmpty(m_overrideName))
        {
            return m_overrideName;
        }
        ItemDrop drop = m_itemPrefab != null ? m_itemPrefab.GetComponent<ItemDrop>() : null;
        return drop != null ? drop.m_itemData.m_shared.m_name : gameObject.name;
    }

    public string GetHoverText()
    {
        return m_picked ? GetHoverName() : GetHoverName() + "\n[E] $inventory_pickup";
    }

    public bool Interact(Humanoid character, bool repeat, bool alt)
    {
        if (!m_nview.IsValid() || m_picked)
        {
            return false;
        }
        m_nview.InvokeRPC("RPC_Pick", 0);
        return true;
    }

    public void RPC_Pick(long sender, int bonus)
    {
        if (!m_nview.IsOwner() || m_picked)
        {
            return;
        }
        m_pickEffector.Create(transform.position, Quaternion.identity);
        if (m_itemPrefab != null)
        {
            for (int i = 0; i < m_amount + bonus; i++)
            {
                Instantiate(m_itemPrefab, transform.position + Vector3.up * 0.2f, Quaternion.identity);
            }
        }
        m_nview.InvokeRPC(ZNetView.Everybody, "RPC_SetPicked", true);
    }

    public void RPC_SetPicked(long sender, bool picked)
    {
        SetPicked(picked);
    }

    public void SetPicked(bool picked)
    {
        m_picked = picked;
        if (m_hideWhenPicked != null)
        {
            m_hideWhenPicked.SetActive(!picked);
        }
        if (!m_nview.IsOwner())
        {
            return;
        }
        ZDO zdo = m_nview.GetZDO();
        bool changed = zdo.GetBool(ZDOVars.s_picked, !picked) != picked;
        zdo.Set(ZDOVars.s_picked, picked);
        // The regrow clock starts at each pick, and for a plant that starts out picked, when it appears.
        if (picked && (changed || zdo.GetLong(ZDOVars.s_pickedTime, 0L) == 0L) && ZNet.instance != null)
        {
            zdo.Set(ZDOVars.s_pickedTime, ZNet.instance.GetTime().Ticks);
        }
    }

    public void UpdateRespawn()
    {
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner() || !m_picked || m_respawnTimeMinutes <= 0f)
        {
            return;
        }
        long pickedTime = m_nview.GetZDO().GetLong(ZDOVars.s_pickedTime, 0L);
        if ((ZNet.instance.GetTime() - new DateTime(pickedTime)).TotalMinutes > m_respawnTimeMinutes)
        {
            m_nview.InvokeRPC(ZNetView.Everybody, "RPC_SetPicked", false);
        }
    }
}
