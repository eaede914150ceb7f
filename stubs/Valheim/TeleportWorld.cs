// Stand-in for the game's TeleportWorld (portal): sends a player to the other portal with the same tag
// (kept in its ZDO), in front of it.
using UnityEngine;

public class TeleportWorld : MonoBehaviour
{
    public float m_exitDistance = 1f;
    public bool m_allowAllItems;

    private ZNetView m_nview;

    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
    }

    public string GetText() => m_nview.GetZDO().GetString(ZDOVars.s_tag);

    public void SetText(string text) => m_nview.GetZDO().Set(ZDOVars.s_tag, text);

    public void Teleport(Player player)
    {
        if (m_nview == null || !m_nview.IsValid() || !player.IsTeleportable(m_allowAllItems))
        {
            return;
        }
        ZDO self = m_nview.GetZDO();
        foreach (ZDO portal in ZDOMan.instance.GetPortalList())
        {
            if (portal != self && portal.GetString(ZDOVars.s_tag) == self.GetString(ZDOVars.s_tag))
            {
                Quaternion rotation = portal.GetRotation();
                player.TeleportTo(portal.GetPosition() + rotation * Vector3.forward * m_exitDistance + Vector3.up, rotation, true);
                return;
            }
        }
    }
}
