/*
 * Moves items from the local player's inventory into containers: the open chest when it is owned
 * and not a tombstone, otherwise nearby chests that already hold one of the item names, nearest
 * first. The key (checked in a Player.Update postfix), the two added buttons and the patched
 * vanilla StackAll all end in Store, which calls Move for each item and chest and then
 * MergeStacks. Nearby chests not yet owned are requested through CraftFromContainers and held in
 * one static ChestJob, which TickJob polls every frame until they open or two seconds pass. An
 * InventoryGui.Update postfix creates and places the extra buttons each frame. Bind must run
 * first, since the patches read its config entries.
 */
using BepInEx.Configuration;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

namespace ValheimUtilsByAi.Features
{
    /// <summary>
    /// Moves stackable items out of your inventory and into nearby chests that already
    /// hold the same item. Stackable items of the players inventory are stacked to max stack size on to container items.
    ///
    /// Uses CraftFromContainers for the chest scan and for asking the server for chests.
    /// </summary>
    internal static class QuickStack
    {
        /// <summary> How long to wait for chests the server still has to open before storing into what we have. </summary>
        private const float ChestTimeout = 2f;

        /// <summary>
        /// Private field of the game's inventory window, read by OpenChest and by the StackAll
        /// prefix to find which container is showing.
        /// </summary>
        private static readonly AccessTools.FieldRef<InventoryGui, Container> CurrentContainer =
            AccessTools.FieldRefAccess<InventoryGui, Container>("m_currentContainer");
        /// <summary>
        /// Delegates to private game methods, resolved once when the class initializes and then
        /// called like normal methods.
        /// </summary>
        private static readonly Action<InventoryGui, ItemDrop.ItemData, Inventory, int> SetupDragItem =
            AccessTools.MethodDelegate<Action<InventoryGui, ItemDrop.ItemData, Inventory, int>>(
                AccessTools.Method(typeof(InventoryGui), "SetupDragItem"));
        private static readonly Action<InventoryGui> HideSplitDialog =
            AccessTools.MethodDelegate<Action<InventoryGui>>(
                AccessTools.Method(typeof(InventoryGui), "HideSplitDialog"));
        private static readonly Action<InventoryGui, bool> UpdateCraftingPanel =
            AccessTools.MethodDelegate<Action<InventoryGui, bool>>(
                AccessTools.Method(typeof(InventoryGui), "UpdateCraftingPanel"));

        private static readonly Action<Inventory, bool, bool> InventoryChanged =
            AccessTools.MethodDelegate<Action<Inventory, bool, bool>>(
                AccessTools.Method(typeof(Inventory), "Changed"));
        private static readonly Func<Inventory, bool, Vector2i> FindEmptySlot =
            AccessTools.MethodDelegate<Func<Inventory, bool, Vector2i>>(
                AccessTools.Method(typeof(Inventory), "FindEmptySlot"));
        private static readonly Func<Inventory, ItemDrop.ItemData, bool> TopFirst =
            AccessTools.MethodDelegate<Func<Inventory, ItemDrop.ItemData, bool>>(
                AccessTools.Method(typeof(Inventory), "TopFirst"));

        /// <summary>
        /// One pending nearby-stack request. Chests holds owned chests plus requested ones, Waiting
        /// holds only the requested ones, Busy counts chests refused at request time, and Deadline
        /// is an absolute Time.time.
        /// </summary>
        private sealed class ChestJob
        {
            public readonly List<Container> Chests;
            public readonly List<Container> Waiting;
            public readonly Action<List<Container>, int> Run;
            public readonly int Busy;
            public readonly float Deadline;

            public ChestJob(List<Container> chests, List<Container> waiting, Action<List<Container>, int> run, int busy, float deadline)
            {
                Chests = chests;
                Waiting = waiting;
                Run = run;
                Busy = busy;
                Deadline = deadline;
            }
        }
        /// <summary>
        /// At most one job exists at a time. WithChests refuses a second one while this is set, and
        /// TickJob and the Game.Shutdown prefix clear it.
        /// </summary>
        private static ChestJob _job;
        /// <summary>
        /// Original local position of Take all, captured together with _takeAllWidth so it can be
        /// restored when no extra button is shown.
        /// </summary>
        private static Vector3 _takeAllPosition;
        private static ConfigEntry<bool> _enabled = null!;
        private static ConfigEntry<KeyboardShortcut> _key = null!;
        private static ConfigEntry<float> _radius = null!;

        /// <summary>
        /// Read by IsEquipped, so the items in these slots count as equipped and stay in the
        /// inventory.
        /// </summary>
        private static readonly AccessTools.FieldRef<Humanoid, ItemDrop.ItemData> HiddenLeftItem =
            AccessTools.FieldRefAccess<Humanoid, ItemDrop.ItemData>("m_hiddenLeftItem");

        private static readonly AccessTools.FieldRef<Humanoid, ItemDrop.ItemData> HiddenRightItem =
            AccessTools.FieldRefAccess<Humanoid, ItemDrop.ItemData>("m_hiddenRightItem");

        /// <summary>
        /// Describes an added button. Button stays null until the first layout pass in which Shown
        /// returns true.
        /// </summary>
        private sealed class PanelButton
        {
            public readonly string Name;
            public readonly string Label;
            public readonly Func<bool> Shown;
            public readonly Action OnClick;
            public readonly bool AboveTakeAll;
            public Button Button;

            public PanelButton(string name, string label, Func<bool> shown, Action onClick, bool aboveTakeAll)
            {
                Name = name;
                Label = label;
                Shown = shown;
                OnClick = onClick;
                AboveTakeAll = aboveTakeAll;
            }
        }

        private static readonly List<PanelButton> MiniButtons = new List<PanelButton>();
        private static readonly List<PanelButton> ContainerButtons = new List<PanelButton>();
        /// <summary>
        /// Negative until LayOutContainerButtons has read a positive width from Take all.
        /// </summary>
        private static float _takeAllWidth = -1f;

        /// <summary>
        /// Also registers the two buttons. Both check OpenChest the opposite way, so with the
        /// feature on exactly one of them is shown: Q with no usable chest open, Quick stack with
        /// one.
        /// </summary>
        public static void Bind(ConfigFile config)
        {
            _enabled = config.Bind("Inventory", "QuickStack", true,
                Plugin.Synced("QuickStackKey (or the Q button under your weight) puts stackable items from your inventory into nearby chests that already hold the same item, nearest first, and merges partial stacks there. With a chest open it, the Quick stack button and vanilla's Place stacks fill that chest only. The hotbar, equipped and liked items stay."));
            _key = config.Bind("Inventory", "QuickStackKey", new KeyboardShortcut(KeyCode.P), "Key for quick stacking. Works with the inventory closed too.");
            _radius = config.Bind("Inventory", "QuickStackRadius", 10.0f, Plugin.Synced("How far from you, in meters, a chest can be for quick stacking.", new AcceptableValueRange<float>(1.0f, 50.0f)));
            AddMiniButton("VU_QuickStackArea", "Q",
                () => _enabled.Value && OpenChest() == null,
                StackNearby);
            AddContainerButton("VU_QuickStackContainer", "Quick stack",
                () => _enabled.Value && OpenChest() != null,
                StackIntoOpenChest, aboveTakeAll: true);
        }

        /// <summary> The quick stack key. With a chest open that chest only, nothing open: nearby chests. </summary>
        private static void Run()
        {
            // A tombstone or a chest that is not owned counts as nothing open, as for the buttons.
            if (OpenChest() != null)
                StackIntoOpenChest();
            else
                StackNearby();
        }

        /// <summary> The chest currently open, unless it is not owned or is a tombstone. </summary>
        internal static Container OpenChest()
        {

            var gui = InventoryGui.instance;
            var chest = gui != null ? CurrentContainer(gui) : null;
            // A chest that is open but not owned, or that carries a TombStone, gives null, so the
            // key and buttons fall back to stacking nearby.
            if (chest == null || !CraftFromContainers.IsOwned(chest) || chest.GetComponent<TombStone>() != null)
                return null;
            return chest;
        }

        /// <summary> Stackable items the open chest already holds go into it, into empty slots too once its stacks are full. </summary>
        private static void StackIntoOpenChest()
        {
            var player = Player.m_localPlayer;
            var chest = OpenChest();
            if (player == null || chest == null) return;
            QuickStackRepair.Run();
            // The open chest needs no server request, so busy is 0. Its partial stacks are merged
            // afterwards.
            Store(player, new List<Inventory> { chest.GetInventory() }, busy: 0, everything: false, merge: true);
            if (Game.instance != null)
                Game.instance.IncrementPlayerStat(PlayerStatType.ItemsStacked);
        }

        /// <summary> Stackable items go into the nearby chests that already hold the same item, nearest first. </summary>
        private static void StackNearby()
        {
            var player = Player.m_localPlayer;
            if (player == null || !_enabled.Value) return;
            QuickStackRepair.Run();
            // The item names that can be quick stacked
            var names = new HashSet<string>();
            foreach (var item in player.GetInventory().GetAllItems())
            {
                if (Stackable(item) && CanMove(player, item))
                    names.Add(item.m_shared.m_name);
            }
            // Returning here avoids asking the server for chests when nothing could be stored.
            if (names.Count == 0)
            {
                player.Message(MessageHud.MessageType.Center, "Nothing to quick stack");
                return;
            }
            // Chests the server still has to open are requested first
            WithChests(NearbyChests(_radius.Value, inventory => inventory.GetAllItems().Any(i => names.Contains(i.m_shared.m_name))), (owned, busy) =>
            {
                // Re-read because the player can be gone by the time the job runs.
                var fresh = Player.m_localPlayer;
                if (fresh != null)
                    Store(fresh, owned.ConvertAll(CraftFromContainers.LoadedInventory), busy, everything: false, merge: true);
            });
        }

        /// <summary> Moves from the player inventory into <paramref name="chests"/>, in inventory order. </summary>
        internal static int Store(Player player, List<Inventory> chests, int busy, bool everything, bool merge = true)
        {
            // Clears any drag or split dialog before items leave the inventory.
            CancelDrag();
            var from = player.GetInventory();
            // With everything set, any movable item is taken, not only stackable ones. Sorting by
            // row, then column, fills chests from the top-left item on, e.g. (3,1) before (0,2).
            var queue = from.GetAllItems().Where(i => (everything || Stackable(i)) && CanMove(player, i))
                .OrderBy(i => i.m_gridPos.y).ThenBy(i => i.m_gridPos.x).ToList();
            // Counts units, not stacks: stacks of 20 and 40 give a total of 60.
            int total = queue.Sum(i => i.m_stack);
            int moved = 0;
            foreach (var chest in chests)
            {
                bool added = false;
                for (int i = 0; i < queue.Count; i++)
                {
                    var item = queue[i];
                    // Unless everything is set, an item goes only into a chest that already holds
                    // its name. After one move, later stacks of that name also match.
                    if (everything || chest.ContainsItemByName(item.m_shared.m_name))
                    {
                        int m = Move(player, from, item, chest, item.m_stack);
                        // A fully moved item leaves the queue, so later chests skip it. A partial
                        // move keeps it in the queue with its smaller stack for the next chest.
                        // The i-- keeps the index on the item that slid down.
                        if (m > 0) { moved += m; added = true; if (!from.ContainsItem(item)) queue.RemoveAt(i--); }
                    }
                }
                if (added && merge)
                    MergeStacks(chest, item => !LikedItems.IsLiked(chest, item), item => true);
            }

            // For example, total 60 and moved 40 reads "Stored 40 of 60 items", and Busy(2)
            // appends " (2 chests busy)".
            string what = total == 0 ? (everything ? "Nothing to store" : "Nothing to quick stack")
                : moved == total ? $"Stored {Items(total)}" : $"Stored {moved} of {Items(total)}";
            player.Message(MessageHud.MessageType.Center, what + Busy(busy));

            RefreshCrafting();
            return moved;
        }

        internal static string Items(int count) => count == 1 ? "1 item" : $"{count} items";
        /// <summary>
        /// Empty for zero, so the message gets no suffix when nothing was busy.
        /// </summary>
        internal static string Busy(int busy) => busy == 0 ? "" : $" ({busy} {(busy == 1 ? "chest" : "chests")} busy)";

        /// <summary> Can stack, that is a max stack size above one. </summary>
        internal static bool Stackable(ItemDrop.ItemData item) =>
            item.m_shared.m_maxStackSize > 1;

        /// <summary> Non-hotbar, non-equipped, non-quest and non-liked items in a usable row (see <see cref="LikedItems"/>). </summary>
        internal static bool CanMove(Player player, ItemDrop.ItemData item)
        {
            // Row 0 is never moved, and neither are rows at or past PlayerRows.
            return
            item.m_gridPos.y > 0 && item.m_gridPos.y < PlayerRows(player) &&
            !IsEquipped(player, item) && !item.m_shared.m_questItem &&
            !LikedItems.IsLiked(player.GetInventory(), item);
        }

        /// <summary> How many rows of the player inventory are usable: the invrows key if set, else all of them. </summary>
        internal static int PlayerRows(Player player)
        {
            // For example, an invrows value of "3" with a height of 4 gives 3 usable rows, so rows
            // 1 and 2 can move. A value that does not parse gives the full height, and 0 clamps up
            // to 1.
            int height = player.GetInventory().GetHeight();
            return player.TryGetUniqueKeyValue("invrows", out var raw) && int.TryParse(raw, out int rows)
                ? Mathf.Clamp(rows, 1, height)
                : height;
        }

        /// <summary> Worn, in a hand(s) or hidden weapon slot. </summary>
        internal static bool IsEquipped(Player player, ItemDrop.ItemData item) =>
            item.m_equipped || player.IsItemEquiped(item) ||
            ReferenceEquals(HiddenLeftItem(player), item) || ReferenceEquals(HiddenRightItem(player), item);

        /// <summary> A stacking copy of the other, down to name, quality and world level. </summary>
        internal static bool SameStack(ItemDrop.ItemData a, ItemDrop.ItemData b) =>
            a.m_shared.m_name == b.m_shared.m_name && a.m_quality == b.m_quality && a.m_worldLevel == b.m_worldLevel ;

        /// <summary>
        /// Raises the inventory's change handling after stacks were edited or items added directly
        /// to its list.
        /// </summary>
        internal static void Changed(Inventory inventory) => InventoryChanged(inventory, false, false);

        /// <summary> Moves <paramref name="amount"/> of <paramref name="item"/> into the other inventory, first onto partial stacks, then as new stacks in empty slots. Returns how many moved. </summary>
        internal static int Move(Player player, Inventory from, ItemDrop.ItemData item, Inventory to, int amount)
        {
            // Amount is clamped to the stack. Zero, negative input or the same inventory on both
            // sides moves nothing.
            amount = Mathf.Min(amount, item.m_stack);
            if (amount <= 0 || ReferenceEquals(from, to))
                return 0;
            // Zero or negative maximum sizes count as 1, so such items skip the partial-stack pass
            // and go one per slot.
            int max = Mathf.Max(1, item.m_shared.m_maxStackSize);
            int moved = 0;
            if (max > 1)
            {
                // Tops up partial stacks in list order. For example, with a maximum of 50, a stack
                // of 30 and an amount of 40, 20 go onto it and the remaining 20 go into a new slot
                // below.
                foreach (var existing in to.GetAllItems())
                {
                    if (moved >= amount) break;
                    if (SameStack(existing, item) && existing.m_stack < max)
                    {
                        int add = Mathf.Min(max - existing.m_stack, amount - moved);
                        existing.m_stack += add;
                        // A cheated source marks the stack it joins, unless cheat checks are
                        // bypassed.
                        if (item.m_cheated && !PlayerProfile.s_bypassCheatChecks) existing.m_cheated = true;
                        moved += add;
                    }
                }
            }
            while (moved < amount)
            {
                var slot = FindEmptySlot(to, TopFirst(to, item));
                // A negative x means the target is full, so the move ends partial and the caller
                // sees a smaller count.
                if (slot.x < 0) break;
                // Each new stack is a clone holding at most one full stack. It is unequipped and
                // unliked so neither state travels into the chest.
                var copy = item.Clone();
                copy.m_stack = Mathf.Min(max, amount - moved);
                copy.m_gridPos = slot;
                copy.m_equipped = false;
                LikedItems.Unlike(copy);
                // Added straight to the item list, and Changed(to) below raises the update once
                // for the whole move.
                to.GetAllItems().Add(copy);
                moved += copy.m_stack;
            }
            if (moved == 0) return 0;
            // Unequip only when the whole stack leaves the player's own inventory, and before it
            // is removed.
            if (ReferenceEquals(from, player.GetInventory()) && moved >= item.m_stack)
            {
                player.RemoveEquipAction(item);
                player.UnequipItem(item, triggerEquipEffects: false);
            }
            // A full move removes the item. A partial one shrinks it in place and keeps its slot.
            if (moved >= item.m_stack)
                from.RemoveItem(item);
            else
            {
                item.m_stack -= moved;
                Changed(from);
            }
            Changed(to);
            return moved;
        }

        /// <summary> Adds copies to existing ones, bottom of the inventory into partial stacks of the top. </summary>
        internal static bool MergeStacks(Inventory inventory, Func<ItemDrop.ItemData, bool> canGive, Func<ItemDrop.ItemData, bool> canTake)
        {
            var items = inventory.GetAllItems();
            bool merged = false;
            // The group key joins name, quality and world level with newlines, matching SameStack.
            // Groups with a single stack have nothing to merge.
            foreach (var group in items.Where(i => Stackable(i) && (canGive(i) || canTake(i)))
                .GroupBy(i => $"{i.m_shared.m_name}\n{i.m_quality}\n{i.m_worldLevel}").Where(g => g.Count() > 1).ToList())
            {
                // Stacks that cannot give sort first, then top-left first, so takers sit at the
                // low indices and givers at the high ones. For example, with a maximum of 50 and
                // stacks A 10, B 30, C 20, A takes all 20 of C and then 20 of B, ending with A 50
                // and B 10.
                var stacks = group.OrderBy(i => canGive(i) ? 1 : 0).ThenBy(i => i.m_gridPos.y).ThenBy(i => i.m_gridPos.x).ToList();
                int top = 0, bottom = stacks.Count - 1;
                while (top < bottom)
                {
                    var partial = stacks[top];
                    int max = partial.m_shared.m_maxStackSize;
                    // A full stack or one that may not take moves the top pointer down. An emptied
                    // or non-giving source moves the bottom pointer up. The loop ends when they
                    // meet.
                    if (!canTake(partial) || partial.m_stack >= max) { top++; continue; }
                    var source = stacks[bottom];
                    if (!canGive(source) || source.m_stack <= 0) { bottom--; continue; }
                    int add = Mathf.Min(max - partial.m_stack, source.m_stack);
                    partial.m_stack += add;
                    source.m_stack -= add;
                    if (source.m_cheated && !PlayerProfile.s_bypassCheatChecks) partial.m_cheated = true;
                    merged = true;
                }
            }
            if (!merged) return false;
            // Emptied stacks are removed only after the walk, so the ordered lists stay valid
            // while merging.
            items.RemoveAll(i => i.m_stack <= 0);
            Changed(inventory);
            return true;
        }

        /// <summary> Drops a drag before the items move out so the game does not keep showing one. </summary>
        internal static void CancelDrag()
        {
            var gui = InventoryGui.instance;
            if (gui == null) return;
            HideSplitDialog(gui);
            // Passing a null item clears the drag.
            SetupDragItem(gui, null, null, 1);
        }

        internal static void RefreshCrafting()
        {
            var gui = InventoryGui.instance;
            // Rebuilds the crafting panel only when the inventory is visible, so the available
            // recipes reflect the moved materials.
            if (gui != null && InventoryGui.IsVisible()) UpdateCraftingPanel(gui, false);
        }

        /// <summary>
        /// Starts from CraftFromContainers' usable chests in range. With no local player the list
        /// comes back unfiltered and unsorted. Otherwise it is filtered by wanted on each loaded
        /// inventory and sorted by distance, nearest first.
        /// </summary>
        internal static List<Container> NearbyChests(float radius, Func<Inventory, bool> wanted)
        {
            var chests = new List<Container>();
            CraftFromContainers.UsableChestsWithin(radius, chests);
            var player = Player.m_localPlayer;
            if (player == null) return chests;
            var position = player.transform.position;
            chests.RemoveAll(chest => !wanted(CraftFromContainers.LoadedInventory(chest)));
            chests.Sort((a, b) => Vector3.Distance(a.transform.position, position).CompareTo(Vector3.Distance(b.transform.position, position)));
            return chests;
        }

        /// <summary> Runs <paramref name="run"/> once the <paramref name="chests"/> are <see cref="CraftFromContainers.IsOwned"/>, asks the server for the ones that are not. </summary>
        internal static void WithChests(List<Container> chests, Action<List<Container>, int> run)
        {
            // Only one job at a time. A second press while waiting just shows a message.
            if (_job != null)
            {
                if (Player.m_localPlayer != null)
                    Player.m_localPlayer.Message(MessageHud.MessageType.Center, "Still waiting for chests, try again");
                return;
            }
            var owned = new List<Container>();
            var waiting = new List<Container>();
            int busy = 0;
            // Owned chests are used directly. A chest whose request was sent is added to both
            // lists and kept only if TickJob later finds it owned. A refused request counts as
            // busy.
            foreach (var chest in chests)
            {
                if (CraftFromContainers.IsOwned(chest))
                    owned.Add(chest);
                else if (CraftFromContainers.RequestChest(chest))
                {
                    owned.Add(chest);
                    waiting.Add(chest);
                }
                else
                    busy++;
            }
            _job = new ChestJob(owned, waiting, run, busy, Time.time + ChestTimeout);
            // Ticked at once, so when nothing is waiting the callback runs before WithChests
            // returns.
            TickJob();
        }

        [HarmonyPatch(typeof(Game), "Shutdown")]
        private static class DropJobOnShutdown
        {
            private static void Prefix()
            {
                // Clearing here keeps a pending job from running after the game shuts down.
                _job = null;
            }
        }

        [HarmonyPatch(typeof(Player), "Update")]
        private static class Keys
        {
            private static void Postfix(Player __instance)
            {
                if (__instance != Player.m_localPlayer) return;
                // The job is advanced every frame for the local player, before the key is checked.
                TickJob();
                if (_enabled.Value && Pressed(_key.Value) && KeysAllowed(__instance))
                    Run();
            }
        }

        /// <summary> Runs the waiting chest job once its chests opened, or the timeout passed. </summary>
        private static void TickJob()
        {
            var job = _job;
            if (job == null) return;
            // Keeps waiting while before the deadline and some requested chest still exists, is
            // not owned and is not busy. Once all have opened, gone busy or been destroyed, the
            // job runs early.
            if (Time.time < job.Deadline && job.Waiting.Exists(c => c != null && !CraftFromContainers.IsOwned(c) && !CraftFromContainers.Busy(c)))
                return;
            _job = null;
            if (Player.m_localPlayer == null) return;
            var owned = job.Chests.FindAll(c => c != null && CraftFromContainers.IsOwned(c));
            // Busy counts the refused chests plus every listed chest that did not end up owned.
            // For example, with 1 refused and 4 listed, of which 3 are owned at run time, busy is
            // 1 + 4 - 3 = 2.
            job.Run(owned, job.Busy + job.Chests.Count - owned.Count);
        }

        /// <summary>
        /// Fires on the frame the main key goes down while every modifier is held. A main key of
        /// None never fires.
        /// </summary>
        internal static bool Pressed(KeyboardShortcut shortcut) =>
            shortcut.MainKey != KeyCode.None && ZInput.GetKeyDown(shortcut.MainKey) && shortcut.Modifiers.All(m => ZInput.GetKey(m));

        /// <summary> Not while dead, teleporting or placing, in a menu, the store, or while typing. </summary>
        internal static bool KeysAllowed(Player player)
        {
            // Blocks the key during death, cutscenes, teleporting, placing and any open menu or
            // focused text field.
            if (!ReferenceEquals(player, Player.m_localPlayer) || player.IsDead() || player.InCutscene() ||
                player.IsTeleporting() || player.InPlaceMode())
                return false;
            if (Minimap.IsOpen() || Menu.IsVisible() || Console.IsVisible() || TextInput.IsVisible() || StoreGui.IsVisible())
                return false;
            if (Chat.instance != null && Chat.instance.HasFocus()) return false;
            if (TextViewer.instance != null && TextViewer.instance.IsVisible()) return false;
            return Hud.instance == null || !Hud.instance.m_buildUi.SearchFieldFocused;
        }

        /// <summary> Adds a mini button under your weight. </summary>
        internal static void AddMiniButton(string name, string label, Func<bool> shown, Action onClick) =>
            MiniButtons.Add(new(name, label, shown, onClick, false));

        /// <summary> Adds a button to the button row of the inventory, <paramref name="aboveTakeAll"/> for the ones right above Take all. </summary>
        internal static void AddContainerButton(string name, string label, Func<bool> shown, Action onClick, bool aboveTakeAll = false) =>
            ContainerButtons.Add(new(name, label, shown, onClick, aboveTakeAll));

        /// <summary> One row of mini buttons under your weight, each next to the other. </summary>
        private static void LayOutMiniButtons(InventoryGui gui)
        {
            // Without a Weight child no button counts as visible. A button is created only the
            // first time it is visible, then kept and toggled.
            var weight = gui.m_player.Find("Weight");
            int slot = 0;
            foreach (var entry in MiniButtons)
            {
                bool visible = weight != null && entry.Shown();
                if (entry.Button == null)
                {
                    if (!visible) continue;
                    entry.Button = CreateButton(gui, entry, gui.m_player);
                    var mine = (RectTransform)entry.Button.transform;
                    mine.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, 38f);
                    mine.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, 38f);
                }
                entry.Button.gameObject.SetActive(visible);
                if (visible)
                {
                    // Visible buttons pack left to right from Weight's position, 40 units apart
                    // and 56 below it, so a hidden one leaves no gap.
                    SetPosition(entry.Button.transform, weight.localPosition + new Vector3(1f + slot * 40f, -56f));
                    slot++;
                }
            }
        }

        /// <summary> Sets the local position only when it changed. </summary>
        private static void SetPosition(Transform transform, Vector3 position)
        {
            if (transform.localPosition != position)
                transform.localPosition = position;
        }

        private static void SetWidth(RectTransform rect, float width)
        {
            // The small tolerance avoids resizing every frame over float noise.
            if (Mathf.Abs(rect.rect.width - width) > 0.01f)
                rect.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, width);
        }

        /// <summary> Puts the extra buttons in one column with Take all, the ones above it first. </summary>
        private static void LayOutContainerButtons(InventoryGui gui)
        {
            var takeAll = (RectTransform)gui.m_takeAllButton.transform;
            if (_takeAllWidth <= 0f)
            {
                // Captured once. A zero width means the window is not laid out yet, so this pass
                // returns and the next frame tries again.
                _takeAllWidth = takeAll.rect.width;
                _takeAllPosition = takeAll.localPosition;
                if (_takeAllWidth <= 0f) return;
            }
            var shown = ContainerButtons.FindAll(b => b.Shown());
            // Buttons created earlier but not shown now are hidden, since the loops below only
            // touch shown ones.
            foreach (var entry in ContainerButtons)
                if (entry.Button != null && !shown.Contains(entry)) entry.Button.gameObject.SetActive(false);

            // A button above Take all replaces Place stacks
            if (gui.m_stackAllButton != null)
                gui.m_stackAllButton.gameObject.SetActive(!shown.Exists(b => b.AboveTakeAll));
            if (shown.Count == 0)
            {
                // With nothing shown, Take all goes back to its captured size and place.
                SetWidth(takeAll, _takeAllWidth);
                SetPosition(takeAll, _takeAllPosition);
                return;
            }
            // Take all shrinks to 90%, and the column sits right of its original spot by 440 plus
            // 1.05 of its width, minus 1 (for a width of 200 that is 649). Rows are a button
            // height plus 8 apart.
            SetWidth(takeAll, _takeAllWidth * 0.9f);
            float step = takeAll.rect.height + 8f;
            var column = _takeAllPosition + new Vector3(440f + _takeAllWidth * 1.05f - 1f, 0f);
            int row = 0;
            // Buttons marked above come first, Take all takes the next row, and the remaining
            // buttons follow below it.
            foreach (var entry in shown.Where(b => b.AboveTakeAll))
                Place(gui, entry, column, step, row++);
            SetPosition(takeAll, column - new Vector3(0f, step * row++));
            foreach (var entry in shown.Where(b => !b.AboveTakeAll))
                Place(gui, entry, column, step, row++);
        }

        private static void Place(InventoryGui gui, PanelButton entry, Vector3 column, float step, int row)
        {
            if (entry.Button == null)
                entry.Button = CreateButton(gui, entry, gui.m_takeAllButton.transform.parent);
            SetWidth((RectTransform)entry.Button.transform, _takeAllWidth * 0.9f);
            SetPosition(entry.Button.transform, column - new Vector3(0f, step * row));
            entry.Button.gameObject.SetActive(true);
        }

        private static Button CreateButton(InventoryGui gui, PanelButton entry, Transform parent)
        {
            // Cloning Take all copies its look. Gamepad hint components inside the clone are
            // removed, and copied persistent click listeners are turned off so a click runs only
            // the added action.
            var button = UnityEngine.Object.Instantiate(gui.m_takeAllButton, parent);
            button.name = entry.Name;
            foreach (var pad in button.GetComponentsInChildren<UIGamePad>(true))
            {
                if (pad.m_hint != null && pad.m_hint.transform.IsChildOf(button.transform))
                    UnityEngine.Object.Destroy(pad.m_hint.gameObject);
                UnityEngine.Object.Destroy(pad);
            }
            for (int i = button.onClick.GetPersistentEventCount() - 1; i >= 0; i--)
                button.onClick.SetPersistentListenerState(i, UnityEngine.Events.UnityEventCallState.Off);
            var onClick = entry.OnClick;
            button.onClick.AddListener(() =>
            {
                // Clicks are ignored with no local player or while teleporting.
                var player = Player.m_localPlayer;
                if (player != null && !player.IsTeleporting())
                    onClick();
            });
            var text = button.GetComponentInChildren<TMPro.TMP_Text>(true);
            if (text != null) text.text = entry.Label;
            return button;
        }

        [HarmonyPatch(typeof(InventoryGui), "Update")]
        private static class LayOutButtons
        {
            private static void Postfix(InventoryGui __instance)
            {
                if (!InventoryGui.IsVisible() || __instance.m_takeAllButton == null) return;
                try
                {
                    LayOutMiniButtons(__instance);
                    LayOutContainerButtons(__instance);
                }
                catch (Exception e)
                {
                    // After a failure both lists are cleared, so no further buttons are created or
                    // moved. Objects already made stay as last set.
                    Plugin.Log.LogError($"{nameof(QuickStack)} buttons: {e}");
                    MiniButtons.Clear();
                    ContainerButtons.Clear();
                }
            }
        }

        /// <summary> Vanilla's Place stacks stores like the Quick stack button. </summary>
        [HarmonyPatch(typeof(Inventory), "StackAll")]

        private static class StackLikeQuickStack
        {
            /// <summary>
            /// Takes over only when the source is the local player's inventory, returning false to
            /// skip vanilla and reporting the moved count. Other callers run the vanilla code. A
            /// tombstone target gets its items without merging.
            /// </summary>
            private static bool Prefix(Inventory __instance, Inventory fromInventory, ref int __result)
            {
                var player = Player.m_localPlayer;
                if (!_enabled.Value || player == null || !ReferenceEquals(fromInventory, player.GetInventory()))
                    return true;
                var gui = InventoryGui.instance;
                var chest = gui != null ? CurrentContainer(gui) : null;
                bool tombstone = chest != null && ReferenceEquals(chest.GetInventory(), __instance) &&
                    chest.GetComponent<TombStone>() != null;
                __result = Store(player, new List<Inventory> { __instance }, busy: 0, everything: false, merge: !tombstone);
                if (Game.instance != null)
                    Game.instance.IncrementPlayerStat(PlayerStatType.ItemsStacked);
                return false;
            }
        }
    }
}
