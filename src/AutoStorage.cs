namespace ValheimUtilsByAi.Features;

using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

// Lets processing pieces (smelters, kilns, cooking stations, fermenters, beehives, sap extractors)
// take their inputs from linked chests and put their products into linked chests.
// Two link tools sit in the Hammer's Misc category, "AutoStorage Link input" and
// "AutoStorage Link output": click a processing piece, then the chests to take its inputs from or
// put its products into. Click the pair again to unlink. A chest can be linked as both.
// While a tool is held each link of its kind is drawn from its piece to its chest, blue for input
// chests and green for output chests. In multiplayer the owner of the piece performs the transfers.
internal static class AutoStorage {
    // Toggles the feature. When off, pieces are neither fed nor emptied and link clicks are
    // refused; the links are kept.
    private static ConfigEntry<bool>? _enabled;
    // Maximum distance between a piece and a linked chest, in meters.
    private static ConfigEntry<float>? _maxLinkDistance;
    // Once a minute, items of the kinds a linked piece makes lying within this many meters of it
    // are moved into its output chests, in case the outputs were full or open.
    private static ConfigEntry<float>? _collectRadius;

    // Which set of chests a link tool edits.
    private enum Direction {
        /// <summary>
        /// These values are cast to int and sent in the link RPC, so Input must stay 0 and Output 1
        /// on every peer.
        /// </summary>
        Input,
        Output,
    }
    /// <summary>
    /// These key names decide where links are saved in each piece's ZDO. Renaming them loses every
    /// existing link.
    /// </summary>
    private static readonly int InputChestsKey = "mh_AutoStorageInputs".GetStableHashCode();
    private static readonly int OutputChestsKey = "mh_AutoStorageOutputs".GetStableHashCode();
    // The old single-link key; cleared when a piece's links are read.
    private static readonly int LegacyLinkKey = "mh_AutoStorageLink".GetStableHashCode();
    private static Piece? _inputTool;
    private static Piece? _outputTool;

    private static readonly List<Container> Chests = new();
    /// <summary>
    /// This maps each chest to the earliest time its owner may be asked for it again.
    /// </summary>
    private static readonly Dictionary<Container, float> NextRequest = new();
    private static readonly AccessTools.FieldRef<Container, ZNetView> ContainerView
        = AccessTools.FieldRefAccess<Container, ZNetView>("m_nview");
    private static readonly Func<Container, bool> ContainerLoad
        = AccessTools.MethodDelegate<Func<Container, bool>>(AccessTools.Method(typeof(Container), "Load"));
    /// <summary>
    /// This maps each piece to the time its next stray collection is due.
    /// </summary>
    private static readonly Dictionary<ZNetView, float> NextCollect = new();
    private static readonly Collider[] ItemHits = new Collider[128];
    private static readonly AccessTools.FieldRef<ItemDrop, ZNetView> ItemView
        = AccessTools.FieldRefAccess<ItemDrop, ZNetView>("m_nview");
    private static readonly AccessTools.FieldRef<Smelter, ZNetView> SmelterView
        = AccessTools.FieldRefAccess<Smelter, ZNetView>("m_nview");
    private static readonly Func<Smelter, Inventory, ItemDrop.ItemData?> SmelterFindCookable
        = AccessTools.MethodDelegate<Func<Smelter, Inventory, ItemDrop.ItemData?>>(
            AccessTools.Method(typeof(Smelter), "FindCookableItem"));
    private static readonly Action<Smelter, string, bool> SmelterQueueOre
        = AccessTools.MethodDelegate<Action<Smelter, string, bool>>(
            AccessTools.Method(typeof(Smelter), "QueueOre"));
    private static readonly Func<Smelter, string, Smelter.ItemConversion?> SmelterConversion
        = AccessTools.MethodDelegate<Func<Smelter, string, Smelter.ItemConversion?>>(
            AccessTools.Method(typeof(Smelter), "GetItemConversion"));
    private static readonly AccessTools.FieldRef<Beehive, ZNetView> BeehiveView
        = AccessTools.FieldRefAccess<Beehive, ZNetView>("m_nview");
    private static readonly AccessTools.FieldRef<SapCollector, ZNetView> SapCollectorView
        = AccessTools.FieldRefAccess<SapCollector, ZNetView>("m_nview");
    private static readonly AccessTools.FieldRef<CookingStation, ZNetView> CookingView
        = AccessTools.FieldRefAccess<CookingStation, ZNetView>("m_nview");
    private static readonly Func<CookingStation, bool> CookingIsFireLit
        = AccessTools.MethodDelegate<Func<CookingStation, bool>>(
            AccessTools.Method(typeof(CookingStation), "IsFireLit"));
    private static readonly Func<CookingStation, int> CookingFreeSlot
        = AccessTools.MethodDelegate<Func<CookingStation, int>>(
            AccessTools.Method(typeof(CookingStation), "GetFreeSlot"));
    private static readonly Func<CookingStation, Inventory, ItemDrop.ItemData?> CookingFindCookable
        = AccessTools.MethodDelegate<Func<CookingStation, Inventory, ItemDrop.ItemData?>>(
            AccessTools.Method(typeof(CookingStation), "FindCookableItem"));
    private static readonly Func<CookingStation, string, bool> CookingIsItemDone
        = AccessTools.MethodDelegate<Func<CookingStation, string, bool>>(
            AccessTools.Method(typeof(CookingStation), "IsItemDone"));
    private static readonly System.Reflection.MethodInfo CookingSetSlot
        = AccessTools.Method(typeof(CookingStation), "SetSlot");
    private static readonly Type CookingStatus = AccessTools.Inner(typeof(CookingStation), "Status");
    private static readonly AccessTools.FieldRef<Fermenter, ZNetView> FermenterView
        = AccessTools.FieldRefAccess<Fermenter, ZNetView>("m_nview");
    private static readonly Func<Fermenter, Inventory, ItemDrop.ItemData?> FermenterFindCookable
        = AccessTools.MethodDelegate<Func<Fermenter, Inventory, ItemDrop.ItemData?>>(
            AccessTools.Method(typeof(Fermenter), "FindCookableItem"));
    private static readonly AccessTools.FieldRef<Player, GameObject> PlacementGhost
        = AccessTools.FieldRefAccess<Player, GameObject>("m_placementGhost");
    private const string HammerPrefab = "AutoStorageHammer";
    private const string HammerToken = "$item_autostoragehammer";
    // A chest found by an item near its position, given a little rounding slack.
    private const float ChestMatchRadius = 0.5f;
    private const string RequestOwnRpc = "mh_AutoStorage_RequestOwn";
    private const string SetLinkRpc = "mh_AutoStorage_SetLink";
    /// <summary>
    /// Strays are collected every 60 seconds per piece, and links are rescanned every half second
    /// while a tool is held.
    /// </summary>
    private const float CollectInterval = 60f;
    private const float ScanInterval = 0.5f;
    private static int _itemMask;
    /// <summary>
    /// The selection exists only on this client and is never sent to other peers.
    /// </summary>
    private static ZNetView? _selectedPiece;
    private static Direction? _toolInHand;
    private static bool _checkOldHammers;
    private static float _nextLinkScan;

    public static void Bind(ConfigFile config) {
        _enabled = config.Bind("Crafting", "AutoStorage", true, Plugin.Synced(
            "Adds the AutoStorage Link input and AutoStorage Link output hammer tools. A "
            + "processing piece (kiln, smelter, blast furnace, spinning wheel, windmill, eitr refinery, "
            + "frigid kiln, hot tub, beehive, birds' nest, sap extractor, cooking stations, frost foundry, fermenter) "
            + "takes its inputs from the chests linked as its input and puts its products into the chests linked as its output; "
            + "one chest can be both. "
            + "When this is off the automation and linking stop; links are kept. In multiplayer the setting of "
            + "the game that controls the piece applies."));
        _maxLinkDistance = config.Bind("Crafting", "AutoStorageMaxLinkDistance", 100f, Plugin.Synced(
            "Maximum distance in meters between a piece and a chest linked to it. "
            + "Pieces farther than roughly 64 m from any player are not simulated by the game, so a "
            + "chest beyond that distance from the piece may simply not be loaded."));
        _collectRadius = config.Bind("Crafting", "AutoStorageCollectRadius", 5f, Plugin.Synced(
            "Once a minute, items of the kinds a linked piece makes lying on the ground "
            + "within this many meters of it (for example because its output chests were full or open) "
            + "are moved into its output chests. 0 turns this off."));

        PrefabManager.OnVanillaPrefabsAvailable += RegisterPrefabs;
    }

    private static void RegisterPrefabs() {
        // The handler unsubscribes itself so the prefabs are registered only once.
        PrefabManager.OnVanillaPrefabsAvailable -= RegisterPrefabs;

        // The link tools are added to the hammer's piece table, in its Misc category.
        _inputTool = AddLinkTool("AutoStorageLinkInput", "piece_autostoragelinkinput",
            "AutoStorage Link input", "CopperOre",
            "Click a processing piece, then a chest it should take its inputs from (ore, wood, fuel, raw food, "
            + "mead base). Click the pair again to unlink. Click a chest with nothing "
            + "selected to unlink it from every piece's inputs.");
        _outputTool = AddLinkTool("AutoStorageLinkOutput", "piece_autostoragelinkoutput",
            "AutoStorage Link output", "Copper",
            "Click a processing piece, then a chest it should put its products into. Click the pair again "
            + "to unlink. "
            + "Click a chest with nothing selected to unlink it from every piece's outputs.");

        // The old hammer, kept as an inert item so anyone still carrying one can be refunded.
        CustomItem hammer = new(HammerPrefab, "Hammer", new ItemConfig {
            Name = HammerToken,
            Description = "$item_autostoragehammer_description",
        });
        ItemDrop.ItemData.SharedData shared = hammer.ItemDrop.m_itemData.m_shared;
        // Without build pieces the old hammer opens no build menu.
        shared.m_buildPieces = null;
        shared.m_useDurability = false;
        ItemManager.Instance.AddItem(hammer);

        var english = LocalizationManager.Instance.GetLocalization();
        // Translations are registered under the token without its leading "$".
        string token = HammerToken.TrimStart('$');
        english.AddTranslation(ref token, "AutoStorage Hammer");
        token = "item_autostoragehammer_description";
        english.AddTranslation(
            ref token,
            "Replaced by AutoStorage Link input and AutoStorage Link output in the Hammer's Misc tab. "
            + "Refunded automatically.");
    }

    private static Piece AddLinkTool(
        string prefabName, string token, string name, string iconItem, string description) {
        // The tool is cloned from the repair piece and then stripped of its function below.
        CustomPiece piece = new(prefabName, "piece_repair", new PieceConfig {
            Name = "$" + token,
            Description = "$" + token + "_description",
            PieceTable = PieceTables.Hammer,
            Category = PieceCategories.Misc,
            Usage = new[] { PieceUsages.Misc },
            Icon = ItemIcon(iconItem),
        });

        // A link tool places nothing: the prefab exists only as a selectable target for the hammer.
        piece.Piece.m_repairPiece = false;
        piece.Piece.m_removePiece = false;
        piece.Piece.m_canRotate = false;
        piece.Piece.m_resources = Array.Empty<Piece.Requirement>();
        piece.Piece.m_craftingStation = null;
        PieceManager.Instance.AddPiece(piece);

        var localization = LocalizationManager.Instance.GetLocalization();
        localization.AddTranslation(ref token, name);
        string descriptionToken = token + "_description";
        localization.AddTranslation(ref descriptionToken, description);
        return piece.Piece;
    }

    private static Sprite? ItemIcon(string itemPrefab) {
        GameObject? item = PrefabManager.Instance.GetPrefab(itemPrefab);
        ItemDrop? drop = item == null ? null : item.GetComponent<ItemDrop>();
        return drop == null ? null : drop.m_itemData.GetIcon();
    }

    // Runs on the ZNetView of a chest the sender is working through: gives them the chest and the
    // current contents when nobody is using it. A chest some third player is using is left alone.
    private static void RPC_RequestOwn(Container chest, long sender) {
        ZNetView nview = ContainerView(chest);
        if (!nview.IsValid() || !nview.IsOwner() || chest.IsInUse()) {
            return;
        }
        // The ZDO is pushed to the sender before ownership changes, so the new owner starts from
        // the current contents.
        ZDOMan.instance.ForceSendZDO(sender, nview.GetZDO().m_uid);
        nview.GetZDO().SetOwner(sender);
    }

    // Only the owner of a chest changes its contents, so the owner is asked to hand it over,
    // at most once every five seconds per chest.
    private static void RequestOwnership(Container chest, ZNetView nview) {
        long owner = nview.GetZDO().GetOwner();
        // An owner id of 0 means nobody holds the chest, so there is nobody to ask. Within five
        // seconds of the last request the ask is not repeated.
        if (owner == 0 || (NextRequest.TryGetValue(chest, out float next) && Time.time < next)) {
            return;
        }
        NextRequest[chest] = Time.time + 5f;
        nview.InvokeRPC(owner, RequestOwnRpc);
    }

    // The registered chest at the position, if any. Chests that have been destroyed are
    // unregistered on the way.
    private static Container? FindChestAt(Vector3 position) {
        // The list is walked backwards so that RemoveAt does not skip the next entry.
        for (int i = Chests.Count - 1; i >= 0; i--) {
            Container chest = Chests[i];
            // Destroyed chests compare equal to null, and their request throttle entry is dropped
            // with them.
            if (chest == null) {
                Chests.RemoveAt(i);
                NextRequest.Remove(chest);
            } else if (Vector3.Distance(chest.transform.position, position) <= ChestMatchRadius) {
                return chest;
            }
        }
        return null;
    }

    private static int ChestsKey(Direction direction) =>
        direction == Direction.Input ? InputChestsKey : OutputChestsKey;

    // The chests stored in the piece's ZDO, or null when none are linked that way. Every client reads
    // these, so every client can see where a piece's items come from and go to.
    private static List<Vector3>? ReadChestPositions(ZDO zdo, Direction direction) {
        // The format is an int count followed by that many Vector3 positions. A missing array
        // means the set was never written.
        byte[] raw = zdo.GetByteArray(ChestsKey(direction));
        if (raw == null) {
            return null;
        }
        ZPackage package = new(raw);
        int count = package.ReadInt();
        var positions = new List<Vector3>(count);
        for (int i = 0; i < count; i++) {
            positions.Add(package.ReadVector3());
        }
        return positions;
    }

    private static void WriteChestPositions(ZDO zdo, Direction direction, List<Vector3> positions) {
        ZPackage package = new();
        package.Write(positions.Count);
        foreach (Vector3 position in positions) {
            package.Write(position);
        }
        // The whole list is rewritten each time, not patched.
        zdo.Set(ChestsKey(direction), package.GetArray());
    }

    // The owner of the piece's ZDO makes the edit, so it is routed there; a piece nobody owns is
    // claimed first.
    private static void SendLinkEdit(ZNetView piece, Direction direction, bool add, Vector3 chestPosition) {
        ZDO zdo = piece.GetZDO();
        // A routed RPC needs a target peer. An unowned piece is claimed first so that its owner id
        // is not 0.
        if (zdo.GetOwner() == 0) {
            piece.ClaimOwnership();
        }
        ZRoutedRpc.instance.InvokeRoutedRPC(
            zdo.GetOwner(), SetLinkRpc, zdo.m_uid, (int)direction, add, chestPosition);
    }

    private static void RPC_SetLink(long sender, ZDOID pieceId, int direction, bool add, Vector3 chestPosition) {
        ZDO? zdo = ZDOMan.instance.GetZDO(pieceId);
        // Only the current owner applies the edit. On any other peer the message is dropped, so
        // the owner's write is never overwritten by a stale copy.
        if (zdo == null || !zdo.IsOwner()) {
            return;
        }
        // Any entry within the match radius is removed before an add, so one chest appears at most
        // once per set. Re-adding it moves it to the end of the list.
        List<Vector3> positions = ReadChestPositions(zdo, (Direction)direction) ?? new List<Vector3>();
        bool removed = RemoveChest(positions, chestPosition);
        if (add) {
            positions.Add(chestPosition);
        }
        // The ZDO is written only when the set changed, which avoids needless ZDO updates.
        if (add || removed) {
            WriteChestPositions(zdo, (Direction)direction, positions);
        }
    }

    /// <summary>
    /// This says whether anything was removed, which callers use to tell an unlink from a link.
    /// </summary>
    private static bool RemoveChest(List<Vector3> positions, Vector3 chestPosition) =>
        positions.RemoveAll(position => Vector3.Distance(position, chestPosition) <= ChestMatchRadius) > 0;

    // The inventories of the chests linked to the piece in the direction, on the piece's owner only.
    // Chests in use, too far away, not loaded or owned by someone else (ownership is then requested)
    // are skipped.
    private static IReadOnlyList<Inventory> LinkedInventories(ZNetView pieceView, Direction direction) {
        // Non-owners always get an empty list, so only the piece's owner ever moves items.
        if (!_enabled!.Value || !pieceView.IsValid() || !pieceView.IsOwner()) {
            return Array.Empty<Inventory>();
        }
        ZDO zdo = pieceView.GetZDO();
        // A zero vector means the old link is unset. Any other value is reset to zero so the old
        // key stops being stored.
        if (zdo.GetVec3(LegacyLinkKey, Vector3.zero) != Vector3.zero) {
            zdo.Set(LegacyLinkKey, Vector3.zero);
        }
        List<Vector3>? positions = ReadChestPositions(zdo, direction);
        if (positions == null || positions.Count == 0) {
            return Array.Empty<Inventory>();
        }

        var inventories = new List<Inventory>(positions.Count);
        Vector3 piecePosition = pieceView.transform.position;
        foreach (Vector3 position in positions) {
            // The distance is checked again every time the links are used. Lowering the config
            // setting therefore suspends farther links without deleting them.
            if (Vector3.Distance(position, piecePosition) > _maxLinkDistance!.Value) {
                continue;
            }
            Container? chest = FindChestAt(position);
            if (chest == null || chest.IsInUse()) {
                continue;
            }
            ZNetView? chestView = ContainerView(chest);
            if (chestView == null || !chestView.IsValid()) {
                continue;
            }
            // This pass skips the chest after asking for it. Once ownership arrives, a later pass
            // uses it.
            if (!chestView.IsOwner()) {
                RequestOwnership(chest, chestView);
                continue;
            }
            // The chest's saved contents are read before its inventory is used.
            CraftFromContainers.LoadChest(chest);
            inventories.Add(chest.GetInventory());
        }
        return inventories;
    }

    // Takes one item of the kind from a linked chest and says whether there was one to take.
    private static bool TakeOne(IReadOnlyList<Inventory> inputs, ItemDrop item) {
        string name = item.m_itemData.m_shared.m_name;
        foreach (Inventory chest in inputs) {
            // The first chest that gives up one item ends the search.
            if (LikedItems.RemoveAvailable(chest, name, 1) == 1) {
                return true;
            }
        }
        return false;
    }

    // Next cookable item of any kind in any linked chest, removed from it. FindCookableItem asks the
    // piece itself whether an item cooks, ferments or refines into something else there.
    private static ItemDrop.ItemData? TakeCookable<TPiece>(
        IReadOnlyList<Inventory> inputs, TPiece piece, Func<TPiece, Inventory, ItemDrop.ItemData?> findCookable) {
        foreach (Inventory inventory in inputs) {
            ItemDrop.ItemData? cookable = LikedItems.SkippingReserved(() => findCookable(piece, inventory));
            // The item is only counted as taken if it could be removed from the chest it was found
            // in.
            if (cookable != null && inventory.RemoveOneItem(cookable)) {
                return cookable;
            }
        }
        return null;
    }

    // Adds the products to the first output chest with room and says whether one had room.
    private static bool Store(IReadOnlyList<Inventory> outputs, GameObject prefab, int amount) {
        // Nothing is stored for zero or negative amounts, and the caller then falls back to its
        // usual handling.
        if (amount <= 0) {
            return false;
        }
        // The item is cloned from the prefab, so no existing item's data is changed.
        ItemDrop.ItemData prototype = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
        prototype.m_dropPrefab = prefab;
        prototype.m_stack = amount;
        prototype.m_worldLevel = (byte)Game.m_worldLevel;

        foreach (Inventory chest in outputs) {
            // Room is checked once for the whole amount, so the products go into a single chest
            // and are never split across several output chests.
            if (!chest.CanAddItem(prototype)) {
                continue;
            }
            // Added in stacks no bigger than the item's maximum stack size.
            int maxStack = Math.Max(1, prototype.m_shared.m_maxStackSize);
            // Each pass adds min(remaining, maxStack) and then subtracts a full maxStack, so the
            // last stack carries the remainder. For example, amount 120 with a maximum stack of 50
            // adds stacks of 50, 50 and 20, and remaining ends at -30.
            for (int remaining = amount; remaining > 0;) {
                ItemDrop.ItemData stack = prototype.Clone();
                stack.m_stack = Math.Min(remaining, maxStack);
                chest.AddItem(stack);
                remaining -= maxStack;
            }
            return true;
        }
        return false;
    }

    // Whether the minute is up since this one's last pass. Also forgets the registrations of
    // pieces that are gone, so a long session does not accumulate dead references.
    private static bool CollectDue(ZNetView pieceView) {
        // A radius of 0 or less turns collection off entirely.
        if (_collectRadius!.Value <= 0f) {
            return false;
        }
        float now = Time.time;
        if (NextCollect.TryGetValue(pieceView, out float due)) {
            if (now < due) {
                return false;
            }
        } else {
            // The sweep for destroyed pieces runs only when a piece without an entry shows up, not
            // on every call. A destroyed view compares equal to null through Unity's equality
            // operator.
            foreach (ZNetView view in NextCollect.Keys.Where(view => view == null).ToList()) {
                NextCollect.Remove(view);
            }
        }
        // The first call for a piece is always due, so strays are collected right after a piece is
        // linked or loaded.
        NextCollect[pieceView] = now + CollectInterval;
        return true;
    }

    // Moves items of the kinds the piece makes that lie on the ground within the collect radius into
    // its output chests. Items this client does not own yet are asked of their owner and come back
    // on a later pass.
    private static void CollectStrays(
        ZNetView pieceView, IReadOnlyList<Inventory> outputs, IEnumerable<ItemDrop> products) {
        // Null products are dropped, because a station's overcooked item can be unset. Kinds are
        // compared by the item's shared name.
        var kinds = new HashSet<string>(products
            .Where(product => product != null)
            .Select(product => product.m_itemData.m_shared.m_name));
        if (kinds.Count == 0) {
            return;
        }
        // A mask of 0 means it has not been looked up yet. It is resolved on first use and cached.
        if (_itemMask == 0) {
            _itemMask = LayerMask.GetMask("item");
        }
        // At most 128 colliders are examined per pass, because the shared buffer has that length.
        int hits = Physics.OverlapSphereNonAlloc(pieceView.transform.position, _collectRadius!.Value,
            ItemHits, _itemMask);
        for (int i = 0; i < hits; i++) {
            Rigidbody? body = ItemHits[i].attachedRigidbody;
            ItemDrop? item = body == null ? null : body.GetComponent<ItemDrop>();
            // Item drops that are placed as pieces are not strays.
            if (item == null || item.IsPiece()) {
                continue;
            }
            ZNetView? itemView = ItemView(item);
            if (itemView == null || !itemView.IsValid()) {
                continue;
            }
            string kind = item.m_itemData.m_shared.m_name;
            if (!kinds.Contains(kind)) {
                continue;
            }
            // An item owned by someone else is requested and skipped for now.
            if (!itemView.IsOwner()) {
                item.RequestOwn();
                continue;
            }
            if (!item.CanPickup(true)) {
                continue;
            }
            // The item data is refreshed from the ZDO first. An item already marked as picked up
            // belongs to someone else's pickup and is skipped.
            item.Load();
            if (item.m_itemData.m_pickedUp) {
                continue;
            }
            // Into the output chests with room; whatever is left over stays on the ground.
            int remaining = item.m_itemData.m_stack;
            int original = remaining;
            foreach (Inventory chest in outputs) {
                ItemDrop.ItemData batch = item.m_itemData.Clone();
                batch.m_stack = remaining;
                // The count before and after tells how much the chest actually took.
                int before = chest.CountItems(kind, -1, false);
                chest.AddItem(batch);
                remaining -= chest.CountItems(kind, -1, false) - before;
                if (remaining <= 0) {
                    break;
                }
            }
            // The ground item is destroyed only when everything was taken. After a partial move
            // its stack shrinks to the rest, and if nothing fit it is left untouched.
            if (remaining <= 0) {
                ZNetScene.instance.Destroy(item.gameObject);
            } else if (remaining < original) {
                item.SetStack(remaining);
            }
        }
    }

    // Moves the level a beehive or sap extractor has accumulated into the output chests and resets
    // it; strays on the ground are collected first when due.
    private static void CollectLevel(ZNetView nview, ItemDrop item) {
        IReadOnlyList<Inventory> outputs = LinkedInventories(nview, Direction.Output);
        if (outputs.Count == 0) {
            return;
        }
        if (CollectDue(nview)) {
            CollectStrays(nview, outputs, new[] { item });
        }
        ZDO zdo = nview.GetZDO();
        int level = zdo.GetInt(ZDOVars.s_level, 0);
        if (level <= 0) {
            return;
        }
        // Scaled the way the game scales dropped items.
        int amount = level * Game.instance.ScaleDrops(item.m_itemData, 1);
        // The level is reset only when the products were stored. Otherwise it keeps accumulating
        // and is offered again on the next tick.
        if (Store(outputs, item.gameObject, amount)) {
            zdo.Set(ZDOVars.s_level, 0);
        }
    }

    // Which kind of link tool the player is holding in placement mode, null otherwise.
    private static Direction? HeldLinkTool(Player player) {
        if (!player.InPlaceMode()) {
            return null;
        }
        Piece? selected = player.GetSelectedPiece();
        if (selected == null) {
            return null;
        }
        if (selected == _inputTool) {
            return Direction.Input;
        }
        if (selected == _outputTool) {
            return Direction.Output;
        }
        return null;
    }

    private static bool IsLinkTool(Piece? piece) =>
        piece != null && (piece == _inputTool || piece == _outputTool);

    // The linkable piece the hovered object belongs to. Beehives and sap extractors only have
    // outputs.
    private static ZNetView? LinkablePiece(GameObject hovered, Direction direction) {
        // Siege machines are not linkable.
        if (hovered.GetComponentInParent<SiegeMachine>() != null) {
            return null;
        }
        Component? station = hovered.GetComponentInParent<Smelter>();
        station ??= hovered.GetComponentInParent<CookingStation>();
        station ??= hovered.GetComponentInParent<Fermenter>();
        if (direction == Direction.Output) {
            station ??= hovered.GetComponentInParent<Beehive>();
            station ??= hovered.GetComponentInParent<SapCollector>();
        }
        // The link lives on the network view of the station or its parents.
        return station == null ? null : station.GetComponentInParent<ZNetView>();
    }

    // The registered, player-built chest the hovered object belongs to.
    private static Container? HoveredChest(GameObject hovered) {
        Container? chest = hovered.GetComponentInParent<Container>();
        // Membership in Chests means the container passed the registration filters, so it has a
        // Piece component.
        return chest != null && Chests.Contains(chest) && chest.GetComponent<Piece>().IsPlacedByPlayer()
            ? chest : null;
    }

    // The chest is one the player can open and put things into; says why when not.
    private static bool CanOpen(Player player, Container chest) {
        if (!CraftFromContainers.HasAccess(chest, player.GetPlayerID())) {
            player.Message(MessageHud.MessageType.Center, "$msg_cantopen");
            return false;
        }
        if (chest.m_checkGuardStone && !PrivateArea.CheckAccess(chest.transform.position, 0f, true, false)) {
            player.Message(MessageHud.MessageType.Center, "$msg_privatezone");
            return false;
        }
        return true;
    }

    private static string Kind(Direction direction) => direction == Direction.Input ? "input" : "output";

    private static void HandleHammerClick(Player player, Direction direction) {
        Piece? hovered = player.GetHoveringPiece();
        if (hovered == null) {
            player.Message(MessageHud.MessageType.Center, "Aim at a processing piece or chest within reach");
            return;
        }
        GameObject go = hovered.gameObject;

        // A chest: it joins or leaves the selected kind of set of the selected piece.
        Container? chest = HoveredChest(go);
        if (chest != null) {
            if (!CanOpen(player, chest)) {
                return;
            }
            Vector3 position = chest.transform.position;
            // With no valid selection, clicking a chest unlinks it from every piece instead.
            if (_selectedPiece == null || !_selectedPiece.IsValid()) {
                UnlinkFromEveryPiece(player, position, direction);
                return;
            }
            ZNetView piece = _selectedPiece;
            // The selection is used up by this click even when the chest turns out to be too far,
            // so the piece must be selected again.
            _selectedPiece = null;
            if (Vector3.Distance(piece.transform.position, position) > _maxLinkDistance!.Value) {
                player.Message(MessageHud.MessageType.Center, $"Too far, max {_maxLinkDistance.Value:0} m");
                return;
            }
            // The toggle is decided from this client's copy of the piece's ZDO. If the chest is
            // already listed, a removal is sent, otherwise an add.
            bool remove = RemoveChest(ReadChestPositions(piece.GetZDO(), direction) ?? new List<Vector3>(), position);
            SendLinkEdit(piece, direction, !remove, position);
            player.Message(MessageHud.MessageType.Center, (remove ? "Unlinked " : "Linked ") + Kind(direction) + " chest");
            return;
        }

        // A processing piece: select it to be linked by clicking a chest, or clear the selection.
        ZNetView? pieceView = LinkablePiece(go, direction);
        if (pieceView == null || !pieceView.IsValid()) {
            // This tells a beehive or sap extractor clicked with the input tool apart from
            // something that is not linkable at all.
            bool outputOnly = direction == Direction.Input && LinkablePiece(go, Direction.Output) != null;
            player.Message(MessageHud.MessageType.Center,
                outputOnly ? "This piece takes no input" : "Not a processing piece or chest");
            return;
        }
        // Clicking the selected piece again deselects it.
        if (_selectedPiece == pieceView) {
            _selectedPiece = null;
            player.Message(MessageHud.MessageType.Center, "Selection cleared");
            return;
        }
        if (!PrivateArea.CheckAccess(pieceView.transform.position, 0f, true, false)) {
            player.Message(MessageHud.MessageType.Center, "$msg_privatezone");
            return;
        }
        _selectedPiece = pieceView;
        player.Message(MessageHud.MessageType.Center, "Selected, now click its " + Kind(direction) + " chest");
    }

    // With no piece selected: unlink the chest from every piece in range with links of that kind.
    private static void UnlinkFromEveryPiece(Player player, Vector3 chestPosition, Direction direction) {
        int count = UnlinkChest(chestPosition, direction);
        player.Message(MessageHud.MessageType.Center,
            count == 0
                ? "No piece uses this chest as " + Kind(direction)
                : $"Unlinked {count} piece(s) from this " + Kind(direction) + " chest");
    }

    // Every piece in range with a chest at the position removed from its set of that kind; the
    // removal itself runs wherever each piece is owned, as for any other link edit.
    private static int UnlinkChest(Vector3 chestPosition, Direction direction) {
        int count = 0;
        var pieces = new List<Piece>();
        // Only pieces within the maximum link distance of the chest are searched.
        Piece.GetAllPiecesInRadius(chestPosition, _maxLinkDistance!.Value, pieces);
        foreach (Piece piece in pieces) {
            ZNetView? view = piece.GetComponentInParent<ZNetView>();
            if (view == null || !view.IsValid()) {
                continue;
            }
            List<Vector3>? positions = ReadChestPositions(view.GetZDO(), direction);
            // The count reflects this client's copies of the pieces. The removals themselves are
            // applied on each piece's owner.
            if (positions != null && RemoveChest(positions, chestPosition)) {
                SendLinkEdit(view, direction, false, chestPosition);
                count++;
            }
        }
        return count;
    }

    // Takes every old hammer out of the local player's inventory and pays back its cost (three wood
    // and a surtling core each) into the inventory, or onto the ground in front of the player.
    private static void RefundOldHammers(Player player) {
        Inventory inventory = player.GetInventory();
        // The list is copied first, because the inventory is changed inside the loop.
        List<ItemDrop.ItemData> hammers = inventory.GetAllItems()
            .Where(item => item.m_shared.m_name == HammerToken).ToList();
        foreach (ItemDrop.ItemData hammer in hammers) {
            player.RemoveEquipAction(hammer);
            player.UnequipItem(hammer, false);
            // A hammer that could not be removed is not refunded.
            if (!inventory.RemoveItem(hammer)) {
                continue;
            }
            Refund(player, inventory, "Wood", 3 * hammer.m_stack);
            Refund(player, inventory, "SurtlingCore", hammer.m_stack);
        }
        if (hammers.Count > 0) {
            player.Message(MessageHud.MessageType.Center,
                "AutoStorage Hammer refunded, use AutoStorage Link input/output (Hammer > Misc)");
        }
    }

    private static void Refund(Player player, Inventory inventory, string prefabName, int amount) {
        GameObject? prefab = ObjectDB.instance.GetItemPrefab(prefabName);
        if (prefab == null || amount <= 0) {
            return;
        }
        ItemDrop.ItemData item = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
        item.m_dropPrefab = prefab;
        item.m_stack = amount;
        item.m_worldLevel = (byte)Game.m_worldLevel;
        // The refund is marked as picked up, as it goes to the player.
        item.m_pickedUp = true;

        if (inventory.AddItem(item)) {
            return;
        }
        Transform body = player.transform;
        // What does not fit is dropped about a meter in front of the player and a meter up.
        ItemDrop.DropItem(item, item.m_stack, body.position + body.forward + body.up, body.rotation);
    }

    // Draw linked chests as lines from the piece to each chest, so a placed processing piece shows
    // what it takes in (blue) and puts out (green).
    private static readonly Color InputLineColor = new(0.25f, 0.55f, 1f);
    private static readonly Color OutputLineColor = Color.green;
    private static readonly List<LineRenderer> Lines = new();
    private static readonly List<Piece> NearbyPieces = new();
    private static readonly List<Vector3> LinkSegments = new();

    // The links of the kind of every piece within link range, as pairs of points.
    private static void ScanLinks(Vector3 around, Direction direction) {
        LinkSegments.Clear();
        NearbyPieces.Clear();
        Piece.GetAllPiecesInRadius(around, _maxLinkDistance!.Value, NearbyPieces);
        foreach (Piece piece in NearbyPieces) {
            ZNetView? pieceView = piece.GetComponentInParent<ZNetView>();
            if (pieceView == null || !pieceView.IsValid()) {
                continue;
            }
            List<Vector3>? positions = ReadChestPositions(pieceView.GetZDO(), direction);
            if (positions == null) {
                continue;
            }
            foreach (Vector3 chestPosition in positions) {
                // Links to chests missing from an area that is already loaded are not drawn.
                if (FindChestAt(chestPosition) != null || !ZNetScene.instance.IsAreaReady(chestPosition)) {
                    // Both ends are lifted half a meter so the line clears the ground and the
                    // piece's base.
                    LinkSegments.Add(pieceView.transform.position + Vector3.up * 0.5f);
                    LinkSegments.Add(chestPosition + Vector3.up * 0.5f);
                }
            }
        }
    }

    // Shows line number index from one point to another in the color, creating lines as needed.
    private static void DrawLine(int index, Vector3 from, Vector3 to, Color color) {
        // Lines whose objects were destroyed are forgotten, and their indices are refilled below.
        for (int i = Lines.Count - 1; i >= 0; i--) {
            if (Lines[i] == null) {
                Lines.RemoveAt(i);
            }
        }
        // Lines are created only when needed and reused on later frames.
        while (Lines.Count <= index) {
            GameObject go = new("mh_AutoStorageLink");
            LineRenderer line = go.AddComponent<LineRenderer>();
            line.useWorldSpace = true;
            line.positionCount = 2;
            line.startWidth = 0.06f;
            line.endWidth = 0.06f;
            // One material shared by all lines; the color is set per line.
            if (_lineMaterial == null) {
                // If the sprite shader is not found, Standard is tried. Without either, the line
                // keeps Unity's default material.
                Shader? shader = Shader.Find("Sprites/Default") ?? Shader.Find("Standard");
                if (shader != null) {
                    _lineMaterial = new Material(shader);
                }
            }
            if (_lineMaterial != null) {
                line.material = _lineMaterial;
            }
            Lines.Add(line);
        }
        LineRenderer l = Lines[index];
        l.enabled = true;
        l.startColor = l.endColor = color;
        l.SetPosition(0, from);
        l.SetPosition(1, to);
    }

    private static Material? _lineMaterial;

    private static void HideLines(int fromIndex) {
        for (int i = fromIndex; i < Lines.Count; i++) {
            if (Lines[i] != null) {
                Lines[i].enabled = false;
            }
        }
    }

    // Registers player-built chests that can be linked, with the RPC that hands one over.
    [HarmonyPatch(typeof(Container), "Awake")]
    private static class RegisterChest {
        private static void Postfix(Container __instance) {
            // Only containers that have an inventory, a valid network view and a Piece component
            // are linkable.
            if (__instance.GetInventory() == null) {
                return;
            }
            ZNetView? nview = ContainerView(__instance);
            if (nview == null || !nview.IsValid()) {
                return;
            }
            if (__instance.GetComponent<Piece>() == null) {
                return; // not a built piece
            }
            // Wagon chests, chests that belong to another object and chests that vanish when empty
            // are not stores to link.
            if (__instance.m_wagon != null || __instance.m_rootObjectOverride != null
                || __instance.m_autoDestroyEmpty) {
                return;
            }
            // A ship's storage chest is part of the hull, and an incinerator's takes everything put in.
            if (__instance.GetComponentInParent<Ship>() != null
                || __instance.GetComponentInParent<Incinerator>() != null) {
                return;
            }

            Container chest = __instance;
            // Each chest's view gets its own handler bound to that chest.
            nview.Register(RequestOwnRpc, (long sender) => RPC_RequestOwn(chest, sender));
            Chests.Add(chest);
        }
    }

    // A destroyed chest is unlinked from every piece in range, by the chest's owner.
    [HarmonyPatch(typeof(Container), "OnDestroyed")]
    private static class UnlinkDestroyedChest {
        private static void Postfix(Container __instance) {
            ZNetView? nview = ContainerView(__instance);
            // Only the chest's owner sends the unlinks, so one client issues them rather than
            // every client that sees it destroyed.
            if (nview == null || !nview.IsValid() || !nview.IsOwner() || !Chests.Contains(__instance)) {
                return;
            }
            Vector3 position = __instance.transform.position;
            UnlinkChest(position, Direction.Input);
            UnlinkChest(position, Direction.Output);
        }
    }

    // When the owner opens a chest, its contents are first reloaded from the saved data.
    [HarmonyPatch(typeof(Container), nameof(Container.SetInUse))]
    private static class FreshContentsOnOpen {
        private static void Prefix(Container __instance, bool inUse) {
            // The reload happens only when a closed chest is opened by its owner. An already open
            // inventory is never reloaded over.
            if (inUse && !__instance.IsInUse() && __instance.IsOwner()) {
                ContainerLoad(__instance);
            }
        }
    }

    // The routed RPC that edits a piece's links.
    [HarmonyPatch(typeof(ZNet), "Awake")]
    private static class RegisterSetLinkRpc {
        /// <summary>
        /// The routed RPC is registered with each new ZNet, so every peer can receive link edits.
        /// </summary>
        private static void Postfix() => ZRoutedRpc.instance.Register<ZDOID, int, bool, Vector3>(
            SetLinkRpc, RPC_SetLink);
    }

    [HarmonyPatch(typeof(Smelter), "UpdateSmelter")]
    private static class FeedSmelter {
        private static void Postfix(Smelter __instance) {
            ZNetView? nview = SmelterView(__instance);
            if (nview == null) {
                return;
            }
            IReadOnlyList<Inventory> outputs = LinkedInventories(nview, Direction.Output);
            // LinkedInventories returns nothing for an invalid view, so this runs before the
            // validity check without harm.
            if (outputs.Count > 0 && CollectDue(nview)) {
                CollectStrays(nview, outputs, __instance.m_conversion.Select(conversion => conversion.m_to));
            }
            if (!nview.IsValid()) {
                return;
            }
            ZDO zdo = nview.GetZDO();
            float fuel = zdo.GetFloat(ZDOVars.s_fuel, 0f);
            // There must be room for one whole unit of fuel. For example, with a maximum of 20, a
            // fuel level of 19 gets one more, but 19.5 does not.
            bool needsFuel = __instance.m_maxFuel > 0 && __instance.m_fuelItem != null
                && fuel <= __instance.m_maxFuel - 1;
            // The queue counts items waiting to be processed and is capped at the piece's maximum
            // ore.
            bool needsOre = zdo.GetInt(ZDOVars.s_queued, 0) < __instance.m_maxOre;
            if (!needsFuel && !needsOre) {
                return;
            }
            IReadOnlyList<Inventory> inputs = LinkedInventories(nview, Direction.Input);
            if (inputs.Count == 0) {
                return;
            }

            // Fuel first (charcoal being the obvious one, but any item the piece burns counts).
            if (needsFuel && TakeOne(inputs, __instance.m_fuelItem!)) {
                zdo.Set(ZDOVars.s_fuel, fuel + 1f);
            }
            ItemDrop.ItemData? cookable = needsOre ? TakeCookable(inputs, __instance, SmelterFindCookable) : null;
            if (cookable != null) {
                SmelterQueueOre(__instance, cookable.m_dropPrefab!.name, cookable.m_cheated);
            }
        }
    }

    // Products go into the output chests instead of being spawned, when one has room.
    [HarmonyPatch(typeof(Smelter), "Spawn")]
    private static class CollectSmelterOutput {
        private static bool Prefix(Smelter __instance, string ore, int stack) {
            ZNetView? nview = SmelterView(__instance);
            if (nview == null) {
                return true;
            }
            IReadOnlyList<Inventory> outputs = LinkedInventories(nview, Direction.Output);
            if (outputs.Count == 0) {
                return true;
            }
            ItemDrop? product = SmelterConversion(__instance, ore)?.m_to;
            // Returning false skips the game's Spawn. Returning true lets the product be spawned
            // as usual when the ore has no conversion or no chest has room.
            return product == null || !Store(outputs, product.gameObject, stack);
        }
    }

    // A beehive's honey goes into the output chests instead of waiting in the hive.
    [HarmonyPatch(typeof(Beehive), "UpdateBees")]
    private static class CollectHoney {
        private static void Postfix(Beehive __instance) {
            ZNetView? nview = BeehiveView(__instance);
            if (nview != null && __instance.m_honeyItem != null) {
                CollectLevel(nview, __instance.m_honeyItem);
            }
        }
    }

    // The sap goes into the output chests; the collector's effects are updated once it was emptied.
    [HarmonyPatch(typeof(SapCollector), "UpdateTick")]
    private static class CollectSap {
        private static void Postfix(SapCollector __instance) {
            ZNetView? nview = SapCollectorView(__instance);
            if (nview == null || __instance.m_spawnItem == null) {
                return;
            }
            // The level is read before collecting, so the effects RPC fires only on the pass that
            // actually emptied the collector.
            int before = nview.IsValid() ? nview.GetZDO().GetInt(ZDOVars.s_level, 0) : 0;
            CollectLevel(nview, __instance.m_spawnItem);
            if (before > 0 && nview.GetZDO().GetInt(ZDOVars.s_level, 0) == 0) {
                nview.InvokeRPC(ZNetView.Everybody, "RPC_UpdateEffects");
            }
        }
    }

    [HarmonyPatch(typeof(CookingStation), "UpdateCooking")]
    private static class FeedCookingStation {
        private static void Postfix(CookingStation __instance) {
            ZNetView? nview = CookingView(__instance);
            if (nview == null) {
                return;
            }
            ZDO zdo = nview.GetZDO();
            IReadOnlyList<Inventory> outputs = LinkedInventories(nview, Direction.Output);
            if (outputs.Count > 0) {
                if (CollectDue(nview)) {
                    CollectStrays(nview, outputs,
                        __instance.m_conversion.Select(conversion => conversion.m_to)
                            .Concat(new[] { __instance.m_overCookedItem }));
                }
                for (int i = 0; i < __instance.m_slots.Length; i++) {
                    string slot = zdo.GetString("slot" + i);
                    // An empty string marks an empty slot. Only finished items are moved, one per
                    // slot.
                    if (slot == string.Empty || !CookingIsItemDone(__instance, slot)) {
                        continue;
                    }
                    GameObject? product = ObjectDB.instance.GetItemPrefab(slot);
                    if (product != null && Store(outputs, product, 1)) {
                        // Frees the slot and updates its visual on every client.
                        CookingSetSlot.Invoke(__instance, new object?[] {
                            i, string.Empty, 0f, Enum.ToObject(CookingStatus, 0), false, 0L });
                        nview.InvokeRPC(ZNetView.Everybody, "RPC_SetSlotVisual", i, string.Empty);
                    }
                }
            }
            if (!nview.IsValid()) {
                return;
            }
            float fuel = zdo.GetFloat(ZDOVars.s_fuel, 0f);
            // This is true when there is room for one more unit of fuel, which is the condition
            // for taking fuel from the chests.
            bool hasFuel = __instance.m_useFuel && __instance.m_fuelItem != null
                && fuel <= __instance.m_maxFuel - 1;
            bool hasSpace = CookingFreeSlot(__instance) >= 0
                && (!__instance.m_requireFire || CookingIsFireLit(__instance))
                // With output chests linked but none usable right now, nothing new is put in to cook.
                && (outputs.Count > 0 || !(ReadChestPositions(zdo, Direction.Output) is { Count: > 0 }));
            if (!hasFuel && !hasSpace) {
                return;
            }
            IReadOnlyList<Inventory> inputs = LinkedInventories(nview, Direction.Input);
            if (inputs.Count == 0) {
                return;
            }

            if (hasFuel && TakeOne(inputs, __instance.m_fuelItem!)) {
                zdo.Set(ZDOVars.s_fuel, fuel + 1f);
            }
            // The item is added through the station's own RPC.
            ItemDrop.ItemData? cookable = hasSpace
                ? TakeCookable(inputs, __instance, CookingFindCookable) : null;
            if (cookable != null) {
                // The station takes the prefab name here, while the fermenter's RPC takes the hash
                // of the name.
                nview.InvokeRPC("RPC_AddItem", cookable.m_dropPrefab!.name, cookable.m_cheated);
            }
        }
    }

    // An empty fermenter is filled from the input chests; once fermentation is done the product
    // goes into the output chests and the fermenter is reset.
    [HarmonyPatch(typeof(Fermenter), "SlowUpdate")]
    private static class FeedFermenter {
        private static void Postfix(Fermenter __instance) {
            ZNetView? nview = FermenterView(__instance);
            if (nview == null || !nview.IsValid()) {
                return;
            }
            ZDO zdo = nview.GetZDO();
            IReadOnlyList<Inventory> outputs = LinkedInventories(nview, Direction.Output);
            if (outputs.Count > 0 && CollectDue(nview)) {
                CollectStrays(nview, outputs, __instance.m_conversion.Select(conversion => conversion.m_to));
            }
            int content = zdo.GetInt(ZDOVars.s_content, 0);
            // A content of 0 means the fermenter is empty. Only then is it fed, and nothing else
            // happens on that pass.
            if (content == 0) {
                ItemDrop.ItemData? cookable = TakeCookable(
                    LinkedInventories(nview, Direction.Input), __instance, FermenterFindCookable);
                if (cookable != null) {
                    nview.InvokeRPC("RPC_AddItem",
                        cookable.m_dropPrefab!.name.GetStableHashCode(), cookable.m_cheated);
                }
                return;
            }
            if (outputs.Count == 0) {
                return;
            }
            // Done once the fermentation time has passed since it started.
            long startTime = zdo.GetLong(ZDOVars.s_startTime, 0L);
            // The start time is stored as DateTime ticks, with 0 meaning not started. The duration
            // is in seconds.
            if (startTime == 0L || (ZNet.instance.GetTime() - new DateTime(startTime)).TotalSeconds
                <= __instance.m_fermentationDuration) {
                return;
            }
            // The content is stored as the hash of the input prefab's name.
            foreach (Fermenter.ItemConversion conversion in __instance.m_conversion) {
                if (conversion.m_from == null
                    || conversion.m_from.gameObject.name.GetStableHashCode() != content) {
                    continue;
                }
                if (!Store(outputs, conversion.m_to.gameObject, conversion.m_producedItems)) {
                    return; // no room yet; the product keeps waiting and is offered next pass
                }
                // Content, start time and the cheat flag are all cleared, so the fermenter counts
                // as empty and is refilled on a following pass.
                zdo.Set(ZDOVars.s_content, 0);
                zdo.Set(ZDOVars.s_startTime, 0L);
                zdo.Set(ZDOVars.s_cheatedQueued, false);
                return;
            }
        }
    }

    // No building ghost is shown and nothing is placed while a link tool is held.
    [HarmonyPatch(typeof(Player), "SetupPlacementGhost")]
    private static class NoLinkGhost {
        private static bool Prefix(Player __instance) {
            if (!IsLinkTool(__instance.GetSelectedPiece())) {
                return true;
            }
            // The private ghost field is edited by reference. The ghost is destroyed and the field
            // nulled so the game has nothing to place.
            ref GameObject go = ref PlacementGhost(__instance);
            if (go != null) {
                UnityEngine.Object.Destroy(go);
            }
            go = null!;
            // Skipping the original keeps the game from creating a new ghost for the link tool.
            return false;
        }
    }

    // A primary click in placement mode with a link tool links or unlinks; it is ignored while the
    // piece selection or the radial menu is open or the alternate gamepad keys are held.
    [HarmonyPatch(typeof(Player), "UpdatePlacement")]
    private static class LinkClick {
        private static void Postfix(Player __instance, bool takeInput) {
            // Clicks count only for the local, living player and only while the game hands input
            // to placement.
            if (__instance != Player.m_localPlayer || !takeInput || __instance.IsDead()) {
                return;
            }
            Direction? tool = HeldLinkTool(__instance);
            if (tool == null) {
                return;
            }
            // Clicks are ignored while a menu is open or the gamepad's alternate keys are held.
            if ((Hud.IsPieceSelectionVisible() || Hud.InRadial())
                || ZInput.GetButton("JoyAltKeys")) {
                return;
            }
            // Attack is the mouse click and JoyPlace the gamepad button.
            if (!ZInput.GetButtonDown("Attack") && !ZInput.GetButtonDown("JoyPlace")) {
                return;
            }
            if (!_enabled!.Value) {
                __instance.Message(MessageHud.MessageType.Center,
                    "AutoStorage is disabled in the config");
                return;
            }
            HandleHammerClick(__instance, tool.Value);
        }
    }

    // The link tools are left out of the list of all build pieces.
    [HarmonyPatch(typeof(ObjectDB), nameof(ObjectDB.GetAllBuildPieces))]
    private static class HideLinkToolsFromAchievement {
        private static void Postfix(List<Piece> __result) {
            // The tools are removed from the returned list so they are not counted among the build
            // pieces.
            if (_inputTool != null) {
                __result.Remove(_inputTool);
            }
            if (_outputTool != null) {
                __result.Remove(_outputTool);
            }
        }
    }

    // For the local player only; the refund check runs on the player's next update.
    [HarmonyPatch(typeof(Player), nameof(Player.OnSpawned))]
    private static class OldHammerOnSpawn {
        private static void Postfix(Player __instance) {
            // The flag is ORed, so a remote player's spawn never clears a check that is still
            // pending.
            _checkOldHammers |= __instance == Player.m_localPlayer;
        }
    }

    [HarmonyPatch(typeof(Player), "OnInventoryChanged")]
    private static class OldHammerOnChange {
        private static void Postfix(Player __instance) {
            _checkOldHammers |= __instance == Player.m_localPlayer;
        }
    }

    // Runs the pending old hammer refund and, while a link tool is held, draws the links of its kind
    // around the local player, rescanned twice a second, plus a yellow line from the selected piece
    // to the player.
    [HarmonyPatch(typeof(Player), "Update")]
    private static class DrawLinks {
        private static void Postfix(Player __instance) {
            if (__instance != Player.m_localPlayer) {
                return;
            }
            if (_checkOldHammers) {
                _checkOldHammers = false;
                RefundOldHammers(__instance);
            }
            // While the feature is off, no tool counts as held, so all lines are hidden and the
            // selection is cleared.
            Direction? held = _enabled!.Value ? HeldLinkTool(__instance) : null;
            if (held != _toolInHand) {
                _toolInHand = held;
                // Switching tools clears the selection.
                _selectedPiece = null;
                // A scan time of 0 forces the links of the new tool to be scanned on this very
                // frame.
                _nextLinkScan = 0f;
            }
            if (held == null) {
                HideLines(0);
                return;
            }
            if (Time.time >= _nextLinkScan) {
                _nextLinkScan = Time.time + ScanInterval;
                ScanLinks(__instance.transform.position, held.Value);
            }
            int line = 0;
            Color pieceLine = held == Direction.Input ? InputLineColor : OutputLineColor;
            // Segments are stored as point pairs. The i + 1 bound ignores a trailing point without
            // a partner.
            for (int i = 0; i + 1 < LinkSegments.Count; i += 2) {
                DrawLine(line++, LinkSegments[i], LinkSegments[i + 1], pieceLine);
            }
            // The selected piece is tied to the player in yellow.
            if (_selectedPiece != null && _selectedPiece.IsValid()) {
                DrawLine(line++, _selectedPiece.transform.position + Vector3.up * 0.5f,
                    __instance.transform.position + Vector3.up * 1.2f,
                    Color.yellow);
            }
            // Lines left over from earlier frames beyond the ones drawn now are hidden, not
            // destroyed, so they can be reused.
            HideLines(line);
        }
    }
}
