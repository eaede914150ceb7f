using BepInEx.Configuration;
using HarmonyLib;

namespace ValheimUtilsByAi.Features;

// Quick stacking at a crafting station also repairs worn gear there, so a
// restock run ends with repaired gear. Everything goes through the station's
// own repair rules, so what fits the station comes out the vanilla way.
internal static class QuickStackRepair {
    private static ConfigEntry<bool> _enabled = null!;

    public static void Bind(ConfigFile config) {
        _enabled = config.Bind("Inventory", "QuickStackRepair", true,
            Plugin.Synced("Quick stacking (QuickStackKey or its buttons) also repairs your worn items at crafting "
            + "stations within AutoRepairNearbyMeters, each with its vanilla repair rules, without "
            + "opening one.", null));
    }

    // Called from QuickStack after the items and ammo are in, while the
    // inventory is still open at the container.
    internal static void Run() {
        // The GUI is looked up here rather than passed in, so a call after the GUI is gone does
        // nothing.
        InventoryGui? inventory = InventoryGui.instance;
        // With the setting off nothing is repaired, even though quick stacking itself still ran.
        if (!_enabled.Value || inventory == null) {
            return;
        }

        // Reported at the top left, so it does not cover the quick-stack
        // report in the center.
        AutoRepair.RepairAll(inventory, false, MessageHud.MessageType.TopLeft);
    }
}
