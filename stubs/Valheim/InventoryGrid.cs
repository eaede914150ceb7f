// Stand-in for the game's InventoryGrid: the slots of one inventory on the panel, one
// InventoryElement per slot in row order, with right click and item tooltips.
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Keeps one InventoryElement per slot, created in row order by Rebuild whenever the inventory's
/// width, height or element count no longer match the grid. Each UpdateGui refreshes every
/// element's item from GetItemAt and turns on its queued image only for the dragged item. A right
/// click on a filled slot reaches m_onRightClick.
/// </summary>
public class InventoryGrid : MonoBehaviour
{
    public Inventory m_inventory;
    public List<InventoryElement> m_elements = new List<InventoryElement>();
    public RectTransform m_tooltipAnchor;
    public Action<InventoryGrid, ItemDrop.ItemData, Vector2i> m_onRightClick;
    public int m_width;
    public int m_height;

    public Inventory GetInventory() => m_inventory;

    public void UpdateInventory(Inventory inventory, Player player, ItemDrop.ItemData dragItem)
    {
        m_inventory = inventory;
        UpdateGui(player, dragItem);
    }

    // Makes one element per slot when the inventory's size changed, and marks the dragged item.
    public void UpdateGui(Player player, ItemDrop.ItemData dragItem)
    {
        if (m_inventory == null)
            return;
        int width = m_inventory.GetWidth();
        int height = m_inventory.GetHeight();
        if (width != m_width || height != m_height || m_elements.Count != width * height)
            Rebuild(width, height);
        foreach (InventoryElement element in m_elements)
        {
            ItemDrop.ItemData item = m_inventory.GetItemAt(element.Position.x, element.Position.y);
            element.m_item = item;
            if (element.m_queued != null)
                element.m_queued.enabled = item != null && item == dragItem;
        }
    }

    private void Rebuild(int width, int height)
    {
        foreach (InventoryElement element in m_elements)
        {
            if (element != null)
                Destroy(element.gameObject);
        }
        m_elements.Clear();
        m_width = width;
        m_height = height;
        for (int y = 0; y < height; y++)
        {
            for (int x = 0; x < width; x++)
            {
                GameObject go = new GameObject("Element", typeof(RectTransform));
                go.transform.SetParent(transform, false);
                InventoryElement element = go.AddComponent<InventoryElement>();
                element.Position = new Vector2i(x, y);
                go.AddComponent<UIInputHandler>().m_onRightDown = OnRightDown;
                GameObject queued = new GameObject("queued", typeof(RectTransform));
                queued.transform.SetParent(go.transform, false);
                element.m_queued = queued.AddComponent<Image>();
                element.m_queued.enabled = false;
                m_elements.Add(element);
            }
        }
    }

    public void ResetView()
    {
        m_width = 0;
        m_height = 0;
        UpdateGui(Player.m_localPlayer, null);
    }

    public void OnRightDown(UIInputHandler element)
    {
        InventoryElement slot = element.GetComponent<InventoryElement>();
        if (slot == null || m_inventory == null)
            return;
        ItemDrop.ItemData item = m_inventory.GetItemAt(slot.Position.x, slot.Position.y);
        if (item != null)
            m_onRightClick?.Invoke(this, item, slot.Position);
    }

    public void CreateItemTooltip(ItemDrop.ItemData item, UITooltip tooltip)
    {
        tooltip.Set(item.m_shared.m_name, item.GetTooltip(), m_tooltipAnchor);
    }
}
