// Stand-in for the game's Fermenter: holds one item (its prefab name's hash in the ZDO) from when it was added
// until the fermentation time has passed; then tapping it gives the product.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public class Fermenter : MonoBehaviour
{
    [System.Serializable]
    public class ItemConversion
    {
        public ItemDrop m_from;
        public ItemDrop m_to;
        public int m_producedItems = 4;
    }

    public string m_name = "";
    public float m_fermentationDuration = 2400f;
    public List<ItemConversion> m_conversion = new List<ItemConversion>();
    public Transform m_outputPoint;

    public bool m_exposed;
    public bool m_hasRoof;
    private ZNetView m_nview;

    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview == null || m_nview.GetZDO() == null)
        {
            return;
        }
        m_nview.Register<int, bool>("RPC_AddItem", RPC_AddItem);
        m_nview.Register("RPC_Tap", RPC_Tap);
    }

    // Covered (and under a roof) when a Piece stands just above.
    public void UpdateCover(float dt)
    {
        // In this stub, cover is only a Piece between 0.5 and 10 units above and within 1 unit
        // sideways, and dt is unused. The game measures the cover around the fermenter and calls
        // it exposed when too little of it is covered.
        m_hasRoof = false;
        foreach (Piece piece in Piece.s_allPieces)
        {
            if (piece == null || piece.gameObject == gameObject)
            {
                continue;
            }
            Vector3 d = piece.transform.position - transform.position;
            if (d.y > 0.5f && d.y < 10f && Mathf.Abs(d.x) < 1f && Mathf.Abs(d.z) < 1f)
            {
                m_hasRoof = true;
            }
        }
        m_exposed = !m_hasRoof;
    }

    public void SlowUpdate()
    {
        UpdateCover(1f);
    }

    public ItemDrop.ItemData FindCookableItem(Inventory inventory) => inventory.FirstOf(m_conversion.Select(c => c.m_from));

    public bool IsDone()
    {
        ZDO zdo = m_nview.GetZDO();
        long start = zdo.GetLong(ZDOVars.s_startTime, 0L);
        return zdo.GetInt(ZDOVars.s_content, 0) != 0 && start != 0L
            && (ZNet.instance.GetTime() - new DateTime(start)).TotalSeconds > m_fermentationDuration;
    }

    public void RPC_AddItem(long sender, int nameHash, bool cheated)
    {
        ZDO zdo = m_nview.GetZDO();
        if (!m_nview.IsOwner() || zdo.GetInt(ZDOVars.s_content, 0) != 0 || m_exposed || !m_hasRoof)
        {
            return;
        }
        zdo.Set(ZDOVars.s_content, nameHash);
        zdo.Set(ZDOVars.s_startTime, ZNet.instance.GetTime().Ticks);
        zdo.Set(ZDOVars.s_cheatedQueued, cheated);
    }

    // Gives the product of the finished content and empties the fermenter.
    public void RPC_Tap(long sender)
    {
        ZDO zdo = m_nview.GetZDO();
        if (!m_nview.IsOwner() || !IsDone())
        {
            return;
        }
        int content = zdo.GetInt(ZDOVars.s_content, 0);
        ItemConversion conversion = m_conversion.Find(c => c.m_from != null && c.m_from.gameObject.name.GetStableHashCode() == content);
        zdo.Set(ZDOVars.s_content, 0);
        zdo.Set(ZDOVars.s_startTime, 0L);
        zdo.Set(ZDOVars.s_cheatedQueued, false);
        if (conversion == null || conversion.m_to == null)
        {
            return;
        }
        Vector3 point = m_outputPoint != null ? m_outputPoint.position : transform.position + Vector3.up;
        for (int i = 0; i < conversion.m_producedItems; i++)
        {
            Instantiate(conversion.m_to.gameObject, point, Quaternion.identity);
        }
    }
}
