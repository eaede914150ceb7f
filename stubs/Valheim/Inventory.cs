// Stand-in for the game's Inventory: a grid of m_width x m_height slots holding ItemData stacks at
// their m_gridPos; adding stacks onto partial stacks first, then into empty slots.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

/// <summary>
/// Holds ItemData stacks in one list, each placed by its m_gridPos within m_width by m_height
/// slots; every lookup scans the list, so a slot is empty when no item claims its position. The
/// adding paths (both AddItem overloads that take an item, and MoveIn behind MoveAll,
/// MoveItemToThis and StackAll) first top up partial stacks with the same name, quality and world
/// level, then take empty slots from FindEmptySlot. Most changes end in Changed, which invokes
/// m_onChanged.
/// </summary>
public class Inventory
{
    public string m_name;
    public Sprite m_bkg;
    public int m_width;
    public int m_height;
    public List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();
    public Action m_onChanged;

    public Inventory(string name, Sprite bkg, int w, int h)
    {
        m_name = name;
        m_bkg = bkg;
        m_width = w;
        m_height = h;
    }

    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;

    public int GetWidth() => m_width;

    public int GetHeight() => m_height;

    public void SetHeight(int height)
    {
        m_height = height;
        Changed();
    }

    public string GetName() => m_name;

    public ItemDrop.ItemData GetItemAt(int x, int y)
    {
        foreach (ItemDrop.ItemData item in m_inventory)
        {
            if (item.m_gridPos.x == x && item.m_gridPos.y == y)
                return item;
        }
        return null;
    }

    public bool ContainsItem(ItemDrop.ItemData item) => m_inventory.Contains(item);

    public bool ContainsItemByName(string name) => m_inventory.Exists(item => item.m_shared.m_name == name);

    public int CountItems(string name, int quality = -1, bool matchWorldLevel = true)
    {
        int count = 0;
        foreach (ItemDrop.ItemData item in m_inventory)
        {
            if ((name == null || item.m_shared.m_name == name) && (quality < 0 || item.m_quality == quality)
                && (!matchWorldLevel || item.m_worldLevel >= Game.m_worldLevel))
                count += item.m_stack;
        }
        return count;
    }

    // The first item of the first listed kind that this inventory holds (a station's inputs, in their order).
    internal ItemDrop.ItemData FirstOf(IEnumerable<ItemDrop> kinds) =>
        kinds.Where(kind => kind != null).Select(kind => GetItem(kind.m_itemData.m_shared.m_name)).FirstOrDefault(item => item != null);

    public ItemDrop.ItemData GetItem(string name, int quality = -1, bool isPrefabName = false)
    {
        foreach (ItemDrop.ItemData item in m_inventory)
        {
            bool nameMatches = isPrefabName
                ? item.m_dropPrefab != null && item.m_dropPrefab.name == name
                : item.m_shared.m_name == name;
            if (nameMatches && (quality < 0 || item.m_quality == quality) && item.m_worldLevel >= Game.m_worldLevel)
                return item;
        }
        return null;
    }

    public bool HaveEmptySlot() => FindEmptySlot(true).x >= 0;

    public int GetEmptySlots() => m_width * m_height - m_inventory.Count;

    // Whether the whole stack fits: room on partial stacks of the same item plus empty slots.
    public bool CanAddItem(ItemDrop.ItemData item, int stack = -1)
    {
        if (stack <= 0)
            stack = item.m_stack;
        return FreeStackSpace(item) + GetEmptySlots() * Mathf.Max(1, item.m_shared.m_maxStackSize) >= stack;
    }

    private int FreeStackSpace(ItemDrop.ItemData item)
    {
        int free = 0;
        foreach (ItemDrop.ItemData existing in m_inventory)
        {
            if (Stacks(existing, item))
                free += existing.m_shared.m_maxStackSize - existing.m_stack;
        }
        return free;
    }

    private static bool Stacks(ItemDrop.ItemData existing, ItemDrop.ItemData item) =>
        existing != item && existing.m_shared.m_name == item.m_shared.m_name && existing.m_quality == item.m_quality
        && existing.m_worldLevel == item.m_worldLevel && existing.m_stack < existing.m_shared.m_maxStackSize;

    // Adds the whole stack or nothing: onto partial stacks first, then into empty slots.
    public bool AddItem(ItemDrop.ItemData item)
    {
        if (!CanAddItem(item))
            return false;
        int left = item.m_stack;
        foreach (ItemDrop.ItemData existing in m_inventory.ToList())
        {
            if (left <= 0)
                break;
            if (!Stacks(existing, item))
                continue;
            int add = Mathf.Min(existing.m_shared.m_maxStackSize - existing.m_stack, left);
            existing.m_stack += add;
            left -= add;
        }
        bool first = true;
        while (left > 0)
        {
            Vector2i slot = FindEmptySlot(TopFirst(item));
            if (slot.x < 0)
                break;
            ItemDrop.ItemData stack = first && left <= Mathf.Max(1, item.m_shared.m_maxStackSize) ? item : item.Clone();
            first = false;
            stack.m_stack = Mathf.Min(left, Mathf.Max(1, item.m_shared.m_maxStackSize));
            stack.m_gridPos = slot;
            m_inventory.Add(stack);
            left -= stack.m_stack;
        }
        Changed();
        return true;
    }

    // Puts the stack at the slot: into an empty slot, or onto the same item there.
    public bool AddItem(ItemDrop.ItemData item, int amount, int x, int y)
    {
        amount = Mathf.Min(amount, item.m_stack);
        if (x < 0 || y < 0 || x >= m_width || y >= m_height)
            return false;
        ItemDrop.ItemData there = GetItemAt(x, y);
        if (there == null)
        {
            ItemDrop.ItemData copy = item.Clone();
            copy.m_stack = amount;
            copy.m_gridPos = new Vector2i(x, y);
            m_inventory.Add(copy);
        }
        else if (there.m_shared.m_name == item.m_shared.m_name && there.m_quality == item.m_quality
                 && there.m_stack + amount <= there.m_shared.m_maxStackSize)
        {
            there.m_stack += amount;
        }
        else
        {
            return false;
        }
        Changed();
        return true;
    }

    // Creates an item from its prefab in ObjectDB; a position with x < 0 means any free slot.
    public ItemDrop.ItemData AddItem(string name, int stack, int quality, int variant, long crafterID, string crafterName,
        Vector2i position, bool pickedUp, bool cheated, bool topFirst)
    {
        GameObject prefab = ObjectDB.instance == null ? null : ObjectDB.instance.GetItemPrefab(name);
        ItemDrop drop = prefab == null ? null : prefab.GetComponent<ItemDrop>();
        if (drop == null)
            return null;
        ItemDrop.ItemData item = drop.m_itemData.Clone();
        item.m_dropPrefab = prefab;
        item.m_stack = Mathf.Min(stack, Mathf.Max(1, item.m_shared.m_maxStackSize));
        item.m_quality = quality;
        item.m_variant = variant;
        item.m_crafterID = crafterID;
        item.m_crafterName = crafterName;
        item.m_pickedUp = pickedUp;
        item.m_cheated = cheated;
        item.m_worldLevel = Game.m_worldLevel;
        item.m_durability = item.GetMaxDurability();
        if (position.x >= 0 && position.y >= 0 && position.x < m_width && position.y < m_height && GetItemAt(position.x, position.y) == null)
        {
            item.m_gridPos = position;
            m_inventory.Add(item);
            Changed();
            return item;
        }
        Vector2i slot = FindEmptySlot(topFirst);
        if (slot.x < 0)
            return null;
        item.m_gridPos = slot;
        m_inventory.Add(item);
        Changed();
        return item;
    }

    public bool RemoveItem(ItemDrop.ItemData item)
    {
        if (!m_inventory.Remove(item))
            return false;
        Changed();
        return true;
    }

    public bool RemoveItem(ItemDrop.ItemData item, int amount)
    {
        if (!m_inventory.Contains(item))
            return false;
        amount = Mathf.Min(amount, item.m_stack);
        item.m_stack -= amount;
        if (item.m_stack <= 0)
            m_inventory.Remove(item);
        Changed();
        return true;
    }

    // Removes up to amount of the named item and returns how many were removed.
    public int RemoveItem(string name, int amount, int itemQuality = -1, bool worldLevelBased = true)
    {
        int removed = 0;
        foreach (ItemDrop.ItemData item in m_inventory.ToList())
        {
            if (removed >= amount)
                break;
            if (item.m_shared.m_name != name || (itemQuality >= 0 && item.m_quality != itemQuality)
                || (worldLevelBased && item.m_worldLevel < Game.m_worldLevel))
                continue;
            int take = Mathf.Min(item.m_stack, amount - removed);
            item.m_stack -= take;
            removed += take;
            if (item.m_stack <= 0)
                m_inventory.Remove(item);
        }
        if (removed > 0)
            Changed();
        return removed;
    }

    public bool RemoveOneItem(ItemDrop.ItemData item)
    {
        if (!m_inventory.Contains(item))
            return false;
        if (item.m_stack > 1)
        {
            item.m_stack--;
            Changed();
            return true;
        }
        return RemoveItem(item);
    }

    public void RemoveAll()
    {
        m_inventory.Clear();
        Changed();
    }

    // Top-first placement fills rows from the top, otherwise from the bottom.
    public bool TopFirst(ItemDrop.ItemData item) => true;

    public Vector2i FindEmptySlot(bool topFirst)
    {
        for (int row = 0; row < m_height; row++)
        {
            int y = topFirst ? row : m_height - 1 - row;
            for (int x = 0; x < m_width; x++)
            {
                if (GetItemAt(x, y) == null)
                    return new Vector2i(x, y);
            }
        }
        return new Vector2i(-1, -1);
    }

    /// <summary>
    /// Both flags are ignored here and only m_onChanged runs, whereas the game's Changed also
    /// recomputes the total weight unless skipWeight is set.
    /// </summary>
    public void Changed(bool skipWeight = false, bool skipSave = false)
    {
        m_onChanged?.Invoke();
    }

    // Moves every item of the other inventory here that fits, onto partial stacks first.
    public void MoveAll(Inventory fromInventory)
    {
        foreach (ItemDrop.ItemData item in fromInventory.GetAllItems().ToList())
            MoveIn(fromInventory, item, item.m_stack);
        fromInventory.Changed();
        Changed();
    }

    public bool MoveItemToThis(Inventory fromInventory, ItemDrop.ItemData item)
    {
        bool moved = MoveIn(fromInventory, item, item.m_stack) > 0;
        fromInventory.Changed();
        Changed();
        return moved;
    }

    public bool MoveItemToThis(Inventory fromInventory, ItemDrop.ItemData item, int amount, int x, int y)
    {
        amount = Mathf.Min(amount, item.m_stack);
        if (!AddItem(item, amount, x, y))
            return false;
        fromInventory.RemoveItem(item, amount);
        return true;
    }

    // Moves the items of the other inventory whose kind this one already holds; returns how many moved.
    public int StackAll(Inventory fromInventory)
    {
        int moved = 0;
        foreach (ItemDrop.ItemData item in fromInventory.GetAllItems().ToList())
        {
            if (item.m_shared.m_maxStackSize > 1 && !item.m_equipped && ContainsItemByName(item.m_shared.m_name))
                moved += MoveIn(fromInventory, item, item.m_stack);
        }
        if (moved > 0)
        {
            fromInventory.Changed();
            Changed();
        }
        return moved;
    }

    private int MoveIn(Inventory from, ItemDrop.ItemData item, int amount)
    {
        int moved = 0;
        foreach (ItemDrop.ItemData existing in m_inventory.ToList())
        {
            if (moved >= amount)
                break;
            if (!Stacks(existing, item))
                continue;
            int add = Mathf.Min(existing.m_shared.m_maxStackSize - existing.m_stack, amount - moved);
            existing.m_stack += add;
            moved += add;
        }
        if (moved < amount)
        {
            Vector2i slot = FindEmptySlot(TopFirst(item));
            if (slot.x >= 0)
            {
                if (moved == 0 && amount == item.m_stack)
                {
                    from.m_inventory.Remove(item);
                    item.m_gridPos = slot;
                    m_inventory.Add(item);
                    return amount;
                }
                ItemDrop.ItemData copy = item.Clone();
                copy.m_stack = amount - moved;
                copy.m_gridPos = slot;
                m_inventory.Add(copy);
                moved = amount;
            }
        }
        item.m_stack -= moved;
        if (item.m_stack <= 0)
            from.m_inventory.Remove(item);
        return moved;
    }

    public void GetWornItems(List<ItemDrop.ItemData> worn)
    {
        foreach (ItemDrop.ItemData item in m_inventory)
        {
            if (item.m_shared.m_useDurability && item.m_durability < item.GetMaxDurability())
                worn.Add(item);
        }
    }

    public float GetTotalWeight() => m_inventory.Sum(item => item.m_shared.m_weight * item.m_stack);
}
