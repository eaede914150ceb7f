/*
 * These tests drive the AutoStorage feature through reflection on its private static members and
 * through simulated player input. The constructor builds a small world: item prefabs in an
 * ObjectDB and a Hammer piece table holding one repair piece. It then runs only the feature's
 * RegisterPrefabs handler, reads the two link tools it produced, and equips a hammer on local
 * player 7. Helpers create pieces and chests owned by that player, click with a tool by updating
 * the player around a button press, and decode stored links from a ZDO byte array. Each test links
 * pieces to chests, runs the game's update methods with shifted clocks, and checks chest contents,
 * HUD messages and drawn lines.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using Jotunn.Configs;
using Jotunn.Managers;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace ValheimUtilsByAi.Tests;

public class AutoStorageTests : IDisposable
{
    /// <summary>
    /// The feature type is looked up by its full name in the plugin assembly, and every field,
    /// method and config entry these tests touch is read from it with S.
    /// </summary>
    private static readonly Type F = typeof(Plugin).Assembly.GetType("ValheimUtilsByAi.Features.AutoStorage")!;
    /// <summary>
    /// These flags cover the feature's private static members and the static event field of
    /// PrefabManager.
    /// </summary>
    private static readonly BindingFlags S = BindingFlags.NonPublic | BindingFlags.Static;
    private readonly GameObject _prefabs;
    private readonly ObjectDB _db;
    private readonly PieceTable _table;
    private readonly Player _player;
    private readonly Piece _in, _out;

    public AutoStorageTests()
    {
        World.Reset();
        _prefabs = new GameObject("prefabs");
        // Objects parented under this inactive root are inactive in the hierarchy, so they serve
        // as prefabs rather than live scene objects.
        _prefabs.SetActive(false);
        new GameObject("znet").AddComponent<ZNet>();
        var scene = new GameObject("scene").AddComponent<ZNetScene>();
        _db = new GameObject("db").AddComponent<ObjectDB>();
        new GameObject("game").AddComponent<Game>();
        new GameObject("hud").AddComponent<MessageHud>();
        foreach (var n in new[] { "Wood", "SurtlingCore", "CopperOre", "Copper", "RawMeat", "CookedMeat", "Coal", "MeadBase", "Mead", "Honey", "Sap", "Hammer" })
            _db.m_items.Add(Prefab(n, typeof(ItemDrop), typeof(Rigidbody), typeof(SphereCollider)));
        foreach (var item in _db.m_items.Select(i => i.GetComponent<ItemDrop>()))
        {
            item.gameObject.layer = LayerMask.NameToLayer("item");
            item.m_itemData.m_dropPrefab = item.gameObject;
            // The item names take the form "$item_copperore", which Count rebuilds the same way.
            // The stack size of 50 is what lets the smelter test fill a chest with 1 + 49 copper.
            item.m_itemData.m_shared = new() { m_name = "$item_" + item.name.ToLower(), m_maxStackSize = 50, m_icons = new[] { new Sprite() } };
        }
        _table = Prefab(PieceTables.Hammer).AddComponent<PieceTable>();
        var repair = Prefab("piece_repair", typeof(Piece));
        repair.GetComponent<Piece>().m_repairPiece = true;
        _table.m_pieces.Add(repair);
        scene.m_prefabs.Add(repair);
        // The hammer is made a single-stack tool whose build pieces are _table, so selecting tools
        // goes through this table.
        var hammer = I("Hammer").m_itemData.m_shared;
        hammer.m_buildPieces = _table;
        hammer.m_itemType = ItemDrop.ItemData.ItemType.Tool;
        hammer.m_maxStackSize = 1;
        // Only this feature's handler runs here, so other features' one-time handlers are kept for their own tests.
        var ev = typeof(PrefabManager).GetField(nameof(PrefabManager.OnVanillaPrefabsAvailable), S)!;
        // The existing subscribers are saved, the feature's handler is set as the only subscriber,
        // and the event is fired. Because mine was never part of others, removing it from others
        // restores the field to exactly what it was, or to null if it was null, even when the
        // invoke throws.
        var others = (Action?)ev.GetValue(null);
        var mine = (Action)Delegate.CreateDelegate(typeof(Action), F.GetMethod("RegisterPrefabs", S)!);
        ev.SetValue(null, mine);
        try { PrefabManager.InvokeOnVanillaPrefabsAvailable(); }
        finally { ev.SetValue(null, Delegate.Remove(others, mine)); }
        // The two link tools are taken from the feature's private static fields once its handler
        // has run.
        _in = (Piece)F.GetField("_inputTool", S)!.GetValue(null)!;
        _out = (Piece)F.GetField("_outputTool", S)!.GetValue(null)!;
        var go = new GameObject("player");
        go.AddComponent<ZNetView>();
        _player = go.AddComponent<Player>();
        // ID 7 matches SetCreator(7) in Make, so every piece and chest the helpers build counts as
        // this player's. The locked-chest test uses 8 to stand for someone else.
        _player.m_playerID = 7;
        _player.SetLocalPlayer();
        var tool = Stack("Hammer", 1);
        _player.GetInventory().AddItem(tool);
        _player.EquipItem(tool);
    }

    /// <summary>
    /// Only the prefab root and its children are destroyed here.
    /// </summary>
    public void Dispose() => Object.Destroy(_prefabs);

    private GameObject Prefab(string name, params Type[] parts)
    {
        var go = new GameObject(name);
        go.transform.SetParent(_prefabs.transform, false);
        // Prepend puts ZNetView first, so it is added before any of the listed components.
        foreach (var t in parts.Prepend(typeof(ZNetView))) go.AddComponent(t);
        return go;
    }

    private ItemDrop I(string n) => _db.GetItemPrefab(n).GetComponent<ItemDrop>();

    private ItemDrop.ItemData Stack(string name, int n)
    {
        // The prefab's item data is cloned, so setting the stack size never changes the prefab.
        var item = I(name).m_itemData.Clone();
        item.m_stack = n;
        return item;
    }

    private static T Make<T>(float x) where T : Component
    {
        var go = new GameObject(typeof(T).Name);
        go.transform.position = new Vector3(x, 0, 0);
        go.AddComponent<ZNetView>();
        go.AddComponent<Piece>().SetCreator(7);
        // For Make<Piece> this returns the Piece added just above; for any other T it adds a new
        // component.
        return go.GetComponent<T>() ?? go.AddComponent<T>();
    }

    private Container Chest(float x, params (string, int)[] items)
    {
        var chest = Make<Container>(x);
        foreach (var (n, c) in items) chest.GetInventory().AddItem(Stack(n, c));
        return chest;
    }

    private static ConfigEntry<T> Cfg<T>(string f) => (ConfigEntry<T>)F.GetField(f, S)!.GetValue(null)!;
    private static ZDO Zdo(Component c) => c.GetComponent<ZNetView>().GetZDO();
    /// <summary>
    /// For example, "CopperOre" becomes "$item_copperore", which is the shared name set in the
    /// constructor.
    /// </summary>
    private static int Count(Container c, string n) => c.GetInventory().CountItems("$item_" + n.ToLower());
    private static string? Last() => MessageHud.instance.GetLastMessage();

    /// <summary>
    /// The first Update runs with the tool selected and nothing hovered. The hovered piece is then
    /// set and the button marked down for the second Update. ZInput.Clear keeps the press from
    /// leaking into later updates.
    /// </summary>
    private void Click(Piece? tool, Component target, string button = "Attack")
    {
        _player.SetSelectedPiece(tool!);
        _player.Update();
        _player.m_hoveringPiece = target.GetComponent<Piece>();
        ZInput.s_buttonsDown.Add(button);
        _player.Update();
        ZInput.Clear();
    }

    /// <summary>
    /// Clicking an already linked pair again unlinks it, so this helper asserts the "Linked"
    /// message to be sure it made a link.
    /// </summary>
    private void Link(Piece tool, Component piece, Container chest)
    {
        Click(tool, piece);
        Click(tool, chest);
        Assert.StartsWith("Linked", Last());
    }

    /// <summary>
    /// The value is stored under the stable hash of "mh_AutoStorage" plus the key, for example
    /// "mh_AutoStorageInputs". It holds an int count followed by that many chest positions, and a
    /// missing array reads as no links.
    /// </summary>
    private static List<Vector3> Links(Component piece, string key)
    {
        var raw = Zdo(piece).GetByteArray(("mh_AutoStorage" + key).GetStableHashCode());
        if (raw == null) return new();
        var pkg = new ZPackage(raw);
        return Enumerable.Range(0, pkg.ReadInt()).Select(_ => pkg.ReadVector3()).ToList();
    }

    /// <summary>
    /// Disabled renderers are left out, so hidden lines do not count.
    /// </summary>
    private static List<LineRenderer> Lines() =>
        Object.FindObjectsByType<LineRenderer>(FindObjectsSortMode.None).Where(l => l.enabled).ToList();

    private Smelter Smelter(float x)
    {
        var s = Make<Smelter>(x);
        s.m_fuelItem = I("Coal");
        s.m_conversion.Add(new() { m_from = I("CopperOre"), m_to = I("Copper") });
        return s;
    }

    [Fact]
    public void LinkToolsAreRegisteredInTheHammersMiscTabWithoutGhostOrAchievement()
    {
        // Both tools sit in the hammer table in the Misc tab with no cost and a copper ore icon.
        // They are still left out of GetAllBuildPieces and get no placement ghost, while the
        // repair piece does get one.
        Assert.Contains(_in.gameObject, _table.m_pieces);
        Assert.Contains(_out.gameObject, _table.m_pieces);
        Assert.Equal("AutoStorageLinkInput", _in.name);
        Assert.Equal(Piece.PieceCategory.Misc, _out.m_category);
        Assert.False(_in.m_repairPiece);
        Assert.Empty(_in.m_resources);
        Assert.Same(I("CopperOre").m_itemData.m_shared.m_icons[0], _in.m_icon);
        Assert.Equal("AutoStorage Link output", Localization.instance.Localize(_out.m_name));
        Assert.StartsWith("Click a processing piece", Localization.instance.Localize(_in.m_description));
        var all = _db.GetAllBuildPieces();
        Assert.Contains(all, p => p.name == "piece_repair");
        Assert.DoesNotContain(_in, all);
        Assert.DoesNotContain(_out, all);
        _player.SetSelectedPiece(_in);
        Assert.Null(_player.m_placementGhost);
        _player.SetSelectedPiece(_table.m_pieces[0].GetComponent<Piece>());
        Assert.NotNull(_player.m_placementGhost);
    }

    [Fact]
    public void ClickingAPieceThenAChestLinksAndUnlinksItAndDrawsTheLinks()
    {
        var smelter = Smelter(0);
        var chest = Chest(3);
        _player.SetSelectedPiece(_table.m_pieces[0].GetComponent<Piece>());
        _player.Update();
        // The gamepad place button selects the piece just as Attack does.
        Click(_in, smelter, "JoyPlace");
        Assert.Equal("Selected, now click its input chest", Last());
        _player.Update();
        // While a piece waits for its chest, a single yellow line is shown.
        var yellow = Assert.Single(Lines());
        Assert.Equal(Color.yellow, yellow.startColor);
        Click(_in, chest);
        Assert.Equal("Linked input chest", Last());
        Assert.Equal(new[] { chest.transform.position }, Links(smelter, "Inputs"));
        Assert.Empty(Links(smelter, "Outputs"));
        // The clock is moved on before each later Update, after which the drawn lines reflect the
        // new links.
        Time.time += 1;
        _player.Update();
        var blue = Assert.Single(Lines());
        // Input links are drawn in this blue and output links in green, each running between
        // points half a metre above the piece and the chest.
        Assert.Equal(new Color(0.25f, 0.55f, 1f), blue.startColor);
        Assert.Equal(smelter.transform.position + Vector3.up * 0.5f, blue.GetPosition(0));
        Assert.Equal(chest.transform.position + Vector3.up * 0.5f, blue.GetPosition(1));
        Link(_out, smelter, chest);
        Time.time += 1;
        _player.Update();
        Assert.Equal(Color.green, Assert.Single(Lines()).startColor);
        // Clicking the same piece and chest again removes only the output link, and the input link
        // is kept.
        Click(_out, smelter);
        Click(_out, chest);
        Assert.Equal("Unlinked output chest", Last());
        Assert.Empty(Links(smelter, "Outputs"));
        Assert.Single(Links(smelter, "Inputs"));
        // Selecting an ordinary build piece hides every link line.
        _player.SetSelectedPiece(_table.m_pieces[0].GetComponent<Piece>());
        _player.Update();
        Assert.Empty(Lines());
        var on = Cfg<bool>("_enabled");
        on.Value = false;
        // The finally block puts the switch back, so later tests run with the feature on.
        try { Click(_in, smelter); }
        finally { on.Value = true; }
        Assert.Equal("AutoStorage is disabled in the config", Last());
    }

    [Fact]
    public void ClicksAreRefusedForFarChestsLockedChestsAndWrongPieces()
    {
        var smelter = Smelter(0);
        Click(_in, smelter);
        // The chest is 101 m from the smelter at the origin, just past the 100 m limit.
        Click(_in, Chest(101));
        Assert.Equal("Too far, max 100 m", Last());
        var locked = Chest(2);
        locked.m_privacy = Container.PrivacySetting.Private;
        // The private chest's creator is 8 rather than the local player's 7, so the click gets the
        // game's cannot-open message.
        Zdo(locked).Set(ZDOVars.s_creator, 8L);
        Click(_in, smelter);
        Click(_in, locked);
        Assert.Equal("$msg_cantopen", Last());
        Click(_in, Make<Beehive>(5));
        Assert.Equal("This piece takes no input", Last());
        Click(_in, Make<Piece>(6));
        Assert.Equal("Not a processing piece or chest", Last());
        Assert.Empty(Links(smelter, "Inputs"));
        // The selection outlives refused clicks; a piece nobody owns is claimed before its links are edited.
        Zdo(smelter).SetOwner(0);
        // The smelter selected before the locked-chest click is still selected, so this chest gets
        // linked to it.
        Click(_in, Chest(4));
        Assert.Equal(ZDOMan.GetSessionID(), Zdo(smelter).GetOwner());
        Assert.Single(Links(smelter, "Inputs"));
    }

    [Fact]
    public void AChestClickedWithNothingSelectedIsUnlinkedFromEveryPiece()
    {
        var chest = Chest(0);
        var a = Smelter(2);
        var b = Smelter(-2);
        Link(_in, a, chest);
        Link(_in, b, chest);
        Link(_out, a, chest);
        // With no piece selected, clicking a chest removes it from the inputs of both smelters,
        // while a's output link stays. A second click then finds nothing to remove.
        Click(_in, chest);
        Assert.Equal("Unlinked 2 piece(s) from this input chest", Last());
        Assert.Empty(Links(a, "Inputs"));
        Assert.Empty(Links(b, "Inputs"));
        Assert.Single(Links(a, "Outputs"));
        Click(_in, chest);
        Assert.Equal("No piece uses this chest as input", Last());
    }

    [Fact]
    public void SmelterTakesFuelAndOreFromInputsAndStoresItsProduct()
    {
        var smelter = Smelter(0);
        var input = Chest(2, ("Coal", 5), ("CopperOre", 3));
        var output = Chest(-2);
        Link(_in, smelter, input);
        Link(_out, smelter, output);
        // The first update takes one coal and one ore. The second stores the copper and takes one
        // more of each, so coal goes from 5 to 3 and ore from 3 to 1.
        smelter.UpdateSmelter();
        Assert.Equal(1, smelter.GetFuel());
        Assert.Equal(1, smelter.GetQueueSize());
        smelter.UpdateSmelter();
        Assert.Equal(1, Count(output, "Copper"));
        Assert.Equal(1, Count(input, "CopperOre"));
        Assert.Equal(3, Count(input, "Coal"));
        // With no room in any output chest the product is spawned as usual.
        for (int i = 0; i < 5; i++) output.GetInventory().AddItem(Stack("Hammer", 1));
        output.GetInventory().AddItem(Stack("Copper", 49));
        smelter.UpdateSmelter();
        Assert.Equal(50, Count(output, "Copper"));
        Assert.Single(Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None), d => d.name == "Copper(Clone)");
    }

    [Fact]
    public void InputsSkipFarChestsLikedReservesAndOtherItemsAndStopWhenOff()
    {
        var smelter = Smelter(0);
        var input = Chest(2, ("Coal", 1), ("CopperOre", 1), ("Wood", 4));
        // Every item carrying this custom-data key is held back, so nothing is taken. Wood is not
        // an input for the smelter anyway.
        foreach (var item in input.GetInventory().GetAllItems()) item.m_customData["obdeza.ValheimUtilsByAi.Liked"] = "chest";
        Link(_in, smelter, input);
        smelter.UpdateSmelter();
        Assert.Equal(0, smelter.GetFuel());
        Assert.Equal(0, smelter.GetQueueSize());
        input.GetInventory().AddItem(Stack("CopperOre", 1));
        var (max, on) = (Cfg<float>("_maxLinkDistance"), Cfg<bool>("_enabled"));
        var was = max.Value;
        // With a limit of 1 m the chest 2 m away is skipped. With the feature off nothing is taken
        // either, so the queue stays empty until the normal update below takes the one unmarked
        // ore.
        max.Value = 1;
        try { smelter.UpdateSmelter(); max.Value = was; on.Value = false; smelter.UpdateSmelter(); }
        finally { max.Value = was; on.Value = true; }
        Assert.Equal(0, smelter.GetQueueSize());
        smelter.UpdateSmelter();
        Assert.Equal(1, smelter.GetQueueSize());
        Assert.Equal(1, Count(input, "CopperOre"));
        Assert.Equal(4, Count(input, "Wood"));
    }

    [Fact]
    public void CookingStationTakesFuelAndRawFoodAndStoresDoneAndBurntItems()
    {
        var station = Make<CookingStation>(0);
        // The station has two slots, burns wood, and turns anything left too long into coal.
        station.m_slots = new[] { new GameObject("s0").transform, new GameObject("s1").transform };
        station.m_useFuel = true;
        station.m_fuelItem = I("Wood");
        station.m_overCookedItem = I("Coal");
        station.m_conversion.Add(new() { m_from = I("RawMeat"), m_to = I("CookedMeat"), m_cookTime = 20 });
        var input = Chest(2, ("Wood", 5), ("RawMeat", 1));
        var output = Chest(-2);
        Link(_in, station, input);
        Link(_out, station, output);
        station.UpdateCooking();
        // After two updates the raw meat has moved from the chest into slot 0, whose transform is
        // renamed after the item.
        station.UpdateCooking();
        Assert.Equal(0, Count(input, "RawMeat"));
        Assert.Equal("RawMeat", station.m_slots[0].name);
        // Slot 1 is forced to hold the burnt item, and the net clock is moved past the 20 s cook
        // time. The next update then stores both the cooked meat and the coal and clears slot 0.
        Zdo(station).Set("slot1", "Coal");
        ZNet.instance.m_netTime += 25;
        station.UpdateCooking();
        Assert.Equal(1, Count(output, "CookedMeat"));
        Assert.Equal(1, Count(output, "Coal"));
        Assert.Equal("", Zdo(station).GetString("slot0"));
        Assert.Equal("slot0", station.m_slots[0].name);
        Assert.Equal(2, Count(input, "Wood"));
    }

    [Fact]
    public void FermenterIsFilledWhenEmptyAndEmptiedWhenDone()
    {
        var fermenter = Make<Fermenter>(0);
        Make<Piece>(0).transform.position = new Vector3(0, 2, 0);
        fermenter.m_conversion.Add(new() { m_from = I("MeadBase"), m_to = I("Mead"), m_producedItems = 6 });
        var input = Chest(2, ("MeadBase", 2));
        var output = Chest(-2);
        Link(_in, fermenter, input);
        Link(_out, fermenter, output);
        // The first slow update loads the mead base, recorded as the stable hash of its name. The
        // second takes nothing more while the fermenter is busy.
        fermenter.SlowUpdate();
        Assert.Equal("MeadBase".GetStableHashCode(), Zdo(fermenter).GetInt(ZDOVars.s_content));
        fermenter.SlowUpdate();
        Assert.Equal(1, Count(input, "MeadBase"));
        Assert.Equal(0, Count(output, "Mead"));
        // Once fermentation is done, all six meads go to the output chest and the content is
        // cleared. The following update refills it with the last mead base.
        ZNet.instance.m_netTime += fermenter.m_fermentationDuration + 1;
        fermenter.SlowUpdate();
        Assert.Equal(6, Count(output, "Mead"));
        Assert.Equal(0, Zdo(fermenter).GetInt(ZDOVars.s_content));
        fermenter.SlowUpdate();
        Assert.Equal(0, Count(input, "MeadBase"));
    }

    [Fact]
    public void HoneyAndSapGoToTheOutputChest()
    {
        var hive = Make<Beehive>(0);
        hive.m_honeyItem = I("Honey");
        var sap = Make<SapCollector>(1);
        sap.m_spawnItem = I("Sap");
        sap.m_secPerUnit = hive.m_secPerUnit;
        sap.m_root = new GameObject("root", typeof(ZNetView), typeof(ResourceRoot)).GetComponent<ResourceRoot>();
        var output = Chest(-2);
        Link(_out, hive, output);
        Link(_out, sap, output);
        hive.UpdateBees();
        sap.UpdateTick();
        // Moving the net clock forward by two production periods gives two honey and two sap. Both
        // go straight to the chest and leave the levels at zero.
        ZNet.instance.m_netTime += 2 * hive.m_secPerUnit;
        hive.UpdateBees();
        Assert.Equal(2, Count(output, "Honey"));
        Assert.Equal(0, hive.GetHoneyLevel());
        sap.UpdateTick();
        Assert.Equal(2, Count(output, "Sap"));
        Assert.Equal(0, sap.GetLevel());
    }

    [Fact]
    public void DroppedProductsNearAPieceAreCollectedEveryMinute()
    {
        var hive = Make<Beehive>(0);
        hive.m_honeyItem = I("Honey");
        var output = Chest(-2);
        Link(_out, hive, output);
        // Each drop is a stack of 3 placed 1 m in front of the given x.
        ItemDrop Drop(string n, float x) => ItemDrop.DropItem(Stack(n, 3), 3, new Vector3(x, 0, 1), Quaternion.identity);
        var near = Drop("Honey", 0);
        var far = Drop("Honey", 8);
        var other = Drop("Wood", 0);
        // The honey next to the hive is picked up. Honey 8 m away and the wood, which the hive
        // does not produce, are left on the ground.
        Time.time = 1000;
        hive.UpdateBees();
        Assert.Equal(3, Count(output, "Honey"));
        Assert.True(near == null);
        Assert.False(far == null || other == null);
        var later = Drop("Honey", 1);
        // At 59 s after the last sweep the new drop stays, and at 60 s it is collected, bringing
        // the chest to 6.
        Time.time = 1059;
        hive.UpdateBees();
        Assert.False(later == null);
        Time.time = 1060;
        hive.UpdateBees();
        Assert.Equal(6, Count(output, "Honey"));
        Assert.True(later == null);
    }

    [Fact]
    public void ADropOfALowerWorldLevelIsCollectedOnce()
    {
        var smelter = Smelter(0);
        var output = Chest(-2);
        Link(_out, smelter, output);
        var drop = ItemDrop.DropItem(Stack("Copper", 6), 6, new Vector3(0, 0, 1), Quaternion.identity);
        Game.m_worldLevel = 1;
        try
        {
            // Three sweeps a minute apart yield 6 copper, not 12 or 18, so the drop made at a
            // different world level is taken only once.
            for (int i = 0; i < 3; i++) { Time.time += 60; smelter.UpdateSmelter(); }
        }
        finally { Game.m_worldLevel = 0; }
        Assert.Equal(6, Count(output, "Copper"));
        Assert.True(drop == null);
    }

    [Fact]
    public void ChestsOfOtherPeersAreAskedForAndHandedOverWhenFree()
    {
        var smelter = Smelter(0);
        var input = Chest(2, ("CopperOre", 2));
        Link(_in, smelter, input);
        var view = input.GetComponent<ZNetView>();
        // Peer 2 owns the chest, so nothing is taken and an ownership request is scheduled 5 s
        // later, at 505. A second update at 503 leaves that time as it was.
        Zdo(input).SetOwner(2);
        Time.time = 500;
        smelter.UpdateSmelter();
        Assert.Equal(0, smelter.GetQueueSize());
        var next = (Dictionary<Container, float>)F.GetField("NextRequest", S)!.GetValue(null)!;
        Assert.Equal(505, next[input]);
        Time.time = 503;
        smelter.UpdateSmelter();
        Assert.Equal(505, next[input]);
        // Peer 2, the owner, gets the request from this peer; a chest in use stays with it.
        var uid = ZDOMan.instance.m_sessionID;
        ZDOMan.instance.m_sessionID = 2;
        try
        {
            Zdo(input).Set(ZDOVars.s_inUse, 1);
            // While the chest is marked in use, the owner keeps it. Once it is free, the request
            // hands ownership to this peer, and the next update takes the ore.
            view.InvokeRPC(2, "mh_AutoStorage_RequestOwn");
            Assert.Equal(2, Zdo(input).GetOwner());
            Zdo(input).Set(ZDOVars.s_inUse, 0);
            view.InvokeRPC(2, "mh_AutoStorage_RequestOwn");
        }
        finally { ZDOMan.instance.m_sessionID = uid; }
        Assert.Equal(uid, Zdo(input).GetOwner());
        smelter.UpdateSmelter();
        Assert.Equal(1, smelter.GetQueueSize());
    }

    [Fact]
    public void ADestroyedChestIsUnlinkedAndAnOpenedChestIsReloaded()
    {
        var smelter = Smelter(0);
        var chest = Chest(2, ("Wood", 1));
        var other = Chest(-2);
        Link(_in, smelter, chest);
        Link(_out, smelter, chest);
        Link(_in, smelter, other);
        // The chest's stored items are replaced with another chest's serialized inventory.
        // SetInUse then shows 7 coal and no wood, because the contents are reloaded.
        Zdo(chest).Set("items", Zdo(Chest(4, ("Coal", 7))).GetString("items"));
        chest.SetInUse(true);
        Assert.Equal(7, Count(chest, "Coal"));
        Assert.Equal(0, Count(chest, "Wood"));
        // Destroying the chest removes both of its links from the smelter, and the link to the
        // other chest is kept.
        chest.OnDestroyed();
        Assert.Equal(new[] { other.transform.position }, Links(smelter, "Inputs"));
        Assert.Empty(Links(smelter, "Outputs"));
    }

    [Fact]
    public void OldHammersAreRefundedOnSpawn()
    {
        // This item has no build table. The two copies are taken on spawn and refunded as 3 wood
        // and 1 surtling core each, giving 6 and 2.
        var old = I("AutoStorageHammer").m_itemData.Clone();
        Assert.Null(old.m_shared.m_buildPieces);
        _player.GetInventory().AddItem(old);
        _player.GetInventory().AddItem(old.Clone());
        _player.OnSpawned();
        _player.Update();
        var inv = _player.GetInventory();
        Assert.False(inv.ContainsItem(old));
        Assert.Equal(6, inv.CountItems("$item_wood"));
        Assert.Equal(2, inv.CountItems("$item_surtlingcore"));
        Assert.Equal("AutoStorage Hammer refunded, use AutoStorage Link input/output (Hammer > Misc)", Last());
        Assert.Equal("AutoStorage Hammer", Localization.instance.Localize("$item_autostoragehammer"));
    }
}
