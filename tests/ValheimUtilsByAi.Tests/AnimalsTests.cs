/*
 * Runs three animal features of the plugin against stubbed game objects: feeding troughs that
 * hungry tames eat from, a breeding limit checked when a Procreation breeds, and a set volume for
 * the sounds of tamed animals. xUnit makes a new instance for each test, so the constructor gives
 * each one a fresh world. It resets the world, adds the network, scene, item database and
 * pathfinding components, sets the clock to 100 and turns the trough feature on with range 15.
 * Settings change only through Set, and Dispose undoes them. Frames moves animals on, one second
 * of game time per step.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using Jotunn.Managers;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace ValheimUtilsByAi.Tests;

public class AnimalsTests : IDisposable
{
    /// <summary>
    /// Every prefab made by Prefab is parented under this inactive object.
    /// </summary>
    private readonly GameObject _prefabs;
    /// <summary>
    /// Undo steps added by Set; Dispose runs them newest first.
    /// </summary>
    private readonly List<Action> _restore = new();
    private readonly ItemDrop _berries, _carrot, _wood;

    public AnimalsTests()
    {
        World.Reset();
        _prefabs = new GameObject("animals-prefabs");
        _prefabs.SetActive(false);
        var game = new GameObject("game");
        game.AddComponent<ZNet>();
        game.AddComponent<ZNetScene>();
        game.AddComponent<ObjectDB>();
        game.AddComponent<Pathfinding>();
        Time.time = 100f;
        Set("FeedingTrough", "_enabled", true);
        Set("FeedingTrough", "_range", 15f);
        _berries = Item("Raspberry", "$item_raspberries");
        _carrot = Item("Carrot", "$item_carrot");
        _wood = Item("Wood", "$item_wood");
    }

    public void Dispose()
    {
        // Reverse order matters when one field is set twice. The constructor sets FeedingTrough
        // _enabled to true and the off case sets it to false. Undoing false back to true, then
        // true back to the saved value, leaves what the test run started with.
        foreach (var r in Enumerable.Reverse(_restore)) r();
    }

    private void Set<T>(string feature, string field, T value)
    {
        // Config entries are private static fields of the feature class. A wrong feature or field
        // name throws here instead of being skipped.
        var e = (ConfigEntry<T>)Feature(feature).GetField(field, BindingFlags.NonPublic | BindingFlags.Static)!.GetValue(null)!;
        var old = e.Value;
        _restore.Add(() => e.Value = old);
        e.Value = value;
    }

    private static Type Feature(string name) => typeof(Plugin).Assembly.GetType("ValheimUtilsByAi.Features." + name)!;

    // Raises Jotunn's event with only this feature's handler subscribed, so other features' handlers (which may
    // already have run in other tests, or need prefabs this world lacks) are left as they were.
    private static void RaiseVanillaPrefabsFor(string feature)
    {
        // The event is read and written through its backing delegate field, so its subscribers can
        // be swapped out for this one call.
        var field = typeof(PrefabManager).GetField("OnVanillaPrefabsAvailable", BindingFlags.NonPublic | BindingFlags.Static)!;
        var others = (Action)field.GetValue(null);
        var handler = (Action)Delegate.CreateDelegate(typeof(Action),
            Feature(feature).GetMethod("RegisterPrefabs", BindingFlags.NonPublic | BindingFlags.Static)!);
        field.SetValue(null, handler);
        // The finally puts back the earlier subscribers, minus this feature's RegisterPrefabs.
        // Delegates to the same static method compare equal, so Delegate.Remove drops it and a
        // later raise does not run it again.
        try { PrefabManager.InvokeOnVanillaPrefabsAvailable(); }
        finally { field.SetValue(null, Delegate.Remove(others, handler)); }
    }

    private GameObject Prefab(string name, params Type[] components)
    {
        var go = new GameObject(name, components);
        go.transform.SetParent(_prefabs.transform, false);
        return go;
    }

    /// <summary>
    /// Each item is added to ObjectDB so lookups by prefab name find it. Inventories count items by
    /// the token in m_name, as Count does.
    /// </summary>
    private ItemDrop Item(string name, string token)
    {
        var drop = Prefab(name, typeof(ItemDrop)).GetComponent<ItemDrop>();
        drop.m_itemData.m_shared.m_name = token;
        drop.m_itemData.m_shared.m_maxStackSize = 50;
        ObjectDB.instance.m_items.Add(drop.gameObject);
        return drop;
    }

    private GameObject ChestPrefab(string name) =>
        Prefab(name, typeof(ZNetView), typeof(Piece), typeof(Container));

    /// <summary>
    /// Spawns a copy of prefab at (x, 0, 0) and fills it with clones of each item, each stack set
    /// to n. Animals start at the origin, so x is also the trough's distance from them.
    /// </summary>
    private static Container Trough(GameObject prefab, float x, params (ItemDrop item, int n)[] contents)
    {
        var trough = Object.Instantiate(prefab, new Vector3(x, 0, 0), Quaternion.identity).GetComponent<Container>();
        foreach (var (item, n) in contents)
        {
            var data = item.m_itemData.Clone();
            data.m_stack = n;
            trough.GetInventory().AddItem(data);
        }
        return trough;
    }

    /// <summary>
    /// Makes a new FeedingTrough chest prefab on each call, so tests can place troughs without
    /// running the feature's piece registration.
    /// </summary>
    private Container Trough(float x, params (ItemDrop item, int n)[] contents) =>
        Trough(ChestPrefab("FeedingTrough"), x, contents);

    /// <summary>
    /// A tamed boar at the origin that likes berries and carrots but not wood. Its consume effect
    /// spawns vfx_eat, which the first test looks for.
    /// </summary>
    private MonsterAI Animal(bool tamed = true)
    {
        var eat = Prefab("vfx_eat");
        var go = new GameObject("Boar", typeof(ZNetView), typeof(ZSyncAnimation));
        var h = go.AddComponent<Humanoid>();
        h.m_tamed = tamed;
        h.m_consumeItemEffects.m_effectPrefabs = new[] { new EffectList.EffectData { m_prefab = eat } };
        go.AddComponent<Tameable>();
        var ai = go.AddComponent<MonsterAI>();
        ai.m_consumeItems = new List<ItemDrop> { _berries, _carrot };
        return ai;
    }

    /// <summary>
    /// Runs the animal's eating logic n times, adding one second to Time.time and passing dt = 1
    /// each time.
    /// </summary>
    private static void Frames(MonsterAI ai, int n)
    {
        for (var i = 0; i < n; i++)
        {
            Time.time += 1f;
            ai.UpdateConsumeItem(ai.GetComponent<Humanoid>(), 1f);
        }
    }

    private static int Count(Container c, ItemDrop item) => c.GetInventory().CountItems(item.m_itemData.m_shared.m_name);

    /// <summary>
    /// A tame counts as having eaten only if both hold: it is no longer hungry and the consume
    /// trigger was sent to its animator.
    /// </summary>
    private static bool Ate(MonsterAI ai) =>
        !ai.GetComponent<Tameable>().IsHungry() && ai.GetComponent<ZSyncAnimation>().m_triggers.Contains("consume");

    [Fact]
    public void FeedingTrough_IsAHammerPieceAndAHungryTameWalksToItAndEatsOneItem()
    {
        // The chest and workbench prefabs and the Resin and Hammer items are set up ahead of the
        // raise. The asserts below check that the piece landed in the hammer's table with Wood and
        // Resin costs and the workbench as its crafting station.
        ZNetScene.instance.m_prefabs.Add(ChestPrefab("piece_chest_wood"));
        ZNetScene.instance.m_prefabs.Add(Prefab("piece_workbench", typeof(Piece), typeof(CraftingStation)));
        Item("Resin", "$item_resin");
        var hammer = Item("Hammer", "$item_hammer");
        var table = Prefab("_HammerPieceTable", typeof(PieceTable)).GetComponent<PieceTable>();
        hammer.m_itemData.m_shared.m_buildPieces = table;

        RaiseVanillaPrefabsFor("FeedingTrough");

        var prefab = table.m_pieces.Single(p => p.name == "FeedingTrough");
        var piece = prefab.GetComponent<Piece>();
        Assert.Equal("$piece_feedingtrough", piece.m_name);
        Assert.Equal("$piece_feedingtrough", prefab.GetComponent<Container>().m_name);
        Assert.Equal(new[] { ("Wood", 10), ("Resin", 2) }, piece.m_resources.Select(r => (r.m_resItem.name, r.m_amount)));
        Assert.Equal("piece_workbench", piece.m_craftingStation.name);
        Assert.Same(prefab, ZNetScene.instance.GetPrefab("FeedingTrough"));
        Assert.Equal("Feeding Trough", Localization.instance.Localize("$piece_feedingtrough"));

        // The trough is 9 units away, inside range 15. Four frames are enough for the tame to
        // reach it and eat one berry (3 to 2), leaving the wood.
        var trough = Trough(prefab, 9f, (_wood, 5), (_berries, 3));
        var ai = Animal();
        Frames(ai, 4);
        Assert.True(Ate(ai));
        Assert.Equal(2, Count(trough, _berries));
        Assert.Equal(5, Count(trough, _wood));
        Assert.True(Utils.DistanceXZ(ai.transform.position, trough.transform.position) < ai.m_consumeRange + 1f);
        Assert.Contains(Object.FindObjectsByType<Transform>(FindObjectsSortMode.None), t => t.name == "vfx_eat(Clone)");
        // Three more frames eat nothing, because the tame is now fed and not hungry.
        Frames(ai, 3);
        Assert.Equal(2, Count(trough, _berries));
    }

    [Fact]
    public void FeedingTrough_OwnedByAnotherPeer_IsHandedOverWhenNotInUseThenEatenFrom()
    {
        // The trough sits at x = 2 with its ZDO owned by peer 2. This game is not the owner, so
        // the tame must not eat from it yet.
        var trough = Trough(2f, (_berries, 3));
        var view = trough.m_nview;
        var zdo = view.GetZDO();
        zdo.SetOwner(2);
        var ai = Animal();
        Frames(ai, 3);
        Assert.False(Ate(ai));
        Assert.Equal(3, Count(trough, _berries));

        // The test plays peer 2, the owner, receiving this game's ownership request.
        ZDOMan.instance.m_sessionID = 2;
        // Deliver passes ZNet.GetUID(), 1, as the sender, so both requests come from this game
        // while the session id is 2.
        try
        {
            // While s_inUse is set, the request is refused and peer 2 keeps the trough. Once it is
            // cleared, the second request hands ownership to the sender and force-sends the ZDO.
            zdo.Set(ZDOVars.s_inUse, 1);
            view.InvokeRPC(2, "mh_FeedingTrough_RequestOwn");
            Assert.Equal(2, zdo.GetOwner());
            zdo.Set(ZDOVars.s_inUse, 0);
            view.InvokeRPC(2, "mh_FeedingTrough_RequestOwn");
        }
        finally { ZDOMan.instance.m_sessionID = ZNet.GetUID(); }
        // The finally has already restored the session id, even if an assert failed, so the later
        // frames run as this game again.
        Assert.Equal(ZNet.GetUID(), zdo.GetOwner());
        Assert.Contains(zdo.m_uid, ZDOMan.instance.m_forceSent);

        Frames(ai, 3);
        Assert.True(Ate(ai));
        Assert.Equal(2, Count(trough, _berries));
    }

    [Theory]
    [InlineData("loose")]
    [InlineData("far")]
    [InlineData("fed")]
    [InlineData("inUse")]
    [InlineData("noFood")]
    [InlineData("off")]
    [InlineData("wild")]
    public void FeedingTrough_IsLeftAloneUnlessAHungryTameFindsNoLooseFoodAndTheTroughIsUsable(string when)
    {
        // Each case changes one thing from a setup where the tame would eat. The trough sits at 9,
        // in range, or at 16, beyond 15. noFood fills it with wood, which the tame does not like.
        // Other cases make the animal wild or fed, or make the trough busy or disabled. The loose
        // case drops berries at x = -3, nearer than the trough.
        var trough = Trough(when == "far" ? 16f : 9f, (when == "noFood" ? _wood : _berries, 3));
        var ai = Animal(when != "wild");
        var loose = when == "loose" ? Object.Instantiate(_berries.gameObject, new Vector3(-3, 0, 0), Quaternion.identity) : null;
        if (when == "fed") ai.GetComponent<Tameable>().ResetFeedingTimer();
        if (when == "inUse") trough.m_nview.GetZDO().Set(ZDOVars.s_inUse, 1);
        if (when == "off") Set("FeedingTrough", "_enabled", false);
        Frames(ai, 8);
        // The trough keeps its 3 items in every case. Only loose eats, and its berries must be
        // gone, which Unity's == null reports for a destroyed object.
        Assert.Equal(3, Count(trough, when == "noFood" ? _wood : _berries));
        Assert.Equal(when == "loose", Ate(ai));
        Assert.True(when != "loose" || loose == null);
    }

    [Fact]
    public void FeedingTrough_ClosestTroughInRangeWithLikedFoodIsUsedAndItsFirstLikedItemEaten()
    {
        // With range 25, near at 12 holds only wood and is passed over, and far at 30 is out of
        // range. That leaves chosen, at distance 20. Carrot is its first liked item, so one carrot
        // is eaten (3 to 2) and the berries stay at 3.
        Set("FeedingTrough", "_range", 25f);
        var near = Trough(12f, (_wood, 3));
        var chosen = Trough(-20f, (_wood, 3), (_carrot, 3), (_berries, 3));
        var far = Trough(30f, (_berries, 3));
        var ai = Animal();
        Frames(ai, 8);
        Assert.True(Ate(ai));
        Assert.Equal(2, Count(chosen, _carrot));
        Assert.Equal(3, Count(chosen, _berries));
        Assert.Equal(3, Count(far, _berries));
        Assert.Equal(3, Count(near, _wood));
    }

    /// <summary>
    /// Places adults first, then young, on a grid three wide near the origin at (i % 3, 0, i / 3),
    /// and tames every member. Young are clones of youngPrefab, so Young finds them by the name
    /// Boar_piggy(Clone).
    /// </summary>
    private List<Character> Herd(int adults, int young, GameObject youngPrefab)
    {
        var herd = new List<Character>();
        for (var i = 0; i < adults + young; i++)
        {
            var go = i < adults ? new GameObject("Boar", typeof(ZNetView), typeof(Character)) : Object.Instantiate(youngPrefab);
            go.transform.position = new Vector3(i % 3, 0, i / 3);
            var c = go.GetComponent<Character>();
            c.m_tamed = true;
            herd.Add(c);
        }
        return herd;
    }

    private static int Young() => Object.FindObjectsByType<Character>(FindObjectsSortMode.None).Count(c => c.name == "Boar_piggy(Clone)");

    [Fact]
    public void BreedingLimit_TamedAnimalsBreedPastTheVanillaCapUntilTheConfiguredCount()
    {
        // The herd of 6 (4 adults, 2 young) is above m_maxCreatures, which stays 4. With the limit
        // at 20, one more piglet is still born (2 to 3).
        Set("BreedingLimit", "_enabled", true);
        Set("BreedingLimit", "_maxCreatures", 20);
        var piggy = Prefab("Boar_piggy", typeof(ZNetView), typeof(Character));
        var mother = Herd(4, 2, piggy)[0].gameObject.AddComponent<Procreation>();
        mother.m_offspring = piggy;
        mother.Procreate();
        Assert.Equal(3, Young());
        Assert.Equal(4, mother.m_maxCreatures);
    }

    [Theory]
    [InlineData(true, 6, 6, false)]
    [InlineData(false, 20, 6, false)]
    public void BreedingLimit_CountsAdultsAndYoungAgainstTheLimitOrTheVanillaCapWhenOff(bool on, int limit, int herd, bool breeds)
    {
        // Both cases start with 6 animals. With the feature on, a limit of 6 is already full. With
        // it off, the cap of 5 set on the mother applies. No young is added in either case, and
        // the cap stays 5.
        Set("BreedingLimit", "_enabled", on);
        Set("BreedingLimit", "_maxCreatures", limit);
        var piggy = Prefab("Boar_piggy", typeof(ZNetView), typeof(Character));
        var mother = Herd(herd - 2, 2, piggy)[0].gameObject.AddComponent<Procreation>();
        mother.m_offspring = piggy;
        mother.m_maxCreatures = 5;
        mother.Procreate();
        Assert.Equal(breeds ? 3 : 2, Young());
        Assert.Equal(5, mother.m_maxCreatures);
    }

    /// <summary>
    /// A boar whose idle sound is the networked sfx_boar_idle prefab, registered in ZNetScene so
    /// CreateObject can spawn it from a ZDO. It also gets a child model with an AnimationEffect,
    /// through which animation calls spawn the same sound.
    /// </summary>
    private (BaseAI ai, AnimationEffect anim, GameObject sound) Caller(bool tamed = true)
    {
        var sound = Prefab("sfx_boar_idle", typeof(ZNetView), typeof(ZSFX));
        ZNetScene.instance.m_prefabs.Add(sound);
        var go = new GameObject("Boar", typeof(ZNetView), typeof(Character), typeof(Tameable));
        go.GetComponent<Character>().m_tamed = tamed;
        var ai = go.AddComponent<BaseAI>();
        ai.m_idleSound.m_effectPrefabs = new[] { new EffectList.EffectData { m_prefab = sound } };
        var model = new GameObject("model", typeof(AnimationEffect));
        model.transform.SetParent(go.transform, false);
        return (ai, model.GetComponent<AnimationEffect>(), sound);
    }

    /// <summary>
    /// Returns the one ZSFX that play spawned; Single throws if play made none or more than one.
    /// </summary>
    private static ZSFX Played(Action play)
    {
        var before = Object.FindObjectsByType<ZSFX>(FindObjectsSortMode.None);
        play();
        return Object.FindObjectsByType<ZSFX>(FindObjectsSortMode.None).Except(before).Single();
    }

    /// <summary>
    /// CreateObject builds a second object from the sound's ZDO alone, as another client would
    /// spawn it. This checks what reaches other clients.
    /// </summary>
    private static ZSFX RemoteCopy(ZSFX sfx) =>
        ZNetScene.instance.CreateObject(sfx.GetComponent<ZNetView>().GetZDO()).GetComponent<ZSFX>();

    [Fact]
    public void QuietTamedAnimals_IdleAndAnimationCallsOfTamesPlayAtTheSetVolumeHereAndOnOtherClients()
    {
        // A _volume of 40 gives 0.4 against the base volume of 1. A sound instantiated directly,
        // not played by a tame, stays at 1.
        Set("QuietTamedAnimals", "_enabled", true);
        Set("QuietTamedAnimals", "_volume", 40);
        var (ai, anim, sound) = Caller();
        var idle = Played(ai.DoIdleSound);
        Assert.Equal(0.4f, idle.m_volume, 3);
        Assert.Equal(0.4f, Played(() => anim.Effect(sound)).m_volume, 3);
        Assert.Equal(0.4f, RemoteCopy(idle).m_volume, 3);
        Assert.Equal(1f, Played(() => Object.Instantiate(sound)).m_volume, 3);
    }

    [Theory]
    [InlineData("wild")]
    [InlineData("startsTamed")]
    [InlineData("attacking")]
    [InlineData("off")]
    public void QuietTamedAnimals_WildBornTameAttackingOrOff_KeepVanillaVolume(string when)
    {
        // A _volume of 0 would show any change as 0, so each asserted 1 means the vanilla volume
        // was kept.
        Set("QuietTamedAnimals", "_enabled", when != "off");
        Set("QuietTamedAnimals", "_volume", 0);
        var (ai, anim, sound) = Caller(when != "wild");
        if (when == "startsTamed") ai.GetComponent<Tameable>().m_startsTamed = true;
        if (when == "attacking") ai.GetComponent<Character>().m_currentAttack = new Attack();
        var idle = Played(ai.DoIdleSound);
        Assert.Equal(1f, idle.m_volume);
        Assert.Equal(1f, Played(() => anim.Effect(sound)).m_volume);
        Assert.Equal(1f, RemoteCopy(idle).m_volume);
    }
}
