/*
 * Fills the player's partial stacks of ammo and consumables from chest inventories, started by
 * RestockKey in Player.Update or by one of two buttons registered with QuickStack. Both paths end
 * in Fill, which works out the wanted stacks again, walks each chest in turn and moves counts onto
 * the player's existing item objects rather than creating new ones. The nearby path first picks
 * chests through QuickStack.NearbyChests and passes them to QuickStack.WithChests, whose callback
 * supplies the chest list and a busy count that is added to the report.
 */
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace ValheimUtilsByAi.Features;

// The other direction of QuickStack: partial stacks in your inventory
// replenished from chests nearby, or from the open one. Restraint: only
// stacks you already carry part of are replenished, ammo, food and potions
// only, and what LikedItems reserves in a chest is never taken from it.
internal static class Restock {
    private static ConfigEntry<bool> _enabled = null!;
    private static ConfigEntry<KeyboardShortcut> _key = null!;
    private static ConfigEntry<float> _radius = null!;

    public static void Bind(ConfigFile config) {
        _enabled = config.Bind("Inventory", "Restock", true,
            Plugin.Synced("RestockKey (or the R button under your weight) fills partial stacks of ammo, food and "
            + "potions in your inventory from nearby chests; with a chest open, from that chest only.", null));
        _key = config.Bind("Inventory", "RestockKey", new KeyboardShortcut(KeyCode.L),
            "Key for restocking. Works with the inventory closed too.");
        _radius = config.Bind("Inventory", "RestockRadius", 10f,
            Plugin.Synced("How far from you, in meters, a chest can be for restocking.",
                new AcceptableValueRange<float>(1, 50)));

        // The R button and the Restock button have opposite conditions on the open chest, so at
        // most one of them is offered at a time.
        QuickStack.AddMiniButton("VU_RestockArea", "R",
            () => _enabled.Value && QuickStack.OpenChest() == null,
            RestockNearby);
        QuickStack.AddContainerButton("VU_RestockContainer", "Restock",
            () => _enabled.Value && QuickStack.OpenChest() != null, RestockFromOpenChest);
    }

    /// <summary>
    /// Only stacks below their max size count, so a full stack is never wanted.
    /// </summary>
    private static bool Restockable(ItemDrop.ItemData item) {
        bool kind = item.m_shared.m_itemType switch {
            ItemDrop.ItemData.ItemType.Ammo => true,
            ItemDrop.ItemData.ItemType.Consumable => true,
            ItemDrop.ItemData.ItemType.AmmoNonEquipable => true,
            _ => false,
        };
        return kind && QuickStack.Stackable(item) && item.m_stack < item.m_shared.m_maxStackSize;
    }

    // The partial stacks on you that can be restocked.
    private static List<ItemDrop.ItemData> Wanted(Player player) {
        return player.GetInventory().GetAllItems().Where(Restockable).ToList();
    }

    // With a chest open, restock from that chest; otherwise from nearby ones.
    private static void Run() {
        if (QuickStack.OpenChest() != null) {
            RestockFromOpenChest();
        } else {
            RestockNearby();
        }
    }

    private static void RestockFromOpenChest() {
        Player? player = Player.m_localPlayer;
        Container? chest = QuickStack.OpenChest();
        if (player == null || chest == null) {
            return;
        }

        // The open chest is passed as a one-element list, with no busy chests to report.
        Fill(player, [chest.GetInventory()], busy: 0);
    }

    private static void RestockNearby() {
        Player? player = Player.m_localPlayer;
        if (player == null) {
            return;
        }

        List<ItemDrop.ItemData> wanted = Wanted(player);
        if (wanted.Count == 0) {
            player.Message(MessageHud.MessageType.Center, "Nothing to restock");
            return;
        }

        // Only chests with something we are missing are taken; ones with
        // nothing for us are skipped.
        QuickStack.WithChests(
            QuickStack.NearbyChests(_radius.Value, inventory => inventory.GetAllItems().Any(source =>
                source.m_stack > LikedItems.Reserved(source)
                && wanted.Exists(w => QuickStack.SameStack(source, w)))),
            (owned, busy) => {
                // The player is read again inside the callback, and nothing happens if it is gone.
                Player? current = Player.m_localPlayer;
                if (current != null) {
                    Fill(current, owned.ConvertAll(CraftFromContainers.LoadedInventory), busy);
                }
            });
    }

    private static void Fill(Player player, List<Inventory> chests, int busy) {
        // The open-chest path reaches Fill without having worked out the wanted stacks, so they
        // are computed here.
        List<ItemDrop.ItemData> wanted = Wanted(player);
        if (wanted.Count == 0) {
            player.Message(MessageHud.MessageType.Center, "Nothing to restock");
            return;
        }

        QuickStack.CancelDrag();
        int moved = 0;
        foreach (Inventory chest in chests) {
            bool touched = false;
            // The wanted items are the player's own item objects, so raising need.m_stack fills
            // the inventory in place, and one need can draw from several source stacks until it
            // reaches max.
            foreach (ItemDrop.ItemData need in wanted) {
                int max = need.m_shared.m_maxStackSize;
                foreach (ItemDrop.ItemData source in chest.GetAllItems()) {
                    if (need.m_stack >= max) {
                        break;
                    }

                    if (!QuickStack.SameStack(source, need)) {
                        continue;
                    }

                    // The take is the smaller of the room left and what lies above the LikedItems
                    // reserve: 30 arrows of 100 against a chest stack of 120 with 20 reserved
                    // gives min(70, 100) = 70, which leaves 50 in the chest and a full stack on
                    // the player.
                    int take = Mathf.Min(max - need.m_stack,
                        source.m_stack - LikedItems.Reserved(source));
                    if (take <= 0) {
                        continue;
                    }

                    source.m_stack -= take;
                    need.m_stack += take;
                    if (source.m_cheated && !PlayerProfile.s_bypassCheatChecks) {
                        need.m_cheated = true;
                    }

                    moved += take;
                    touched = true;
                }
            }

            if (touched) {
                // Emptied stacks are removed only after the item loop, because removing from the
                // list while it is being enumerated would throw.
                chest.GetAllItems().RemoveAll(i => i.m_stack <= 0);
                QuickStack.Changed(chest);
            }
        }

        if (moved > 0) {
            QuickStack.Changed(player.GetInventory());
        }

        string report = moved > 0 ? "Restocked " + QuickStack.Items(moved)
            : "Nothing nearby to restock with";
        player.Message(MessageHud.MessageType.Center, report + QuickStack.Busy(busy));
        QuickStack.RefreshCrafting();
    }

    [HarmonyPatch(typeof(Player), nameof(Player.Update))]
    private static class Keys {
        private static void Postfix(Player __instance) {
            // Runs every frame for the local player only, and unlike sorting it does not need the
            // inventory to be open.
            if (!_enabled.Value || __instance != Player.m_localPlayer) {
                return;
            }

            if (QuickStack.Pressed(_key.Value) && QuickStack.KeysAllowed(__instance)) {
                Run();
            }
        }
    }
}
