// Stand-in for the game's CraftingStation: a workbench or forge; its level grows with the station
// extensions in range, and it allows building within its build range.
using System.Collections.Generic;
using UnityEngine;

public class CraftingStation : MonoBehaviour
{
    public static List<CraftingStation> m_allStations = new List<CraftingStation>();

    public string m_name = "";
    public Sprite m_icon;
    public float m_discoverRange = 4f;
    public float m_rangeBuild = 10f;
    public float m_extraRangePerLevel;
    public float m_useDistance = 2f;
    public bool m_craftRequireRoof = true;
    public bool m_craftRequireFire;
    public bool m_canRepair = true;
    public bool m_upgrader;
    public bool m_haveRoof;
    public bool m_haveFire;
    public GameObject m_areaMarker;
    public Collider m_effectAreaCollider;
    public EffectList m_repairItemDoneEffects = new EffectList();
    public ZNetView m_nview;
    public float m_updateExtensionTimer = float.MaxValue;
    public float m_buildRange;
    public List<StationExtension> m_attachedExtensions = new List<StationExtension>();
    private float m_lastUpdateTime;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_buildRange = m_rangeBuild;
        m_lastUpdateTime = Time.time;
        m_allStations.Add(this);
    }

    private void OnDestroy()
    {
        m_allStations.Remove(this);
    }

    public void Update()
    {
        m_updateExtensionTimer += Time.time - m_lastUpdateTime;
        m_lastUpdateTime = Time.time;
        GetExtensions();
    }

    // Every few seconds the extensions in range are counted again (the timer then reads 0), and the
    // build range and the effect area follow: the build range plus the bonus per extension.
    public List<StationExtension> GetExtensions()
    {
        if (m_updateExtensionTimer > 2f)
        {
            m_updateExtensionTimer = 0f;
            m_attachedExtensions.Clear();
            StationExtension.FindExtensions(this, transform.position, m_attachedExtensions);
            m_buildRange = m_rangeBuild + m_attachedExtensions.Count * m_extraRangePerLevel;
            if (m_effectAreaCollider is SphereCollider sphere)
                sphere.radius = m_buildRange;
        }
        return m_attachedExtensions;
    }

    // The extensions found at the last count (without destroyed ones when checked); it does not count
    // again, so a GetExtensions patch may call it.
    public int GetExtentionCount(bool checkExtensions = true) =>
        checkExtensions ? m_attachedExtensions.FindAll(extension => extension != null).Count : m_attachedExtensions.Count;

    public int GetLevel(bool checkExtensions = true)
    {
        GetExtensions();
        return 1 + GetExtentionCount(checkExtensions);
    }

    public bool InUseDistance(Humanoid human) => Vector3.Distance(human.transform.position, transform.position) < m_useDistance;

    // Roof and fire are what the stand-in's own m_haveRoof and m_haveFire say.
    public bool CheckUsable(Player player, bool showMessage)
    {
        if (m_craftRequireRoof && !m_haveRoof)
        {
            if (showMessage)
                player.Message(MessageHud.MessageType.Center, "$msg_stationneedroof");
            return false;
        }
        if (m_craftRequireFire && !m_haveFire)
        {
            if (showMessage)
                player.Message(MessageHud.MessageType.Center, "$msg_needfire");
            return false;
        }
        return true;
    }

    public bool InBuildRange(Vector3 point)
    {
        GetExtensions();
        return Vector3.Distance(transform.position, point) <= m_buildRange;
    }

    public static CraftingStation HaveBuildStationInRange(string name, Vector3 point)
    {
        foreach (CraftingStation station in m_allStations)
        {
            if (station.m_name == name && station.InBuildRange(point))
                return station;
        }
        return null;
    }

    public static CraftingStation FindClosestStationInRange(string name, Vector3 point, float range)
    {
        CraftingStation closest = null;
        float best = range;
        foreach (CraftingStation station in m_allStations)
        {
            float distance = Vector3.Distance(station.transform.position, point);
            if (station.m_name == name && distance <= best)
            {
                closest = station;
                best = distance;
            }
        }
        return closest;
    }
}
