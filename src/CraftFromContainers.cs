using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using TMPro;
using UnityEngine;

namespace ValheimUtilsByAi.Features;

internal static class CraftFromContainers {
    private const string ChestBusyMessage = "Chest busy, try again";
    private const string FetchingMessage = "Fetching materials, click again";

    private static ConfigEntry<bool> _enabled = null!;
    private static ConfigEntry<float> _radius = null!;
    private static ConfigEntry<bool> _keepOne = null!;

    private static readonly AccessTools.FieldRef<Container, ZNetView> ContainerView = AccessTools.FieldRefAccess<Container, ZNetView>("m_nview");
    private static readonly Func<Container, bool> ContainerLoad = AccessTools.MethodDelegate<Func<Container, bool>>(AccessTools.Method(typeof(Container), "Load"));
    private static readonly AccessTools.FieldRef<InventoryGui, float> CraftTimer = AccessTools.FieldRefAccess<InventoryGui, float>("m_craftTimer");
    private static readonly AccessTools.FieldRef<InventoryGui, Recipe> CraftRecipe = AccessTools.FieldRefAccess<InventoryGui, Recipe>("m_craftRecipe");
    private static readonly AccessTools.FieldRef<InventoryGui, ItemDrop.ItemData> CraftUpgradeItem = AccessTools.FieldRefAccess<InventoryGui, ItemDrop.ItemData>("m_craftUpgradeItem");
    private static readonly AccessTools.FieldRef<InventoryGui, bool> MultiCrafting = AccessTools.FieldRefAccess<InventoryGui, bool>("m_multiCrafting");
    private static readonly FieldInfo SelectedRecipeField = AccessTools.Field(typeof(InventoryGui), "m_selectedRecipe");
    private static readonly MethodInfo SelectedRecipeGetter = AccessTools.PropertyGetter(SelectedRecipeField.FieldType, "Recipe");

    private static readonly List<Container> Chests = new List<Container>();
    private static readonly List<Container> InRange = new List<Container>();
    private static int _countScope;
    private static int _inRangeFrame = -1;
    private static int _uiDepth;
    private static bool _drawingOneIngredientRecipe;
    private static string? _shortMessage;
    private static bool _showShortMessage;
    private sealed class HeldItem {
        public readonly Container Chest;
        public readonly ItemDrop.ItemData Item;

        public HeldItem(Container chest, ItemDrop.ItemData item) {
            Chest = chest;
            Item = item;
        }
    }
    private static readonly Action<Container> UpdateUseVisual = AccessTools.MethodDelegate<Action<Container>>(AccessTools.Method(typeof(Container), "UpdateUseVisual"));
    private static readonly HashSet<Container> RequestedByUs = new HashSet<Container>();
    private static readonly HashSet<Container> Refused = new HashSet<Container>();
    private static readonly Dictionary<Container, float> OpenedAt = new Dictionary<Container, float>();
    private const float OpenAnswerTimeout = 3f;
    private static Piece? _requestedForPiece;
    private static readonly List<HeldItem> Held = new List<HeldItem>();
    private static Dictionary<string, int>? _stillMissing;

    public static void Bind(ConfigFile config) {
        _enabled = config.Bind("Crafting", "CraftFromContainers", true,
            Plugin.Synced("Crafting, upgrading and building also use materials from chests near you, after your own inventory. A craft takes its materials out of the chests when you click Craft and puts back what is left if you cancel. In multiplayer a chest another player has open is skipped until they close it; you get a short message and can try again."));
        _radius = config.Bind("Crafting", "CraftFromContainersRadius", 15f,
            Plugin.Synced("How far from you, in meters, a chest can be to be used. Chests the game hasn't loaded around you (beyond about 130 m at the default simulation distance) are not used.", new AcceptableValueRange<float>(1f, 250f)));
        _keepOne = config.Bind("Crafting", "CraftFromContainersKeepOne", true,
            Plugin.Synced("Crafting and building leave at least one of each item in every chest, so quick stack keeps sending that item there. That last one is not counted. When off, only a liked stack keeps its last item."));
    }

    // The player's access to a chest: a private one only for the player who built it, a public one for anyone,
    // and no other setting at all.
    internal static bool HasAccess(Container chest, long playerID) {
        switch (chest.m_privacy) {
            case Container.PrivacySetting.Private: return chest.GetComponent<Piece>().GetCreator() == playerID;
            case Container.PrivacySetting.Public: return true;
        }
        return false;
    }

    // Every chest counted or taken from by this script, worked out once per frame. Only chest instances from a zone
    // the game has loaded around the player can be reached, so nothing is spawned for a chest far away.
    private static List<Container> ChestsInRange() {
        // The list is filled once per frame and handed back as is, so callers read it within the
        // frame and never keep it or change it.
        if (_inRangeFrame == Time.frameCount) return InRange;
        _inRangeFrame = Time.frameCount;

        InRange.Clear();
        UsableChestsWithin(_radius.Value, InRange);
        return InRange;
    }
    // Every chest this script counts or takes from: in reach, built by a player, and one the player is allowed to open.
    internal static void UsableChestsWithin(float radius, List<Container> result) {
        Player? player = Player.m_localPlayer;
        if (player == null) return;
        long playerId = player.GetPlayerID();
        Vector3 position = player.transform.position;

        // The loop walks backwards so RemoveAt drops a destroyed chest without skipping the next
        // one. A destroyed Unity object compares equal to null, and its entries leave the request,
        // open and refusal sets in the same step.
        for (int i = Chests.Count - 1; i >= 0; i--) {
            Container chest = Chests[i];
            if (chest == null) {
                Chests.RemoveAt(i);
                RequestedByUs.Remove(chest);
                OpenedAt.Remove(chest);
                Refused.Remove(chest);
                continue;
            }
            ZNetView view = ContainerView(chest);
            // A chest whose view is no longer valid is skipped this frame but stays registered;
            // only a destroyed one is removed.
            if (!view.IsValid() || Vector3.Distance(chest.transform.position, position) > radius) continue;
            if (!chest.GetComponent<Piece>().IsPlacedByPlayer()) continue;
            if (!HasAccess(chest, playerId)) continue;
            // A chest inside a ward the player isn't admitted to is left alone.
            if (chest.m_checkGuardStone && !PrivateArea.CheckAccess(chest.transform.position)) continue;
            result.Add(chest);
        }
    }

    // Only a chest this client owns can be taken from; the items of other peers' chests stay where they are.
    internal static bool IsOwned(Container chest) {
        ZNetView view = ContainerView(chest);
        return view != null && view.IsValid() && view.IsOwner();
    }
    private static bool OpenElsewhere(ZNetView view) {
        return view.GetZDO().GetInt(ZDOVars.s_inUse, 0) == 1;
    }

    // A chest is busy when it is gone, or when another peer owns it and turned down our request to open it.
    internal static bool Busy(Container chest) {
        ZNetView view = ContainerView(chest);
        return view == null || !view.IsValid() || !view.IsOwner() && Refused.Contains(chest);
    }
    /// <summary>
    /// An owned chest always counts. A chest another peer owns counts only while a panel is being
    /// drawn and nobody has it open, since its items can't be taken from here.
    /// </summary>
    private static bool Countable(Container chest, bool countNotOwned) {
        ZNetView view = ContainerView(chest);
        return view.IsValid() && (view.IsOwner() || countNotOwned && !OpenElsewhere(view));
    }

    // Load brings the chest's stored items into its inventory, so counting or taking finds what it holds.
    internal static Inventory LoadedInventory(Container chest) {
        LoadChest(chest);
        return chest.GetInventory();
    }

    // When Load read new contents, the chest's look is brought up to date with them.
    internal static void LoadChest(Container chest) {
        if (ContainerLoad(chest)) UpdateUseVisual(chest);
    }

    private static bool HoldsAny(Inventory inventory, Piece.Requirement[] requirements) {
        foreach (Piece.Requirement requirement in requirements) {
            if (requirement.m_resItem && LikedItems.CountAvailable(inventory, requirement.m_resItem.m_itemData.m_shared.m_name, -1, true, _keepOne.Value) > 0)
                return true;
        }
        return false;
    }

    private static bool Active(Player player) {
        return _enabled.Value && player != null && player == Player.m_localPlayer && !player.NoCostCheat();
    }

    // Starts a click in which chests the player doesn't own are left out of the count.
    // Returns the UI depth the caller hands back to EndOwnedOnly.
    private static int BeginOwnedOnly(string shortMessage) {
        // The depth is set to 0 so that checks during the click count owned chests only, even when
        // the click happens while a panel is drawn. The old depth goes back through EndOwnedOnly.
        int previous = _uiDepth;
        _uiDepth = 0;
        _shortMessage = shortMessage;
        _showShortMessage = false;
        return previous;
    }

    private static void EndOwnedOnly(int uiDepth) {
        Player? player = Player.m_localPlayer;
        // The message shows once, at the end of the click, and only if a check in it set the flag.
        if (_showShortMessage && _shortMessage != null && player != null) player.Message(MessageHud.MessageType.Center, _shortMessage);
        _showShortMessage = false;
        _shortMessage = null;
        _uiDepth = uiDepth;
    }

    // A requirement check made inside a click that counts owned chests only.
    private static bool InOwnedOnlyCheck(Player player) {
        return _shortMessage != null && _uiDepth == 0 && Active(player);
    }

    /// <summary>
    /// This raises the depth so the repeated check also counts chests other peers own. The finally
    /// block brings the depth back down even if the check throws.
    /// </summary>
    private static bool PassesCountingChestsNotOwned(Func<bool> check) {
        _uiDepth++;
        try {
            return check();
        } finally {
            _uiDepth--;
        }
    }

    // Asks the owner of each nearby chest holding one of the items, so that chest is counted and spent from
    // once it comes to this client.
    private static void RequestChestsHolding(Piece.Requirement[] requirements) {
        if (!Active(Player.m_localPlayer)) return;
        foreach (Container chest in ChestsInRange()) {
            ZNetView view = ContainerView(chest);
            if (view == null || !view.IsValid() || view.IsOwner()) continue;
            if (HoldsAny(LoadedInventory(chest), requirements)) RequestChest(chest);
        }
    }

    // Asks a chest's owner to open it for this player, unless this client owns it already, the player opened it
    // moments ago, or nobody owns it.
    internal static bool RequestChest(Container chest) {
        Player? player = Player.m_localPlayer;
        ZNetView? view = ContainerView(chest);
        if (player == null || view == null || !view.IsValid()) return false;
        if (view.IsOwner()) return true;
        // For OpenAnswerTimeout seconds after the player's own click, that open is treated as
        // pending and no second request is sent.
        if (OpenedAt.TryGetValue(chest, out float openedAt) && Time.time - openedAt < OpenAnswerTimeout) return true;
        // A chest with owner 0 has no peer to answer, so nothing is asked.
        if (view.GetZDO().GetOwner() == 0L) return false;
        // An earlier refusal is forgotten before asking again, so the chest stops counting as busy
        // until the new answer comes.
        Refused.Remove(chest);
        RequestedByUs.Add(chest);
        view.InvokeRPC("RPC_RequestOpen", player.GetPlayerID());
        return true;
    }

    // Asks once per selected piece for the chests holding its materials.
    private static void RequestChestsForSelectedPiece(Player player) {
        if (player != Player.m_localPlayer) return;
        Piece? piece = Active(player) && player.InPlaceMode() ? player.GetSelectedPiece() : null;
        if (piece == _requestedForPiece) return;
        _requestedForPiece = piece;
        if (piece != null) RequestChestsHolding(piece.m_resources);
    }

    // What the player's own inventory lacks of each required item, or null when nothing is lacking.
    private static Dictionary<string, int>? Missing(Player player, Piece.Requirement[] requirements, int qualityLevel, int itemQuality, int multiplier) {
        Dictionary<string, int>? missing = null;
        var needed = new Dictionary<string, int>();
        CraftingStation station = player.GetCurrentCraftingStation();
        Inventory inventory = player.GetInventory();
        foreach (Piece.Requirement requirement in requirements) {
            // Requirements meant for a different upgrader are skipped, the same way the game
            // leaves them out at this station.
            if (station != null && station.m_upgrader != requirement.m_upgraderResource) continue;
            if (station == null && requirement.m_upgraderResource) continue;
            if (!requirement.m_resItem) continue;
            string name = requirement.m_resItem.m_itemData.m_shared.m_name;
            // Example: an amount of 5 per level, a multiplier of 2 and 4 in the inventory leave 6
            // lacking. When two requirements name the same item, the inventory counts only beyond
            // what the earlier ones needed, so their lacks add up.
            int amount = requirement.GetAmount(qualityLevel) * multiplier;
            needed.TryGetValue(name, out int before);
            needed[name] = before + amount;
            int lacking = amount - Mathf.Max(0, inventory.CountItems(name, itemQuality, true) - before);
            if (lacking <= 0) continue;
            missing ??= new Dictionary<string, int>();
            missing.TryGetValue(name, out int counted);
            missing[name] = counted + lacking;
        }
        return missing;
    }

    private static bool StillMissing(Piece.Requirement requirement) {
        return _stillMissing != null && requirement.m_resItem && _stillMissing.ContainsKey(requirement.m_resItem.m_itemData.m_shared.m_name);
    }
    private static bool Matches(ItemDrop.ItemData item, string name, int quality, bool matchWorldLevel) {
        if (item.m_shared.m_name != name) return false;
        if (quality >= 0 && item.m_quality != quality) return false;
        if (matchWorldLevel && item.m_worldLevel < Game.m_worldLevel) return false;
        return true;
    }

    private static int CountHeld(string name, int quality, bool matchWorldLevel) {
        int total = 0;
        foreach (HeldItem held in Held) {
            if (Matches(held.Item, name, quality, matchWorldLevel)) total += held.Item.m_stack;
        }
        return total;
    }

    // Pays what the player still lacks for the queued craft from whichever owned chest is in reach. What is
    // still lacking afterwards is kept for the next try.
    private static void HoldFromOwnedChests() {
        if (_stillMissing == null) return;
        // The keys are copied because the loop removes entries from the dictionary and changes
        // their values.
        foreach (string name in new List<string>(_stillMissing.Keys)) {
            int remaining = _stillMissing[name];
            foreach (Container chest in ChestsInRange()) {
                if (remaining <= 0) break;
                if (!IsOwned(chest)) continue;
                Inventory inventory = LoadedInventory(chest);
                // The item list is copied because RemoveItem changes the inventory while the loop
                // walks it.
                foreach (ItemDrop.ItemData item in new List<ItemDrop.ItemData>(inventory.GetAllItems())) {
                    if (remaining <= 0) break;
                    if (!Matches(item, name, -1, true)) continue;
                    // Example: a stack of 10 with 1 reserved gives 9 that can be claimed.
                    int claimable = item.m_stack - LikedItems.Reserved(inventory, item, _keepOne.Value);
                    int taken = Mathf.Min(remaining, claimable);
                    if (taken <= 0) continue;
                    ItemDrop.ItemData clone = item.Clone();
                    clone.m_stack = taken;
                    // The held copy has its like mark cleared.
                    LikedItems.Unlike(clone);
                    // An item goes on the held list only after it has really left the chest.
                    if (inventory.RemoveItem(item, taken)) {
                        Held.Add(new HeldItem(chest, clone));
                        remaining -= taken;
                    }
                }
            }
            if (remaining > 0) _stillMissing[name] = remaining;
            else _stillMissing.Remove(name);
        }
    }

    // Puts the held items back wherever they came from when the craft is cancelled or the UI is gone.
    private static void ReturnHeld() {
        // The lack is cleared even when nothing is held, so the craft stops being followed.
        _stillMissing = null;
        if (Held.Count == 0) return;
        Player? player = Player.m_localPlayer;
        // A client with no server peer is offline. Items then go to the player's inventory, or are
        // logged, and are never put into chests or dropped.
        bool offline = ZNet.instance != null && !ZNet.instance.IsServer() && ZNet.instance.GetServerPeer() == null;
        foreach (HeldItem held in Held) {
            Container? chest = held.Chest;
            ItemDrop.ItemData item = held.Item;
            if (!offline && IntoChest(chest, item)) continue;
            if (player != null && player.GetInventory().CanAddItem(item) && player.GetInventory().AddItem(item)) continue;
            if (offline) { Plugin.Log.LogWarning($"CraftFromContainers: {item.m_stack} x {item.m_shared.m_name} could not be returned while disconnected"); continue; }
            // Items are dropped at the player first and at the chest second, and only logged when
            // neither is there.
            Vector3? drop = player != null ? player.transform.position + Vector3.up : chest != null ? chest.transform.position + Vector3.up : (Vector3?)null;
            if (drop == null) Plugin.Log.LogWarning($"CraftFromContainers: {item.m_stack} x {item.m_shared.m_name} could not be returned");
            else ItemDrop.DropItem(item, item.m_stack, drop.Value, Quaternion.identity);
        }
        Held.Clear();
    }

    // Puts an item back into its chest, only while this client still owns that chest.
    private static bool IntoChest(Container? chest, ItemDrop.ItemData item) {
        if (chest == null) return false;
        ZNetView view = ContainerView(chest);
        if (view == null || !view.IsValid() || !view.IsOwner()) return false;
        Inventory inventory = LoadedInventory(chest);
        return inventory.CanAddItem(item) && inventory.AddItem(item);
    }

    // Takes an item back from the held list, returning how much is still to find.
    private static int TakeHeld(string name, int itemQuality, int amount) {
        // Example: 7 needed from held stacks of 5 and 4 takes 5 and then 2, leaves a stack of 2
        // and returns 0. Emptied entries are removed afterwards.
        for (int i = 0; i < Held.Count && amount > 0; i++) {
            ItemDrop.ItemData item = Held[i].Item;
            if (!Matches(item, name, itemQuality, true)) continue;
            int taken = Mathf.Min(amount, item.m_stack);
            item.m_stack -= taken;
            amount -= taken;
        }
        Held.RemoveAll(held => held.Item.m_stack <= 0);
        return amount;
    }

    // Register every chest that is a built piece, leaving out carts, troughs, ship holds, incinerators and
    // containers that remove themselves when empty.
    [HarmonyPatch(typeof(Container), "Awake")]
    private static class RegisterChest {
        private static void Postfix(Container __instance) {
            // Only containers with an inventory, a valid view and a Piece are registered. Each
            // later lookup assumes the Piece is present.
            if (__instance.GetInventory() == null) return;
            ZNetView view = ContainerView(__instance);
            if (view == null || !view.IsValid()) return;
            if (__instance.GetComponent<Piece>() == null) return;
            if (__instance.m_wagon != null || __instance.m_rootObjectOverride != null || __instance.m_autoDestroyEmpty)
                return;
            // Ship holds and incinerators are containers too. Only chests count as storage.
            if (__instance.GetComponentInParent<Ship>() != null || __instance.GetComponentInParent<Incinerator>() != null)
                return;
            // Troughs are told apart only by the prefix of their object name.
            if (__instance.name.StartsWith(FeedingTrough.TroughPrefab, StringComparison.Ordinal))
                return;
            Chests.Add(__instance);
        }
    }

    // Add held items and usable in-range chests to every count that decides what's possible.
    [HarmonyPatch(typeof(Inventory), nameof(Inventory.CountItems))]
    private static class AddChestCounts {
        private static void Postfix(Inventory __instance, string name, int quality, bool matchWorldLevel, ref int __result) {
            // Chests are added only inside a requirement check, which raises _countScope, so every
            // other CountItems call keeps its plain result.
            if (_countScope == 0 || name == null) return;
            Player? player = Player.m_localPlayer;
            if (!Active(player)) return;
            // Only counts on the local player's own inventory gain the held items and the chests.
            if (__instance != player!.GetInventory()) return;

            __result += CountHeld(name, quality, matchWorldLevel);
            // A positive depth means a panel is being drawn, so chests other peers own show as
            // available as well.
            bool countNotOwned = _uiDepth > 0;
            foreach (Container chest in ChestsInRange()) {
                if (!Countable(chest, countNotOwned)) continue;
                __result += LikedItems.CountAvailable(LoadedInventory(chest), name, quality, matchWorldLevel, _keepOne.Value);
            }
        }
    }

    [HarmonyPatch(typeof(Player), nameof(Player.HaveRequirementItems))]
    private static class CountForRecipe {
        private static void Prefix(Recipe piece, out bool __state) {
            // Recipes that need only one ingredient are counted without chests. __state carries
            // that choice so the finalizer lowers the count only when it was raised.
            __state = !piece.m_requireOnlyOneIngredient;
            if (__state) _countScope++;
        }
        /// <summary>
        /// The finalizer also runs when the check throws, which keeps _countScope balanced.
        /// </summary>
        private static void Finalizer(bool __state) {
            if (__state) _countScope--;
        }
    }

    [HarmonyPatch(typeof(Player), nameof(Player.HaveRequirements), typeof(Piece), typeof(Player.RequirementMode))]
    private static class CountForPiece {
        private static void Prefix() { _countScope++; }
        private static void Finalizer() { _countScope--; }
    }

    // Requirement checks made while the crafting panel or the build menu is drawn also count chests the player
    // doesn't own, so what a nearby chest holds shows as available.
    [HarmonyPatch]
    private static class CountChestsNotOwnedInUi {
        private static IEnumerable<MethodBase> TargetMethods() {
            yield return AccessTools.Method(typeof(InventoryGui), "UpdateRecipe");
            yield return AccessTools.Method(typeof(InventoryGui), "UpdateCraftingPanel");
            yield return AccessTools.Method(typeof(Hud), "UpdateBuild");
            yield return AccessTools.Method(typeof(BuildUiPieceButton), "UpdateRequirements");
        }
        private static void Prefix() { _uiDepth++; }
        private static void Finalizer() { _uiDepth--; }
    }

    // A recipe that needs only one of its ingredients is drawn without chest counts.
    [HarmonyPatch(typeof(InventoryGui), "SetupRequirementList")]
    private static class NoChestCountsForOneIngredientRecipe {
        private static void Prefix(InventoryGui __instance) {
            // The selected recipe is read through reflection from the private field and its Recipe
            // property.
            Recipe? selected = SelectedRecipeGetter.Invoke(SelectedRecipeField.GetValue(__instance), null) as Recipe;
            _drawingOneIngredientRecipe = selected != null && selected.m_requireOnlyOneIngredient;
        }
        private static void Finalizer() { _drawingOneIngredientRecipe = false; }
    }

    // Count chests in the requirement list too, and show the amount on hand next to the amount needed.
    [HarmonyPatch(typeof(InventoryGui), "SetupRequirement")]
    private static class CountForDisplay {
        private static void Prefix(out bool __state) {
            __state = !_drawingOneIngredientRecipe;
            if (__state) _countScope++;
        }

        private static void Postfix(Transform elementRoot, Piece.Requirement req, Player player, int quality, int craftMultiplier, bool __result, bool __state) {
            if (!__state || !__result || !Active(player) || !req.m_resItem) return;
            // This count runs with _countScope raised, so "have" already includes held items and
            // the chests.
            int have = player.GetInventory().CountItems(req.m_resItem.m_itemData.m_shared.m_name);
            int need = req.GetAmount(quality) * craftMultiplier;
            Transform counter = elementRoot.Find("res_amount");
            counter.GetComponent<TMP_Text>().text = $"{have}/{need}";
        }

        private static void Finalizer(bool __state) {
            if (__state) _countScope--;
        }
    }
    // Spending never looks past owned chests while a craft is carried out; held items go back afterwards.
    [HarmonyPatch(typeof(InventoryGui), "DoCrafting")]
    private static class CraftFromOwnedChestsOnly {
        private static void Prefix(out int __state) {
            __state = BeginOwnedOnly(ChestBusyMessage);
        }

        /// <summary>
        /// The message is shown before held items go back; both happen even when the craft throws.
        /// </summary>
        private static void Finalizer(int __state) {
            EndOwnedOnly(__state);
            ReturnHeld();
        }
    }

    // Placing has nothing to return, but the message has to appear where a requirement fell short.
    [HarmonyPatch(typeof(Player), "UpdatePlacement")]
    private static class PlaceFromOwnedChestsOnly {
        private static void Prefix(Player __instance, out int __state) {
            // Requests for the selected piece go out before the click starts counting owned chests
            // only.
            RequestChestsForSelectedPiece(__instance);
            __state = BeginOwnedOnly(FetchingMessage);
        }

        private static void Finalizer(int __state) {
            EndOwnedOnly(__state);
        }
    }
    // A recipe that fails inside a craft but would pass counting chests the player doesn't own tells the player
    // that a chest is busy.
    [HarmonyPatch(typeof(Player), nameof(Player.HaveRequirements), typeof(Recipe), typeof(bool), typeof(int), typeof(int))]
    private static class ExplainBusyChestOnCraft {
        private static void Postfix(Player __instance, Recipe recipe, bool discover, int qualityLevel, int amount, bool __result) {
            // Discovery checks and worlds without crafting costs never show the busy message.
            if (__result || discover || !InOwnedOnlyCheck(__instance) || ZoneSystem.instance.GetGlobalKey(GlobalKeys.NoCraftCost)) return;
            _showShortMessage = PassesCountingChestsNotOwned(() => __instance.HaveRequirements(recipe, discover, qualityLevel, amount));
        }
    }
    // A piece that can't be placed from owned chests but could counting the others asks those chests' owners
    // for them and tells the player to click again.
    [HarmonyPatch(typeof(Player), nameof(Player.HaveRequirements), typeof(Piece), typeof(Player.RequirementMode))]
    private static class FetchChestsOnShortPlaceClick {
        private static void Postfix(Player __instance, Piece piece, Player.RequirementMode mode, bool __result) {
            if (__result || mode != Player.RequirementMode.CanBuild || !InOwnedOnlyCheck(__instance)) return;
            // The check runs a second time with chests other peers own counted. The message
            // appears only if that pass succeeds.
            if (!PassesCountingChestsNotOwned(() => __instance.HaveRequirements(piece, mode))) return;
            _showShortMessage = true;
            RequestChestsHolding(piece.m_resources);
        }
    }

    // An answer to a request this script made opens nothing for the player; a refusal marks the chest busy.
    [HarmonyPatch(typeof(Container), "RPC_OpenResponse")]
    private static class HideResponseToOurRequest {
        private static bool Prefix(Container __instance, bool granted) {
            OpenedAt.Remove(__instance);
            // An answer to an open this script didn't request is left to the game. Returning false
            // skips the game's handler, so nothing opens on screen.
            if (!RequestedByUs.Remove(__instance)) return true;
            if (!granted) Refused.Add(__instance);
            return false;
        }
    }

    // A real open by the player replaces a request of ours, and a click notes when it was made.
    [HarmonyPatch(typeof(Container), nameof(Container.Interact))]
    private static class OpenOnRealInteract {
        private static void Prefix(Container __instance, bool hold) {
            RequestedByUs.Remove(__instance);
            // Only a plain click is timed; a hold interaction is not.
            if (!hold) OpenedAt[__instance] = Time.time;
        }
    }

    [HarmonyPatch(typeof(InventoryGui), "OnCraftPressed")]
    private static class HoldOnCraftClick {
        private static void Postfix(InventoryGui __instance) {
            Recipe recipe = CraftRecipe(__instance);
            Player? player = Player.m_localPlayer;
            // A negative craft timer means no craft is queued.
            if (CraftTimer(__instance) < 0f || recipe == null || recipe.m_requireOnlyOneIngredient || !Active(player)) return;
            // Whatever an earlier click held goes back first.
            ReturnHeld();
            if (ZoneSystem.instance.GetGlobalKey(GlobalKeys.NoCraftCost)) return;
            ItemDrop.ItemData? upgradeItem = CraftUpgradeItem(__instance);
            // Example: upgrading an item of quality 2 needs the level 3 requirements. A new craft
            // uses level 1.
            int qualityLevel = upgradeItem == null ? 1 : upgradeItem.m_quality + 1;
            int multiplier = MultiCrafting(__instance) ? __instance.m_multiCraftAmount : 1;
            // An empty dictionary instead of null keeps the queued craft followed, so what is held
            // goes back if it is cancelled.
            _stillMissing = Missing(player!, recipe.m_resources, qualityLevel, -1, multiplier) ?? new Dictionary<string, int>();
            HoldFromOwnedChests();
            // Only owners of chests holding the still lacking items are asked.
            if (_stillMissing.Count > 0) RequestChestsHolding(Array.FindAll(recipe.m_resources, StillMissing));
        }
    }

    // Keeps paying for the queued craft while it waits, because a chest asked for may come to this client after
    // the click. Cancelling the craft puts back what was held.
    [HarmonyPatch(typeof(InventoryGui), "Update")]
    private static class FollowHeldCraft {
        private static void Postfix(InventoryGui __instance) {
            if (_stillMissing == null && Held.Count == 0) return;
            // When the craft is no longer queued, whether cancelled or done, held items go back.
            if (CraftTimer(__instance) < 0f) { ReturnHeld(); return; }
            if (_stillMissing is { Count: > 0 } && Active(Player.m_localPlayer)) HoldFromOwnedChests();
        }
    }

    // Leaving the game puts held items back.
    [HarmonyPatch(typeof(Game), "Shutdown")]
    private static class ReturnHeldOnShutdown {
        private static void Prefix() { ReturnHeld(); }
    }

    [HarmonyPatch(typeof(Player), nameof(Player.ConsumeResources))]
    private static class TakeFromChests {
        private static void Prefix(Player __instance, Piece.Requirement[] requirements, int qualityLevel, int itemQuality, int multiplier, out Dictionary<string, int>? __state) {
            // The lack is measured before the game spends from the inventory; the postfix takes
            // that lack from held items first and then from owned chests.
            __state = Active(__instance) ? Missing(__instance, requirements, qualityLevel, itemQuality, multiplier) : null;
        }

        private static void Postfix(int itemQuality, Dictionary<string, int>? __state) {
            if (__state == null) return;
            foreach (KeyValuePair<string, int> line in __state) {
                string name = line.Key;
                int amount = TakeHeld(name, itemQuality, line.Value);
                foreach (Container chest in ChestsInRange()) {
                    if (amount <= 0) break;
                    if (!IsOwned(chest)) continue;
                    Inventory inventory = LoadedInventory(chest);
                    // Only what the chest can give is taken, keeping the reserved last items, and
                    // never more than is still needed.
                    int claimable = Mathf.Min(amount, LikedItems.CountAvailable(inventory, name, itemQuality, true, _keepOne.Value));
                    if (claimable <= 0) continue;
                    LikedItems.RemoveAvailable(inventory, name, claimable, itemQuality, _keepOne.Value);
                    amount -= claimable;
                }
                if (amount > 0)
                    Plugin.Log.LogWarning($"CraftFromContainers: {amount} x {name} could not be taken from nearby chests");
            }
        }
    }
}
