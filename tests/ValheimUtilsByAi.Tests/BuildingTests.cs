/*
 * These tests check five building features: opening trader camps to building, comfort range,
 * station extension range, station build range and crystal walls that give support. Each feature's
 * config entry is read from its private static field by reflection, and With sets a value and
 * restores the old one in a finally block. Placing and removing pieces goes through a local
 * player's Update with simulated button presses. Scene objects are built inactive where their
 * fields must be set before they come alive.
 */
using System;
using System.Reflection;
using BepInEx.Configuration;
using UnityEngine;
using Xunit;

namespace ValheimUtilsByAi.Tests;

public class BuildingTests
{
    public BuildingTests()
    {
        World.Reset();
        new ZDOMan(7L);
    }

    /// <summary>
    /// The type name is built as "ValheimUtilsByAi.Features." plus feature, so a misspelled feature
    /// or field throws instead of returning null.
    /// </summary>
    private static ConfigEntry<T> Setting<T>(string feature, string field) =>
        (ConfigEntry<T>)typeof(Plugin).Assembly.GetType("ValheimUtilsByAi.Features." + feature)!
            .GetField(field, BindingFlags.NonPublic | BindingFlags.Static)!.GetValue(null)!;

    /// <summary>
    /// The old value comes back even when an assertion inside body fails, so other tests see the
    /// default setting.
    /// </summary>
    private static void With<T>(ConfigEntry<T> entry, T value, Action body)
    {
        T old = entry.Value;
        entry.Value = value;
        try { body(); }
        finally { entry.Value = old; }
    }

    private static T Spawn<T>(string name, Vector3 at) where T : Component
    {
        var go = new GameObject(name);
        go.transform.position = at;
        return go.AddComponent<T>();
    }

    private static Location Camp(string name, Vector3 at, float radius = 20f)
    {
        // The object stays inactive while its position and radius are set, so Location's
        // activation already sees them. The "(Clone)" suffix matches names of spawned instances.
        var go = new GameObject(name + "(Clone)");
        go.SetActive(false);
        go.transform.position = at;
        go.AddComponent<Location>().m_exteriorRadius = radius;
        go.SetActive(true);
        return go.GetComponent<Location>();
    }

    private static Player Builder(Vector3 at, GameObject selected)
    {
        var player = Spawn<Player>("Player", at);
        player.m_playerID = 42L;
        player.SetLocalPlayer();
        player.OnSpawned();
        player.m_buildPieces = new GameObject("Hammer").AddComponent<PieceTable>();
        player.SetSelectedPiece(selected.GetComponent<Piece>());
        return player;
    }

    private static GameObject PiecePrefab(string name)
    {
        var go = new GameObject(name);
        // The prefab is placed 5000 m away, so it is far from every piece in the tests.
        go.transform.position = new Vector3(5000f, 0f, 5000f);
        go.AddComponent<ZNetView>();
        go.AddComponent<Piece>();
        return go;
    }

    // Places the selected piece at the ghost (2 m ahead of the player) and returns what was placed there.
    private static Piece Place(Player player)
    {
        player.UpdatePlacementGhost(false);
        int before = Piece.s_allPieces.Count;
        ZInput.s_buttonsDown.Add("Attack");
        player.Update();
        ZInput.Clear();
        // The last piece in the list is returned only if the count grew, otherwise null.
        return Piece.s_allPieces.Count > before ? Piece.s_allPieces[^1] : null;
    }

    private static bool Remove(Player player, Piece piece)
    {
        player.m_hoveringPiece = piece;
        ZInput.s_buttonsUp.Add("Remove");
        player.Update();
        ZInput.Clear();
        // A removed piece compares equal to null under Unity's null check once destroyed, so this
        // reports whether removal happened.
        return piece == null;
    }

    [Fact]
    public void BuildInNoBuildZones_TraderCampIsBuildableAndItsWorldPiecesStay()
    {
        Camp("Vendor_BlackForest", Vector3.zero);
        var player = Builder(new Vector3(3f, 0f, 0f), PiecePrefab("wood_wall"));
        // The camp has a 20 m radius and the player stands 3 m from its centre, yet placement is
        // valid. The player's own piece can then be removed while the camp's world piece cannot.
        Piece placed = Place(player);
        Assert.Equal(Player.PlacementStatus.Valid, player.m_placementStatus);
        Assert.NotNull(placed);
        Assert.True(placed.IsPlacedByPlayer());
        Piece world = Spawn<Piece>("Vendor_table", new Vector3(1f, 0f, 1f));
        Assert.False(Remove(player, world));
        Assert.True(Remove(player, placed));
    }

    [Theory]
    [InlineData("Vendor_BlackForest", 10f, false)]
    [InlineData("Hildir_camp", 10f, false)]
    [InlineData("BogWitch_Camp", 10f, false)]
    [InlineData("StartTemple", 6f, false)]
    [InlineData("StartTemple", 4f, true)]
    [InlineData("Dragonqueen", 10f, true)]
    [InlineData("Vendor_BlackForest", 30f, false)]
    public void BuildInNoBuildZones_WhichPlacesStayClosed(string location, float distance, bool closed)
    {
        Camp(location, Vector3.zero);
        // Trader camps open at 10 m. StartTemple stays closed at 4 m but not at 6 m, Dragonqueen
        // stays closed at 10 m, and 30 m lies outside the 20 m radius.
        Assert.Equal(closed, Location.IsInsideNoBuildLocation(new Vector3(distance, 0f, 0f)));
    }

    [Fact]
    public void BuildInNoBuildZones_OverlapsOffSwitchAndOtherRemovals()
    {
        Camp("Hildir_camp", Vector3.zero);
        Camp("Dragonqueen", new Vector3(30f, 0f, 0f));
        // At 15 m the point is in both radii and Dragonqueen keeps it closed, while at -5 m only
        // the opened Hildir camp applies.
        Assert.True(Location.IsInsideNoBuildLocation(new Vector3(15f, 0f, 0f)));
        Assert.False(Location.IsInsideNoBuildLocation(new Vector3(-5f, 0f, 0f)));
        var player = Builder(new Vector3(-7f, 0f, 0f), PiecePrefab("wood_wall"));
        With(Setting<bool>("BuildInNoBuildZones", "_enabled"), false, () =>
        {
            // With the feature off, the camp is a no-build zone again, so placement fails, while
            // removing the Rock still succeeds.
            Assert.True(Location.IsInsideNoBuildLocation(new Vector3(-5f, 0f, 0f)));
            Assert.Null(Place(player));
            Assert.Equal(Player.PlacementStatus.NoBuildZone, player.m_placementStatus);
            Assert.True(Remove(player, Spawn<Piece>("Rock", Vector3.zero)));
        });
        Piece world = Spawn<Piece>("Vendor_table", Vector3.zero);
        // CanBeRemoved still returns true for the camp's world piece, but the player's remove is
        // refused, whereas a Rock 100 m away is removed.
        Assert.True(world.CanBeRemoved());
        Assert.True(Remove(player, Spawn<Piece>("Rock", new Vector3(100f, 0f, 0f))));
        Assert.False(Remove(player, world));
        Assert.True(world.CanBeRemoved());
    }

    [Fact]
    public void ComfortRange_CountsPiecesWithinTheSetting()
    {
        foreach (float x in new[] { 5f, 15f, 25f, 35f })
            Spawn<Piece>("bed", new Vector3(x, 0f, 0f)).m_comfort = 1f;
        Spawn<Piece>("wood_wall", new Vector3(2f, 0f, 0f));
        Assert.Equal(2, Piece.GetAllComfortPiecesInRadius(Vector3.zero, 10f).Count);
        var range = Setting<float>("ComfortRange", "_rangeMeters");
        // A setting of 30 adds the bed at 25. A setting of 100 is read back as 64, and with the
        // feature off only the bed within the asked 10 m counts.
        With(range, 30f, () => Assert.Equal(3, Piece.GetAllComfortPiecesInRadius(Vector3.zero, 10f).Count));
        With(range, 100f, () => Assert.Equal(64f, range.Value));
        With(Setting<bool>("ComfortRange", "_enabled"), false,
            () => Assert.Single(Piece.GetAllComfortPiecesInRadius(Vector3.zero, 10f)));
    }

    private static CraftingStation Station(Vector3 at, float build = 20f, float extra = 4f, Collider area = null)
    {
        var station = Spawn<CraftingStation>("piece_workbench", at);
        station.m_name = "$piece_workbench";
        station.m_rangeBuild = build;
        station.m_extraRangePerLevel = extra;
        station.m_effectAreaCollider = area;
        return station;
    }

    private static StationExtension Extension(string name, CraftingStation station, Vector3 at, float range = 5f)
    {
        var go = new GameObject(name);
        go.SetActive(false);
        go.transform.position = at;
        go.AddComponent<Piece>();
        var extension = go.AddComponent<StationExtension>();
        extension.m_craftingStation = station;
        extension.m_maxStationDistance = range;
        go.SetActive(true);
        return extension;
    }

    [Fact]
    public void ExtensionRange_ExtensionsAttachWithinTheSetting()
    {
        CraftingStation station = Station(Vector3.zero);
        StationExtension prefab = Extension("piece_workbench_ext1", station, new Vector3(0f, 0f, -5000f));
        var player = Builder(new Vector3(6f, 0f, 0f), prefab.gameObject);
        // The placed extension attaches to the station from 6 m away with its own 5 m limit. Moved
        // to 11 m, the player gets ExtensionMissingStation, and the placed copy still reports 5,
        // so its field is never rewritten.
        Piece placed = Place(player);
        Assert.NotNull(placed);
        Assert.Equal(Player.PlacementStatus.Valid, player.m_placementStatus);
        player.transform.position = new Vector3(11f, 0f, 0f);
        Assert.Null(Place(player));
        Assert.Equal(Player.PlacementStatus.ExtensionMissingStation, player.m_placementStatus);
        Assert.Equal(2, station.GetLevel());
        Assert.Equal(5f, placed.GetComponent<StationExtension>().m_maxStationDistance);
    }

    [Fact]
    public void ExtensionRange_NeverShrinksAndOffKeepsVanilla()
    {
        CraftingStation station = Station(Vector3.zero);
        // The far extension keeps its own 12 m and the near one keeps 5 m, yet both attach for
        // level 3.
        StationExtension far = Extension("piece_workbench_ext2", station, new Vector3(11f, 0f, 0f), 12f);
        StationExtension near = Extension("piece_workbench_ext3", station, new Vector3(8f, 0f, 0f));
        Assert.Equal(3, station.GetLevel());
        Assert.Same(station, far.FindClosestStationInRange(far.transform.position));
        Assert.Equal(new[] { 12f, 5f }, new[] { far.m_maxStationDistance, near.m_maxStationDistance });
        With(Setting<bool>("ExtensionRange", "_enabled"), false, () =>
        {
            // The timer is pushed forward so that GetLevel takes a fresh count. With the feature
            // off, the near extension no longer finds the station.
            station.m_updateExtensionTimer = 10f;
            Assert.Equal(2, station.GetLevel());
            Assert.Null(near.FindClosestStationInRange(near.transform.position));
        });
    }

    [Fact]
    public void StationBuildRange_RangeAndAreaAreAtLeastTheSettingPlusBonus()
    {
        var area = new GameObject("area").AddComponent<SphereCollider>();
        CraftingStation station = Station(Vector3.zero, area: area);
        Extension("piece_workbench_ext1", station, new Vector3(2f, 0f, 0f));
        Extension("piece_workbench_ext2", station, new Vector3(-2f, 0f, 0f));
        station.Update();
        // 108 is the configured range plus 4 m for each of the two extensions, while m_rangeBuild
        // itself stays 20. The station is found at 105 m and not at 110 m.
        Assert.Equal(108f, area.radius);
        Assert.Equal(20f, station.m_rangeBuild);
        Assert.Same(station, CraftingStation.HaveBuildStationInRange("$piece_workbench", new Vector3(105f, 0f, 0f)));
        Assert.Null(CraftingStation.HaveBuildStationInRange("$piece_workbench", new Vector3(110f, 0f, 0f)));
    }

    [Fact]
    public void StationBuildRange_OnlyRecountResizesCapsulesNeverShrinksAndOff()
    {
        var capsule = new GameObject("area").AddComponent<CapsuleCollider>();
        CraftingStation big = Station(new Vector3(1000f, 0f, 0f), build: 120f, extra: 0f, area: capsule);
        big.Update();
        // A station whose own 120 m exceeds the setting keeps 120 and is found at 119 m.
        Assert.Equal(120f, capsule.radius);
        Assert.Same(big, CraftingStation.HaveBuildStationInRange("$piece_workbench", new Vector3(1119f, 0f, 0f)));
        // A later Update that does not recount leaves the shrunken radius at 3. With the feature
        // off, the small station keeps its 20 m and is not found at 25 m.
        capsule.radius = 3f;
        Time.time += 1f;
        big.Update();
        Assert.Equal(3f, capsule.radius);
        var sphere = new GameObject("area").AddComponent<SphereCollider>();
        CraftingStation small = Station(Vector3.zero, area: sphere);
        With(Setting<bool>("StationBuildRange", "_enabled"), false, () =>
        {
            small.Update();
            Assert.Null(CraftingStation.HaveBuildStationInRange("$piece_workbench", new Vector3(25f, 0f, 0f)));
            Assert.Equal(20f, sphere.radius);
        });
    }

    private static WearNTear Wall(string name, bool supports)
    {
        var go = new GameObject(name + "(Clone)");
        // The object stays inactive while m_supports is set, so WearNTear comes alive with that
        // value.
        go.SetActive(false);
        var wall = go.AddComponent<WearNTear>();
        wall.m_supports = supports;
        go.SetActive(true);
        return wall;
    }

    [Fact]
    public void StackableCrystalWalls_WallsSupportAndFollowTheSetting()
    {
        WearNTear wall = Wall("crystal_wall_1x1", false);
        // A non-supporting crystal wall is made to support. Turning the feature off clears this on
        // existing and new walls, and turning it back on restores it.
        Assert.True(wall.m_supports);
        var enabled = Setting<bool>("StackableCrystalWalls", "_enabled");
        With(enabled, false, () =>
        {
            Assert.False(wall.m_supports);
            Assert.False(Wall("crystal_wall_1x1", false).m_supports);
        });
        Assert.True(wall.m_supports);
    }

    [Fact]
    public void StackableCrystalWalls_OnlyNonSupportingCrystalWallsAreTracked()
    {
        WearNTear supporting = Wall("crystal_wall_1x1", true);
        WearNTear wood = Wall("woodwall", false);
        WearNTear gone = Wall("crystal_wall_1x1", false);
        UnityEngine.Object.Destroy(gone.gameObject);
        // Turning the feature off leaves walls that support on their own untouched. A wood wall is
        // never changed, and a destroyed crystal wall keeps the value it had.
        With(Setting<bool>("StackableCrystalWalls", "_enabled"), false, () => Assert.True(supporting.m_supports));
        Assert.False(wood.m_supports);
        Assert.True(gone.m_supports);
    }
}
