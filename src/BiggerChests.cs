/*
 * Enlarges listed containers by multiplying their base row count, and reapplies that size whenever
 * the game creates a container or refreshes its rows. Bind registers the three synced settings and
 * parses the prefab list into the set that AddRows checks. Any setting change rebuilds that set if
 * needed and then calls Refresh, which reruns Container.UpdateRows on the loaded containers so the
 * postfix patches apply the new height at once. AddRows only ever raises an inventory's height, so
 * lowering the multiplier or turning the feature off leaves existing rows in place.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;

namespace ValheimUtilsByAi.Features;

/// <summary>
///     Adds rows to the listed containers: their vanilla row count times the configured multiplier.
///     The inventory only ever grows, so rows that may still hold items are never dropped.
/// </summary>
internal static class BiggerChests
{
    private static ConfigEntry<bool> _enabled;
    private static ConfigEntry<int> _rowMultiplier;
    private static ConfigEntry<string> _prefabs;
    private static HashSet<string> _prefabNames;

    /// <summary>
    /// Reads the container's private m_nview field, which AddRows uses to find the prefab the
    /// container came from.
    /// </summary>
    private static readonly AccessTools.FieldRef<Container, ZNetView> ContainerView =
        AccessTools.FieldRefAccess<Container, ZNetView>("m_nview");

    /// <summary>
    /// Calls the private Container.UpdateRows; Refresh relies on this running the patched method,
    /// so the AddRowsOnLoad postfix fires.
    /// </summary>
    private static readonly Action<Container> UpdateRows =
        AccessTools.MethodDelegate<Action<Container>>(AccessTools.Method(typeof(Container), "UpdateRows"));

    public static void Bind(ConfigFile config)
    {
        _enabled = config.Bind("Inventory", "BiggerChests", true, Plugin.Synced(
            "Chests listed in BiggerChestsPrefabs get more rows: their vanilla row count times BiggerChestsRowMultiplier. " +
            "Turning it off keeps every row that still holds items."));
        _rowMultiplier = config.Bind("Inventory", "BiggerChestsRowMultiplier", 2, Plugin.Synced(
            "Rows of a listed chest = vanilla rows x this. 2 makes a reinforced chest 6x8 instead of 6x4.",
            new AcceptableValueRange<int>(1, 5)));
        _prefabs = config.Bind("Inventory", "BiggerChestsPrefabs", string.Join(",",
            "piece_chest_wood", // Wooden chest
            "piece_chest", // Reinforced chest
            "piece_chest_blackmetal", // Black metal chest
            "piece_chest_grausten", // Ashlands chest
            "piece_chest_barrel", // Barrel
            "piece_chest_private"), Plugin.Synced(
            "Comma-separated prefab names of the containers that get more rows. Default: chest, reinforced chest, " +
            "black metal chest, grausten chest, barrel, personal chest. Other containers work too, for example " +
            "piece_chest_warderobe, Cart or VikingShip."));
        // AddRows reads _prefabNames with no null check, so the set has to be filled here.
        ParsePrefabs();

        _enabled.SettingChanged += (_, _) => Refresh();
        _rowMultiplier.SettingChanged += (_, _) => Refresh();
        _prefabs.SettingChanged += (_, _) => { ParsePrefabs(); Refresh(); };
    }

    private static void ParsePrefabs()
    {
        // Splits on commas, trims, and drops empty entries, so " piece_chest , ,PIECE_CHEST_WOOD"
        // yields two names, which are matched case-insensitively.
        _prefabNames = new HashSet<string>(
            _prefabs.Value.Split(',').Select(name => name.Trim()).Where(name => name.Length > 0),
            StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>Resizes every loaded container, so a settings change applies to chests already open or built.</summary>
    private static void Refresh()
    {
        foreach (Container container in UnityEngine.Object.FindObjectsByType<Container>(UnityEngine.FindObjectsSortMode.None))
        {
            // Skips containers whose inventory does not exist yet; AddRows would return early for
            // them anyway.
            if (container.GetInventory() != null)
            {
                UpdateRows(container);
            }
        }

        if (InventoryGui.instance != null && InventoryGui.instance.IsContainerOpen())
        {
            // Rebuilds the open grid so the added rows show without closing the chest.
            InventoryGui.instance.ContainerGrid.ResetView();
        }
    }

    /// <summary>Gives a matching container its extra rows.</summary>
    private static void AddRows(Container container)
    {
        Inventory inventory = container.GetInventory();
        if (!_enabled.Value || inventory == null)
        {
            return;
        }

        ZNetView view = ContainerView(container);
        if (view == null || !_prefabNames.Contains(Utils.GetPrefabName(view.gameObject.name)))
        {
            return;
        }

        // Example: a base of 4 rows with a multiplier of 2 gives 8. An inventory that already has
        // 8 or more rows, from an earlier larger multiplier, keeps them.
        int height = container.m_height * _rowMultiplier.Value;
        // Grow to the configured size and never shrink.
        if (inventory.GetHeight() < height)
        {
            inventory.SetHeight(height);
        }
    }

    [HarmonyPatch(typeof(Container), "Awake")]
    private static class AddRowsOnCreate
    {
        private static void Postfix(Container __instance) => AddRows(__instance);
    }

    [HarmonyPatch(typeof(Container), "UpdateRows")]
    private static class AddRowsOnLoad
    {
        private static void Postfix(Container __instance) => AddRows(__instance);
    }
}
