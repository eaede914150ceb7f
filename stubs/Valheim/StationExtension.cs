// Stand-in for the game's StationExtension: a piece (chopping block, bellows...) that raises the
// level of a crafting station of its kind within m_maxStationDistance.
using System.Collections.Generic;
using UnityEngine;

public class StationExtension : MonoBehaviour
{
    public static List<StationExtension> m_allExtensions = new List<StationExtension>();

    public CraftingStation m_craftingStation;
    public float m_maxStationDistance = 5f;
    public bool m_stack;

    private void Awake()
    {
        m_allExtensions.Add(this);
    }

    private void OnDestroy()
    {
        m_allExtensions.Remove(this);
    }

    public string GetExtensionName() => Utils.GetPrefabName(gameObject);

    // One extension of each kind counts, unless the kind stacks.
    public static void FindExtensions(CraftingStation station, Vector3 pos, List<StationExtension> extensions)
    {
        foreach (StationExtension extension in m_allExtensions)
        {
            if (extension.m_craftingStation == null || extension.m_craftingStation.m_name != station.m_name
                || Vector3.Distance(extension.transform.position, pos) >= extension.m_maxStationDistance)
                continue;
            if (!extension.m_stack && extensions.Exists(other => other.GetExtensionName() == extension.GetExtensionName()))
                continue;
            extensions.Add(extension);
        }
    }

    public CraftingStation FindClosestStationInRange(Vector3 point) =>
        CraftingStation.FindClosestStationInRange(m_craftingStation.m_name, point, m_maxStationDistance);
}
