// Stand-in for the game's HitData: one hit's damage and the character (by ZDOID) who dealt it.
using UnityEngine;

public class HitData
{
    public struct DamageTypes
    {
        public float m_damage;
        public float m_blunt;
        public float m_slash;
        public float m_pierce;
        public float m_chop;
        public float m_pickaxe;
        public float m_fire;

        /// <summary>
        /// This stub sums only these seven types, while the game's DamageTypes also adds frost,
        /// lightning, poison and spirit.
        /// </summary>
        public float GetTotalDamage() => m_damage + m_blunt + m_slash + m_pierce + m_chop + m_pickaxe + m_fire;
    }

    public DamageTypes m_damage;
    public Vector3 m_point;
    public Vector3 m_dir;
    public ZDOID m_attacker;

    public float GetTotalDamage() => m_damage.GetTotalDamage();

    public void SetAttacker(Character attacker)
    {
        ZNetView nview = attacker != null ? attacker.GetComponent<ZNetView>() : null;
        m_attacker = nview != null && nview.GetZDO() != null ? nview.GetZDO().m_uid : ZDOID.None;
    }

    public Character GetAttacker()
    {
        if (m_attacker.IsNone() || ZNetScene.instance == null)
        {
            return null;
        }
        GameObject go = ZNetScene.instance.FindInstance(m_attacker);
        return go != null ? go.GetComponent<Character>() : null;
    }
}
