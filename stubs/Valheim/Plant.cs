// Stand-in for the game's Plant (sapling, seed): planted at a time kept in its ZDO, it grows into one of its
// grown prefabs once its grow time has passed, if its biome, cold and heat allow; otherwise it withers.
using System;
using UnityEngine;

public class Plant : MonoBehaviour
{
    public enum Status
    {
        Healthy,
        NoSun,
        NotCultivated,
        WrongBiome,
        NoSpace,
        TooHot,
        TooCold
    }

    private static readonly int s_plantTime = "plantTime".GetStableHashCode();

    public string m_name = "Plant";
    public float m_growTime = 10f;
    public float m_growTimeMax = 2000f;
    public float m_growRadius = 1f;
    public GameObject[] m_grownPrefabs = new GameObject[0];
    public Heightmap.Biome m_biome = Heightmap.Biome.Meadows;
    public bool m_tolerateCold;
    public bool m_tolerateHeat;
    public Status m_status;

    private ZNetView m_nview;

    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview != null && m_nview.IsOwner() && m_nview.GetZDO().GetLong(s_plantTime, 0L) == 0L && ZNet.instance != null)
        {
            m_nview.GetZDO().Set(s_plantTime, ZNet.instance.GetTime().Ticks);
        }
    }

    public double TimeSincePlanted()
    {
        long planted = m_nview.GetZDO().GetLong(s_plantTime, 0L);
        return planted == 0L ? 0.0 : (ZNet.instance.GetTime() - new DateTime(planted)).TotalSeconds;
    }

    // Each plant picks its own time between m_growTime and m_growTimeMax, the same every time it is asked.
    public float GetGrowTime()
    {
        int seed = m_nview != null && m_nview.GetZDO() != null ? m_nview.GetZDO().m_uid.GetHashCode() : 0;
        float t = (float)new System.Random(seed).NextDouble();
        return m_growTime + (m_growTimeMax - m_growTime) * t;
    }

    public string GetHoverText()
    {
        return m_status == Status.Healthy ? m_name + " ( $piece_plant_healthy )" : m_name + " ( " + m_status + " )";
    }

    public void UpdateHealth(double timeSincePlanted)
    {
        Heightmap.Biome biome = Heightmap.FindBiome(transform.position);
        m_status = Status.Healthy;
        if ((m_biome & biome) == 0)
        {
            m_status = Status.WrongBiome;
        }
        else if (!m_tolerateCold && (biome & (Heightmap.Biome.Mountain | Heightmap.Biome.DeepNorth)) != 0)
        {
            m_status = Status.TooCold;
        }
        else if (!m_tolerateHeat && (biome & Heightmap.Biome.AshLands) != 0)
        {
            m_status = Status.TooHot;
        }
    }

    // The owner's periodic check: an unhealthy plant withers, a healthy one grows once its time has come.
    public void SUpdate()
    {
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner())
        {
            return;
        }
        double time = TimeSincePlanted();
        UpdateHealth(time);
        if (m_status != Status.Healthy)
        {
            Destroy();
        }
        else if (time > GetGrowTime())
        {
            Grow();
        }
    }

    public void Grow()
    {
        if (m_grownPrefabs.Length > 0 && m_grownPrefabs[0] != null)
        {
            Instantiate(m_grownPrefabs[0], transform.position, transform.rotation);
        }
        ZNetScene.instance.Destroy(gameObject);
    }

    // Withers: the plant's own Destructible is hit to death, without an attacker.
    public void Destroy()
    {
        Destructible destructible = GetComponent<Destructible>();
        if (destructible == null)
        {
            ZNetScene.instance.Destroy(gameObject);
            return;
        }
        var hit = new HitData();
        hit.m_damage.m_damage = 9999f;
        destructible.Damage(hit);
    }
}
