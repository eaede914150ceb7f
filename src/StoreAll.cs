using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;

namespace ValheimUtilsByAi.Features;

// "Store all" while a chest is open: everything in the inventory goes into the chest, except the hotbar, equipped gear and liked items.
internal static class StoreAll
{
    private static ConfigEntry<bool> _enabled;
    private static ConfigEntry<KeyboardShortcut> _key;

    public static void Bind(ConfigFile config)
    {
        _enabled = config.Bind("Inventory", "StoreAll", true,
            Plugin.Synced("Adds a Store all button to chests: everything in your inventory goes into the open chest, except the hotbar, equipped and liked items."));
        _key = config.Bind("Inventory", "StoreAllKey", KeyboardShortcut.Empty,
            "Optional key for Store all while a chest is open. Unbound by default.");

        // Added by the shared container button system.
        QuickStack.AddContainerButton("VU_StoreAll", "Store all", () => _enabled.Value && QuickStack.OpenChest() != null, Run);
    }

    private static void Run()
    {
        var player = Player.m_localPlayer;
        var container = QuickStack.OpenChest();
        if (player != null && container != null)
        {
            // Everything moves; Store itself keeps back the hotbar, equipped and liked items.
            QuickStack.Store(player, new List<Inventory> { container.GetInventory() }, 0, everything: true);
        }
    }

    [HarmonyPatch(typeof(Player), "Update")]
    private static class Keys
    {
        private static void Postfix(Player __instance)
        {
            // Player.Update runs for every player object, so only the local player's instance may
            // act, and only while the inventory panel is open.
            if (!_enabled.Value || __instance != Player.m_localPlayer || !InventoryGui.IsVisible())
            {
                return;
            }

            // The key is unbound by default, and KeysAllowed gates it so typing elsewhere doesn't
            // trigger it.
            if (QuickStack.Pressed(_key.Value) && QuickStack.KeysAllowed(__instance))
            {
                Run();
            }
        }
    }
}
