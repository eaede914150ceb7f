using System.Collections.Generic;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace ValheimUtilsByAi.Features;

// A trash can in the inventory panel, below the armor value: clicking it while dragging an item from the inventory (or pressing TrashKey while dragging)
// destroys the item after a confirmation. Equipped gear and liked items can't be trashed.
internal static class TrashItems
{
    // The drag state sits on private fields and the confirmation is a vanilla YesNoPopup with our callbacks, so the reflection is kept to the field
    // reads and the popup-stack peek.
    private static readonly AccessTools.FieldRef<InventoryGui, GameObject> DragGo = AccessTools.FieldRefAccess<InventoryGui, GameObject>("m_dragGo");
    private static readonly AccessTools.FieldRef<InventoryGui, ItemDrop.ItemData> DragItem = AccessTools.FieldRefAccess<InventoryGui, ItemDrop.ItemData>("m_dragItem");
    private static readonly AccessTools.FieldRef<InventoryGui, Inventory> DragInventory = AccessTools.FieldRefAccess<InventoryGui, Inventory>("m_dragInventory");
    private static readonly AccessTools.FieldRef<InventoryGui, int> DragAmount = AccessTools.FieldRefAccess<InventoryGui, int>("m_dragAmount");

    // The popup manager and its stack: is our confirmation still up, or was it dismissed another way without our callbacks running.
    private static readonly FieldInfo PopupInstance = AccessTools.Field(typeof(UnifiedPopup), "instance");
    private static readonly FieldInfo PopupStack = AccessTools.Field(typeof(UnifiedPopup), "popupStack");

    private static ConfigEntry<bool> _enabled;
    private static ConfigEntry<KeyboardShortcut> _key;
    private static bool _noArmor;
    private static GameObject _can;
    private static PopupBase _popup;
    private static Pending _pending;

    public static void Bind(ConfigFile config)
    {
        _enabled = config.Bind("Inventory", "TrashItems", true,
            Plugin.Synced("Adds a trash can to the inventory panel. Click it while dragging an item from your inventory, or press TrashKey while dragging, to destroy that item after a confirmation. Liked items and equipped gear can't be trashed."));
        _key = config.Bind("Inventory", "TrashKey", new KeyboardShortcut(KeyCode.Delete),
            "Key that trashes the item you are dragging.");
    }

    // Asks to trash the dragged item: yours, unequipped and not liked.
    private static void TrashDragged()
    {
        var gui = InventoryGui.instance;
        var player = Player.m_localPlayer;
        // Only one confirmation at a time: a popup still on the stack blocks a second one, and
        // there must be an active drag.
        if (!_enabled.Value || gui == null || player == null || Asking() || DragGo(gui) == null)
        {
            return;
        }

        var item = DragItem(gui);
        var inventory = DragInventory(gui);
        // Only items dragged out of the local player's own inventory qualify; items dragged from a
        // chest fail here.
        if (item == null || inventory != player.GetInventory() || !inventory.ContainsItem(item))
        {
            return;
        }
        if (item.m_shared.m_questItem)
        {
            player.Message(MessageHud.MessageType.Center, "$msg_cantdrop");
            return;
        }
        if (LikedItems.IsLiked(inventory, item))
        {
            player.Message(MessageHud.MessageType.Center, "Liked items can't be trashed");
            return;
        }
        // An equipped stackable such as arrows passes this check and may be trashed.
        if (!QuickStack.Stackable(item) && (item.m_equipped || player.IsItemEquiped(item)))
        {
            // Non-stackable equipment has to be unequipped first. Equipped stacks (arrows) are fair game.
            player.Message(MessageHud.MessageType.Center, "Unequip it first");
            return;
        }

        // The drag amount is clamped to 1..stack, so a zero or oversized value still names a real
        // count; dragging 5 of 20 gives 5.
        var amount = Mathf.Clamp(DragAmount(gui), 1, item.m_stack);
        // The drag is cancelled before the popup so the item sits back in its slot while the
        // question is open.
        QuickStack.CancelDrag();
        _pending = new Pending(item, amount);
        var name = Localization.instance.Localize(item.m_shared.m_name);
        _popup = new YesNoPopup("Trash", $"Destroy {amount} x {name}? This can't be undone.", Confirm, Cancel);
        UnifiedPopup.Push(_popup);
    }

    private static void Confirm()
    {
        PopOurs();
        var pending = _pending;
        _pending = null;
        var player = Player.m_localPlayer;
        if (pending == null || player == null)
        {
            return;
        }

        var inventory = player.GetInventory();
        var item = pending.Item;

        // Under the popup things may have changed; only trash the exact stack that was asked about.
        if (!inventory.ContainsItem(item) || item.m_stack != pending.Stack || LikedItems.IsLiked(inventory, item))
        {
            return;
        }

        // Drop any pending equip action, and unequip when the whole stack goes.
        player.RemoveEquipAction(item);
        // Removing the whole stack also unequips it first, so an equipped stack doesn't stay
        // equipped after it is gone.
        if (pending.Amount >= item.m_stack)
        {
            player.UnequipItem(item, false);
            inventory.RemoveItem(item);
        }
        else
        {
            inventory.RemoveItem(item, pending.Amount);
        }
        // Inventory contents changed, so the crafting view is refreshed to match.
        QuickStack.RefreshCrafting();
    }

    private static void Cancel()
    {
        // Cancel and Confirm both close the popup first, so neither leaves it on the stack.
        PopOurs();
        _pending = null;
    }

    // The popup stack of the unified popup, or null when there is none.
    private static Stack<PopupBase> Popups()
    {
        var popup = PopupInstance.GetValue(null) as UnifiedPopup;
        if (popup == null)
        {
            return null;
        }

        return PopupStack.GetValue(popup) as Stack<PopupBase>;
    }

    // The confirmation is still on the popup stack: the user hasn't answered it (Hide or Escape removes it without our callbacks running, so check first).
    private static bool Asking()
    {
        var stack = Popups();
        // A popup dismissed by Hide or Escape leaves _popup set; dropping it here when it is no
        // longer on the stack keeps Asking from blocking forever.
        if (_popup != null && (stack == null || !stack.Contains(_popup)))
        {
            _popup = null;
        }

        return _popup != null;
    }

    // Closes the confirmation when it is the top popup.
    private static void PopOurs()
    {
        // Only our popup is popped, and only when it is on top, so another popup pushed over it is
        // never removed by mistake.
        if (!Asking() || Popups().Peek() != _popup)
        {
            return;
        }

        UnifiedPopup.Pop();
        _popup = null;
    }

    // The drag info as the inventory panel saw it.
    private sealed class Pending
    {
        public readonly ItemDrop.ItemData Item;
        public readonly int Stack;
        public readonly int Amount;

        public Pending(ItemDrop.ItemData item, int amount)
        {
            Item = item;
            // The stack size is captured at asking time for the comparison in Confirm.
            Stack = item.m_stack;
            Amount = amount;
        }
    }

    // Closing the panel counts as saying no.
    [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.Hide))]
    private static class CancelOnHide
    {
        private static void Postfix()
        {
            if (_pending == null)
            {
                return;
            }

            // _pending is cleared before popping, so a later Confirm finds nothing to do.
            _pending = null;
            PopOurs();
        }
    }

    // Each frame while the panel is open: build the can the first time, show it when the feature is on.
    [HarmonyPatch(typeof(InventoryGui), "Update")]
    private static class ShowCan
    {
        private static void Postfix(InventoryGui __instance)
        {
            if (!InventoryGui.IsVisible())
            {
                return;
            }

            // Creation is tried only once per panel lifetime; _noArmor stops retries every frame
            // when the Armor display is missing.
            if (_can == null)
            {
                if (!_enabled.Value || _noArmor)
                {
                    return;
                }

                try
                {
                    _can = CreateCan(__instance);
                }
                catch (System.Exception ex)
                {
                    Plugin.Log.LogError($"TrashItems: {ex}");
                }

                if (_can == null)
                {
                    return;
                }
            }

            // Toggling the setting only shows or hides the can that was already built.
            _can.SetActive(_enabled.Value);
        }
    }

    [HarmonyPatch(typeof(Player), "Update")]
    private static class Keys
    {
        private static void Postfix(Player __instance)
        {
            if (!_enabled.Value || __instance != Player.m_localPlayer || !InventoryGui.IsVisible())
            {
                return;
            }

            if (QuickStack.Pressed(_key.Value) && QuickStack.KeysAllowed(__instance))
            {
                TrashDragged();
            }
        }
    }

    // A lookalike of the Armor display (same label, icon plate and font), moved below it, with the icon replaced by a trash can and a
    // clear button over the whole thing.
    private static GameObject CreateCan(InventoryGui gui)
    {
        var armor = gui.m_player.Find("Armor");
        if (armor == null)
        {
            Plugin.Log.LogWarning("TrashItems: no Armor display in the inventory panel, the trash can was not added");
            _noArmor = true;
            return null;
        }

        // Cloning Armor copies its label, icon plate and font; the clone is placed right after it
        // among the siblings.
        var go = Object.Instantiate(armor, gui.m_player);
        go.name = "VU_Trash";
        go.SetSiblingIndex(armor.GetSiblingIndex() + 1);
        ((RectTransform)go).anchoredPosition -= new Vector2(0f, 78f); // one row (78 px) under the Armor value
        if (go.Find("ac_text")?.GetComponent<TMP_Text>() is { } label)
        {
            label.text = "Trash";
        }
        if (go.Find("armor_icon")?.GetComponent<Image>() is { } icon)
        {
            icon.sprite = CanSprite();
        }

        var buttonGo = new GameObject("VU_TrashButton", typeof(RectTransform));
        var rect = (RectTransform)buttonGo.transform;
        rect.SetParent(go, false);
        rect.anchoredPosition = Vector2.zero;
        rect.sizeDelta = new Vector2(70f, 74f);
        // A fully transparent Image is still a raycast target, so the Button receives clicks over
        // the whole can.
        buttonGo.AddComponent<Image>().color = new Color(0f, 0f, 0f, 0f); // raycast target, invisible
        buttonGo.AddComponent<Button>().onClick.AddListener(TrashDragged);
        return go.gameObject;
    }

    // A 64x64 white trash can: body widening towards the top with three vertical slots, and a lid with a knob above it.
    private static Sprite CanSprite()
    {
        var pixels = new Color32[64 * 64];
        var white = new Color32(255, 255, 255, 255);

        void Fill(int x0, int y0, int x1, int y1)
        {
            for (var y = y0; y <= y1; y++)
            {
                for (var x = x0; x <= x1; x++)
                {
                    pixels[y * 64 + x] = white;
                }
            }
        }

        Fill(10, 46, 53, 51); // lid
        Fill(25, 52, 38, 57); // knob
        for (var y = 6; y <= 43; y++)
        {
            // Integer interpolation from 15 at y=6 to 18 at y=43; at y=25 it is 15 + 19*3/37 = 16.
            var halfWidth = 15 + (y - 6) * (18 - 15) / (43 - 6); // wider towards the rim
            for (var x = 32 - halfWidth; x < 32 + halfWidth; x++)
            {
                // The three slots are left unset, so they stay transparent between y 12 and 37.
                var bar = (y >= 12 && y <= 37) && ((x >= 24 && x <= 26) || (x >= 31 && x <= 32) || (x >= 37 && x <= 39));
                if (!bar)
                {
                    pixels[y * 64 + x] = white;
                }
            }
        }

        var texture = new Texture2D(64, 64, TextureFormat.RGBA32, false);
        texture.SetPixels32(pixels);
        texture.Apply();
        return Sprite.Create(texture, new Rect(0f, 0f, 64f, 64f), new Vector2(0.5f, 0.5f));
    }
}
