// Stand-in for the game's Smelter (kiln, furnace, spinning wheel, windmill...): a queue of ore and an amount of
// fuel kept in its ZDO; each update the owner turns one queued ore into its product.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public class Smelter : MonoBehaviour
{
    [System.Serializable]
    public class ItemConversion
    {
        public ItemDrop m_from;
        public ItemDrop m_to;
    }

    public string m_name = "";
    public ItemDrop m_fuelItem;
    public int m_maxOre = 10;
    public int m_maxFuel = 10;
    public int m_fuelPerProduct = 1;
    public bool m_requiresRoof;
    public Transform m_outputPoint;
    public List<ItemConversion> m_conversion = new List<ItemConversion>();

    public bool m_haveRoof;
    private ZNetView m_nview;

    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview == null || m_nview.GetZDO() == null)
        {
            return;
        }
        m_nview.Register<string, bool>("RPC_AddOre", RPC_AddOre);
        m_nview.Register("RPC_AddFuel", RPC_AddFuel);
    }

    // A roof is a Piece standing just above.
    public void UpdateRoof()
    {
        m_haveRoof = false;
        foreach (Piece piece in Piece.s_allPieces)
        {
            if (piece == null || piece.gameObject == gameObject)
            {
                continue;
            }
            Vector3 d = piece.transform.position - transform.position;
            // A roof here is any other piece 0.5 to 10 units above and under one unit off
            // sideways; the game tests cover with raycasts instead.
            if (d.y > 0.5f && d.y < 10f && Mathf.Abs(d.x) < 1f && Mathf.Abs(d.z) < 1f)
            {
                m_haveRoof = true;
            }
        }
    }

    public bool IsActive()
    {
        return m_nview.IsValid() && GetQueueSize() > 0 && (m_maxFuel == 0 || GetFuel() >= m_fuelPerProduct) && (!m_requiresRoof || m_haveRoof);
    }

    public void UpdateSmelter()
    {
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner())
        {
            return;
        }
        UpdateRoof();
        // Each owner call turns one queued ore into one product, however little time has passed;
        // the game counts elapsed seconds against a time per product.
        if (!IsActive())
        {
            return;
        }
        string ore = GetQueuedOre();
        RemoveOneOre();
        if (m_maxFuel > 0)
        {
            SetFuel(GetFuel() - m_fuelPerProduct);
        }
        Spawn(ore, 1);
    }

    public void Spawn(string ore, int stack)
    {
        ItemConversion conversion = GetItemConversion(ore);
        if (conversion == null || conversion.m_to == null)
        {
            return;
        }
        Vector3 point = m_outputPoint != null ? m_outputPoint.position : transform.position + Vector3.up;
        ItemDrop drop = Instantiate(conversion.m_to.gameObject, point, Quaternion.identity).GetComponent<ItemDrop>();
        drop.SetStack(stack);
    }

    public ItemDrop.ItemData FindCookableItem(Inventory inventory) => inventory.FirstOf(m_conversion.Select(c => c.m_from));

    public ItemConversion GetItemConversion(string itemName)
    {
        foreach (ItemConversion conversion in m_conversion)
        {
            if (conversion.m_from != null && conversion.m_from.gameObject.name == itemName)
            {
                return conversion;
            }
        }
        return null;
    }

    // A player adds ore through the switch: the item given, or any item this smelter processes.
    public bool OnAddOre(Switch sw, Humanoid user, ItemDrop.ItemData item)
    {
        if (item == null)
        {
            item = FindCookableItem(user.GetInventory());
            if (item == null)
            {
                Tell(user, "$msg_noprocessableitems");
                return false;
            }
        }
        string prefab = item.m_dropPrefab != null ? item.m_dropPrefab.name : "";
        if (GetItemConversion(prefab) == null)
        {
            Tell(user, "$msg_wontwork");
            return false;
        }
        if (GetQueueSize() >= m_maxOre)
        {
            Tell(user, "$msg_itsfull");
            return false;
        }
        user.GetInventory().RemoveItem(item, 1);
        m_nview.InvokeRPC("RPC_AddOre", prefab, item.m_cheated);
        return true;
    }

    private static void Tell(Humanoid user, string message)
    {
        if (user is Player player)
        {
            player.Message(MessageHud.MessageType.Center, message);
        }
    }

    public void RPC_AddOre(long sender, string name, bool cheated)
    {
        if (m_nview.IsOwner())
        {
            QueueOre(name, cheated);
        }
    }

    public void RPC_AddFuel(long sender)
    {
        if (m_nview.IsOwner())
        {
            SetFuel(GetFuel() + 1f);
        }
    }

    public void QueueOre(string name, bool cheated)
    {
        ZDO zdo = m_nview.GetZDO();
        int count = zdo.GetInt(ZDOVars.s_queued, 0);
        zdo.Set("item" + count, name);
        zdo.Set(ZDOVars.s_queued, count + 1);
        if (cheated)
        {
            zdo.Set(ZDOVars.s_cheatedQueued, true);
        }
    }

    public int GetQueueSize() => m_nview.GetZDO().GetInt(ZDOVars.s_queued, 0);

    public string GetQueuedOre() => GetQueueSize() > 0 ? m_nview.GetZDO().GetString("item0") : "";

    public void RemoveOneOre()
    {
        ZDO zdo = m_nview.GetZDO();
        int count = zdo.GetInt(ZDOVars.s_queued, 0);
        for (int i = 1; i < count; i++)
        {
            zdo.Set("item" + (i - 1), zdo.GetString("item" + i));
        }
        if (count > 0)
        {
            zdo.Set("item" + (count - 1), "");
            zdo.Set(ZDOVars.s_queued, count - 1);
        }
    }

    public float GetFuel() => m_nview.GetZDO().GetFloat(ZDOVars.s_fuel, 0f);

    public void SetFuel(float fuel) => m_nview.GetZDO().Set(ZDOVars.s_fuel, fuel);
}
