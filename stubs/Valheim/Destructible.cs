// Stand-in for the game's Destructible: an object with health in its ZDO that hits wear down until its owner
// destroys it.
using UnityEngine;

public class Destructible : MonoBehaviour
{
    public float m_health = 10f;
    public bool m_destroyed;

    private ZNetView m_nview;

    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview == null || m_nview.GetZDO() == null)
        {
            return;
        }
        m_nview.Register<HitData>("RPC_Damage", RPC_Damage);
    }

    public float GetHealth() => m_nview.GetZDO().GetFloat(ZDOVars.s_health, m_health);

    public void Damage(HitData hit)
    {
        if (m_nview != null && m_nview.IsValid())
        {
            m_nview.InvokeRPC("RPC_Damage", hit);
        }
    }

    public void RPC_Damage(long sender, HitData hit)
    {
        if (!m_nview.IsValid() || !m_nview.IsOwner() || m_destroyed)
        {
            return;
        }
        // Damage comes off unreduced in this stub, while the game first applies the object's
        // resistances and minimum tool tier.
        float health = GetHealth() - hit.GetTotalDamage();
        m_nview.GetZDO().Set(ZDOVars.s_health, health);
        if (health <= 0f)
        {
            Destroy();
        }
    }

    public void Destroy()
    {
        m_destroyed = true;
        ZNetScene.instance.Destroy(gameObject);
    }
}
