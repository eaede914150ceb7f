// Stand-in for the game's Location: a generated place (trader camp, start temple...) with a radius, some of
// them no-build zones; all loaded locations are listed in s_allLocations.
using System.Collections.Generic;
using UnityEngine;

public class Location : MonoBehaviour
{
    public static List<Location> s_allLocations = new List<Location>();

    public bool m_noBuild = true;
    public float m_exteriorRadius = 20f;

    public void Awake()
    {
        s_allLocations.Add(this);
    }

    public void OnDestroy()
    {
        s_allLocations.Remove(this);
    }

    public bool IsInside(Vector3 point, float radius, bool buildCheck = false)
    {
        return Utils.DistanceXZ(transform.position, point) < m_exteriorRadius + radius;
    }

    public static bool IsInsideNoBuildLocation(Vector3 point)
    {
        foreach (Location location in s_allLocations)
        {
            if (location != null && location.m_noBuild && location.IsInside(point, 0f, true))
            {
                return true;
            }
        }
        return false;
    }
}
