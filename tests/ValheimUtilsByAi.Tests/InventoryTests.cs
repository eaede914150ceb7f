/*
 * Drives the plug-in's inventory features through the game's own objects. Each test builds a world
 * with a local player, an inventory screen and chests, and fills inventories with the helpers. It
 * then triggers a feature by key press, on-screen button or direct game call, and checks item
 * counts, grid positions and the last centre message. Chest places chests along the x axis, so
 * distance along x decides which chest is nearest and which is out of range. Several features read
 * static config entries, so tests that change one put it back in finally.
 */
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using UnityEngine;
using UnityEngine.UI;
using Xunit;
using ItemType = ItemDrop.ItemData.ItemType;

namespace ValheimUtilsByAi.Tests;

public class InventoryTests
{
    /// <summary>
    /// Custom-data key that holds a like; the tests use the values "inventory" and "chest", and an
    /// unliked item has no entry under it at all.
    /// </summary>
    private const string Like = "obdeza.ValheimUtilsByAi.Liked";
    private readonly Player _player;
    private readonly InventoryGui _gui;
    private Inventory Bag => _player.GetInventory();

    public InventoryTests()
    {
        // xUnit builds a new instance for every test, so this setup runs afresh each time,
        // starting from World.Reset.
        World.Reset();
        new GameObject("ZNet").AddComponent<ZNet>();
        new GameObject("MessageHud").AddComponent<MessageHud>();
        new GameObject("UnifiedPopup").AddComponent<UnifiedPopup>();
        _gui = new GameObject("InventoryGui").AddComponent<InventoryGui>();
        _player = new GameObject("Player").AddComponent<Player>();
        // ID 7 is the requester the peer-owned chest test expects in its open request, and Chest
        // stamps it as each chest's creator.
        _player.m_playerID = 7;
        _player.SetLocalPlayer();
    }

    /// <summary>
    /// Reads a feature's private static config entry by reflection; a renamed type or field throws
    /// here instead of returning a usable entry. Because the entry is static, a changed value
    /// outlives the test unless it is restored.
    /// </summary>
    private static ConfigEntry<T> Setting<T>(string feature, string field) =>
        (ConfigEntry<T>)typeof(Plugin).Assembly.GetType("ValheimUtilsByAi.Features." + feature)!
            .GetField(field, BindingFlags.Static | BindingFlags.NonPublic)!.GetValue(null);

    /// <summary>
    /// Each item gets its own shared data, so setting m_questItem on one item changes no other; max
    /// is the stack limit, e.g. an arrow stack of 20 with max 100 has room for 80.
    /// </summary>
    private static ItemDrop.ItemData Item(string name, int stack, int max = 50, ItemType type = ItemType.Material) =>
        new() { m_stack = stack, m_shared = new() { m_name = name, m_maxStackSize = max, m_itemType = type } };

    /// <summary>
    /// Adds the item straight to the grid list with no merging or slot check, so it lands exactly
    /// where the test says, including hotbar row 0 and rows beyond the invrows limit.
    /// </summary>
    private static ItemDrop.ItemData Put(Inventory inventory, ItemDrop.ItemData item, int x, int y, string liked = null)
    {
        item.m_gridPos = new Vector2i(x, y);
        if (liked != null) item.m_customData[Like] = liked;
        inventory.GetAllItems().Add(item);
        return item;
    }

    /// <summary>
    /// Creates a chest at the given x whose creator is the local player; a non-zero owner hands its
    /// network object to another peer, which makes quick stack ask for it first.
    /// </summary>
    private Container Chest(float x, int width = 4, int height = 2, string name = "crate", long owner = 0)
    {
        var go = new GameObject(name);
        // Unity runs Awake only when an object becomes active, so the chest is built inactive and
        // its size is set before its components wake.
        go.SetActive(false);
        go.transform.position = new Vector3(x, 0f, 0f);
        go.AddComponent<ZNetView>();
        go.AddComponent<Piece>();
        var chest = go.AddComponent<Container>();
        chest.m_width = width;
        chest.m_height = height;
        go.SetActive(true);
        chest.GetComponent<Piece>().SetCreator(_player.GetPlayerID());
        if (owner != 0) chest.m_nview.GetZDO().SetOwner(owner);
        return chest;
    }

    /// <summary>
    /// Sums the stack sizes over every stack with that name, so the result does not depend on how
    /// the items are split.
    /// </summary>
    private static int Count(Inventory inventory, string name) =>
        inventory.GetAllItems().Where(i => i.m_shared.m_name == name).Sum(i => i.m_stack);

    /// <summary>
    /// Text of the most recent centre-screen message, where each feature reports its summary.
    /// </summary>
    private static string Said() =>
        MessageHud.instance.m_shown.LastOrDefault(m => m.Type == MessageHud.MessageType.Center).Text;

    /// <summary>
    /// Simulates one frame: key counts as pressed this frame and held as held down, then input is
    /// cleared so the next press starts from nothing; the features react to keys during the
    /// player's update.
    /// </summary>
    private void Press(KeyCode key, KeyCode held = KeyCode.None)
    {
        ZInput.s_keysDown.Add(key);
        if (held != KeyCode.None) ZInput.s_keysHeld.Add(held);
        _player.Update();
        ZInput.Clear();
    }

    /// <summary>
    /// Updates the screen first so the buttons for the current state are shown, then invokes the
    /// one active button with that name; Single fails the test if there are none or several.
    /// </summary>
    private void Click(string name)
    {
        _gui.Update();
        var button = _gui.GetComponentsInChildren<Button>(true).Single(b => b.name == name && b.gameObject.activeSelf);
        button.onClick.Invoke();
    }

    private void Open(Container chest)
    {
        _gui.Show(chest);
        _gui.Update();
    }

    /// <summary>
    /// Five routes: the key and the area button with no chest open use every chest in range, while
    /// the key, the container button and the game's Place stacks with a chest open use only that
    /// chest.
    /// </summary>
    [Theory]
    [InlineData("key", false)]
    [InlineData("Q", false)]
    [InlineData("key", true)]
    [InlineData("Quick stack", true)]
    [InlineData("Place stacks", true)]
    public void QuickStackFillsChestsHoldingTheItemNearestFirst(string how, bool open)
    {
        // A 1x1 chest holding 40 of a 50 limit, so it can take only 10 more.
        var near = Chest(1f, 1, 1);
        Put(near.GetInventory(), Item("wood", 40), 0, 0);
        // Three stacks, 45, 5 and 10; stacking into this chest also compacts it, so its stacks
        // read 50 and then the rest.
        var far = Chest(2f);
        Put(far.GetInventory(), Item("wood", 45), 0, 0);
        Put(far.GetInventory(), Item("wood", 5), 1, 0);
        Put(far.GetInventory(), Item("wood", 10), 3, 1);
        // At x 30 this chest is out of range and must keep its single wood.
        var outside = Chest(30f);
        Put(outside.GetInventory(), Item("wood", 1), 0, 0);
        // The 10 wood on row 0 is on the hotbar and stays; only the 30 on row 1, the stone and the
        // sword are candidates.
        Put(Bag, Item("wood", 10), 0, 0);
        Put(Bag, Item("wood", 30), 1, 1);
        Put(Bag, Item("stone", 5), 2, 1);
        Put(Bag, Item("sword", 1, 1, ItemType.OneHandedWeapon), 3, 1);
        if (open) Open(far);
        else if (how == "Q") { _gui.Show(null); _gui.Update(); }

        if (how == "key") Press(KeyCode.P);
        else if (how == "Place stacks") far.GetInventory().StackAll(Bag);
        else Click(how == "Q" ? "VU_QuickStackArea" : "VU_QuickStackContainer");

        // Area run: near takes 10 to reach 50, and far takes the other 20 for 80, split 50 and 30.
        // Open run: far alone takes all 30 for 90, split 50 and 40.
        Assert.Equal(open ? 40 : 50, Count(near.GetInventory(), "wood"));
        Assert.Equal(open ? 90 : 80, Count(far.GetInventory(), "wood"));
        Assert.Equal(new[] { 50, open ? 40 : 30 }, far.GetInventory().GetAllItems().Select(i => i.m_stack));
        Assert.Equal(1, Count(outside.GetInventory(), "wood"));
        Assert.Equal(new[] { "wood", "stone", "sword" }, Bag.GetAllItems().Select(i => i.m_shared.m_name));
        Assert.Equal(10, Count(Bag, "wood"));
        // 35 is the 30 wood plus the 5 stone that no chest holds; the sword is not counted.
        Assert.Equal("Stored 30 of 35 items", Said());
    }

    /// <summary>
    /// Every bag item matches a chest item, so only the skip rules decide. a is on the hotbar, b on
    /// row 3 beyond invrows 3, c equipped, d a quest item, e liked for the inventory and f the
    /// hidden right-hand item; g is liked for chests, which does not stop it being stored.
    /// </summary>
    [Fact]
    public void QuickStackLeavesHotbarRowsPastInvrowsEquippedQuestAndLikedItems()
    {
        var chest = Chest(1f, 8, 4);
        var names = new[] { "a", "b", "c", "d", "e", "f", "g" };
        for (int i = 0; i < names.Length; i++) Put(chest.GetInventory(), Item(names[i], 1), i, 0);
        _player.AddUniqueKeyValue("invrows", "3");
        Put(Bag, Item("a", 5), 2, 0);
        Put(Bag, Item("b", 5), 2, 3);
        var arrows = Put(Bag, Item("c", 5, 100, ItemType.Ammo), 2, 1);
        _player.EquipItem(arrows);
        Put(Bag, Item("d", 5), 3, 1).m_shared.m_questItem = true;
        Put(Bag, Item("e", 5), 4, 1, "inventory");
        var hidden = Put(Bag, Item("f", 5), 5, 1);
        _player.m_hiddenRightItem = hidden;
        Put(Bag, Item("g", 5), 6, 2, "chest");

        Press(KeyCode.P);

        Assert.Equal(new[] { "a", "b", "c", "d", "e", "f" }, Bag.GetAllItems().Select(i => i.m_shared.m_name));
        Assert.Equal("Stored 5 items", Said());
        // Leaving only the hotbar a means nothing is eligible, which gives its own message instead
        // of a count of zero.
        Bag.GetAllItems().RemoveAll(i => i.m_shared.m_name != "a");
        Press(KeyCode.P);
        Assert.Equal("Nothing to quick stack", Said());
    }

    /// <summary>
    /// A chest owned by peer 99 is not filled at once: the first press sends an open request, and a
    /// second press before any answer is turned away. A grant, a refusal or a two-second wait ends
    /// the run on the next update; the chest whose owner is reset to 0 counts as busy in every
    /// case.
    /// </summary>
    [Theory]
    [InlineData("grant", "Stored 20 items (1 chest busy)")]
    [InlineData("refuse", "Stored 0 of 20 items (2 chests busy)")]
    [InlineData("timeout", "Stored 0 of 20 items (2 chests busy)")]
    public void QuickStackAsksForChestsOtherPeersOwnAndCountsBusyOnes(string answer, string said)
    {
        var chest = Chest(1f, owner: 99);
        Put(chest.GetInventory(), Item("wood", 1), 0, 0);
        var nobody = Chest(2f, owner: 99);
        Put(nobody.GetInventory(), Item("wood", 1), 0, 0);
        nobody.m_nview.GetZDO().SetOwner(0);
        Put(Bag, Item("wood", 20), 0, 1);
        // Fixed clock, so the timeout case can step it from 100 to 102.
        Time.time = 100f;
        long asked = 0;
        // Captures the requester ID sent to the chest, which must be the local player's 7.
        chest.m_nview.Register<long>("RPC_RequestOpen", (_, id) => asked = id);

        Press(KeyCode.P);
        Assert.Equal(7, asked);
        Press(KeyCode.P);
        Assert.Equal("Still waiting for chests, try again", Said());
        Assert.Equal(20, Count(Bag, "wood"));
        if (answer == "grant")
        {
            // A grant means this session now owns the chest, and the answer then arrives from the
            // owner, 99.
            chest.m_nview.GetZDO().SetOwner(ZDOMan.GetSessionID());
            chest.RPC_OpenResponse(99, true);
        }
        else if (answer == "refuse") chest.RPC_OpenResponse(99, false);
        else Time.time = 102f;
        // One update handles the reply or the expired wait and stores into a granted chest.
        _player.Update();

        // The open request must not leave the chest screen open.
        Assert.False(_gui.IsContainerOpen());
        Assert.Equal(answer == "grant" ? 21 : 1, Count(chest.GetInventory(), "wood"));
        Assert.Equal(said, Said());
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void StoreAllPutsEverythingButHotbarEquippedAndLikedIntoTheOpenChest(bool key)
    {
        // Rebinds store all to K for this test and puts the old shortcut back in finally, because
        // the entry is static.
        var storeKey = Setting<KeyboardShortcut>("StoreAll", "_key");
        var old = storeKey.Value;
        storeKey.Value = new KeyboardShortcut(KeyCode.K);
        try
        {
            var chest = Chest(1f);
            // The torch on hotbar row 0, the equipped helmet and the liked resin stay; sword 1
            // plus wood 30 give the 31 stored.
            Put(Bag, Item("torch", 1, 1), 0, 0);
            Put(Bag, Item("sword", 1, 1, ItemType.OneHandedWeapon), 1, 1);
            Put(Bag, Item("wood", 30), 2, 1);
            var helmet = Put(Bag, Item("helmet", 1, 1, ItemType.Helmet), 3, 1);
            _player.EquipItem(helmet);
            Put(Bag, Item("resin", 3), 4, 2, "inventory");
            Open(chest);

            if (key) Press(KeyCode.K);
            else Click("VU_StoreAll");

            Assert.Equal(new[] { "sword", "wood" }, chest.GetInventory().GetAllItems().Select(i => i.m_shared.m_name));
            Assert.Equal(new[] { "torch", "helmet", "resin" }, Bag.GetAllItems().Select(i => i.m_shared.m_name));
            Assert.Equal("Stored 31 items", Said());
        }
        finally { storeKey.Value = old; }
    }

    /// <summary>
    /// Only ammo, food and potions are refilled, either from the open chest or from every chest
    /// nearby; wood is left alone.
    /// </summary>
    [Theory]
    [InlineData("key", false)]
    [InlineData("R", false)]
    [InlineData("Restock", true)]
    public void RestockFillsPartialAmmoFoodAndPotionStacksLeavingLikedLast(string how, bool open)
    {
        // These arrows are liked for chests, so the stack keeps one and can give at most 49 of its
        // 50.
        var near = Chest(1f);
        Put(near.GetInventory(), Item("arrow", 50, 100, ItemType.Ammo), 0, 0, "chest");
        Put(near.GetInventory(), Item("bread", 5, 10, ItemType.Consumable), 1, 0);
        Put(near.GetInventory(), Item("wood", 10), 2, 0);
        var other = Chest(3f);
        Put(other.GetInventory(), Item("arrow", 30, 100, ItemType.Ammo), 0, 0);
        Put(Bag, Item("arrow", 20, 100, ItemType.Ammo), 1, 1);
        Put(Bag, Item("bread", 3, 10, ItemType.Consumable), 2, 1);
        Put(Bag, Item("wood", 10), 3, 1);
        if (open) Open(near);
        else { _gui.Show(null); _gui.Update(); }

        if (how == "key") Press(KeyCode.L);
        else Click(open ? "VU_RestockContainer" : "VU_RestockArea");

        // Open run: arrows 20 + 49 = 69, and 49 plus 5 bread = 54 restocked. Area run: 20 + 30
        // from the other chest + 49 = 99, 84 restocked. Bread reaches only 8 of 10 because near
        // holds 5.
        Assert.Equal(open ? 69 : 99, Count(Bag, "arrow"));
        Assert.Equal(1, Count(near.GetInventory(), "arrow"));
        Assert.Equal(open ? 30 : 0, Count(other.GetInventory(), "arrow"));
        Assert.Equal(new[] { 10, 8 }, new[] { Count(Bag, "wood"), Count(Bag, "bread") });
        Assert.Equal(10, Count(near.GetInventory(), "wood"));
        Assert.Equal(open ? "Restocked 54 items" : "Restocked 84 items", Said());
    }

    /// <summary>
    /// Full stacks give one message. A partial stack whose only source is a liked stack of 1, which
    /// must keep that one, gives the other and leaves the chest unchanged.
    /// </summary>
    [Fact]
    public void RestockSaysWhenThereIsNothingToDo()
    {
        Put(Bag, Item("arrow", 100, 100, ItemType.Ammo), 1, 1);
        Press(KeyCode.L);
        Assert.Equal("Nothing to restock", Said());
        var chest = Chest(1f);
        Put(chest.GetInventory(), Item("arrow", 1, 100, ItemType.Ammo), 0, 0, "chest");
        Put(Bag, Item("arrow", 5, 100, ItemType.Ammo), 2, 1);
        Open(chest);
        Press(KeyCode.L);
        Assert.Equal("Nothing nearby to restock with", Said());
        Assert.Equal(1, Count(chest.GetInventory(), "arrow"));
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void SortMergesAndOrdersTheBagKeepingHotbarLastRowsAndLiked(bool key)
    {
        // invrows 3 shields row 3, so the resin there stays put, as do the axe on hotbar row 0 and
        // the liked stone.
        _player.AddUniqueKeyValue("invrows", "3");
        var axe = Put(Bag, Item("axe", 1, 1, ItemType.Tool), 0, 0);
        var wood = Put(Bag, Item("wood", 20), 5, 1);
        var rest = Put(Bag, Item("wood", 40), 0, 2);
        var sword = Put(Bag, Item("sword", 1, 1, ItemType.OneHandedWeapon), 3, 1);
        var stone = Put(Bag, Item("stone", 2), 7, 2, "inventory");
        var resin = Put(Bag, Item("resin", 2), 2, 3);
        var arrows = Put(Bag, Item("arrow", 10, 100, ItemType.Ammo), 1, 2);
        var ore = Put(Bag, Item("ore", 10), 0, 1);
        _gui.Show(null);
        _gui.Update();

        if (key) Press(KeyCode.O);
        else Click("VU_SortInventory");

        // Wood 20 and 40 merge into 50 plus 10; the movable items are packed from the start of row
        // 1 as sword, arrows, ore, wood, wood.
        Assert.Equal(new[] { 50, 10 }, new[] { wood.m_stack, rest.m_stack });
        var at = new[] { axe, sword, arrows, ore, wood, rest, stone, resin }.Select(i => (i.m_gridPos.x, i.m_gridPos.y));
        Assert.Equal(new[] { (0, 0), (0, 1), (1, 1), (2, 1), (3, 1), (4, 1), (7, 2), (2, 3) }, at);
    }

    [Fact]
    public void SortButtonSortsTheOpenChestFromItsTopRow()
    {
        var chest = Chest(1f);
        var inventory = chest.GetInventory();
        var loose = Put(inventory, Item("wood", 5), 3, 1);
        var stone = Put(inventory, Item("stone", 3), 0, 0, "chest");
        var wood = Put(inventory, Item("wood", 7), 2, 0);
        var sword = Put(inventory, Item("sword", 1, 1, ItemType.OneHandedWeapon), 1, 1);
        Open(chest);

        Click("VU_SortContainer");

        // For this 4-wide chest, slot index is y * 4 + x. Every row is sortable: the chest-liked
        // stone keeps slot 0, and the sword and the merged wood (7 + 5 = 12) fill slots 1 and 2.
        Assert.Equal(new[] { stone, sword, wood }, inventory.GetAllItems().OrderBy(i => i.m_gridPos.y * 4 + i.m_gridPos.x));
        Assert.Equal(new[] { 0, 1, 2 }, new[] { stone, sword, wood }.Select(i => i.m_gridPos.y * 4 + i.m_gridPos.x));
        Assert.Equal(12, wood.m_stack);
    }

    /// <summary>
    /// The top popup as a yes/no question, or null when nothing or some other popup is shown.
    /// </summary>
    private YesNoPopup Asked() => UnifiedPopup.instance.popupStack.FirstOrDefault() as YesNoPopup;

    /// <summary>
    /// Starts dragging amount from the item as a player would, then trashes it with Delete or with
    /// the button placed under the player grid.
    /// </summary>
    private void Trash(ItemDrop.ItemData item, int amount, bool key)
    {
        _gui.Show(null);
        _gui.Update();
        _gui.SetupDragItem(item, Bag, amount);
        if (key) Press(KeyCode.Delete);
        else _gui.m_player.Find("VU_Trash").Find("VU_TrashButton").GetComponent<Button>().onClick.Invoke();
    }

    /// <summary>
    /// The drag is dropped as soon as the question opens. Yes takes 5 from the stack of 20, which
    /// stays in the bag at 15; no leaves all 20.
    /// </summary>
    [Theory]
    [InlineData(false, true)]
    [InlineData(true, false)]
    public void TrashCanDestroysTheDraggedItemAfterYes(bool key, bool yes)
    {
        var wood = Put(Bag, Item("wood", 20), 1, 1);
        Trash(wood, 5, key);
        var popup = Asked();
        Assert.Equal("Destroy 5 x wood? This can't be undone.", popup.bodyText);
        Assert.Null(_gui.m_dragGo);
        if (yes) popup.PressYes();
        else popup.PressNo();
        Assert.Empty(UnifiedPopup.instance.popupStack);
        Assert.Equal(yes ? 15 : 20, wood.m_stack);
        Assert.True(Bag.ContainsItem(wood));
    }

    /// <summary>
    /// Quest items, liked items and an equipped helmet are refused with a message and no question.
    /// Equipped arrows stack, so they are asked about, and after yes they are removed and no ammo
    /// stays equipped.
    /// </summary>
    [Theory]
    [InlineData("quest", "$msg_cantdrop")]
    [InlineData("liked", "Liked items can't be trashed")]
    [InlineData("equipped", "Unequip it first")]
    [InlineData("arrows", null)]
    public void TrashRefusesQuestLikedAndEquippedNonStackables(string kind, string said)
    {
        var item = kind == "arrows" ? Item("arrow", 20, 100, ItemType.Ammo) : Item("thing", 1, 1, ItemType.Helmet);
        Put(Bag, item, 1, 1, kind == "liked" ? "inventory" : null);
        item.m_shared.m_questItem = kind == "quest";
        if (kind == "equipped" || kind == "arrows") _player.EquipItem(item);
        Trash(item, 20, false);
        Assert.Equal(said, Said());
        if (said == null)
        {
            Asked().PressYes();
            Assert.False(Bag.ContainsItem(item));
            Assert.Null(_player.m_ammoItem);
        }
        else Assert.Null(Asked());
    }

    /// <summary>
    /// Hiding the screen withdraws the question, and pressing yes on the withdrawn popup later
    /// destroys nothing.
    /// </summary>
    [Fact]
    public void HidingTheInventoryCancelsTheTrashQuestion()
    {
        var wood = Put(Bag, Item("wood", 20), 1, 1);
        Trash(wood, 20, false);
        var popup = Asked();
        _gui.Hide();
        Assert.Empty(UnifiedPopup.instance.popupStack);
        popup.PressYes();
        Assert.True(Bag.ContainsItem(wood));
    }

    /// <summary>
    /// Popping the question without yes or no must not block a second trash of the same item.
    /// </summary>
    [Fact]
    public void ATrashQuestionPoppedWithoutAnAnswerIsAskedAgain()
    {
        var bones = Put(Bag, Item("bones", 12), 1, 1);
        Trash(bones, 12, true);
        UnifiedPopup.Pop();
        Trash(bones, 12, true);
        Assert.NotNull(Asked());
        Asked().PressYes();
        Assert.False(Bag.ContainsItem(bones));
    }

    [Fact]
    public void AltRightClickLikesWithGoldBorderAndTooltip()
    {
        var wood = Put(Bag, Item("wood", 20), 1, 1);
        _gui.Show(null);
        var grid = _gui.m_playerGrid;
        // Element 9 must be the slot that shows the wood at (1,1).
        var slot = grid.m_elements[9];
        var tooltip = new GameObject("tip").AddComponent<UITooltip>();
        // Holds LeftAlt during the same pointer-down call that is used as a plain right click
        // below, then clears the keys.
        void AltClick() { ZInput.s_keysHeld.Add(KeyCode.LeftAlt); slot.GetComponent<UIInputHandler>().OnPointerDown(true); ZInput.Clear(); }

        AltClick();
        _gui.Update();
        var border = slot.m_queued.transform.Find("VU_LikedBorder").GetComponent<Image>();
        Assert.True(border.enabled);
        Assert.Equal(new Color(1f, 0.85f, 0f), border.color);
        grid.CreateItemTooltip(wood, tooltip);
        Assert.Contains("Liked: quick stack, store all, sort and trash skip it", tooltip.m_text);

        AltClick();
        _gui.Update();
        Assert.False(border.enabled);
        // Unliking removes the key entirely instead of leaving an empty value.
        Assert.Empty(wood.m_customData);
        grid.CreateItemTooltip(wood, tooltip);
        Assert.DoesNotContain("Liked", tooltip.m_text);
        // Without Alt the press reaches the grid's normal right-click handler exactly once and
        // changes no like.
        int rightClicks = 0;
        grid.m_onRightClick = (_, _, _) => rightClicks++;
        slot.GetComponent<UIInputHandler>().OnPointerDown(true);
        Assert.Equal(1, rightClicks);
        Assert.Empty(wood.m_customData);
    }

    [Fact]
    public void LikeMovesIntoTheBagAndSurvivesAnUpgrade()
    {
        var chest = Chest(1f);
        var bagWood = Put(Bag, Item("wood", 20), 1, 1);
        Put(chest.GetInventory(), Item("wood", 10), 0, 0, "inventory");
        // Moving a liked stack onto an unliked bag stack of the same item merges them (20 + 10 =
        // 30) and carries the like onto the bag stack.
        Bag.MoveAll(chest.GetInventory());
        Assert.Equal(30, bagWood.m_stack);
        Assert.Equal("inventory", bagWood.m_customData[Like]);

        var bagStone = Put(Bag, Item("stone", 5), 4, 2);
        var stone = Put(chest.GetInventory(), Item("stone", 3), 1, 0, "inventory");
        // The same holds for a move to a given slot and for a move with no position, which merges
        // resin 6 + 4 = 10.
        Assert.True(Bag.MoveItemToThis(chest.GetInventory(), stone, 3, 4, 2));
        Assert.Equal("inventory", bagStone.m_customData[Like]);
        var bagResin = Put(Bag, Item("resin", 6), 5, 2);
        Assert.True(Bag.MoveItemToThis(chest.GetInventory(), Put(chest.GetInventory(), Item("resin", 4), 2, 0, "inventory")));
        Assert.Equal((10, "inventory"), (bagResin.m_stack, bagResin.m_customData[Like]));

        // Upgrade setup: the database knows the sword's prefab, the recipe costs 4 iron per level,
        // and the chest offers 3 liked iron plus 2 plain.
        var db = new GameObject("ObjectDB").AddComponent<ObjectDB>();
        var prefab = new GameObject("SwordIron");
        prefab.AddComponent<ItemDrop>().m_itemData = Item("sword", 1, 1, ItemType.OneHandedWeapon);
        db.m_items.Add(prefab);
        var sword = Put(Bag, Item("sword", 1, 1, ItemType.OneHandedWeapon), 2, 2, "inventory");
        var ironDrop = new GameObject("Iron").AddComponent<ItemDrop>();
        ironDrop.m_itemData = Item("iron", 1);
        var likedIron = Put(chest.GetInventory(), Item("iron", 3), 3, 1, "chest");
        Put(chest.GetInventory(), Item("iron", 2), 2, 1);
        // With keep-one off, the plain 2 are used up and 2 come from the liked stack, leaving it
        // at 1; the entry is set back to true in finally.
        var keepOne = Setting<bool>("CraftFromContainers", "_keepOne");
        keepOne.Value = false;
        // Advances the frame counter for the craft and restores it in finally.
        int frame = Time.frameCount++;
        try
        {
            _gui.m_craftRecipe = new Recipe { m_item = prefab.GetComponent<ItemDrop>(), m_resources = new[] { new Piece.Requirement { m_resItem = ironDrop, m_amountPerLevel = 4 } } };
            _gui.m_craftUpgradeItem = sword;
            _gui.DoCrafting(_player);
        }
        finally { keepOne.Value = true; Time.frameCount = frame; }
        // The upgraded sword in the same slot reaches quality 2 and still carries its like.
        var upgraded = Bag.GetItemAt(2, 2);
        Assert.Equal(2, upgraded.m_quality);
        Assert.Equal("inventory", upgraded.m_customData[Like]);
        Assert.Equal(new[] { likedIron }, chest.GetInventory().GetAllItems().Where(i => i.m_shared.m_name == "iron"));
        Assert.Equal(1, likedIron.m_stack);
    }

    [Fact]
    public void BiggerChestsMultiplyListedRowsAndApplyChangedSettings()
    {
        // The multiplier is reset to 2 and the prefab list to its earlier value in finally.
        var rows = Setting<int>("BiggerChests", "_rowMultiplier");
        var prefabs = Setting<string>("BiggerChests", "_prefabs");
        var listed = prefabs.Value;
        try
        {
            var chest = Chest(1f, 6, 4, "piece_chest(Clone)");
            var crate = Chest(2f, 6, 4, "crate");
            // Only the listed chest grows: 4 rows × 2 = 8, while the crate keeps 4.
            Assert.Equal(new[] { 8, 4 }, new[] { chest.GetInventory().GetHeight(), crate.GetInventory().GetHeight() });
            Open(chest);

            rows.Value = 3;
            // A new value applies at once to existing chests and to the open grid: 4 × 3 = 12 rows
            // and 6 × 12 = 72 slots.
            Assert.Equal(12, chest.GetInventory().GetHeight());
            Assert.Equal(72, _gui.m_containerGrid.m_elements.Count);
            Put(chest.GetInventory(), Item("wood", 1), 0, 10);
            // Multiplier 1 would give 4 rows, but the wood on row 10 keeps the chest at 11.
            rows.Value = 1;
            Assert.Equal(11, chest.GetInventory().GetHeight());
            // Entries are trimmed, so " crate " matches the crate, which then doubles to 8 while
            // the chest stays at 11.
            prefabs.Value = " crate , ";
            rows.Value = 2;
            Assert.Equal(new[] { 11, 8 }, new[] { chest.GetInventory().GetHeight(), crate.GetInventory().GetHeight() });
        }
        finally
        {
            rows.Value = 2;
            prefabs.Value = listed;
        }
    }
}
