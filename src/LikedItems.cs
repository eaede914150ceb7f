/*
 * Keeps a like flag on each item in its custom data, marked either for the player's inventory or
 * for a chest, and treats it as liked only while the synced setting is on and the item sits in
 * that kind of inventory. Pull helpers (CountAvailable, RemoveAvailable, and SkippingReserved with
 * its GetItem postfix) hold back one item from each chest-liked stack, and optionally from the
 * first stack of an unliked item. Harmony patches toggle the flag on Alt + right click, draw gold
 * frames on liked slots, and add a tooltip line. Other patches carry the inventory flag across
 * moves and upgrades: a prefix records the liked stacks and a postfix sets the flag again.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace ValheimUtilsByAi.Features
{
  // Alt + right click likes (or unlikes) an inventory item, which then shows a gold border.
  //  - An item liked in the player's inventory is flagged for the inventory.
  //  - In a chest, pulls (crafting and AutoStorage) leave one item of a liked stack behind.
  internal static class LikedItems
  {
    /// <summary>
    /// Custom data key for the flag; its value is one of the two markers below, so a like belongs
    /// to one kind of inventory.
    /// </summary>
    private const string Key = "obdeza.ValheimUtilsByAi.Liked";
    private const string InInventory = "inventory";
    private const string InChest = "chest";

    // Gold frame drawn over the slots of liked items.
    private static readonly Color BorderColor = new Color(1f, 0.85f, 0f);
    /// <summary>
    /// SetBorder finds an existing border by this name, so no other child of the Queued image may
    /// use it.
    /// </summary>
    private const string BorderName = "VU_LikedBorder";

    /// <summary>
    /// Access to private InventoryGui fields: the dragged item's object (non-null while dragging),
    /// the open container and the item chosen for upgrading.
    /// </summary>
    private static readonly AccessTools.FieldRef<InventoryGui, GameObject> DragGo =
        AccessTools.FieldRefAccess<InventoryGui, GameObject>("m_dragGo");
    private static readonly AccessTools.FieldRef<InventoryGui, Container> CurrentContainer =
        AccessTools.FieldRefAccess<InventoryGui, Container>("m_currentContainer");
    private static readonly AccessTools.FieldRef<InventoryGui, ItemDrop.ItemData> CraftUpgradeItem =
        AccessTools.FieldRefAccess<InventoryGui, ItemDrop.ItemData>("m_craftUpgradeItem");

    /// <summary>
    /// Read on every IsLiked and Reserved call, so turning the setting off hides all likes at once
    /// while the stored flags stay.
    /// </summary>
    private static ConfigEntry<bool> _enabled;

    public static void Bind(ConfigFile config)
    {
      _enabled = config.Bind("Inventory", "LikedItems", true, Plugin.Synced(
          "Alt + right click on an item likes it (gold border); click again to unlike. "
              + "In your inventory quick stack, store all, sort and trash leave a liked stack "
              + "alone. In a chest a liked stack always keeps at least one item when crafting "
              + "from chests, AutoStorage or restock take from it, so quick stack keeps finding "
              + "that chest. When this is off no item counts as liked; the likes are kept."));
    }

    private static string Flag(ItemDrop.ItemData item)
    {
      // Null when the item has no custom data or no flag; otherwise the stored marker.
      return item.m_customData != null && item.m_customData.TryGetValue(Key, out var where) ? where : null;
    }

    private static bool IsPlayerInventory(Inventory inventory)
    {
      // With no local player this is false, so every inventory then counts as a chest.
      return Player.m_localPlayer != null && inventory == Player.m_localPlayer.GetInventory();
    }

    internal static bool IsLiked(Inventory inventory, ItemDrop.ItemData item)
    {
      // A flag counts only where it was set: an item flagged for the inventory but lying in a
      // chest returns false, and so does the reverse.
      return _enabled.Value && Flag(item) == (IsPlayerInventory(inventory) ? InInventory : InChest);
    }

    // Items a pull from another inventory must leave behind.
    internal static int Reserved(ItemDrop.ItemData item)
    {
      // Depends only on the flag, not on where the item lies: a chest-liked stack reserves one
      // item, anything else none.
      return _enabled.Value && Flag(item) == InChest ? 1 : 0;
    }

    // With keepOne the first stack of an item keeps one, unless a stack of it is liked.
    internal static int Reserved(Inventory inventory, ItemDrop.ItemData item, bool keepOne)
    {
      // Example with keepOne: unliked wood stacks A (first) and B; for A the loop finds A first,
      // so A reserves 1 and B reserves 0. If any matching stack is chest-liked, the unliked ones
      // reserve nothing, since the liked stack already keeps one.
      var reserved = Reserved(item);
      if (reserved == 0 && keepOne)
      {
        ItemDrop.ItemData first = null;
        foreach (var stack in inventory.GetAllItems())
        {
          if (!QuickStack.SameStack(stack, item))
            continue;
          if (Reserved(stack) > 0)
            return 0;
          if (first == null)
            first = stack;
        }
        // Compared by reference, so keepOne reserves only when item is itself an element of
        // inventory.GetAllItems().
        if (first == item)
          reserved = 1;
      }
      return reserved;
    }

    internal static void Unlike(ItemDrop.ItemData item)
    {
      // An item without custom data is left as it is.
      item.m_customData?.Remove(Key);
    }

    // Movable amount of an item, leaving the reserved ones out.
    internal static int CountAvailable(Inventory inventory, string name, int quality = -1, bool matchWorldLevel = true, bool keepOne = false)
    {
      int available = 0;
      foreach (var item in inventory.GetAllItems())
      {
        if (item.m_shared.m_name != name)
          continue;
        if (quality >= 0 && item.m_quality != quality)
          continue;
        // Stacks below the current world level are skipped unless matchWorldLevel is false.
        if (matchWorldLevel && item.m_worldLevel < Game.m_worldLevel)
          continue;
        // Clamped at zero, so a stack of 1 with 1 reserved adds nothing; e.g. a chest-liked 5 and
        // an unliked 3 give 4 + 3 = 7.
        available += Mathf.Max(0, item.m_stack - Reserved(inventory, item, keepOne));
      }
      return available;
    }

    // Removes up to amount from movable stacks and returns how much was removed.
    internal static int RemoveAvailable(Inventory inventory, string name, int amount, int quality = -1, bool keepOne = false)
    {
      int removed = 0;
      var items = inventory.GetAllItems();
      // Stops once amount is reached; Reserved is worked out per stack against the inventory's
      // current contents.
      for (int i = 0; i < items.Count && removed < amount; i++)
      {
        var item = items[i];
        if (item.m_shared.m_name != name)
          continue;
        if (quality >= 0 && item.m_quality != quality)
          continue;
        if (item.m_worldLevel < Game.m_worldLevel)
          continue;
        // Example: amount 10, a chest-liked stack of 6, then one of 8: the first gives min(10, 5)
        // = 5, the second min(5, 8) = 5.
        var move = Mathf.Min(amount - removed, item.m_stack - Reserved(inventory, item, keepOne));
        if (move <= 0)
          continue;
        inventory.RemoveItem(item, move);
        removed += move;
        // If the removal took the stack out of the list, the next stack now sits at index i, so i
        // is stepped back to visit it.
        if (i >= items.Count || items[i] != item)
          i--;
      }
      return removed;
    }

    /// <summary>
    /// Nesting depth of SkippingReserved calls; the GetItem postfix only acts while this is above
    /// zero.
    /// </summary>
    private static int _skipReserved;

    internal static ItemDrop.ItemData SkippingReserved(Func<ItemDrop.ItemData> find)
    {
      // The finally restores the count even if find throws, so later GetItem calls are not
      // affected.
      _skipReserved++;
      try
      {
        return find();
      }
      finally
      {
        _skipReserved--;
      }
    }

    // While skipping, a found stack that holds only its reserved items is swapped for another one.
    [HarmonyPatch(typeof(Inventory), nameof(Inventory.GetItem), typeof(string), typeof(int), typeof(bool))]
    private static class SkipReservedStacks
    {
      private static void Postfix(Inventory __instance, string name, int quality, bool isPrefabName,
          ref ItemDrop.ItemData __result)
      {
        // The result stays when not skipping, when nothing was found, or when the stack has more
        // than its reserve: a chest-liked stack of 1 is replaced, one of 2 is kept.
        if (_skipReserved == 0 || __result == null || __result.m_stack > Reserved(__result))
          return;
        // Searches again with the same name, quality and world-level tests and takes the first
        // stack with a movable item; the result stays null if there is none.
        __result = null;
        foreach (var item in __instance.GetAllItems())
        {
          // With isPrefabName the match is on the drop prefab's object name, otherwise on the
          // shared item name.
          if (isPrefabName ? item.m_dropPrefab != null && item.m_dropPrefab.name == name : item.m_shared.m_name == name)
          {
            if (quality < 0 || item.m_quality == quality)
            {
              if (item.m_worldLevel >= Game.m_worldLevel && item.m_stack > Reserved(item))
              {
                __result = item;
                return;
              }
            }
          }
        }
      }
    }

    // Alt + right click toggles the like.
    [HarmonyPatch(typeof(InventoryGrid), nameof(InventoryGrid.OnRightDown))]
    private static class ToggleOnAltClick
    {
      private static bool Prefix(InventoryGrid __instance, UIInputHandler element)
      {
        // Returning true lets the normal right click run when Alt isn't held or the setting is
        // off.
        if (!_enabled.Value || (!ZInput.GetKey(KeyCode.LeftAlt, true) && !ZInput.GetKey(KeyCode.RightAlt, true)))
          return true;
        var gui = InventoryGui.instance;
        var player = Player.m_localPlayer;
        // No toggling while teleporting or while an item is being dragged.
        if (gui == null || player == null || player.IsTeleporting() || DragGo(gui) != null)
          return true;
        var inventory = __instance.GetInventory();
        var slot = element.GetComponent<InventoryElement>();
        // Items in an open tombstone can't be liked or unliked.
        if (inventory == null || slot == null || InTombstone(gui, inventory))
          return true;
        var item = inventory.GetItemAt(slot.Position.x, slot.Position.y);
        if (item == null)
          return true;

        // An item flagged for the other kind of inventory isn't liked here, so clicking it writes
        // this kind's marker over the old one.
        if (IsLiked(inventory, item))
          Unlike(item);
        else
          item.m_customData[Key] = IsPlayerInventory(inventory) ? InInventory : InChest;
        // Raises the inventory's change callback; returning false keeps the game's own right-click
        // handling from running.
        inventory.m_onChanged?.Invoke();
        return false;
      }
    }

    // Shows the border on the slots of liked items. The border is a child of the slot's
    // Queued image.
    [HarmonyPatch(typeof(InventoryGrid), nameof(InventoryGrid.UpdateGui))]
    private static class DrawBorders
    {
      // Likes flagged for the other kind of inventory are removed as they are viewed, except
      // in an open tombstone, where they are kept but not shown.
      private static void Postfix(Inventory ___m_inventory, List<InventoryElement> ___m_elements)
      {
        var inventory = ___m_inventory;
        var gui = InventoryGui.instance;
        // One entry per slot element, all false at first, so every border is switched off when the
        // setting is off or there is no inventory.
        var lit = new bool[___m_elements.Count];
        if (_enabled.Value && inventory != null && gui != null)
        {
          var where = IsPlayerInventory(inventory) ? InInventory : InChest;
          // Only a chest view can be a tombstone, where wrong-kind flags survive.
          var inTombstone = where == InChest && InTombstone(gui, inventory);
          var width = inventory.GetWidth();
          var unliked = false;
          foreach (var item in inventory.GetAllItems())
          {
            var flag = Flag(item);
            if (flag == null)
              continue;
            if (flag != where)
            {
              if (!inTombstone)
              {
                Unlike(item);
                unliked = true;
              }
              continue;
            }
            // Elements are indexed row by row: width 8 and grid position (3, 2) give 2 * 8 + 3 =
            // 19; indices out of range are ignored.
            var index = item.m_gridPos.y * width + item.m_gridPos.x;
            if (index >= 0 && index < lit.Length)
              lit[index] = true;
          }
          // The callback is raised once after the loop, and only if a flag was removed.
          if (unliked)
            inventory.m_onChanged?.Invoke();
        }
        // Every element is updated, so a border left from an earlier item in that slot is switched
        // off.
        for (var i = 0; i < lit.Length; i++)
          SetBorder(___m_elements[i], lit[i]);
      }
    }

    // Whether the gui's open container holds this inventory and is a tombstone.
    private static bool InTombstone(InventoryGui gui, Inventory inventory)
    {
      var container = CurrentContainer(gui);
      return container != null && container.GetInventory() == inventory
          && container.GetComponent<TombStone>() != null;
    }

    private static void SetBorder(InventoryElement element, bool on)
    {
      // The border is a child of the Queued image and follows it; a slot without that image gets
      // no border.
      var icon = element.m_queued;
      if (icon == null)
        return;
      var existing = icon.transform.Find(BorderName);
      // No border object is created just to be hidden.
      if (existing == null && !on)
        return;
      var border = existing != null ? existing.GetComponent<Image>() : CreateBorder(icon);
      // The enabled state is written only when it changes.
      if (border.enabled != on)
        border.enabled = on;
    }

    private static Image CreateBorder(Image queued)
    {
      // Cloned from the Queued image to take its size and layout; the copy's children are
      // destroyed, and it is reparented under the Queued image keeping its world position.
      var border = UnityEngine.Object.Instantiate(queued, queued.transform.parent);
      foreach (Transform child in border.transform)
        UnityEngine.Object.Destroy(child.gameObject);
      border.name = BorderName;
      border.transform.SetParent(queued.transform, true);
      border.sprite = BorderSprite();
      border.type = Image.Type.Simple;
      border.color = BorderColor;
      // The border doesn't block raycasts, so clicks still reach the slot.
      border.raycastTarget = false;
      return border;
    }

    private static Sprite _borderSprite;

    // A 4 pixel white frame on a 64 pixel sprite, tinted by the image color.
    private static Sprite BorderSprite()
    {
      // Built once and shared by all borders.
      if (_borderSprite != null)
        return _borderSprite;
      const int Size = 64, Thickness = 4;
      var pixels = new Color32[Size * Size];
      for (var y = 0; y < Size; y++)
      {
        for (var x = 0; x < Size; x++)
        {
          // Example: with Size 64 and Thickness 4, a pixel is on when x or y is in 0–3 or 60–63.
          var on = x < Thickness || y < Thickness || x >= Size - Thickness || y >= Size - Thickness;
          pixels[y * Size + x] = on ? new Color32(255, 255, 255, 255) : new Color32(0, 0, 0, 0);
        }
      }
      var texture = new Texture2D(Size, Size, TextureFormat.RGBA32, false);
      texture.SetPixels32(pixels);
      texture.Apply();
      // Centered pivot; the white frame takes the gold from the image color.
      _borderSprite = Sprite.Create(texture, new Rect(0, 0, Size, Size), new Vector2(0.5f, 0.5f));
      return _borderSprite;
    }

    /// <summary>
    /// Name of the item being upgraded, while DoCrafting runs with an inventory-liked upgrade item;
    /// null otherwise.
    /// </summary>
    private static string _upgradeLiked;

    /// <summary>
    /// Snapshot of a liked stack before a move: the item, its count and its slot at that time.
    /// </summary>
    private sealed class LikedSource
    {
      public readonly ItemDrop.ItemData Item;
      public readonly int Stack;
      public readonly Vector2i Slot;

      public LikedSource(ItemDrop.ItemData item)
      {
        Item = item;
        Stack = item.m_stack;
        Slot = item.m_gridPos;
      }
    }

    // Stacks liked for the inventory that are moved into the player's inventory.
    private static List<LikedSource> LikedSources(Inventory to, IEnumerable<ItemDrop.ItemData> items)
    {
      // Only moves into the player's inventory are tracked; null means the postfix has nothing to
      // do.
      if (!IsPlayerInventory(to))
        return null;
      List<LikedSource> sources = null;
      foreach (var item in items)
      {
        if (Flag(item) == InInventory)
          (sources ?? (sources = new List<LikedSource>())).Add(new LikedSource(item));
      }
      return sources;
    }

    // Upgrading rebuilds the item, which loses the flag; remember the name of a liked
    // upgraded item so the new one is liked again.
    [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.DoCrafting))]
    private static class KeepLikeOnUpgrade
    {
      private static void Prefix(InventoryGui __instance)
      {
        var item = CraftUpgradeItem(__instance);
        // Only an inventory-liked item carries its like to the upgraded copy.
        _upgradeLiked = item != null && Flag(item) == InInventory ? item.m_shared.m_name : null;
      }
      /// <summary>
      /// The finalizer runs after DoCrafting even if it throws, so the name can't carry over into a
      /// later AddItem.
      /// </summary>
      private static void Finalizer()
      {
        _upgradeLiked = null;
      }
    }

    // A liked stack that was (partly) merged away hands its flag to the matching stack at the
    // target slot, or without a target slot at its old slot or to the first matching stack.
    private static void Relike(Inventory to, List<LikedSource> sources, Vector2i? slot)
    {
      if (sources == null)
        return;
      foreach (var source in sources)
      {
        var item = source.Item;
        // A source whose stack didn't shrink and isn't empty kept its own flag: 10 that is still
        // 10 is skipped, 10 that became 4 is handled.
        if (item.m_stack >= source.Stack && item.m_stack > 0)
          continue;
        // An item object now held by the target inventory was moved whole and kept its flag.
        if (to.ContainsItem(item))
          continue;
        var position = slot ?? source.Slot;
        var target = to.GetItemAt(position.x, position.y);
        // With a target slot, only a matching stack there can take the flag; without one, the old
        // slot is tried first and then the first matching stack.
        if (target == null || !QuickStack.SameStack(target, item))
          target = slot == null ? to.GetAllItems().Find(i => QuickStack.SameStack(i, item)) : null;
        if (target != null)
          target.m_customData[Key] = InInventory;
      }
    }

    /// <summary>
    /// Records the source inventory's liked stacks before MoveAll, then passes their flags on
    /// afterwards without a target slot.
    /// </summary>
    [HarmonyPatch(typeof(Inventory), nameof(Inventory.MoveAll))]
    private static class KeepLikeOnMoveAll
    {
      private static void Prefix(Inventory __instance, Inventory fromInventory,
          out List<LikedSource> __state)
      {
        __state = LikedSources(__instance, fromInventory.GetAllItems());
      }

      private static void Postfix(Inventory __instance, List<LikedSource> __state)
      {
        Relike(__instance, __state, null);
      }
    }

    /// <summary>
    /// A move without a position: the flag goes to the old slot or to the first matching stack.
    /// </summary>
    [HarmonyPatch(typeof(Inventory), nameof(Inventory.MoveItemToThis),
        typeof(Inventory), typeof(ItemDrop.ItemData))]
    private static class KeepLikeOnMove
    {
      private static void Prefix(Inventory __instance, ItemDrop.ItemData item,
          out List<LikedSource> __state)
      {
        __state = LikedSources(__instance, new[] { item });
      }

      private static void Postfix(Inventory __instance, List<LikedSource> __state)
      {
        Relike(__instance, __state, null);
      }
    }

    /// <summary>
    /// A move to (x, y): the flag goes only to a matching stack at that slot.
    /// </summary>
    [HarmonyPatch(typeof(Inventory), nameof(Inventory.MoveItemToThis),
        typeof(Inventory), typeof(ItemDrop.ItemData), typeof(int), typeof(int), typeof(int))]
    private static class KeepLikeOnPositionalMove
    {
      private static void Prefix(Inventory __instance, ItemDrop.ItemData item,
          out List<LikedSource> __state)
      {
        __state = LikedSources(__instance, new[] { item });
      }

      private static void Postfix(Inventory __instance, int x, int y, List<LikedSource> __state)
      {
        Relike(__instance, __state, new Vector2i(x, y));
      }
    }

    /// <summary>
    /// While a liked item is being upgraded, the new item AddItem returns gets the flag if its name
    /// matches.
    /// </summary>
    [HarmonyPatch(typeof(Inventory), nameof(Inventory.AddItem), typeof(string), typeof(int),
        typeof(int), typeof(int), typeof(long), typeof(string), typeof(Vector2i), typeof(bool),
        typeof(bool), typeof(bool))]
    private static class LikeUpgradedItem
    {
      private static void Postfix(ItemDrop.ItemData __result)
      {
        if (_upgradeLiked != null && __result != null && __result.m_shared.m_name == _upgradeLiked)
          __result.m_customData[Key] = InInventory;
      }
    }

    // Liked items get a gold line in their tooltip.
    [HarmonyPatch(typeof(InventoryGrid), nameof(InventoryGrid.CreateItemTooltip))]
    private static class TooltipLine
    {
      private static bool Prefix(InventoryGrid __instance, ItemDrop.ItemData item, UITooltip tooltip)
      {
        var inventory = __instance.GetInventory();
        if (inventory == null || !IsLiked(inventory, item))
          return true;
        // The text follows the inventory kind, as IsLiked does for this item.
        var keeps = IsPlayerInventory(inventory)
            ? "Liked: quick stack, store all, sort and trash skip it"
            : "Liked: crafting and AutoStorage leave the last one here";
        var gold = "<color=#" + ColorUtility.ToHtmlStringRGB(BorderColor) + ">" + keeps + "</color>";
        // Builds the whole tooltip with the gold line appended; returning false skips the game's
        // own tooltip.
        tooltip.Set(item.m_shared.m_name, item.GetTooltip(-1) + "\n" + gold, __instance.m_tooltipAnchor);
        return false;
      }
    }
  }
}
