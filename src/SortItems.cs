/*
 * Rearranges either the player's inventory or the open chest. Partial stacks are merged through
 * QuickStack.MergeStacks, the slots of items that stay are marked, and every other item is ordered
 * by Compare and laid out row by row from the first sortable row. SortInventory and SortOpenChest
 * only choose the rows and the stays and canGive filters and pass them to Sort, and both the key
 * in Player.Update and the buttons lead to them. Positions change by writing m_gridPos directly,
 * after which QuickStack.Changed is called.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace ValheimUtilsByAi.Features;

// SortKey, or the S button under the weight line: sort your inventory, or the
// open chest, by kind and name, and merge partial stacks of the same item.
// The hotbar and liked items stay where they are.
internal static class SortItems {
    private static ConfigEntry<bool> _enabled = null!;
    private static ConfigEntry<KeyboardShortcut> _key = null!;

    public static void Bind(ConfigFile config) {
        _enabled = config.Bind("Inventory", "SortItems", true,
            Plugin.Synced("SortKey (or the S button under your weight) sorts your inventory by kind and name and "
            + "merges partial stacks; with a chest open it sorts the chest. The hotbar and liked items "
            + "keep their slots.", null));
        _key = config.Bind("Inventory", "SortKey", new KeyboardShortcut(KeyCode.O),
            "Key for sorting. Works while the inventory is open.");

        QuickStack.AddMiniButton("VU_SortInventory", "S", () => _enabled.Value, SortInventory);
        QuickStack.AddContainerButton("VU_SortContainer", "Sort",
            () => _enabled.Value && QuickStack.OpenChest() != null, SortOpenChest);
    }

    private static void SortInventory() {
        Player? player = Player.m_localPlayer;
        if (player == null) {
            return;
        }

        Inventory inventory = player.GetInventory();
        int rows = QuickStack.PlayerRows(player);
        // In the player's inventory, row 0 is the hotbar, so sorting starts at row 1. Items in row
        // 0 or at or past PlayerRows keep their slots along with liked items, and canGive keeps
        // equipped items from being merged away.
        Sort(inventory, firstRow: 1, rows,
            stays: item => item.m_gridPos.y == 0 || item.m_gridPos.y >= rows
                           || LikedItems.IsLiked(inventory, item),
            canGive: item => !QuickStack.IsEquipped(player, item));
    }

    private static void SortOpenChest() {
        Container? chest = QuickStack.OpenChest();
        if (chest == null) {
            return;
        }

        Inventory inventory = chest.GetInventory();
        // In a chest every row is sorted, only liked items stay, and any item may be merged.
        Sort(inventory, firstRow: 0, inventory.GetHeight(),
            stays: item => LikedItems.IsLiked(inventory, item),
            canGive: _ => true);
    }

    // stays: keeps its slot and is not sorted
    // canGive: may be merged into another stack, equipped items may not
    private static void Sort(Inventory inventory, int firstRow, int rows,
            Func<ItemDrop.ItemData, bool> stays, Func<ItemDrop.ItemData, bool> canGive) {
        QuickStack.CancelDrag();
        bool inChest = firstRow == 0;
        // partial stacks are merged first
        // then the slots of the stacks that stay are marked taken
        QuickStack.MergeStacks(inventory, item => !stays(item) && canGive(item), item => inChest || !stays(item));
        int cols = inventory.GetWidth();
        bool[,] occupied = new bool[cols, rows];
        foreach (ItemDrop.ItemData item in inventory.GetAllItems())
        {
            Vector2i pos = item.m_gridPos;
            // The bounds check is needed because items that stay can lie outside the sorted rows,
            // such as those at or past PlayerRows, and would otherwise index past the grid.
            if (stays(item) && pos.x >= 0 && pos.x < cols && pos.y >= 0 && pos.y < rows)
            {
                occupied[pos.x, pos.y] = true;
            }
        }

        // Only the slots of staying items are marked, so the old slots of moving items are free to
        // be reused.
        List<ItemDrop.ItemData> moving = inventory.GetAllItems().Where(item => !stays(item)).ToList();
        moving.Sort(Compare);

        int x = 0;
        int y = firstRow;
        foreach (ItemDrop.ItemData item in moving)
        {
            // Scans row by row for the next free slot. With 8 columns, sorting from row 1 and a
            // liked item at (0,1), the first item goes to (1,1) and the eighth wraps to (0,2).
            while (y < rows && occupied[x, y])
            {
                if (++x >= cols)
                {
                    x = 0;
                    ++y;
                }
            }

            // Once the sorted rows are full, the loop stops and places no further item.
            if (y >= rows)
            {
                break;
            }

            item.m_gridPos = new Vector2i(x, y);
            occupied[x, y] = true;
        }

        QuickStack.Changed(inventory);
        QuickStack.RefreshCrafting();
    }

    // Weapons first, then shields, tools, armor, utility items and trinkets,
    // ammo, consumables, fish, materials, trophies and everything else.
    private static int Kind(ItemDrop.ItemData item) {
        switch (item.m_shared.m_itemType) {
            case ItemDrop.ItemData.ItemType.OneHandedWeapon:
            case ItemDrop.ItemData.ItemType.Bow:
            case ItemDrop.ItemData.ItemType.TwoHandedWeapon:
            case ItemDrop.ItemData.ItemType.Torch:
            case ItemDrop.ItemData.ItemType.Attach_Atgeir:
            case ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft:
                return 0;
            case ItemDrop.ItemData.ItemType.Shield:
                return 1;
            case ItemDrop.ItemData.ItemType.Tool:
                return 2;
            case ItemDrop.ItemData.ItemType.Helmet:
            case ItemDrop.ItemData.ItemType.Chest:
            case ItemDrop.ItemData.ItemType.Legs:
            case ItemDrop.ItemData.ItemType.Hands:
            case ItemDrop.ItemData.ItemType.Shoulder:
                return 3;
            case ItemDrop.ItemData.ItemType.Utility:
            case ItemDrop.ItemData.ItemType.Trinket:
                return 4;
            case ItemDrop.ItemData.ItemType.Ammo:
            case ItemDrop.ItemData.ItemType.AmmoNonEquipable:
                return 5;
            case ItemDrop.ItemData.ItemType.Consumable:
                return 6;
            case ItemDrop.ItemData.ItemType.Fish:
                return 7;
            case ItemDrop.ItemData.ItemType.Material:
                return 8;
            case ItemDrop.ItemData.ItemType.Trophy:
                return 9;
            // Any type not listed here gets 10 and sorts after trophies.
            default:
                return 10;
        }
    }

    private static int Compare(ItemDrop.ItemData a, ItemDrop.ItemData b) {
        int kind = Kind(a).CompareTo(Kind(b));
        if (kind != 0) {
            return kind;
        }

        // Names are compared after localization, ignoring case in the current culture, so the
        // order follows the language the player sees.
        int name = string.Compare(Localization.instance.Localize(a.m_shared.m_name),
            Localization.instance.Localize(b.m_shared.m_name), StringComparison.CurrentCultureIgnoreCase);
        if (name != 0) {
            return name;
        }

        // b is compared with a here, so higher quality and then larger stacks come first.
        int quality = b.m_quality.CompareTo(a.m_quality);
        if (quality != 0) {
            return quality;
        }

        int stack = b.m_stack.CompareTo(a.m_stack);
        if (stack != 0) {
            return stack;
        }

        // Position is the final tiebreak, which gives equal items a fixed order because List.Sort
        // is not stable.
        int top = a.m_gridPos.y.CompareTo(b.m_gridPos.y);
        return top != 0 ? top : a.m_gridPos.x.CompareTo(b.m_gridPos.x);
    }

    [HarmonyPatch(typeof(Player), nameof(Player.Update))]
    private static class Keys {
        private static void Postfix(Player __instance) {
            // Unlike restocking, the key works only while the inventory is open, and it sorts the
            // chest when one is open.
            if (!_enabled.Value || __instance != Player.m_localPlayer || !InventoryGui.IsVisible()) {
                return;
            }

            if (!QuickStack.Pressed(_key.Value) || !QuickStack.KeysAllowed(__instance)) {
                return;
            }

            if (QuickStack.OpenChest() != null) {
                SortOpenChest();
            } else {
                SortInventory();
            }
        }
    }
}
