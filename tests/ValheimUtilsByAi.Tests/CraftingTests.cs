/*
 * Exercises the plugin's crafting, building, repair, roof, kiln, windmill and sap collector
 * features in a test world, asserting on inventories, durability, HUD messages and ZDO values.
 * Each test gets fresh state from the constructor: World.Reset, a later clock, the singleton
 * components, and a local player with ID 7, who is the default creator of every chest. Helpers
 * register items in ObjectDB, spawn components on inactive objects before activating them, and set
 * plugin config entries by reflection, always restoring the old value. Frame moves time forward
 * and then updates the GUI and the player, which is how timed crafts, fetches and repairs
 * complete.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using TMPro;
using UnityEngine;
using Xunit;

namespace ValheimUtilsByAi.Tests;

public class CraftingTests
{
    private readonly Player _p;
    private readonly InventoryGui _gui;
    private readonly ObjectDB _db;

    public CraftingTests()
    {
        World.Reset();
        // Moves the clock and frame counter forward before any component exists, so time-based
        // checks in the features start from a later time and a new frame.
        Time.frameCount++;
        Time.time += 100f;
        new GameObject("ZNet").AddComponent<ZNet>();
        new GameObject("Game").AddComponent<Game>();
        new GameObject("Zone").AddComponent<ZoneSystem>();
        new GameObject("Hud").AddComponent<MessageHud>();
        _db = new GameObject("DB").AddComponent<ObjectDB>();
        _gui = new GameObject("Gui").AddComponent<InventoryGui>();
        _p = new GameObject("Player").AddComponent<Player>();
        // ID 7 matches the default creator in Chest, so chests belong to this player unless a test
        // passes another creator.
        _p.m_playerID = 7;
        _p.SetLocalPlayer();
        _p.OnSpawned();
    }

    /// <summary>
    /// Reads a non-public static ConfigEntry field of a feature class. A wrong feature or field
    /// name fails here with an exception rather than returning a default.
    /// </summary>
    private static ConfigEntry<T> Cfg<T>(string feature, string field) =>
        (ConfigEntry<T>)typeof(Plugin).Assembly.GetType("ValheimUtilsByAi.Features." + feature)!
            .GetField(field, BindingFlags.Static | BindingFlags.NonPublic)!.GetValue(null)!;

    /// <summary>
    /// The finally block restores the old value even when an assertion inside act throws, so one
    /// test's setting never leaks into the next.
    /// </summary>
    private static void With<T>(string feature, string field, T value, Action act)
    {
        var entry = Cfg<T>(feature, field);
        T old = entry.Value;
        entry.Value = value;
        try { act(); } finally { entry.Value = old; }
    }

    /// <summary>
    /// The shared name becomes "$item_" plus the lowercased name, e.g. "Wood" becomes "$item_wood",
    /// which is the key Count looks up. The ObjectDB registration lets Give add the item by its
    /// prefab name.
    /// </summary>
    private ItemDrop Item(string name, int maxStack = 50)
    {
        var go = new GameObject(name);
        var drop = go.AddComponent<ItemDrop>();
        drop.m_itemData.m_shared.m_name = "$item_" + name.ToLower();
        drop.m_itemData.m_shared.m_maxStackSize = maxStack;
        drop.m_itemData.m_dropPrefab = go;
        _db.m_items.Add(go);
        return drop;
    }

    /// <summary>
    /// Adds n of the named prefab at quality 1 and returns the ItemData created, which Worn later
    /// edits directly.
    /// </summary>
    private static ItemDrop.ItemData Give(Inventory inv, string name, int n) =>
        inv.AddItem(name, n, 1, 0, 0, "", new Vector2i(-1, -1), false, false, true);

    /// <summary>
    /// Counts by shared name, so it sums every stack of that item in the inventory.
    /// </summary>
    private static int Count(Inventory inv, string name) => inv.CountItems("$item_" + name.ToLower());

    /// <summary>
    /// The object stays inactive while ZNetView, the component and the setup callback are added, so
    /// fields such as privacy or roof flags are set before activation. Containers get a Piece
    /// because Chest sets the creator on it.
    /// </summary>
    private static T Spawn<T>(string name, Vector3 pos, Action<T>? setup = null) where T : Component
    {
        var go = new GameObject(name);
        go.SetActive(false);
        go.transform.position = pos;
        go.AddComponent<ZNetView>();
        if (typeof(T) == typeof(Container)) go.AddComponent<Piece>();
        var c = go.AddComponent<T>();
        setup?.Invoke(c);
        go.SetActive(true);
        return c;
    }

    /// <summary>
    /// Chests sit on the X axis at distance x from the origin. Tests compare a chest at 3 with one
    /// at 40, and only the near one is counted.
    /// </summary>
    private static Container Chest(float x, int wood, long creator = 7, Container.PrivacySetting privacy = Container.PrivacySetting.Public)
    {
        var chest = Spawn<Container>("piece_chest", new Vector3(x, 0, 0), c => c.m_privacy = privacy);
        chest.GetComponent<Piece>().SetCreator(creator);
        if (wood > 0) Give(chest.GetInventory(), "Wood", wood);
        return chest;
    }

    private static Piece.Requirement Req(ItemDrop item, int n) => new Piece.Requirement { m_resItem = item, m_amount = n };

    /// <summary>
    /// Builds a one-Club recipe needing `wood` Wood and selects it in the open GUI. The 1 s craft
    /// duration means one default 2 s Frame finishes a craft.
    /// </summary>
    private Recipe ClubRecipe(int wood, bool oneIngredient = false)
    {
        var recipe = new Recipe { m_item = Item("Club", 1), m_requireOnlyOneIngredient = oneIngredient, m_resources = new[] { Req(Item("Wood"), wood) } };
        _gui.Show(null);
        _gui.SetRecipe(recipe, null);
        _gui.m_craftDuration = 1f;
        return recipe;
    }

    /// <summary>
    /// Text of the first requirement row, in the form have/need (e.g. "13/10"), or just the need
    /// for one-ingredient recipes.
    /// </summary>
    private string Amount() => _gui.m_recipeRequirementList[0].Find("res_amount").GetComponent<TMP_Text>().text;

    /// <summary>
    /// The default 2 s step is longer than the 1 s craft duration set in ClubRecipe.
    /// </summary>
    private void Frame(float dt = 2f)
    {
        Time.time += dt;
        Time.frameCount++;
        _gui.Update();
        _p.Update();
    }

    private static string? Last() => MessageHud.instance.GetLastMessage();

    [Fact]
    public void CraftFromContainersShowsHoldsAndSpendsChestMaterials()
    {
        // 13/10 is the player's 4 plus 9 of the near chest's 10, since one is kept back by
        // default. The chest at 40 adds nothing.
        ClubRecipe(10);
        Give(_p.GetInventory(), "Wood", 4);
        var chest = Chest(3, 10);
        Chest(40, 10);
        _gui.UpdateCraftingPanel();
        Assert.Equal("13/10", Amount());
        // Pressing craft takes the missing 6 out of the chest at once (10 → 4). Cancelling puts
        // them back (10), and a full craft then ends with the player at 0 and the chest at 4.
        _gui.OnCraftPressed();
        Assert.Equal(4, Count(chest.GetInventory(), "Wood"));
        _gui.OnCraftCancelPressed();
        Frame();
        Assert.Equal(10, Count(chest.GetInventory(), "Wood"));
        _gui.OnCraftPressed();
        Frame();
        Assert.Equal(1, Count(_p.GetInventory(), "Club"));
        Assert.Equal(0, Count(_p.GetInventory(), "Wood"));
        Assert.Equal(4, Count(chest.GetInventory(), "Wood"));
    }

    [Fact]
    public void TwoRequirementsOfOneItemTakeBothLacksFromChests()
    {
        var tar = Item("Tar");
        _gui.Show(null);
        // Two requirements for the same Tar need 7 together. The player has 3, so 4 come from the
        // chest: 12 → 8.
        _gui.SetRecipe(new Recipe { m_item = Item("Club", 1), m_resources = new[] { Req(tar, 4), Req(tar, 3) } }, null);
        _gui.m_craftDuration = 1f;
        Give(_p.GetInventory(), "Tar", 3);
        var chest = Chest(3, 0);
        Give(chest.GetInventory(), "Tar", 12);
        _gui.OnCraftPressed();
        Frame();
        Assert.Equal(1, Count(_p.GetInventory(), "Club"));
        Assert.Equal(0, Count(_p.GetInventory(), "Tar"));
        Assert.Equal(8, Count(chest.GetInventory(), "Tar"));
    }

    [Fact]
    public void CraftFromContainersAsksForOtherPeersChestAndReportsItBusy()
    {
        ClubRecipe(10);
        Give(_p.GetInventory(), "Wood", 4);
        var chest = Chest(3, 10);
        // The chest's ZDO belongs to peer 99, so crafting must ask for it. The timer still starts
        // and waits for the answer.
        chest.m_nview.GetZDO().SetOwner(99);
        _gui.OnCraftPressed();
        Assert.True(_gui.m_craftTimer >= 0f);
        // A refusal from 99 ends that attempt with the busy message and no Club.
        chest.RPC_OpenResponse(99, false);
        Frame();
        Assert.Equal("Chest busy, try again", Last());
        Assert.Equal(0, Count(_p.GetInventory(), "Club"));
        _gui.OnCraftPressed();
        chest.m_nview.GetZDO().SetOwner(ZNet.GetUID());
        // After ownership passes to the local peer and access is granted, the chest must not be
        // left open as a GUI container. The craft then finishes with 6 taken: 10 → 4.
        chest.RPC_OpenResponse(99, true);
        Assert.False(_gui.IsContainerOpen());
        Frame();
        Assert.Equal(1, Count(_p.GetInventory(), "Club"));
        Assert.Equal(4, Count(chest.GetInventory(), "Wood"));
    }

    [Fact]
    public void BuildingTakesFromOwnedChestsAndFetchesOthers()
    {
        var wood = Item("Wood");
        var prefab = new GameObject("piece_wall").AddComponent<Piece>();
        prefab.m_resources = new[] { Req(wood, 5) };
        _p.m_buildPieces = new GameObject("Hammer").AddComponent<PieceTable>();
        // The wall needs 5 Wood. There are 2 in the bag, 2 in the player's own chest and 10 in a
        // chest owned by peer 99.
        _p.SetSelectedPiece(prefab);
        Give(_p.GetInventory(), "Wood", 2);
        var mine = Chest(2, 2);
        var theirs = Chest(4, 10);
        theirs.m_nview.GetZDO().SetOwner(99);
        // The first Attack only starts fetching from the foreign chest, shows the message, and
        // spends nothing.
        ZInput.s_buttonsDown.Add("Attack");
        Frame();
        Assert.Equal("Fetching materials, click again", Last());
        Assert.Equal(2, Count(_p.GetInventory(), "Wood"));
        theirs.m_nview.GetZDO().SetOwner(ZNet.GetUID());
        theirs.RPC_OpenResponse(99, true);
        Frame();
        Assert.Equal(2, Piece.s_allPieces.Count(p => p.name == "piece_wall"));
        Assert.Equal(0, Count(_p.GetInventory(), "Wood"));
        // 14 Wood in all minus 5 for the wall leaves 9 across both chests. The own chest keeps at
        // least one.
        Assert.Equal(9, Count(mine.GetInventory(), "Wood") + Count(theirs.GetInventory(), "Wood"));
        Assert.True(Count(mine.GetInventory(), "Wood") >= 1);
    }

    /// <summary>
    /// With 10 Wood in the chest: keep-one shows 9. Keep-one off shows 10, unless the stack is
    /// marked liked, which still holds one back. Private chests count only for their creator (7).
    /// Group chests are not counted.
    /// </summary>
    [Theory]
    [InlineData(true, false, Container.PrivacySetting.Public, 7, "9/10")]
    [InlineData(false, false, Container.PrivacySetting.Public, 7, "10/10")]
    [InlineData(false, true, Container.PrivacySetting.Public, 7, "9/10")]
    [InlineData(true, false, Container.PrivacySetting.Private, 7, "9/10")]
    [InlineData(true, false, Container.PrivacySetting.Private, 8, "0/10")]
    [InlineData(true, false, Container.PrivacySetting.Group, 7, "0/10")]
    public void ChestCountKeepsOneKeepsLikedAndRespectsPrivacy(bool keepOne, bool liked, Container.PrivacySetting privacy, long creator, string shown)
    {
        With("CraftFromContainers", "_keepOne", keepOne, () =>
        {
            ClubRecipe(10);
            var chest = Chest(3, 10, creator, privacy);
            if (liked)
            {
                // Marks the chest's only Wood stack as liked through its custom data, then
                // notifies the inventory of the change.
                chest.GetInventory().GetAllItems()[0].m_customData["obdeza.ValheimUtilsByAi.Liked"] = "chest";
                chest.GetInventory().Changed();
            }
            _gui.UpdateCraftingPanel();
            Assert.Equal(shown, Amount());
        });
    }

    [Fact]
    public void OneIngredientRecipeDoesNotCountChests()
    {
        // With m_requireOnlyOneIngredient the panel shows only "10" and ignores the 20 in the
        // chest, so crafting stays impossible and no timer starts.
        ClubRecipe(10, oneIngredient: true);
        Chest(3, 20);
        _gui.OnCraftPressed();
        Assert.Equal("10", Amount());
        Assert.False(_gui.m_canCraft);
        Assert.True(_gui.m_craftTimer < 0f);
    }

    /// <summary>
    /// Registers a durability item whose recipe names station `at`, gives one to the player and
    /// wears it down to 10.
    /// </summary>
    private ItemDrop.ItemData Worn(string name, CraftingStation? at)
    {
        var drop = Item(name, 1);
        drop.m_itemData.m_shared.m_useDurability = true;
        _db.m_recipes.Add(new Recipe { m_item = drop, m_craftingStation = at });
        var item = Give(_p.GetInventory(), name, 1);
        item.m_durability = 10f;
        return item;
    }

    /// <summary>
    /// The station name gets the "$piece_" prefix; needFire sets m_craftRequireFire.
    /// </summary>
    private CraftingStation Station(string name, float x, bool needFire = false) =>
        Spawn<CraftingStation>(name, new Vector3(x, 0, 0), s => { s.m_name = "$piece_" + name; s.m_craftRequireFire = needFire; });

    [Fact]
    public void AutoRepairRepairsWhatOpenAndNearbyStationsCan()
    {
        // The bench at x=1 is the open station. The forge at 6 is near, the blackforge at 30 is
        // far, and the cauldron at 2 needs fire. Only the sword and helmet are expected to reach
        // 100, with 1.8 Crafting experience and a centred "2 items repaired".
        var bench = Station("workbench", 1);
        var sword = Worn("Sword", bench);
        var helmet = Worn("Helmet", Station("forge", 6));
        var axe = Worn("Axe", Station("blackforge", 30));
        var cape = Worn("Cape", Station("cauldron", 2, needFire: true));
        _p.SetCraftingStation(bench);
        _gui.Show(null);
        Frame();
        Assert.True(_gui.m_repairButton.gameObject.activeSelf);
        Assert.Equal(new[] { 100f, 100f, 10f, 10f }, new[] { sword, helmet, axe, cape }.Select(i => i.m_durability));
        Assert.Equal(1.8f, _p.GetSkills().GetSkillExperience(Skills.SkillType.Crafting), 3);
        Assert.Equal("2 items repaired", Last());
        Assert.Equal(MessageHud.MessageType.Center, MessageHud.instance.m_shown.Last().Type);
    }

    [Fact]
    public void AutoRepairWithRangeZeroUsesOnlyTheOpenStationAndIdlesWhenNothingIsDone()
    {
        var bench = Station("workbench", 1);
        // With a range of 0, only the open bench repairs, so the forge at 3 leaves the helmet at
        // 10.
        With("AutoRepair", "_nearbyMeters", 0f, () =>
        {
            var helmet = Worn("Helmet", Station("forge", 3));
            _p.SetCraftingStation(bench);
            _gui.Show(null);
            Frame();
            Assert.Equal(10f, helmet.m_durability);
            var sword = Worn("Sword", bench);
            // The sword added afterwards is still at 10 after 0.1 s, but repaired after a further
            // 1 s with the single-item message.
            Frame(0.1f);
            Assert.Equal(10f, sword.m_durability);
            Frame(1f);
            Assert.Equal(100f, sword.m_durability);
            Assert.Equal("$msg_repaired", Last());
        });
    }

    [Fact]
    public void QuickStackKeyAndButtonRepairAtNearbyStations()
    {
        var sword = Worn("Sword", Station("workbench", 3));
        // The P key repairs at a nearby workbench with the GUI closed, reporting top-left.
        ZInput.s_keysDown.Add(KeyCode.P);
        Frame();
        ZInput.Clear();
        Assert.Equal(100f, sword.m_durability);
        Assert.Contains(MessageHud.instance.m_shown, m => m.Type == MessageHud.MessageType.TopLeft && m.Text == "$msg_repaired");
        sword.m_durability = 10f;
        _gui.Show(null);
        Frame();
        // The quick-stack area button in the open GUI repairs only while QuickStackRepair is
        // enabled. With it disabled the sword stays at 10.
        var q = _gui.GetComponentsInChildren<UnityEngine.UI.Button>(true).Single(b => b.name == "VU_QuickStackArea");
        With("QuickStackRepair", "_enabled", false, () => q.onClick.Invoke());
        Assert.Equal(10f, sword.m_durability);
        q.onClick.Invoke();
        Assert.Equal(100f, sword.m_durability);
    }

    /// <summary>
    /// Places a bench, fermenter, bed, spinning wheel and smelter 5 m apart on open ground and runs
    /// their cover and roof checks. Only the wheel has m_requiresRoof set; its zero max fuel lets
    /// it run without fuel.
    /// </summary>
    private (CraftingStation, Fermenter, Bed, Smelter, Smelter) Uncovered()
    {
        var bench = Station("workbench", 0);
        var fermenter = Spawn<Fermenter>("fermenter", new Vector3(5, 0, 0));
        var bed = Spawn<Bed>("bed", new Vector3(10, 0, 0));
        var wheel = Spawn<Smelter>("piece_spinningwheel", new Vector3(15, 0, 0), s => { s.m_requiresRoof = true; s.m_maxFuel = 0; });
        var furnace = Spawn<Smelter>("smelter", new Vector3(20, 0, 0));
        fermenter.UpdateCover(1f);
        wheel.UpdateRoof();
        furnace.UpdateRoof();
        return (bench, fermenter, bed, wheel, furnace);
    }

    [Fact]
    public void CraftWithoutRoofMakesUncoveredPlacesUsable()
    {
        var (bench, fermenter, bed, wheel, furnace) = Uncovered();
        // The bench is usable while its m_craftRequireRoof flag stays true. The wheel counts as
        // roofed but the plain smelter does not, so only roof-requiring smelters are changed.
        Assert.True(bench.CheckUsable(_p, true));
        Assert.True(bench.m_craftRequireRoof);
        Assert.True(fermenter.m_hasRoof && !fermenter.m_exposed);
        Assert.True(bed.CheckExposure(_p));
        Assert.True(wheel.m_haveRoof);
        Assert.False(furnace.m_haveRoof);
        wheel.m_conversion.Add(new Smelter.ItemConversion { m_from = Item("Flax"), m_to = Item("LinenThread") });
        // The uncovered wheel turns one Flax into LinenThread with no warning message.
        wheel.QueueOre("Flax", false);
        wheel.UpdateSmelter();
        Assert.Single(UnityEngine.Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None), d => d.name == "LinenThread(Clone)");
        Assert.Null(Last());
    }

    [Fact]
    public void CraftWithoutRoofOffLeavesTheRoofRules()
    {
        With("CraftWithoutRoof", "_enabled", false, () =>
        {
            var (bench, fermenter, bed, wheel, _) = Uncovered();
            Assert.False(bench.CheckUsable(_p, true));
            Assert.True(fermenter.m_exposed);
            Assert.False(bed.CheckExposure(_p));
            Assert.False(wheel.m_haveRoof);
            // With the feature off, the vanilla roof messages appear for the bench and then the
            // bed, in that order.
            Assert.Equal(new[] { "$msg_stationneedroof", "$msg_bedneedroof" }, MessageHud.instance.m_shown.Select(m => m.Text));
        });
    }

    /// <summary>
    /// A roofless-fuel Smelter that turns both FineWood and Wood into Coal. The name decides
    /// whether the wood filter applies, which is why the second test renames one to the smelter.
    /// </summary>
    private Smelter Kiln(string name = "$piece_charcoalkiln")
    {
        var coal = Item("Coal");
        return Spawn<Smelter>("charcoal_kiln", Vector3.zero, s =>
        {
            s.m_name = name;
            s.m_maxFuel = 0;
            s.m_conversion.Add(new Smelter.ItemConversion { m_from = Item("FineWood"), m_to = coal });
            s.m_conversion.Add(new Smelter.ItemConversion { m_from = Item("Wood"), m_to = coal });
        });
    }

    [Fact]
    public void KilnTakesAndBurnsOnlyAllowedWood()
    {
        var kiln = Kiln();
        var fine = Give(_p.GetInventory(), "FineWood", 5);
        Give(_p.GetInventory(), "Wood", 5);
        // With no item given, the kiln takes one Wood (5 → 4) and skips the FineWood. Offering
        // FineWood directly is refused and none are taken.
        Assert.True(kiln.OnAddOre(null!, _p, null!));
        Assert.Equal(4, Count(_p.GetInventory(), "Wood"));
        Assert.False(kiln.OnAddOre(null!, _p, fine));
        Assert.Equal("$msg_wontwork", Last());
        Assert.Equal(5, Count(_p.GetInventory(), "FineWood"));
        kiln.UpdateSmelter();
        Assert.Single(UnityEngine.Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None), d => d.name == "Coal(Clone)");
        Assert.Equal(0, kiln.GetQueueSize());
        // Filtering leaves both conversions in place, so it works at add time rather than by
        // editing m_conversion.
        Assert.Equal(2, kiln.m_conversion.Count);
    }

    [Fact]
    public void KilnListWarnsOnceAboutUnknownNamesAndAppliesAtOnce()
    {
        var kiln = Kiln();
        var furnace = Kiln("$piece_smelter");
        var fine = Give(_p.GetInventory(), "FineWood", 5);
        // Console output is redirected to capture the plugin's warning and is restored in finally
        // before the log is checked.
        var console = System.Console.Out;
        var log = new StringWriter();
        With("KilnWoodFilter", "_allowedWood", "Wood, Stone", () =>
        {
            System.Console.SetOut(log);
            try
            {
                // Wood is allowed but the player holds only FineWood, so nothing can be added.
                Assert.False(kiln.OnAddOre(null!, _p, null!));
                Assert.Equal("$msg_noprocessableitems", Last());
                Assert.False(kiln.OnAddOre(null!, _p, fine));
            }
            finally { System.Console.SetOut(console); }
            // "Stone" is not known as an item, and the warning about it must appear on exactly one
            // line.
            Assert.Single(log.ToString().Split('\n'), l => l.Contains("KilnAllowedWood: ignoring Stone;"));
            // The smelter-named kiln ignores the list and accepts FineWood. Lowering the list to
            // "finewood" takes effect at once for the kiln, so FineWood goes 5 → 3.
            Assert.True(furnace.OnAddOre(null!, _p, fine));
            Cfg<string>("KilnWoodFilter", "_allowedWood").Value = "finewood";
            Assert.True(kiln.OnAddOre(null!, _p, fine));
            Assert.Equal(3, Count(_p.GetInventory(), "FineWood"));
        });
    }

    [Fact]
    public void WindmillRunsAtFullPowerAndPlaysQuietly()
    {
        new GameObject("Env").AddComponent<EnvMan>().m_windIntensity = 0.2f;
        var mill = new GameObject("windmill").AddComponent<Windmill>();
        mill.m_cover = 0.5f;
        // Half cover and light wind still give full power output.
        Assert.Equal(1f, mill.GetPowerOutput());
        // A volume of 25 gives 0.25 after one audio step while m_maxVol stays 1. With the setting
        // restored the volume drops to 0, and with both features off the game's own path yields
        // 0.1.
        With("QuietWindmills", "_volume", 25, () => mill.UpdateAudio(0.1f));
        Assert.Equal(0.25f, mill.m_volume, 3);
        Assert.Equal(1f, mill.m_maxVol);
        mill.UpdateAudio(0.1f);
        Assert.Equal(0f, mill.m_volume);
        With("WindmillFullSpeed", "_enabled", false, () =>
            With("QuietWindmills", "_enabled", false, () => mill.UpdateAudio(0.1f)));
        Assert.Equal(0.1f, mill.m_volume, 3);
    }

    /// <summary>
    /// Places an AncientRoot at the origin and a collector one unit above it, with Sap stacks
    /// capped at 30. The first UpdateTick runs before any time passes.
    /// </summary>
    private (ResourceRoot, SapCollector) SapWorld()
    {
        var root = Spawn<ResourceRoot>("AncientRoot", Vector3.zero);
        var sap = Item("Sap", 30);
        var collector = Spawn<SapCollector>("sapcollector", Vector3.up, c => { c.m_root = root; c.m_spawnItem = sap; c.m_spawnPoint = c.transform; });
        collector.UpdateTick();
        return (root, collector);
    }

    private static ZDO Zdo(Component c) => c.GetComponent<ZNetView>().GetZDO();

    [Fact]
    public void SapCollectorHoldsMoreFillsFromRootAndExtractsWholeLevel()
    {
        var (root, collector) = SapWorld();
        // After an hour the collector holds 49 while its own m_maxLevel stays 10, and the hover
        // shows a cap of 50.
        ZNet.instance.m_netTime += 3600;
        collector.UpdateTick();
        Assert.Equal(49, collector.GetLevel());
        Assert.Equal(1f, root.GetLevel(), 3);
        Assert.Equal(" ( 49 / 50 )", collector.GetHoverText());
        Assert.Equal(10, collector.m_maxLevel);
        // Extracting drops all 49 at once, split by the 30 stack cap into 30 and 19.
        collector.RPC_Extract(0);
        var stacks = UnityEngine.Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None)
            .Where(d => d.name == "Sap(Clone)").Select(d => d.m_itemData.m_stack).OrderBy(s => s);
        Assert.Equal(new[] { 19, 30 }, stacks);
        Assert.Equal(0, collector.GetLevel());
    }

    [Fact]
    public void SapCollectorWaitsForRootAndTakesOneFromRootItDoesNotOwn()
    {
        var (root, collector) = SapWorld();
        root.m_regenPerSec = 0f;
        // A non-regenerating root at 0.5 gives nothing, neither a whole unit nor a partial
        // product.
        Zdo(root).Set(ZDOVars.s_level, 0.5f);
        ZNet.instance.m_netTime += 3600;
        collector.UpdateTick();
        Assert.Equal(0, collector.GetLevel());
        Assert.Equal(0f, Zdo(collector).GetFloat(ZDOVars.s_product));
        Zdo(root).Set(ZDOVars.s_level, 30f);
        // A root at 30 owned by peer 99 gives exactly one unit per tick: collector 1, root 29.
        Zdo(root).SetOwner(99);
        ZNet.instance.m_netTime += 3600;
        collector.UpdateTick();
        Assert.Equal(1, collector.GetLevel());
        Assert.Equal(29f, root.GetLevel());
    }
}
