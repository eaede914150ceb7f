/*
 * Repairs worn items automatically at crafting stations. A Postfix on InventoryGui.UpdateRepair
 * calls RepairAll while the repair button is shown and waits half a second after a pass that
 * repaired nothing. RepairAll lists the worn repairable items and the stations to try: the open
 * one when atOpenStation is true, plus every valid repair-capable station within range. For each
 * station it temporarily makes that station the player's current one, so vanilla's CanRepair
 * judges the items, and repairs only where CheckUsable passes. Items repaired by one station are
 * dropped from the list, so each is repaired and counted once.
 */
using BepInEx.Configuration;
using HarmonyLib;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace ValheimUtilsByAi.Features
{
    // While a crafting station's repair button is shown, every worn item that the open station or a
    // repairing station within the configured range can repair is repaired, each station by vanilla's
    // CanRepair and CheckUsable rules.
    [HarmonyPatch(typeof(InventoryGui), "UpdateRepair")]
    internal static class AutoRepair
    {
        private static ConfigEntry<bool> _enabled = null!;
        private static ConfigEntry<float> _nearbyMeters = null!;
        private static readonly Func<InventoryGui, ItemDrop.ItemData, bool> CanRepair =
            AccessTools.MethodDelegate<Func<InventoryGui, ItemDrop.ItemData, bool>>(AccessTools.Method(typeof(InventoryGui), "CanRepair"));
        /// <summary>
        /// Writable ref to the player's private current-station field, swapped per station in
        /// RepairAll.
        /// </summary>
        private static readonly AccessTools.FieldRef<Player, CraftingStation> CurrentStation =
            AccessTools.FieldRefAccess<Player, CraftingStation>("m_currentStation");
        private static readonly List<CraftingStation> AllStations =
            AccessTools.StaticFieldRefAccess<List<CraftingStation>>(typeof(CraftingStation), "m_allStations");
        private static readonly AccessTools.FieldRef<CraftingStation, ZNetView> StationView =
            AccessTools.FieldRefAccess<CraftingStation, ZNetView>("m_nview");
        /// <summary>
        /// Shared scratch lists, cleared at the start of each RepairAll pass.
        /// </summary>
        private static readonly List<ItemDrop.ItemData> Worn = new();
        private static readonly List<ItemDrop.ItemData> Repairable = new(); // scratch for one station at a time
        private static readonly List<CraftingStation> Stations = new();

        public static void Bind(ConfigFile config)
        {
            _enabled = config.Bind("Crafting", "AutoRepair", true, Plugin.Synced(
                "Opening a crafting station repairs every item it can repair, without clicking the repair button."));
            _nearbyMeters = config.Bind("Crafting", "AutoRepairNearbyMeters", 15f, Plugin.Synced(
                "Crafting stations within this many meters of you also repair what they can when you open one "
                + "(and when you quick stack, with QuickStackRepair), each with its vanilla rules (item, "
                + "station level, roof, fire). 0 repairs only at the station you open.", new AcceptableValueRange<float>(0f, 50f)));
        }

        private static void Postfix(InventoryGui __instance)
        {
            // Skips while disabled, while the repair button is hidden, or during the pause after a
            // pass that repaired nothing.
            if (!_enabled.Value || !__instance.m_repairButton.gameObject.activeSelf || Time.time < _idleUntil)
            {
                return;
            }
            if (RepairAll(__instance, true, MessageHud.MessageType.Center) == 0)
            {
                // Otherwise this would scan every station on every UI update while nothing is
                // repairable.
                _idleUntil = Time.time + 0.5f; // nothing was repaired, wait a moment before checking again
            }
        }

        private static float _idleUntil;

        internal static int RepairAll(InventoryGui gui, bool atOpenStation, MessageHud.MessageType messageType)
        {
            Player? player = Player.m_localPlayer;
            if (player == null)
            {
                return 0;
            }
            Worn.Clear();
            player.GetInventory().GetWornItems(Worn);
            Worn.RemoveAll(item => !item.m_shared.m_canBeReparied);
            if (Worn.Count == 0)
            {
                return 0;
            }
            CraftingStation? open = player.GetCurrentCraftingStation();
            Stations.Clear();
            if (atOpenStation)
            {
                // The open station goes first, so it gets the first chance to repair each item.
                Stations.Add(open);
            }
            float range = _nearbyMeters.Value;
            foreach (CraftingStation station in AllStations)
            {
                ZNetView nview = StationView(station);
                // Contains stops the open station from being added twice. With a range of 0 the
                // strict < never holds, so only the open station is used.
                if (!Stations.Contains(station) && station.m_canRepair
                    && nview != null && nview.IsValid()
                    && Vector3.Distance(station.transform.position, player.transform.position) < range)
                {
                    Stations.Add(station);
                }
            }
            int count = 0;
            string first = "";
            foreach (CraftingStation station in Stations)
            {
                Repairable.Clear();
                // CanRepair judges against the player's current station, so each candidate is made
                // current in turn; the finally block restores the open station even if CanRepair
                // throws.
                CurrentStation(player) = station;
                try
                {
                    foreach (ItemDrop.ItemData item in Worn)
                    {
                        if (CanRepair(gui, item))
                        {
                            Repairable.Add(item);
                        }
                    }
                }
                finally
                {
                    CurrentStation(player) = open;
                }
                // A null station can come only from the open-station entry; it skips CheckUsable
                // and the repair effect.
                if (Repairable.Count > 0 && (station == null || station.CheckUsable(player, false)))
                {
                    foreach (ItemDrop.ItemData item in Repairable)
                    {
                        // The skill gain is the fraction of durability that was missing: an item
                        // at 25 of 100 gives 0.75.
                        player.RaiseSkill(Skills.SkillType.Crafting, 1f - item.m_durability / item.GetMaxDurability());
                        item.m_durability = item.GetMaxDurability();
                        // Removed so later stations in the list neither repair nor count it again.
                        Worn.Remove(item);
                        // The first item's name is kept for the single-item message.
                        if (count++ == 0)
                        {
                            first = item.m_shared.m_name;
                        }
                    }
                    if (station != null)
                    {
                        station.m_repairItemDoneEffects.Create(station.transform.position, Quaternion.identity);
                    }
                }
            }
            if (count == 0)
            {
                return 0;
            }
            // One item gets the localized repaired message with its name; several get a count
            // instead.
            player.Message(messageType, count == 1 ? Localization.instance.Localize("$msg_repaired", first) : $"{count} items repaired");
            QuickStack.RefreshCrafting();
            // Returns how many items were repaired; Postfix treats 0 as the signal to pause.
            return count;
        }
    }
}
