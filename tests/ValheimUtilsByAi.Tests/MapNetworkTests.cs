/*
 * Drives the game classes the plug-in patches to test its map and network features. Each test
 * starts from World.Reset; features' private static fields are reached by reflection, config
 * entries are swapped by With and restored, and AutoMapSync's pending map is read and cleared
 * directly. FromPeer hands a payload straight to the sync RPC's server handler as peer 2, and
 * SharedPins sends an empty request the same way and decodes the map left pending. Time.time is
 * set by hand to step through interval rules.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using Jotunn.Managers;
using Steamworks;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using Xunit;
using Object = UnityEngine.Object;
using PT = Minimap.PinType;
using MM = Minimap.MapMode;
using static Steamworks.ESteamNetworkingConfigValue;

namespace ValheimUtilsByAi.Tests;

public class MapNetworkTests
{
    /// <summary>
    /// Static, so it outlives a test; the mod-list test zeroes it first.
    /// </summary>
    private static int _settingsOpened;

    public MapNetworkTests() => World.Reset();

    /// <summary>
    /// A mistyped feature name gives null here and only fails later, as a NullReferenceException in
    /// the caller.
    /// </summary>
    private static Type F(string f) => typeof(Plugin).Assembly.GetType("ValheimUtilsByAi.Features." + f)!;

    private static FieldInfo Field(string f, string n) => F(f).GetField(n, BindingFlags.NonPublic | BindingFlags.Static)!;

    private static ConfigEntry<T> Cfg<T>(string f, string n) => (ConfigEntry<T>)Field(f, n).GetValue(null)!;

    /// <summary>
    /// The old value is read before the new one is set and written back in finally, so a failing
    /// assertion inside a does not leak the change into later tests.
    /// </summary>
    private static void With<T>(string f, string n, T v, Action a)
    {
        var (e, old) = (Cfg<T>(f, n), Cfg<T>(f, n).Value);
        e.Value = v;
        try { a(); } finally { e.Value = old; }
    }

    private static T Add<T>(string name = "go") where T : Component => new GameObject(name).AddComponent<T>();

    private static GameObject Prefab(string name, params Type[] types)
    {
        var go = new GameObject(name);
        // Inactive first, so Unity runs the added components' Awake only on activation, as the
        // vehicle test does for its scene.
        go.SetActive(false);
        foreach (var t in types) go.AddComponent(t);
        return go;
    }

    private static string Log(Action a)
    {
        var (old, w) = (System.Console.Out, new StringWriter());
        System.Console.SetOut(w);
        try { a(); } finally { System.Console.SetOut(old); }
        return w.ToString();
    }

    // Host (uid 1, player 100) with one connected peer (uid 2, player 200).
    private static Minimap MapWorld(out Player player)
    {
        Add<Game>(); Add<MessageHud>(); Add<ZoneSystem>();
        var net = Add<ZNet>();
        // Peer uid 2 is tied to player id 200 only through this character ZDO.
        var c = ZDOMan.instance.CreateNewZDO(Vector3.zero, 0);
        c.Set(ZDOVars.s_playerID, 200L);
        net.m_peers.Add(new ZNetPeer(2) { m_characterID = c.m_uid });
        player = Add<Player>();
        player.m_playerID = 100; player.SetLocalPlayer();
        return Add<Minimap>();
    }

    private static void FromPeer(byte[] data)
    {
        var p = new ZPackage();
        p.Write(data);
        // The handler gets a new package over the finished buffer, read from the start; draining
        // its enumerator runs it fully before the caller asserts.
        var e = NetworkManager.Instance.RPCs["ValheimUtilsByAi.AutoMapSync"].OnServerReceive(2, new ZPackage(p.GetArray()));
        while (e.MoveNext()) { }
    }

    /// <summary>
    /// Writes an upload field by field; pixels and count go in as given, not derived from explored
    /// and pins, so the malformed cases can make the header disagree with the body.
    /// </summary>
    private static byte[] Raw(int version, int pixels, byte[] explored, int count, params (long o, string n, float x)[] pins)
    {
        var p = new ZPackage();
        p.Write(version);
        p.Write(pixels);
        foreach (var b in explored) p.Write(b);
        p.Write(count);
        foreach (var (o, n, x) in pins)
        {
            p.Write(o); p.Write(n); p.Write(new Vector3(x, 0, 0)); p.Write(3); p.Write(false); p.Write("");
        }
        return p.GetArray();
    }

    /// <summary>
    /// Well-formed: version 3, counts matching the content, compressed.
    /// </summary>
    private static byte[] Up(byte[] ex, params (long, string, float)[] pins) => Utils.Compress(Raw(3, ex.Length, ex, pins.Length, pins));

    private static void ClearPending() => Field("AutoMapSync", "_pendingSharedMap").SetValue(null, null);

    private static byte[]? Pending() => (byte[]?)Field("AutoMapSync", "_pendingSharedMap").GetValue(null);

    // What the server sends peer 2 when it asks for the shared map: "owner:name" per pin, null for no map.
    private static string[]? SharedPins()
    {
        ClearPending();
        FromPeer(Array.Empty<byte>());
        if (Pending() is not byte[] d) return null;
        var p = new ZPackage(Utils.Decompress(d));
        p.ReadInt(); p.ReadByteArray();
        // The count is read once; each Select step must read every field of its pin in order so
        // the next owner and name line up.
        return Enumerable.Range(0, p.ReadInt()).Select(_ =>
        {
            var s = $"{p.ReadLong()}:{p.ReadString()}";
            p.ReadVector3(); p.ReadInt(); p.ReadBool(); p.ReadString();
            return s;
        }).ToArray();
    }

    [Fact]
    public void AutoMapSync_ServerMergesMapsAndClientApplies()
    {
        var map = MapWorld(out _);
        map.AddPin(new Vector3(10, 0, 10), PT.Icon0, "home", true, false);
        // Hidden on the host so the end of the test can check that applying a merged map keeps
        // this filter.
        map.ToggleIconFilter(PT.Icon3);
        // With the peer present the first Update uploads, so the shared map holds only the host's
        // pin, owner 100.
        Time.time = 1000; map.Update();
        Assert.Equal(new[] { "100:home" }, SharedPins());
        var ex = new byte[65536]; ex[7] = 1;
        FromPeer(Up(ex, (200, "cave", -7000f)));
        // The next host Update applies the merge: the peer's cell 7 and its pin appear.
        map.Update();
        Assert.True(map.m_explored[7]);
        Assert.Contains(map.m_pins, p => p.m_name == "cave" && p.m_ownerID == 200);
        Assert.False(map.m_visibleIconTypes[(int)PT.Icon3]);
    }

    [Fact]
    public void AutoMapSync_UploadsOnJoinThenEvery300sIfChanged()
    {
        var map = MapWorld(out var player);
        var peer = ZNet.instance.m_peers[0];
        ZNet.instance.m_peers.Clear();
        Time.time = 1000; map.Update();
        Assert.Null(SharedPins()); // alone
        // Re-adding the peer counts as a join: the next Update uploads at once.
        ZNet.instance.m_peers.Add(peer);
        map.Update();
        Assert.NotNull(Pending()); // joined: uploaded, passed on
        // Moving far changes the explored map, but 1100 is only 100 s after the join upload; at
        // 1300, 300 s after, it goes out. At 1600 nothing changed, so none.
        player.transform.position = new Vector3(3000, 0, 0);
        Time.time = 1100; map.Update();
        Assert.Null(Pending());
        Time.time = 1300; map.Update();
        Assert.NotNull(Pending());
        Time.time = 1600; map.Update();
        Assert.Null(Pending()); // nothing new
        // A pin still being named holds back the upload due at 1900; the first Update after naming
        // ends sends it without another wait.
        map.m_namePin = map.AddPin(new Vector3(50, 0, 50), PT.Icon1, "", true, false);
        Time.time = 1900; map.Update();
        Assert.Null(Pending()); // pin being named
        map.m_namePin = null; map.Update();
        Assert.NotNull(Pending());
    }

    [Fact]
    public void AutoMapSync_PinOwnershipSenderBehindNewWorld()
    {
        var map = MapWorld(out _);
        map.AddPin(new Vector3(10, 0, 0), PT.Icon0, "home", true, false);
        Time.time = 1000; map.Update();
        var empty = new byte[65536];
        // Mixes the peer's own pin, one claiming the host's id 100 and a third player's; the
        // host's real 'home' wins and 'stale' is dropped.
        FromPeer(Up(empty, (200, "mine", -5000f), (100, "stale", 10f), (300, "third", 5000f)));
        Assert.Equal(new[] { "100:home", "200:mine", "300:third" }, SharedPins());
        // A later upload without 'mine' removes it; 'third', still sent, stays.
        FromPeer(Up(empty, (300, "third", 5000f)));
        Assert.Equal(new[] { "100:home", "300:third" }, SharedPins());
        // Matching pins with an empty explored layer still get a map queued, as the host has cells
        // the sender lacks; sending the host's own layer leaves nothing to queue.
        ClearPending();
        FromPeer(Up(empty, (100, "home", 10f), (300, "third", 5000f)));
        Assert.NotNull(Pending()); // lacks the host's explored area
        ClearPending();
        FromPeer(Up(map.m_explored.Select(e => e ? (byte)1 : (byte)0).ToArray(), (100, "home", 10f), (300, "third", 5000f)));
        Assert.Null(Pending());
        // A new ZNet counts as a new world, so the old shared map is not offered.
        Object.Destroy(ZNet.instance.gameObject);
        Add<ZNet>();
        Assert.Null(SharedPins()); // a new world starts empty
    }

    /// <summary>
    /// Rows: bytes that are no compressed package, unknown version 9, 0 pixels, 15 pixels with only
    /// 10 bytes, a pin count of 1 with no pin data, and 100 pixels instead of the 65536 that
    /// accepted uploads use.
    /// </summary>
    [Theory]
    [InlineData(-1, 0, 0, 0)]
    [InlineData(9, 65536, 65536, 0)]
    [InlineData(3, 0, 0, 0)]
    [InlineData(3, 15, 10, 0)]
    [InlineData(3, 65536, 65536, 1)]
    [InlineData(3, 100, 100, 0)]
    public void AutoMapSync_DropsMalformedUpload(int version, int pixels, int bytes, int pins)
    {
        var map = MapWorld(out _);
        // The second Update clears the pending map left by the first, so the Null check covers
        // only the rejection.
        Time.time = 1000; map.Update(); map.Update();
        var data = version < 0 ? new byte[] { 1, 2, 3 } : Utils.Compress(Raw(version, pixels, new byte[bytes], pins));
        Assert.Contains("AutoMapSync: dropped", Log(() => FromPeer(data)));
        Assert.Null(Pending());
    }

    /// <summary>
    /// A ZDO with the portal_wood prefab hash and a tag is enough for a portal to be pinned; no
    /// scene object is needed.
    /// </summary>
    private static ZDO PortalZdo(Vector3 pos, string tag)
    {
        var z = ZDOMan.instance.CreateNewZDO(pos, "portal_wood".GetStableHashCode());
        z.Set("tag", tag);
        return z;
    }

    /// <summary>
    /// RandEventSystem serves the boss-event check; the live portal is the one the player steps
    /// into, and the map starts Small so travel can be seen switching it to Large.
    /// </summary>
    private static Minimap PortalWorld(out Player player, out TeleportWorld portal)
    {
        var map = MapWorld(out player);
        Add<ZNetScene>().m_prefabs.Add(Prefab("portal_wood", typeof(ZNetView), typeof(TeleportWorld)));
        Add<RandEventSystem>();
        var go = new GameObject("portal_wood");
        go.AddComponent<ZNetView>();
        portal = go.AddComponent<TeleportWorld>();
        map.SetMapMode(MM.Small);
        return map;
    }

    [Fact]
    public void PortalMapTravel_StepInOpensMapAndClickTravels()
    {
        var map = PortalWorld(out var player, out var portal);
        portal.m_exitDistance = 2;
        PortalZdo(new Vector3(640, 0, 320), "north");
        // With the entered portal there are three portal ZDOs but only two pins: the one in use
        // gets none, and the untagged one shows as $piece_portal.
        PortalZdo(new Vector3(-900, 0, 0), "");
        portal.Teleport(player);
        Assert.Equal(MM.Large, map.m_mode);
        Assert.Equal("Click a portal on the map", MessageHud.instance.GetLastMessage());
        Assert.Equal(new[] { "$piece_portal", "north" }, map.m_pins.Select(p => p.m_name).OrderBy(n => n));
        // Pointer x, y are read as world x, z; 630, 330 is about 14 units from the north portal.
        ZInput.pointerPosition = new Vector3(630, 330, 0);
        map.OnMapLeftClick();
        // Arrival is x 640 and z 320 plus the exit distance 2, at y 1; the trip counts one portal
        // use, closes the map and clears the pins.
        Assert.Equal(new Vector3(640, 1, 322), player.transform.position);
        Assert.Equal(1f, Game.instance.m_playerProfile.m_playerStats[PlayerStatType.PortalsUsed]);
        Assert.Equal(MM.Small, map.m_mode);
        Assert.Empty(map.m_pins);
    }

    /// <summary>
    /// c: 0 NoPortals; 1 NoBossPortals during a boss event; 2 NoBossPortals with PlayerEvents set;
    /// 3 NoBossPortals alone, which allows travel; 4 an item that can't be teleported; 5 that item
    /// at a portal allowing all items. Refusals show a $ key and keep the map Small.
    /// </summary>
    [Theory]
    [InlineData(0, "$msg_blocked")]
    [InlineData(1, "$msg_blockedbyboss")]
    [InlineData(2, "$msg_blockedbyboss")]
    [InlineData(3, "Click a portal on the map")]
    [InlineData(4, "$msg_noteleport")]
    [InlineData(5, "Click a portal on the map")]
    public void PortalMapTravel_KeepsPortalRestrictions(int c, string msg)
    {
        var map = PortalWorld(out var player, out var portal);
        var zs = ZoneSystem.instance;
        if (c == 0) zs.SetGlobalKey("NoPortals");
        if (c is >= 1 and <= 3) zs.SetGlobalKey("NoBossPortals");
        if (c == 1) RandEventSystem.instance.m_activeEvent = new RandomEvent { m_bossEvent = true };
        if (c == 2) zs.SetGlobalKey(GlobalKeys.PlayerEvents, 1f);
        if (c >= 4) player.GetInventory().m_inventory.Add(new ItemDrop.ItemData { m_shared = { m_teleportable = false } });
        portal.m_allowAllItems = c == 5;
        portal.Teleport(player);
        Assert.Equal(msg, MessageHud.instance.GetLastMessage());
        Assert.Equal(msg[0] == '$' ? MM.Small : MM.Large, map.m_mode);
        map.SetMapMode(MM.Small);
    }

    [Fact]
    public void PortalMapTravel_ClickRechecksAndWalkingAwayEnds()
    {
        var map = PortalWorld(out var player, out var portal);
        PortalZdo(new Vector3(640, 0, 320), "north");
        portal.Teleport(player);
        // A click far from every pin is swallowed.
        ZInput.pointerPosition = new Vector3(-2000, -2000, 0);
        map.OnMapLeftClick();
        Assert.Equal(MM.Large, map.m_mode); // no pin near: swallowed
        // Restrictions are checked again on click: refused, the player stays at the origin and
        // travel ends.
        ZoneSystem.instance.SetGlobalKey("NoPortals");
        ZInput.pointerPosition = new Vector3(640, 320, 0);
        map.OnMapLeftClick();
        Assert.Equal("$msg_blocked", MessageHud.instance.GetLastMessage());
        Assert.Equal(Vector3.zero, player.transform.position);
        Assert.Equal(MM.Small, map.m_mode);
        ZoneSystem.instance.RemoveGlobalKey("NoPortals");
        // Walking 6 units away ends travel on the next Update, with a message, and removes the
        // pins.
        portal.Teleport(player);
        player.transform.position = new Vector3(6, 0, 0);
        map.Update();
        Assert.Equal(MM.Small, map.m_mode);
        Assert.Equal("Too far from the portal", MessageHud.instance.GetLastMessage());
        Assert.Empty(map.m_pins);
    }

    [Fact]
    public void PortalMapTravel_MapShowsPortalsServerSendsThem()
    {
        var map = PortalWorld(out _, out var tw);
        var portal = tw.GetComponent<ZNetView>();
        var far = PortalZdo(new Vector3(640, 0, 320), "north");
        // Outside travel the large map pins both portals, the local one included; closing it or
        // turning _showOnMap off removes them.
        map.SetMapMode(MM.Large);
        Assert.Equal(2, map.m_pins.Count);
        map.SetMapMode(MM.Small);
        Assert.Empty(map.m_pins);
        With("PortalMapTravel", "_showOnMap", false, () => map.SetMapMode(MM.Large));
        Assert.Empty(map.m_pins);
        // Only the server force-sends portal ZDOs; ids are sorted so send order doesn't matter.
        ZNet.instance.m_isServer = false;
        Game.instance.ConnectPortals();
        Assert.Empty(ZDOMan.instance.m_forceSent);
        ZNet.instance.m_isServer = true;
        Game.instance.ConnectPortals();
        Assert.Equal(new[] { portal.GetZDO().m_uid, far.m_uid }, ZDOMan.instance.m_forceSent.OrderBy(id => id.ID));
    }

    [Fact]
    public void PortalMapTravel_ScalesPortalCostInHammerTable()
    {
        var portal = Prefab("portal_wood", typeof(TeleportWorld), typeof(Piece));
        var wall = Prefab("wood_wall", typeof(Piece));
        // Amounts reads these same objects, so the checks show the portal's amounts changed in
        // place.
        var reqs = new[] { 10, 3, 1 }.Select(a => new Piece.Requirement { m_amount = a }).ToArray();
        portal.GetComponent<Piece>().m_resources = reqs;
        var wallReq = new Piece.Requirement { m_amount = 4 };
        wall.GetComponent<Piece>().m_resources = new[] { wallReq };
        var hammer = Prefab("Hammer", typeof(ItemDrop), typeof(PieceTable));
        var table = hammer.GetComponent<PieceTable>();
        table.m_pieces.AddRange(new[] { portal, wall });
        hammer.GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces = table;
        Add<ObjectDB>().m_items.Add(hammer);
        int[] Amounts() => reqs.Select(r => r.m_amount).ToArray();
        With("PortalMapTravel", "_costMultiplier", 1.5f, () =>
        {
            // OnVanillaPrefabsAvailable's once-only handler may be used up by another test raising it.
            F("PortalMapTravel").GetMethod("FindPortalPieces", BindingFlags.NonPublic | BindingFlags.Static)!.Invoke(null, null);
            // At 1.5 the values fit rounding up: 10 to 15, 4.5 to 5, 1.5 to 2; at 0.1 all become
            // 1. Off restores 10, 3, 1, and 1.5 is applied to those base amounts again, not to 15,
            // 5, 2; the wall keeps 4.
            Assert.Equal(new[] { 15, 5, 2 }, Amounts());
            With("PortalMapTravel", "_costMultiplier", 0.1f, () => Assert.Equal(new[] { 1, 1, 1 }, Amounts()));
            With("PortalMapTravel", "_enabled", false, () => Assert.Equal(new[] { 10, 3, 1 }, Amounts()));
            Assert.Equal(new[] { 15, 5, 2 }, Amounts());
        });
        Assert.Equal(4, wallReq.m_amount);
    }

    [Fact]
    public void VehiclesOnMap_PinsFollowCartsAndShips()
    {
        var map = MapWorld(out _);
        var icon = new Sprite();
        // Activated only after both prefabs are listed, so its Awake sees them.
        var scene = Prefab("scene", typeof(ZNetScene)).GetComponent<ZNetScene>();
        var ship = Prefab("Karve", typeof(Ship), typeof(Piece));
        ship.GetComponent<Piece>().m_icon = icon;
        scene.m_prefabs.AddRange(new[] { Prefab("Cart", typeof(Vagon)), ship });
        scene.gameObject.SetActive(true);
        var cart = ZDOMan.instance.CreateNewZDO(new Vector3(300, 0, 0), "Cart".GetStableHashCode());
        var boat = ZDOMan.instance.CreateNewZDO(new Vector3(-3000, 0, 900), "Karve".GetStableHashCode());
        void Frame() { ZDOMan.instance.Update(0.1f); map.Update(); }
        Frame();
        // The cart gets an Icon3 pin at its ZDO position, the ship a type None pin with its Piece
        // icon, and the ship's ZDO is force-sent.
        Assert.Equal(2, map.m_pins.Count);
        Assert.Equal(cart.GetPosition(), map.m_pins.Single(p => p.m_type == PT.Icon3).m_pos);
        Assert.Same(icon, map.m_pins.Single(p => p.m_type == PT.None).m_icon);
        Assert.Contains(boat.m_uid, ZDOMan.instance.m_forceSent);
        // Pins follow moved ZDOs on the next frame and vanish with destroyed ones; turning the
        // feature off clears them at once.
        cart.SetPosition(new Vector3(350, 0, 10));
        Frame();
        Assert.Equal(cart.GetPosition(), map.m_pins.Single(p => p.m_type == PT.Icon3).m_pos);
        ZDOMan.instance.DestroyZDO(boat);
        Frame();
        Assert.Single(map.m_pins);
        With("VehiclesOnMap", "_enabled", false, () => Assert.Empty(map.m_pins));
    }

    private static void OnButtonSettings() => _settingsOpened++;

    /// <summary>
    /// Start, Settings and Quit, each with a TMP label and chained by explicit navigation; Settings
    /// also runs OnButtonSettings. SetupGui then adds the mod-list button.
    /// </summary>
    private static FejdStartup Menu(out Button settings, out Button quit)
    {
        var fejd = Add<FejdStartup>("menu");
        fejd.m_mainMenu = new GameObject("main");
        fejd.m_menuList = new GameObject("list");
        fejd.m_menuList.transform.SetParent(fejd.m_mainMenu.transform);
        fejd.m_versionLabel = Add<TextMeshProUGUI>("version");
        fejd.m_versionLabel.text = "Version 0.0.0";
        Button B(string n)
        {
            var b = Add<Button>(n);
            b.transform.SetParent(fejd.m_menuList.transform);
            Add<TextMeshProUGUI>().transform.SetParent(b.transform);
            return b;
        }
        var start = B("Start"); settings = B("Settings"); quit = B("Quit");
        UnityEventTools.AddPersistentListener(settings.onClick, OnButtonSettings);
        settings.navigation = new Navigation { mode = Navigation.Mode.Explicit, selectOnUp = start, selectOnDown = quit };
        quit.navigation = new Navigation { mode = Navigation.Mode.Explicit, selectOnUp = settings };
        fejd.SetupGui();
        return fejd;
    }

    private static Transform Front => GUIManager.CustomGUIFront.transform;
    private const string Label = "Version 0.0.0\nValheimUtilsByAi 0.0.33 (2 mods)";

    [Fact]
    public void ModVersions_MenuShowsVersionAndListsMods()
    {
        _settingsOpened = 0;
        var fejd = Menu(out var settings, out var quit);
        Assert.Equal(Label, fejd.m_versionLabel.text);
        // Mods is inserted third, between Settings and Quit in both hierarchy and navigation.
        var mods = fejd.m_menuButtons[2];
        Assert.Equal("Mods", mods.GetComponentInChildren<TMP_Text>().text);
        Assert.Equal(2, mods.transform.GetSiblingIndex());
        Assert.Same(mods, settings.navigation.selectOnDown);
        Assert.Same(mods, quit.navigation.selectOnUp);
        // The count staying 0 shows the click doesn't run the Settings listener; the menu list
        // hides while the panel is open.
        mods.onClick.Invoke();
        Assert.Equal(0, _settingsOpened);
        Assert.False(fejd.m_menuList.activeSelf);
        var panel = Front.GetChild(0);
        Assert.Contains(panel.GetComponentsInChildren<Text>(), t => t.text.StartsWith("ValheimUtilsByAi  <color=#"));
        // Copy writes one line per entry, the game first, each with its version; Close removes the
        // panel and shows the list again.
        panel.Find("Copy").GetComponent<Button>().onClick.Invoke();
        Assert.Equal("Valheim 0.0.0\nPlantEasily 2.0.0\nValheimUtilsByAi 0.0.33", GUIUtility.systemCopyBuffer);
        panel.Find("Close").GetComponent<Button>().onClick.Invoke();
        Assert.Empty(Front);
        Assert.True(fejd.m_menuList.activeSelf);
    }

    [Fact]
    public void ModVersions_EscapeClosesAndOffRemoves()
    {
        var fejd = Menu(out var settings, out var quit);
        var mods = fejd.m_menuButtons[2];
        mods.onClick.Invoke();
        // A second click opens no second panel.
        mods.onClick.Invoke();
        Assert.Single(Front);
        // Escape in ZInput's key-down set closes the panel on the next menu Update.
        ZInput.s_keysDown.Add(KeyCode.Escape);
        fejd.Update();
        Assert.Empty(Front);
        Assert.True(fejd.m_menuList.activeSelf);
        ZInput.Clear();
        mods.onClick.Invoke();
        // Off with the panel open: panel closed, vanilla label back, Mods hidden and dropped from
        // m_menuButtons, Settings and Quit linked again, and its click does nothing.
        With("ModVersions", "_enabled", false, () =>
        {
            Assert.Empty(Front);
            Assert.Equal("Version 0.0.0", fejd.m_versionLabel.text);
            Assert.False(mods.gameObject.activeSelf);
            Assert.DoesNotContain(mods, fejd.m_menuButtons);
            Assert.Same(quit, settings.navigation.selectOnDown);
            Assert.Same(settings, quit.navigation.selectOnUp);
            mods.onClick.Invoke();
            Assert.Empty(Front);
        });
        Assert.Equal(Label, fejd.m_versionLabel.text);
        Assert.Same(mods, fejd.m_menuButtons[2]);
    }

    /// <summary>
    /// Global-scope minimum and maximum send rates, from the game-server or the client table.
    /// </summary>
    private static int[] Rates(bool gs) => new[] { k_ESteamNetworkingConfig_SendRateMin, k_ESteamNetworkingConfig_SendRateMax }
        .Select(k => (gs ? SteamGameServerNetworkingUtils.Values : SteamNetworkingUtils.Values)[(ESteamNetworkingConfigScope.k_ESteamNetworkingConfig_Global, k)]).ToArray();

    [Fact]
    public void NetworkBandwidth_SocketRegisterSetsRate()
    {
        // Both rates become 524288 (512 × 1024), and the queue size shrinks by 524288 / 15 − 10240
        // = 24712, from 100000 to 75288.
        SteamNetworkingUtils.Values.Clear();
        ZSteamSocket.RegisterGlobalCallbacks();
        Assert.Equal(new[] { 524288, 524288 }, Rates(false));
        Assert.Equal(100000 - (512 * 1024 / 15 - 10240), new ZSteamSocket { m_sendQueueSize = 100000 }.GetSendQueueSize());
    }

    /// <summary>
    /// Rows: on at 300 gives 307200 and 307200 / 15 − 10240 = 10240 off the queue; 150 gives 153600
    /// and 0; off gives 153600 whatever kb is; dedicated at 1024 gives 1048576 and 69905 − 10240 =
    /// 59665, written only to the game-server table.
    /// </summary>
    [Theory]
    [InlineData(true, 300, false, 307200, 10240)]
    [InlineData(true, 150, false, 153600, 0)]
    [InlineData(false, 1024, false, 153600, 0)]
    [InlineData(true, 1024, true, 1048576, 59665)]
    public void NetworkBandwidth_SettingChangeAppliesRate(bool on, int kb, bool dedicated, int rate, int extra)
    {
        Add<ZNet>().m_isDedicated = dedicated;
        SteamNetworkingUtils.Values.Clear();
        SteamGameServerNetworkingUtils.Values.Clear();
        With("NetworkBandwidth", "_enabled", on, () => With("NetworkBandwidth", "_rate", kb, () =>
        {
            Assert.Equal(new[] { rate, rate }, Rates(dedicated));
            Assert.Empty(dedicated ? SteamNetworkingUtils.Values : SteamGameServerNetworkingUtils.Values);
            Assert.Equal(1000 - extra, new ZSteamSocket { m_sendQueueSize = 1000 }.GetSendQueueSize());
        }));
    }
}
