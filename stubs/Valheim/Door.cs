// Stand-in for the game's Door: open (1 or -1, the side it swung to) or closed (0) in its ZDO's state; using
// it toggles that through its RPC.
using UnityEngine;

public class Door : MonoBehaviour
{
    public string m_name = "door";
    public ItemDrop m_keyItem;
    public bool m_canNotBeClosed;
    public bool m_checkGuardStone = true;

    public int m_openState;
    private ZNetView m_nview;

    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview == null || m_nview.GetZDO() == null)
        {
            return;
        }
        m_nview.Register<bool>("UseDoor", RPC_UseDoor);
    }

    public bool CanInteract()
    {
        return m_nview != null && m_nview.IsValid() && !(m_canNotBeClosed && m_nview.GetZDO().GetInt(ZDOVars.s_state, 0) != 0);
    }

    // Opens away from the user, or closes.
    public void Open(Vector3 userDir)
    {
        bool forward = Vector3.Dot(transform.forward, userDir) < 0f;
        m_nview.InvokeRPC("UseDoor", forward);
        UpdateState();
    }

    public void RPC_UseDoor(long uid, bool forward)
    {
        if (!m_nview.IsOwner() && m_nview.GetZDO().HasOwner())
        {
            return;
        }
        ZDO zdo = m_nview.GetZDO();
        zdo.Set(ZDOVars.s_state, zdo.GetInt(ZDOVars.s_state, 0) == 0 ? (forward ? 1 : -1) : 0);
    }

    // Brings the door's look in line with its state.
    public void UpdateState()
    {
        if (m_nview != null && m_nview.IsValid())
        {
            m_openState = m_nview.GetZDO().GetInt(ZDOVars.s_state, 0);
        }
    }
}
