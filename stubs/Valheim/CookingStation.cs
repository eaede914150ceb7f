// Stand-in for the game's CookingStation: slots over a fire whose item, cooked time and status live in the ZDO;
// the owner's updates cook raw items into their product and then into the overcooked item.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public class CookingStation : MonoBehaviour
{
    public enum Status
    {
        NotDone,
        Done,
        Burnt
    }

    [System.Serializable]
    public class ItemConversion
    {
        public ItemDrop m_from;
        public ItemDrop m_to;
        public float m_cookTime = 10f;
    }

    public string m_name = "";
    public List<ItemConversion> m_conversion = new List<ItemConversion>();
    public ItemDrop m_overCookedItem;
    public Transform[] m_slots = new Transform[0];
    public bool m_requireFire = true;
    public bool m_useFuel;
    public ItemDrop m_fuelItem;
    public int m_maxFuel = 10;
    // Stands for the fire burning under the station, which the game finds around it.
    public bool m_haveFire;

    private ZNetView m_nview;

    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview == null || m_nview.GetZDO() == null)
        {
            return;
        }
        m_nview.Register<string, bool>("RPC_AddItem", RPC_AddItem);
        m_nview.Register<int, string>("RPC_SetSlotVisual", RPC_SetSlotVisual);
    }

    public bool IsFireLit()
    {
        if (m_useFuel)
        {
            return m_nview.GetZDO().GetFloat(ZDOVars.s_fuel, 0f) > 0f;
        }
        return m_haveFire;
    }

    public int GetFreeSlot()
    {
        for (int i = 0; i < m_slots.Length; i++)
        {
            if (m_nview.GetZDO().GetString("slot" + i) == "")
            {
                return i;
            }
        }
        return -1;
    }

    public ItemDrop.ItemData FindCookableItem(Inventory inventory) => inventory.FirstOf(m_conversion.Select(c => c.m_from));

    public ItemConversion GetItemConversion(string itemName)
    {
        return m_conversion.Find(c => c.m_from != null && c.m_from.gameObject.name == itemName);
    }

    // Done: a cooked product or the overcooked item, ready to be taken.
    public bool IsItemDone(string itemName)
    {
        if (m_overCookedItem != null && m_overCookedItem.gameObject.name == itemName)
        {
            return true;
        }
        return m_conversion.Exists(c => c.m_to != null && c.m_to.gameObject.name == itemName);
    }

    public void UpdateCooking()
    {
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner())
        {
            return;
        }
        ZDO zdo = m_nview.GetZDO();
        long now = ZNet.instance.GetTime().Ticks;
        long last = zdo.GetLong(ZDOVars.s_lastTime, now);
        zdo.Set(ZDOVars.s_lastTime, now);
        float dt = (float)TimeSpan.FromTicks(Math.Max(0L, now - last)).TotalSeconds;
        // Fuel is only read here and never burns down, unlike the game, where a lit fuelled
        // station uses up its fuel as time passes.
        if ((m_requireFire || m_useFuel) && !IsFireLit())
        {
            return;
        }
        for (int i = 0; i < m_slots.Length; i++)
        {
            string item = zdo.GetString("slot" + i);
            if (item == "")
            {
                continue;
            }
            var status = (Status)zdo.GetInt("slotstatus" + i, 0);
            if (status == Status.Burnt)
            {
                continue;
            }
            float cooked = zdo.GetFloat("slot" + i, 0f) + dt;
            bool cheated = zdo.GetBool("slotcheated" + i);
            ItemConversion raw = GetItemConversion(item);
            if (raw != null && cooked >= raw.m_cookTime && raw.m_to != null)
            {
                SetSlot(i, raw.m_to.gameObject.name, cooked, Status.Done, cheated, 0L);
                continue;
            }
            ItemConversion done = m_conversion.Find(c => c.m_to != null && c.m_to.gameObject.name == item);
            if (done != null && cooked >= done.m_cookTime * 2f && m_overCookedItem != null)
            {
                SetSlot(i, m_overCookedItem.gameObject.name, cooked, Status.Burnt, cheated, 0L);
                continue;
            }
            zdo.Set("slot" + i, cooked);
        }
    }

    public void SetSlot(int slot, string itemName, float cookedTime, Status status, bool cheated, long owner)
    {
        ZDO zdo = m_nview.GetZDO();
        zdo.Set("slot" + slot, itemName);
        zdo.Set("slot" + slot, cookedTime);
        zdo.Set("slotstatus" + slot, (int)status);
        zdo.Set("slotcheated" + slot, cheated);
        zdo.Set("slotowner" + slot, owner);
    }

    public void RPC_AddItem(long sender, string itemName, bool cheated)
    {
        if (!m_nview.IsOwner() || GetItemConversion(itemName) == null)
        {
            return;
        }
        int slot = GetFreeSlot();
        if (slot >= 0)
        {
            SetSlot(slot, itemName, 0f, Status.NotDone, cheated, sender);
            m_nview.InvokeRPC(ZNetView.Everybody, "RPC_SetSlotVisual", slot, itemName);
        }
    }

    // Shows the item on the slot's spot (nothing to draw in this stand-in beyond naming the slot).
    public void RPC_SetSlotVisual(long sender, int slot, string item)
    {
        if (slot >= 0 && slot < m_slots.Length && m_slots[slot] != null)
        {
            m_slots[slot].name = item == "" ? "slot" + slot : item;
        }
    }
}
