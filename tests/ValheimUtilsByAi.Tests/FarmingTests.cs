/*
 * Tests the farming features: FarmEverything seeds, planted bushes, regrowth and uprooting, plus
 * PlantAnyBiome, PlantGrowthTimer, PlantSpacing and ProtectCrops. The constructor builds game-like
 * prefabs under an inactive holder: raspberries, a bush whose "model" child hides when picked, a
 * carrot pickable, two saplings that grow into it, and a cultivator with its piece table. It
 * registers them and equips the cultivator on the local player. Tests call RegisterFarmPrefabs to
 * create the seed and planted-bush prefabs, drive input through Press, advance network time, and
 * change settings through entries bound on the plugin's own config.
 */
using System;
using System.Linq;
using Advize_PlantEasily;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace ValheimUtilsByAi.Tests;

public class FarmingTests
{
    /// <summary>
    /// The seed's shared name is the berry name plus " seeds"; Drops and CountItems match on these.
    /// </summary>
    private const string Seeds = "$item_raspberries seeds", Berries = "$item_raspberries";
    private GameObject _holder, _bush, _crop, _sapling, _tree;
    private PieceTable _table;
    private Player _player;

    public FarmingTests()
    {
        World.Reset();
        Time.time = 1000f;
        new GameObject("ZNet").AddComponent<ZNet>();
        new GameObject("ZNetScene").AddComponent<ZNetScene>();
        new GameObject("ObjectDB").AddComponent<ObjectDB>();
        new GameObject("Camera").AddComponent<GameCamera>();
        new GameObject("Hud").AddComponent<Hud>();
        // Children of an inactive holder are inactive in the hierarchy, while Instantiate places
        // clones at the scene root, where they are active.
        _holder = new GameObject("vanilla");
        _holder.SetActive(false);
        var berry = Prefab("Raspberry", typeof(ZNetView), typeof(ItemDrop));
        var shared = berry.GetComponent<ItemDrop>().m_itemData.m_shared;
        (shared.m_name, shared.m_itemType, shared.m_food, shared.m_maxStackSize) = (Berries, ItemDrop.ItemData.ItemType.Consumable, 10f, 50);
        _bush = Prefab("RaspberryBush", typeof(ZNetView), typeof(Pickable));
        var model = new GameObject("model");
        model.transform.SetParent(_bush.transform);
        model.AddComponent<SphereCollider>();
        var pick = _bush.GetComponent<Pickable>();
        (pick.m_itemPrefab, pick.m_respawnTimeMinutes, pick.m_hideWhenPicked) = (berry, 300f, model);
        _crop = Prefab("Pickable_Carrot", typeof(ZNetView), typeof(Pickable), typeof(SphereCollider));
        // The carrot sapling grows in 4000–5000 s with radius 1. The beech grows in exactly 3000 s
        // with radius 2. Both become the carrot pickable.
        _sapling = Sapling("sapling_carrot", 4000f, 5000f, 1f);
        _tree = Sapling("Beech_Sapling", 3000f, 3000f, 2f);
        var cultivator = Prefab("Cultivator", typeof(ItemDrop));
        var tableGo = Prefab("_CultivatorPieceTable", typeof(PieceTable));
        _table = tableGo.GetComponent<PieceTable>();
        _table.m_pieces.Add(_sapling);
        var tool = cultivator.GetComponent<ItemDrop>().m_itemData.m_shared;
        (tool.m_name, tool.m_itemType, tool.m_useDurability, tool.m_buildPieces) = ("$item_cultivator", ItemDrop.ItemData.ItemType.Tool, true, _table);
        tool.m_attack.m_attackAnimation = "swing_hoe";
        ZNetScene.instance.m_prefabs.AddRange(new[] { _bush, _crop, _sapling, _tree });
        ObjectDB.instance.m_items.AddRange(new[] { berry, cultivator });
        var p = new GameObject("Player");
        p.AddComponent<ZNetView>();
        p.AddComponent<ZSyncAnimation>();
        _player = p.AddComponent<Player>();
        _player.SetLocalPlayer();
        var item = cultivator.GetComponent<ItemDrop>().m_itemData.Clone();
        _player.m_inventory.AddItem(item);
        _player.EquipItem(item);
    }

    private GameObject Prefab(string name, params Type[] types)
    {
        var go = new GameObject(name);
        go.transform.SetParent(_holder.transform);
        foreach (var t in types)
            go.AddComponent(t);
        return go;
    }

    private GameObject Sapling(string name, float grow, float growMax, float radius)
    {
        var go = Prefab(name, typeof(ZNetView), typeof(Piece), typeof(Plant), typeof(Destructible), typeof(SphereCollider));
        go.GetComponent<SphereCollider>().radius = 0.1f;
        var plant = go.GetComponent<Plant>();
        (plant.m_growTime, plant.m_growTimeMax, plant.m_growRadius, plant.m_grownPrefabs) = (grow, growMax, radius, new[] { _crop });
        return go;
    }

    // What the game does once its prefabs are loaded, for this feature alone: others' handlers stay subscribed.
    private static void RegisterFarmPrefabs() =>
        typeof(Plugin).Assembly.GetType("ValheimUtilsByAi.Features.FarmEverything")
            .GetMethod("RegisterPrefabs", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic).Invoke(null, null);

    /// <summary>
    /// Binding an existing World key returns the entry the plugin already bound, so default(T) and
    /// the empty description only matter if the key is new.
    /// </summary>
    private static ConfigEntry<T> Entry<T>(string key) =>
        ((BaseUnityPlugin)Chainloader.PluginInfos["mh.ValheimUtilsByAi"].Instance).Config.Bind("World", key, default(T), "");

    /// <summary>
    /// The planted-bush piece that FarmEverything adds to the cultivator table.
    /// </summary>
    private Piece PlantPiece => _table.m_pieces.Single(p => p.name == "FarmEverything_RaspberryBush").GetComponent<Piece>();

    private static T Spawn<T>(GameObject prefab, float z) => Object.Instantiate(prefab, new Vector3(0f, 0f, z), Quaternion.identity).GetComponent<T>();

    /// <summary>
    /// Growth and respawn here read network time, which is separate from Time.time.
    /// </summary>
    private static void Advance(double seconds) => ZNet.instance.m_netTime += seconds;

    /// <summary>
    /// Sums stack sizes of every item drop in the scene with that shared name.
    /// </summary>
    private static int Drops(string name) => Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None)
        .Where(d => d.m_itemData.m_shared.m_name == name).Sum(d => d.m_itemData.m_stack);

    /// <summary>
    /// One button press spread over two Player.Update calls: down on the first, up on the second,
    /// with input cleared around each. Time.time moves 1 s first.
    /// </summary>
    private void Press(string button, Piece hovered = null)
    {
        _player.m_hoveringPiece = hovered;
        Time.time += 1f;
        ZInput.Clear();
        ZInput.s_buttonsDown.Add(button);
        _player.Update();
        ZInput.Clear();
        ZInput.s_buttonsUp.Add(button);
        _player.Update();
        ZInput.Clear();
    }

    /// <summary>
    /// Selects the piece, rebuilds the placement ghost and returns its status without placing
    /// anything.
    /// </summary>
    private Player.PlacementStatus Ghost(Piece piece)
    {
        _player.SetSelectedPiece(piece);
        _player.UpdatePlacementGhost(false);
        return _player.m_placementStatus;
    }

    private static void Using<T>(ConfigEntry<T> entry, T value, Action act)
    {
        var old = entry.Value;
        entry.Value = value;
        try { act(); } finally { entry.Value = old; }
    }

    [Fact]
    public void FarmEverythingSeedPlantRegrowUproot()
    {
        RegisterFarmPrefabs();
        var seed = ObjectDB.instance.GetItemPrefab("FarmEverything_Seed_RaspberryBush").GetComponent<ItemDrop>().m_itemData;
        // The seed keeps the berry's name scheme but has no food value.
        Assert.Equal((Seeds, 0f), (seed.m_shared.m_name, seed.m_shared.m_food));
        var piece = PlantPiece;
        Assert.True(piece.m_enabled && piece.m_cultivatedGroundOnly);
        var minutes = Entry<int>("FarmEverythingRaspberryBushMinutes");
        Assert.Equal(150, minutes.Value);
        _player.m_inventory.AddItem(seed.Clone());
        // Placing uses up the only seed. The bush starts picked, with its model scaled to 0.4.
        Assert.Equal(Player.PlacementStatus.Valid, Ghost(piece));
        Press("Attack");
        Assert.Equal(0, _player.m_inventory.CountItems(Seeds));
        var bush = Object.FindObjectsByType<Pickable>(FindObjectsSortMode.None).Single();
        var model = bush.transform.Find("model");
        Assert.True(bush.GetPicked());
        Assert.Equal(0.4f, model.localScale.x, 3);
        // With 10 minutes set, 9 minutes leaves it picked and 11 minutes ripens it, restoring
        // scale 1.
        Using(minutes, 10, () =>
        {
            Advance(9 * 60);
            bush.UpdateRespawn();
            Assert.True(bush.GetPicked());
            Advance(2 * 60);
            bush.UpdateRespawn();
        });
        Assert.False(bush.GetPicked());
        Assert.Equal(1f, model.localScale.x, 3);
        // Uprooting the ripe bush destroys it and drops one berry and one seed. It costs 10
        // stamina, 1 cultivator durability and 50 noise, and plays the hoe swing.
        Press("Remove", bush.GetComponent<Piece>());
        Assert.True(bush == null);
        Assert.Equal((1, 1), (Drops(Berries), Drops(Seeds)));
        Assert.Equal((90f, 99f, 50f), (_player.m_stamina, _player.RightItem.m_durability, _player.m_noise));
        Assert.Contains("swing_hoe", _player.m_zanim.m_triggers);
    }

    [Fact]
    public void FarmEverythingSaplingsAndSettingOff()
    {
        RegisterFarmPrefabs();
        // The sapling gets a default of 33 minutes, i.e. 1980 s, below its own 4000 s minimum.
        Assert.Equal(33, Entry<int>("FarmEverythingsapling_carrotMinutes").Value);
        var fast = Spawn<Plant>(_sapling, 5f);
        var bush = Spawn<Pickable>(PrefabManagerClone(), 2f);
        bush.SetPicked(false);
        Using(Entry<bool>("FarmEverything"), false, () =>
        {
            Assert.False(PlantPiece.m_enabled);
            var slow = Spawn<Plant>(_sapling, 8f);
            // A sapling spawned while the feature is off still has not grown after 2500 s.
            Advance(2500);
            slow.SUpdate();
            Assert.False(slow == null);
            // With the feature off, uprooting the ripe planted bush still drops a berry and a seed
            // but costs no stamina.
            Press("Remove", bush.GetComponent<Piece>());
            Assert.Equal((1, 1, 100f), (Drops(Berries), Drops(Seeds), _player.m_stamina));
        });
        Assert.True(PlantPiece.m_enabled);
        // The sapling spawned while enabled has passed 1980 s, so one SUpdate turns it into a
        // carrot pickable.
        fast.SUpdate();
        Assert.True(fast == null);
        Assert.Contains(Object.FindObjectsByType<Pickable>(FindObjectsSortMode.None), p => p.name.StartsWith("Pickable_Carrot"));
    }

    private static GameObject PrefabManagerClone() => Jotunn.Managers.PrefabManager.Instance.GetPrefab("FarmEverything_RaspberryBush");

    [Fact]
    public void FarmEverythingUprootRules()
    {
        RegisterFarmPrefabs();
        var wild = Spawn<Pickable>(_bush, 2f);
        // With nothing hovered, Remove acts on the wild bush 2 m away and drops a berry and a
        // seed.
        Press("Remove");
        Assert.True(wild == null);
        Assert.Equal((1, 1), (Drops(Berries), Drops(Seeds)));
        var bare = Spawn<Pickable>(PrefabManagerClone(), 2f);
        // A fresh planted bush has no berries, so uprooting it adds only a seed.
        Press("Remove");
        Assert.True(bare == null);
        Assert.Equal((1, 2), (Drops(Berries), Drops(Seeds)));
        var tired = Spawn<Pickable>(PrefabManagerClone(), 2f);
        // At 1 stamina the uproot fails and flashes the stamina bar once. At z=9 it is out of
        // reach.
        _player.m_stamina = 1f;
        Press("Remove");
        Assert.False(tired == null);
        Assert.Equal(1, Hud.instance.m_staminaFlashes);
        _player.m_stamina = 100f;
        tired.transform.position = new Vector3(0f, 0f, 9f);
        Press("Remove");
        Assert.False(tired == null);
    }

    [Fact]
    public void PlantAnyBiomeGrowsInTheMountains()
    {
        Heightmap.s_worldBiome = Heightmap.Biome.Mountain;
        try
        {
            var plant = Spawn<Plant>(_sapling, 8f);
            Ghost(_sapling.GetComponent<Piece>());
            var ghost = _player.m_placementGhost;
            // In the Mountains the ghost is healthy and reports Meadows as its biome. After 6000
            // s, beyond the 5000 s maximum, the sapling has grown.
            Assert.Equal(Status.Healthy, GhostStatus.EvaluateStatus(ghost, true));
            Assert.Equal(Heightmap.Biome.Meadows, ghost.GetComponent<Plant>().m_biome);
            Advance(6000);
            plant.SUpdate();
            Assert.True(plant == null);
            Assert.Contains(Object.FindObjectsByType<Pickable>(FindObjectsSortMode.None), p => p.name.StartsWith("Pickable_Carrot"));
        }
        finally { Heightmap.s_worldBiome = Heightmap.Biome.Meadows; }
    }

    [Theory]
    [InlineData(Heightmap.Biome.Mountain, Heightmap.Biome.Meadows, Plant.Status.WrongBiome)]
    [InlineData(Heightmap.Biome.Mountain, Heightmap.Biome.Mountain, Plant.Status.TooCold)]
    [InlineData(Heightmap.Biome.AshLands, Heightmap.Biome.AshLands, Plant.Status.TooHot)]
    public void PlantAnyBiomeLiftsOnlyWhileHealthIsUpdated(Heightmap.Biome world, Heightmap.Biome own, Plant.Status off)
    {
        Heightmap.s_worldBiome = world;
        try
        {
            var plant = Spawn<Plant>(_sapling, 2f);
            plant.m_biome = own;
            plant.UpdateHealth(0);
            // With the feature on, health passes without changing the plant's biome or tolerance
            // flags. The lift applies only during UpdateHealth, so turning it off gives the
            // biome's own failure.
            Assert.Equal((Plant.Status.Healthy, own, false, false), (plant.m_status, plant.m_biome, plant.m_tolerateCold, plant.m_tolerateHeat));
            Using(Entry<bool>("PlantAnyBiome"), false, () =>
            {
                plant.UpdateHealth(0);
                Assert.Equal(off, plant.m_status);
                plant.SUpdate();
            });
            // The SUpdate run while the feature is off leaves the unhealthy plant gone.
            Assert.True(plant == null);
        }
        finally { Heightmap.s_worldBiome = Heightmap.Biome.Meadows; }
    }

    [Fact]
    public void PlantGrowthTimerShowsTimeLeft()
    {
        RegisterFarmPrefabs();
        var plant = Spawn<Plant>(_tree, 5f);
        // 1050 s into an implied 1500 s leaves 450 s, shown as 7m with the seconds dropped.
        Advance(1500 - 450);
        Assert.EndsWith(")\ngrows in 7m", plant.GetHoverText());
        var bush = Spawn<Pickable>(PrefabManagerClone(), 2f);
        Advance(30 * 60);
        // 30 minutes into the 150-minute default leaves 2h 00m.
        Assert.Equal(Berries + "\ngrows in 2h 00m", bush.GetHoverText());
    }

    [Fact]
    public void PlantGrowthTimerRules()
    {
        RegisterFarmPrefabs();
        var plant = Spawn<Plant>(_tree, 5f);
        Using(Entry<int>("FarmEverythingBeech_SaplingMinutes"), 100, () =>
        {
            // At 100 minutes (6000 s), 570 s elapsed leaves 5430 s, i.e. 1h 30m.
            Advance(6000 - 5430);
            Assert.EndsWith("\ngrows in 1h 30m", plant.GetHoverText());
        });
        Advance(1000);
        // 1570 s is past the 1500 s default, but the plant has not been updated, so the hover
        // shows "less than a minute" rather than a negative time.
        Assert.EndsWith("\ngrows in less than a minute", plant.GetHoverText());
        var planted = Spawn<Pickable>(PrefabManagerClone(), 2f);
        var wild = Spawn<Pickable>(_bush, 3f);
        wild.SetPicked(true);
        // Wild bushes get no timer, and a ripe planted bush shows the normal pickup prompt.
        // Turning the timer off removes it from a picked planted bush.
        Assert.Equal(Berries, wild.GetHoverText());
        planted.SetPicked(false);
        Assert.Equal(Berries + "\n[E] $inventory_pickup", planted.GetHoverText());
        planted.SetPicked(true);
        Using(Entry<bool>("PlantGrowthTimer"), false, () => Assert.Equal(Berries, planted.GetHoverText()));
    }

    [Fact]
    public void PlantSpacingRejectsCrowdedSapling()
    {
        // A sapling 2.5 m away crowds the ghost, which the PlantEasily status check also reports
        // in both modes. The Attack press then places nothing.
        var neighbour = Spawn<Plant>(_sapling, 2.5f);
        var piece = _sapling.GetComponent<Piece>();
        Assert.Equal(Player.PlacementStatus.MoreSpace, Ghost(piece));
        Assert.True(_player.m_placementGhost.GetComponent<Piece>().m_invalidPlacementHighlight);
        Assert.Equal(Status.NoSpace, GhostStatus.EvaluateStatus(_player.m_placementGhost, true));
        Assert.Equal(Status.NoSpace, GhostStatus.EvaluateStatus(_player.m_placementGhost, false));
        Press("Attack");
        Assert.Single(Object.FindObjectsByType<Plant>(FindObjectsSortMode.None));
        ZNetScene.instance.Destroy(neighbour.gameObject);
        Assert.Equal(Player.PlacementStatus.Valid, Ghost(piece));
        Assert.Equal(Status.Healthy, GhostStatus.EvaluateStatus(_player.m_placementGhost, true));
    }

    [Theory]
    [InlineData("Pickable_Carrot", 2.4f, true)]
    [InlineData("FarmEverything_RaspberryBush", 2.4f, true)]
    [InlineData("RaspberryBush", 2.4f, false)]
    [InlineData("Beech_Sapling", 3.5f, true)]
    [InlineData("Beech_Sapling", 4.05f, false)]
    public void PlantSpacingForPlantedPickableGhost(string neighbour, float z, bool crowded)
    {
        RegisterFarmPrefabs();
        var seed = ObjectDB.instance.GetItemPrefab("FarmEverything_Seed_RaspberryBush").GetComponent<ItemDrop>().m_itemData;
        Spawn<Transform>(Jotunn.Managers.PrefabManager.Instance.GetPrefab(neighbour), z);
        // Without a seed in the inventory, the planted bush cannot be placed at all.
        Assert.Equal(Player.PlacementStatus.Invalid, Ghost(PlantPiece));
        _player.m_inventory.AddItem(seed.Clone());
        // Carrots and planted bushes at 2.4 crowd it but a wild bush does not. A beech, with
        // radius 2, crowds at 3.5 and not at 4.05. Turning the feature off always allows
        // placement.
        Assert.Equal(crowded ? Player.PlacementStatus.MoreSpace : Player.PlacementStatus.Valid, Ghost(PlantPiece));
        Using(Entry<bool>("PlantSpacing"), false, () => Assert.Equal(Player.PlacementStatus.Valid, Ghost(PlantPiece)));
    }

    [Fact]
    public void ProtectCropsTakeDamageOnlyFromPlayers()
    {
        var plant = Spawn<Destructible>(_sapling, 2f);
        var monster = new GameObject("Boar");
        monster.AddComponent<ZNetView>();
        var hit = new HitData { m_damage = { m_damage = 4f } };
        hit.SetAttacker(monster.AddComponent<Character>());
        // A Character that is not the player does no damage. The player's 4-point hit takes the
        // sapling from 10 to 6.
        plant.Damage(hit);
        Assert.Equal(10f, plant.GetHealth());
        hit.SetAttacker(_player);
        plant.Damage(hit);
        Assert.Equal(6f, plant.GetHealth());
    }

    [Fact]
    public void ProtectCropsRules()
    {
        var plant = Spawn<Destructible>(_sapling, 2f);
        var bush = Spawn<Pickable>(_bush, 3f).gameObject.AddComponent<Destructible>();
        var stone = new GameObject("stone");
        stone.AddComponent<ZNetView>();
        var rock = stone.AddComponent<Destructible>();
        var hit = new HitData { m_damage = { m_damage = 4f } };
        // A hit with no attacker spares the sapling and the bush with an added Destructible but
        // damages the rock. With the feature off the sapling takes damage.
        foreach (var d in new[] { plant, bush, rock })
            d.Damage(hit);
        Assert.Equal((10f, 10f, 6f), (plant.GetHealth(), bush.GetHealth(), rock.GetHealth()));
        Using(Entry<bool>("ProtectCrops"), false, () => plant.Damage(hit));
        Assert.Equal(6f, plant.GetHealth());
        // Plant.Destroy removes the object itself.
        plant.GetComponent<Plant>().Destroy();
        Assert.True(plant == null);
    }
}
