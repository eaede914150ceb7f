// Stand-in for the game's PrivateArea (ward): an enabled ward keeps everyone but its builder from using things
// within its radius.
using System.Collections.Generic;
using UnityEngine;

public class PrivateArea : MonoBehaviour
{
    public static List<PrivateArea> m_allAreas = new List<PrivateArea>();

    public float m_radius = 32f;

    private ZNetView m_nview;
    private Piece m_piece;

    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_piece = GetComponent<Piece>();
        m_allAreas.Add(this);
    }

    public void OnDestroy()
    {
        m_allAreas.Remove(this);
    }

    public bool IsEnabled() => m_nview != null && m_nview.IsValid() && m_nview.GetZDO().GetBool(ZDOVars.s_enabled);

    public void SetEnabled(bool enabled) => m_nview.GetZDO().Set(ZDOVars.s_enabled, enabled);

    /// <summary>
    /// Only the builder is permitted in this stub, unlike the game's ward, which also admits
    /// players on its permitted list.
    /// </summary>
    public bool IsPermitted(long playerID) => m_piece != null && m_piece.GetCreator() == playerID;

    public bool IsInside(Vector3 point, float radius) => Utils.DistanceXZ(transform.position, point) < m_radius + radius;

    public static bool CheckAccess(Vector3 point, float radius = 0f, bool flash = true, bool wardCheck = false)
    {
        long playerID = Player.m_localPlayer != null ? Player.m_localPlayer.GetPlayerID() : 0L;
        foreach (PrivateArea area in m_allAreas)
        {
            if (area != null && area.IsEnabled() && area.IsInside(point, radius) && !area.IsPermitted(playerID))
            {
                return false;
            }
        }
        return true;
    }
}
