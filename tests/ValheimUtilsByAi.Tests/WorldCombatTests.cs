/*
 * Drives the game classes the plug-in patches to test its door, shield, corpse-loot, lava-rock and
 * forsaken-power features. Each test starts from World.Reset and builds only the objects its rule
 * needs; a feature's config entry is fetched by reflection and put back in finally, since entries
 * are shared by all tests. Time.time is set by hand to step through delays.
 */
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using UnityEngine;
using UnityEngine.UI;
using Xunit;
using Type = ItemDrop.ItemData.ItemType;

namespace ValheimUtilsByAi.Tests;

public class WorldCombatTests
{
    public WorldCombatTests() => World.Reset();

    /// <summary>
    /// No null-forgiving: a mistyped name throws NullReferenceException inside this call.
    /// </summary>
    private static ConfigEntry<T> Cfg<T>(string feature, string field) =>
        (ConfigEntry<T>)typeof(Plugin).Assembly.GetType("ValheimUtilsByAi.Features." + feature)
            .GetField(field, BindingFlags.Static | BindingFlags.NonPublic).GetValue(null);

    /// <summary>
    /// Always id 7, the owner the own-ward case uses.
    /// </summary>
    private static Player Me(Vector3 pos)
    {
        var p = new GameObject("Player").AddComponent<Player>();
        p.m_playerID = 7;
        p.transform.position = pos;
        p.SetLocalPlayer();
        return p;
    }

    /// <summary>
    /// Spawned clones are found by Unity's 'name(Clone)' naming.
    /// </summary>
    private static int Count(string name) => Object.FindObjectsByType<Transform>(FindObjectsSortMode.None).Count(t => t.name == name);

    // AutoDoors

    private static Door MakeDoor(long creator = 9)
    {
        // The creator defaults to 9, neither the local player 7 nor the 0 the 'creator' case
        // passes.
        new GameObject("ZNet").AddComponent<ZNet>();
        var go = new GameObject("wood_door");
        go.AddComponent<ZNetView>();
        go.AddComponent<Piece>().SetCreator(creator);
        return go.AddComponent<Door>();
    }

    private static void Ward(long creator)
    {
        var go = new GameObject("guard_stone");
        go.AddComponent<ZNetView>();
        go.AddComponent<Piece>().SetCreator(creator);
        // An enabled ward: Ward(7), the local player's, lets the door open; Ward(3) keeps it shut.
        go.AddComponent<PrivateArea>().SetEnabled(true);
    }

    /// <summary>
    /// 0 is closed; 1 and -1 are open in opposite directions.
    /// </summary>
    private static int State(Door d) => d.GetComponent<ZNetView>().GetZDO().GetInt(ZDOVars.s_state, 0);

    private static int Step(Door d, Player p, float z)
    {
        p.transform.position = new Vector3(0, 0, z);
        d.UpdateState();
        return State(d);
    }

    [Fact]
    public void DoorOpensAwayFromPlayerAndClosesOnceHeIsFourMetresAway()
    {
        var door = MakeDoor();
        Ward(7);
        var me = Me(new Vector3(0, 0, 5));
        // Door at the origin: it opens at 2 but not at 2.6, to -1, away from the player. It stays
        // open at -3.9 and closes at -4; at -3 it stays shut, so reopening needs him nearer than
        // the 3.9 that held it open, and at -2 it opens to 1, again away from him.
        Assert.Equal(0, Step(door, me, 2.6f));
        Assert.Equal(-1, Step(door, me, 2f));
        Assert.Equal(-1, Step(door, me, -3.9f));
        Assert.Equal(0, Step(door, me, -4f));
        Assert.Equal(0, Step(door, me, -3f));
        Assert.Equal(1, Step(door, me, -2f));
        Assert.Equal(1, door.m_openState);
    }

    /// <summary>
    /// Every case puts the player at 2, where the door would open, and adds one blocker: no
    /// creator, a key door, a door that can't be closed, another owner's ward, the feature off, or
    /// a dead or teleporting player.
    /// </summary>
    [Theory]
    [InlineData("creator")]
    [InlineData("key")]
    [InlineData("fixed")]
    [InlineData("ward")]
    [InlineData("off")]
    [InlineData("dead")]
    [InlineData("teleporting")]
    public void DoorStaysShut(string why)
    {
        var door = MakeDoor(why == "creator" ? 0 : 9);
        var me = Me(new Vector3(0, 0, 2));
        var enabled = Cfg<bool>("AutoDoors", "_enabled");
        bool old = enabled.Value;
        try
        {
            if (why == "key") door.m_keyItem = new GameObject("CryptKey").AddComponent<ItemDrop>();
            if (why == "fixed") door.m_canNotBeClosed = true;
            if (why == "ward") Ward(3);
            enabled.Value = why != "off";
            me.m_health = why == "dead" ? 0 : 100;
            me.m_teleporting = why == "teleporting";
            door.UpdateState();
            Assert.Equal(0, State(door));
        }
        finally
        {
            enabled.Value = old;
        }
    }

    [Fact]
    public void OpenDoorWaitsForOtherPlayersAndClosesForDeadOrTeleportingPlayer()
    {
        var door = MakeDoor();
        var me = Me(Vector3.zero);
        var other = new GameObject("Other").AddComponent<Player>();
        // The other player 3 away holds the door open while the local one is at 20; with 0 health
        // he no longer does.
        other.transform.position = new Vector3(0, 0, -3);
        Assert.Equal(-1, Step(door, me, 2f));
        Assert.Equal(-1, Step(door, me, 20f));
        other.m_health = 0;
        Assert.Equal(0, Step(door, me, 20f));
        Assert.Equal(-1, Step(door, me, 2f));
        // A teleporting or dead local player at 2 doesn't hold it open; it reopens once
        // teleporting ends.
        me.m_teleporting = true;
        Assert.Equal(0, Step(door, me, 2f));
        me.m_teleporting = false;
        Assert.Equal(-1, Step(door, me, 2f));
        me.m_health = 0;
        Assert.Equal(0, Step(door, me, 2f));
    }

    [Fact]
    public void ShutdownClosesDoorsStillOpen()
    {
        var door = MakeDoor();
        Step(door, Me(Vector3.zero), 2f);
        Assert.NotEqual(0, State(door));
        new GameObject("Game").AddComponent<Game>().Shutdown();
        Assert.Equal(0, State(door));
    }

    // AutoShield

    private static ItemDrop.ItemData Item(Player p, Type type, int x, int y = 0, float equip = 0f)
    {
        // Names are built from type and slot so no two items match, and the inventory's own
        // instance is returned so equip calls act on it; row 0 is the hotbar here.
        var i = new ItemDrop.ItemData();
        i.m_shared.m_itemType = type;
        i.m_shared.m_name = $"{type}{x}{y}";
        i.m_shared.m_equipDuration = equip;
        p.GetInventory().AddItem(i, 1, x, y);
        return p.GetInventory().GetItemAt(x, y);
    }

    [Fact]
    public void OneHandedWeaponBringsLeftmostUsableHotbarShieldAndTakesItOff()
    {
        var me = Me(Vector3.zero);
        var sword = Item(me, Type.OneHandedWeapon, 0);
        // Slot 1's shield uses durability and has none left, so slot 2 is the leftmost usable;
        // slot 3 is never picked.
        var broken = Item(me, Type.Shield, 1);
        broken.m_shared.m_useDurability = true;
        broken.m_durability = 0;
        var shield = Item(me, Type.Shield, 2);
        Item(me, Type.Shield, 3);
        me.ToggleEquipped(sword);
        Assert.Same(sword, me.RightItem);
        Assert.Same(shield, me.LeftItem);
        // Unequipping the sword also removes the shield it brought.
        me.ToggleEquipped(sword);
        Assert.Null(me.RightItem);
        Assert.Null(me.LeftItem);
    }

    [Fact]
    public void LastUsedShieldWinsWhileOnHotbarAndOnlyOneHandedWeaponsTakeOne()
    {
        var me = Me(Vector3.zero);
        var sword = Item(me, Type.OneHandedWeapon, 0);
        var first = Item(me, Type.Shield, 1);
        var last = Item(me, Type.Shield, 2);
        var axe = Item(me, Type.TwoHandedWeapon, 3);
        // Equipping and removing 'last' by hand makes it the last used, so it beats the leftmost
        // 'first'.
        me.ToggleEquipped(last);
        me.ToggleEquipped(last);
        me.ToggleEquipped(sword);
        Assert.Same(last, me.LeftItem);
        me.ToggleEquipped(sword);
        // Row 1 is off the hotbar, so 'last' no longer counts and the sword falls back to 'first'.
        last.m_gridPos = new Vector2i(2, 1);
        me.ToggleEquipped(sword);
        Assert.Same(first, me.LeftItem);
        me.ToggleEquipped(axe);
        Assert.Same(axe, me.RightItem);
        Assert.Null(me.LeftItem);
        var enabled = Cfg<bool>("AutoShield", "_enabled");
        bool old = enabled.Value;
        try
        {
            enabled.Value = false;
            me.ToggleEquipped(sword);
            Assert.Same(sword, me.RightItem);
            Assert.Null(me.LeftItem);
        }
        finally
        {
            enabled.Value = old;
        }
    }

    [Fact]
    public void QueuedWeaponActionsQueueTheShieldAndTheNextHandChoiceDropsIt()
    {
        // Items take 1 s to equip, so equips are queued and run by Update as Time.time steps 1 s
        // at a time.
        Time.time = 10;
        var me = Me(Vector3.zero);
        me.OnSpawned();
        var sword = Item(me, Type.OneHandedWeapon, 0, 0, 1f);
        var shield = Item(me, Type.Shield, 1, 0, 1f);
        var club = Item(me, Type.OneHandedWeapon, 2, 0, 1f);
        me.ToggleEquipped(sword);
        Assert.Null(me.RightItem);
        // At 11 the sword is on and the shield's equip is queued behind it; at 12 the shield is
        // on.
        Time.time = 11;
        me.Update();
        Assert.Same(sword, me.RightItem);
        Assert.True(me.IsEquipActionQueued(shield));
        Time.time = 12;
        me.Update();
        Assert.Same(shield, me.LeftItem);
        // Removing the sword queues the shield's removal too: sword off at 13, shield at 14.
        me.ToggleEquipped(sword);
        Time.time = 13;
        me.Update();
        Assert.Null(me.RightItem);
        Assert.True(me.IsEquipActionQueued(shield));
        Time.time = 14;
        me.Update();
        Assert.Null(me.LeftItem);
        me.ToggleEquipped(sword);
        Time.time = 15;
        me.Update();
        Assert.True(me.IsEquipActionQueued(shield));
        // Choosing the club before the queued shield runs drops the queued shield.
        me.ToggleEquipped(club);
        Assert.False(me.IsEquipActionQueued(shield));
    }

    // FastCorpseDrop

    private static Ragdoll Corpse(bool boss, bool creature, float ttl)
    {
        // One Loot drop; creature false passes no CharacterDrop to Setup, as the 'player' case
        // does, so nothing can drop.
        var mob = new GameObject("Boar");
        mob.AddComponent<Character>().m_boss = boss;
        var drop = mob.AddComponent<CharacterDrop>();
        drop.m_drops.Add(new CharacterDrop.Drop { m_prefab = new GameObject("Loot") });
        var rag = new GameObject("Boar_ragdoll").AddComponent<Ragdoll>();
        rag.m_ttl = ttl;
        rag.Setup(Vector3.zero, creature ? drop : null);
        return rag;
    }

    [Fact]
    public void CreatureCorpseDropsLootAfterFastCorpseDropSeconds()
    {
        // ttl is 8 s, yet the corpse is gone and its loot out 0.5 s after death: present at 50.4,
        // gone at 50.5. Destroyed Unity objects compare equal to null, which these checks use.
        Time.time = 50;
        var rag = Corpse(false, true, 8f);
        Time.time = 50.4f;
        Assert.True(rag != null);
        Assert.Equal(0, Count("Loot(Clone)"));
        Time.time = 50.5f;
        Assert.True(rag == null);
        Assert.Equal(1, Count("Loot(Clone)"));
    }

    /// <summary>
    /// Each case keeps the corpse until its own ttl, 'gone': boss, player corpse (no loot), feature
    /// off, and 'short', where the 2 s setting exceeds the 1 s ttl so the ttl wins. The others set
    /// 0.5 s, so a shortened corpse would be gone by 7.9.
    /// </summary>
    [Theory]
    [InlineData("boss", 8f)]
    [InlineData("player", 8f)]
    [InlineData("off", 8f)]
    [InlineData("short", 1f)]
    public void CorpseKeepsVanillaTimeWhereTheRuleSays(string why, float gone)
    {
        var enabled = Cfg<bool>("FastCorpseDrop", "_enabled");
        var seconds = Cfg<float>("FastCorpseDrop", "_seconds");
        (bool oldOn, float oldSec) = (enabled.Value, seconds.Value);
        try
        {
            enabled.Value = why != "off";
            seconds.Value = why == "short" ? 2f : 0.5f;
            Time.time = 100;
            var rag = Corpse(why == "boss", why != "player", why == "short" ? 1f : 8f);
            Time.time = 100 + gone - 0.1f;
            Assert.True(rag != null);
            Time.time = 100 + gone;
            Assert.True(rag == null);
            Assert.Equal(why == "player" ? 0 : 1, Count("Loot(Clone)"));
        }
        finally
        {
            (enabled.Value, seconds.Value) = (oldOn, oldSec);
        }
    }

    // NoLavaRocks

    [Fact]
    public void SpawnSystemNeverSpawnsLavaRocks()
    {
        var spawner = new GameObject("SpawnSystem").AddComponent<SpawnSystem>();
        var rock = new SpawnSystem.SpawnData { m_prefab = new GameObject("LavaRock") };
        var troll = new SpawnSystem.SpawnData { m_prefab = new GameObject("Troll") };
        // LavaRock is refused with either flag value while Troll spawns; an entry without a prefab
        // returns null as well.
        Assert.Null(spawner.Spawn(rock, Vector3.one, false));
        Assert.Null(spawner.Spawn(rock, Vector3.one, true));
        Assert.Equal("Troll(Clone)", spawner.Spawn(troll, Vector3.one, false).name);
        Assert.Null(spawner.Spawn(new SpawnSystem.SpawnData(), Vector3.one, false));
        Assert.Equal(0, Count("LavaRock(Clone)"));
    }

    [Fact]
    public void LavaRocksSpawnWhenDisabled()
    {
        var enabled = Cfg<bool>("NoLavaRocks", "_enabled");
        bool old = enabled.Value;
        try
        {
            enabled.Value = false;
            var rock = new SpawnSystem.SpawnData { m_prefab = new GameObject("LavaRock") };
            new GameObject("SpawnSystem").AddComponent<SpawnSystem>().Spawn(rock, Vector3.one, false);
            Assert.Equal(1, Count("LavaRock(Clone)"));
        }
        finally
        {
            enabled.Value = old;
        }
    }

    // ForsakenPowerAnywhere

    private static (Menu, Player, ZoneSystem, ObjectDB) Powers(params string[] known)
    {
        // Each power gets its status effect and its boss's defeat key; the player knows only those
        // named in 'known'.
        var zone = new GameObject("ZoneSystem").AddComponent<ZoneSystem>();
        var db = new GameObject("ObjectDB").AddComponent<ObjectDB>();
        var me = Me(Vector3.zero);
        foreach (var (power, key) in new[] { ("GP_Eikthyr", "defeated_eikthyr"), ("GP_Bonemass", "defeated_bonemass"), ("GP_Moder", "defeated_dragon") })
        {
            db.m_StatusEffects.Add(new StatusEffect { name = power });
            zone.SetGlobalKey(key);
            if (known.Contains(power)) me.AddUniqueKey(power);
        }
        return (new GameObject("Menu").AddComponent<Menu>(), me, zone, db);
    }

    /// <summary>
    /// Searches inactive children too; null means the button was never created.
    /// </summary>
    private static Button PowerButton(Menu menu) =>
        menu.m_root.GetComponentsInChildren<Button>(true).FirstOrDefault(b => b.name == "ForsakenPowerButton");

    private static string Label(Button b) => b.GetComponentInChildren<TMPro.TMP_Text>().text;

    [Fact]
    public void MenuButtonBelowSettingsCyclesKnownPowers()
    {
        // Bonemass is unknown, so it is skipped though its boss is defeated and its effect exists.
        var (menu, me, _, _) = Powers("GP_Eikthyr", "GP_Moder");
        menu.Show();
        var settings = menu.m_settingsButton.transform;
        // The button is the sibling right after Settings.
        var button = settings.parent.GetChild(settings.GetSiblingIndex() + 1).GetComponent<Button>();
        Assert.Equal("ForsakenPowerButton", button.name);
        Assert.True(button.gameObject.activeSelf);
        // No power shows '-'; the Settings label is untouched.
        Assert.Equal("Forsaken power: -", Label(button));
        Assert.Equal("$menu_settings", Label(menu.m_settingsButton));
        // Clicks cycle the known powers, Eikthyr, Moder, back to Eikthyr, setting the player's
        // power each time.
        button.onClick.Invoke();
        Assert.Equal("GP_Eikthyr", me.GetGuardianPowerName());
        Assert.Equal("Forsaken power: Eikthyr", Label(button));
        button.onClick.Invoke();
        Assert.Equal("Forsaken power: Moder", Label(button));
        button.onClick.Invoke();
        Assert.Equal("GP_Eikthyr", me.GetGuardianPowerName());
        // A power set elsewhere appears the next time the menu is shown.
        me.SetGuardianPower("GP_Moder");
        menu.Show();
        Assert.Equal("Forsaken power: Moder", Label(button));
    }

    /// <summary>
    /// Each case removes one condition for Bonemass; GP_Queen is known but has neither effect nor
    /// defeat key. With nothing counting, no button is created.
    /// </summary>
    [Theory]
    [InlineData("boss")]
    [InlineData("effect")]
    [InlineData("pick")]
    public void PowerCountsOnlyWhenBossDefeatedEffectKnownAndPicked(string missing)
    {
        var (menu, me, zone, db) = Powers("GP_Bonemass");
        if (missing == "boss") zone.RemoveGlobalKey("defeated_bonemass");
        if (missing == "effect") db.m_StatusEffects.RemoveAll(e => e.name == "GP_Bonemass");
        if (missing == "pick") me.RemoveUniqueKey("GP_Bonemass");
        me.AddUniqueKey("GP_Queen");
        menu.Show();
        Assert.Null(PowerButton(menu));
        // With all conditions back the button appears; two clicks with one power still end on
        // Bonemass, so the cycle never returns to none.
        me.AddUniqueKey("GP_Bonemass");
        zone.SetGlobalKey("defeated_bonemass");
        db.m_StatusEffects.Add(new StatusEffect { name = "GP_Bonemass" });
        menu.Show();
        var button = PowerButton(menu);
        button.onClick.Invoke();
        button.onClick.Invoke();
        Assert.Equal("GP_Bonemass", me.GetGuardianPowerName());
        // Losing the last power hides the existing button rather than removing it.
        me.RemoveUniqueKey("GP_Bonemass");
        menu.Show();
        Assert.False(button.gameObject.activeSelf);
    }
}
