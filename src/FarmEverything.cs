using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace ValheimUtilsByAi.Features;

/// <summary>
/// Every way of getting a plant is farming: pull wild berry bushes, mushrooms, thistle and dandelions up with the
/// Cultivator (Remove button; uproot a planted one and you get its seeds back), plant those seeds on cultivated
/// ground (Cultivator build table), and saplings grow in half of vanilla time. Every number is a setting.
/// </summary>
internal static class FarmEverything
{
    // Pickables that work just like the vanilla wild plants: respawn by themselves, drop the plant item, FX and sound.
    // Saplings are grown from their seeds by the vanilla Plant growth, with a config setting to nudge their vanilla growth time.
    private static readonly string[] WildPlants =
    { "RaspberryBush", "BlueberryBush", "CloudberryBush", "LingonberryBush",
      "Pickable_Mushroom", "Pickable_Mushroom_yellow", "Pickable_Mushroom_blue", "Pickable_SmokePuff", "Pickable_Thistle", "Pickable_Dandelion",
      "Pickable_Fiddlehead" };

    /// <summary>
    /// Private Player methods bound once as delegates; resolving them fails at type load if the
    /// game renames them.
    /// </summary>
    private static readonly Action<Player>                UpdateKnownRecipesList       = AccessTools.MethodDelegate<Action<Player>>(AccessTools.Method(typeof(Player), "UpdateKnownRecipesList"));
    private static readonly Action<Player>                UpdateAvailablePiecesList    = AccessTools.MethodDelegate<Action<Player>>(AccessTools.Method(typeof(Player), "UpdateAvailablePiecesList"));
    private static readonly Func<Player, float>           GetBuildStamina              = AccessTools.MethodDelegate<Func<Player, float>>(AccessTools.Method(typeof(Player), "GetBuildStamina"));
    private static readonly Func<Player, ItemDrop.ItemData, float> GetPlaceDurability  = AccessTools.MethodDelegate<Func<Player, ItemDrop.ItemData, float>>(AccessTools.Method(typeof(Player), "GetPlaceDurability"));

    private sealed class Plant // One entry of the Cultivator's planting list: the seed, the planted version, its settings
    {
        public readonly GameObject        Seed;
        public readonly Piece             Piece;
        public readonly ConfigEntry<int>  Minutes;
        public readonly Transform?        ModelShrunkWhileBare; // A body model shrunk while bare and picked; see ScaleBareModel

        public Plant(GameObject seed, Piece piece, ConfigEntry<int> minutes, Transform? modelShrunkWhileBare) =>
            (Seed, Piece, Minutes, ModelShrunkWhileBare) = (seed, piece, minutes, modelShrunkWhileBare);
    }

    private static readonly Dictionary<string, Plant>             Plants        = [];
    private static readonly Dictionary<string, ConfigEntry<int>>  SaplingMinutes = [];
    /// <summary>
    /// Cached copy of the setting, kept in step by SettingChanged, so per-frame patches avoid
    /// reading the config entry.
    /// </summary>
    private static bool                                  _enabled; // == _enabledConfig.Value
    private static ConfigEntry<bool>                     _enabledConfig = null!;
    private static ConfigFile                            _config        = null!;

    public static void Bind(ConfigFile config)
    {
        _config = config;
        _enabledConfig = config.Bind(
            "World", nameof(FarmEverything), true,
            Plugin.Synced("Uproot wild berry bushes, mushrooms, thistle, dandelions and fiddlehead with the Cultivator (Remove button) to get seeds, and plant them on cultivated ground with the Cultivator. Planted ones regrow in half the wild time by default; minutes per plant are set below, as are the grow times of vanilla saplings (half of vanilla by default). Off: no uprooting, pieces hidden, saplings grow at vanilla speed; planted ones keep growing."));
        _enabled = _enabledConfig.Value;
        _enabledConfig.SettingChanged += (_, _) =>
        {
            _enabled = _enabledConfig.Value;
            // Show or hide the pieces, then refresh the local player's known recipes and build menu.
            foreach (var plant in Plants.Values)
                plant.Piece.m_enabled = _enabled;
            if (Player.m_localPlayer is null)
                return;
            // Both lists are cached on the player, so without this refresh the build menu would
            // not show or hide the pieces until they are rebuilt.
            UpdateKnownRecipesList(Player.m_localPlayer!);
            UpdateAvailablePiecesList(Player.m_localPlayer!);
        };
        PrefabManager.OnVanillaPrefabsAvailable += RegisterPrefabs;
    }

    private static void RegisterPrefabs()
    {
        // Unsubscribed first so the prefabs are cloned and registered only once even if the event
        // fires again.
        PrefabManager.OnVanillaPrefabsAvailable -= RegisterPrefabs;
        // Null when the carrot sapling is missing; pieces then keep the effect they were cloned
        // with.
        var placeEffect = PrefabManager.Instance.GetPrefab("sapling_carrot")?.GetComponent<Piece>()?.m_placeEffect;
        foreach (var name in WildPlants)
        {
            var source = PrefabManager.Instance.GetPrefab(name);
            var pickable = source?.GetComponent<Pickable>();
            if (source is null || pickable is null)
            {
                Plugin.Log.LogWarning($"{nameof(FarmEverything)}: pickable prefab {name} not found, skipped");
                continue;
            }
            var item = pickable.m_itemPrefab.GetComponent<ItemDrop>().m_itemData;
            var displayName = item.m_shared.m_name;
            // A copy of the plant item: same look when it lands in an inventory.
            var seed = PrefabManager.Instance.CreateClonedPrefab($"{nameof(FarmEverything)}_Seed_{name}", pickable.m_itemPrefab);
            var seedShared = seed.GetComponent<ItemDrop>().m_itemData.m_shared;
            seedShared.m_name        = $"{displayName} seeds";
            seedShared.m_description = "Plant on cultivated ground with the Cultivator. Uproot a plant with the Cultivator (Remove) to get its seeds.";
            seedShared.m_itemType    = ItemDrop.ItemData.ItemType.Material; // Not eaten or equipped
            // Zeroing food values and the consume effect stops seeds from being eaten for the
            // plant's food.
            seedShared.m_food = seedShared.m_foodStamina = seedShared.m_foodRegen = seedShared.m_foodEitr = seedShared.m_foodBurnTime = 0f;
            seedShared.m_consumeStatusEffect = null;
            ItemManager.Instance.AddItem(new CustomItem(seed, fixReference: false));

            var wildMinutes = pickable.m_respawnTimeMinutes;
            var minutes = _config.Bind(
                "World", nameof(FarmEverything) + name + "Minutes", wildMinutes > 0f ? Mathf.Max(1, Mathf.RoundToInt(wildMinutes * 0.5f)) : 120,
                Plugin.Synced($"Minutes until a planted {name} grows its harvest, after planting and after each pick. " +
                              $"Wild ones take {wildMinutes:0}.", new AcceptableValueRange<int>(1, 10_000)));
            var clone = PrefabManager.Instance.CreateClonedPrefab($"{nameof(FarmEverything)}_{name}", source);
            var planted = clone.GetComponent<Pickable>();
            // Starts bare; the harvest grows after the set minutes
            planted.m_defaultPicked = true;
            // Zero initial delay so the first harvest follows the configured minutes after
            // planting.
            planted.m_respawnTimeInitMin = planted.m_respawnTimeInitMax = 0f;
            // Only the value at load; PlantedRegrowTime keeps it current at runtime.
            planted.m_respawnTimeMinutes = minutes.Value;
            var hidden = planted.m_hideWhenPicked;
            Transform? modelShrunkWhileBare = null;
            // The model is shrunk instead of hidden only when it is a direct child and holds every
            // collider, so the bare plant stays hittable by the uproot raycast.
            if (hidden is not null && hidden.transform.parent == clone.transform && clone.GetComponentsInChildren<Collider>(true).All(c => c.transform.IsChildOf(hidden.transform)))
            {
                modelShrunkWhileBare = hidden.transform; // ScaleBareModel shrinks it, colliders and all, instead
                // Cleared so the game no longer hides the model; ScaleBareModel shrinks it
                // instead.
                planted.m_hideWhenPicked = null!;
            }
            var piece = clone.AddComponent<Piece>();
            piece.m_name = $"{displayName} plant";
            piece.m_description = "Planted bare; the harvest grows after a while and regrows after every pick. Uproot with the Cultivator (Remove) to get the seeds back.";
            piece.m_icon = item.GetIcon();
            piece.m_groundOnly = piece.m_cultivatedGroundOnly = piece.m_clipGround = true;
            piece.m_randomTarget = false;
            if (placeEffect is not null)
                piece.m_placeEffect = placeEffect;
            piece.m_resources = [new Piece.Requirement { m_resItem = seed.GetComponent<ItemDrop>(), m_amount = 1 }];
            PieceManager.Instance.AddPiece(new CustomPiece(clone, fixReference: false, new PieceConfig { PieceTable = PieceTables.Cultivator }));
            // Hidden while the feature is off
            piece.m_enabled   = _enabled;
            var plant = new Plant(seed, piece, minutes, modelShrunkWhileBare);
            // Keyed by the wild name so uprooting wild plants yields seeds, and by the clone name
            // for planted ones; the entry is the same object.
            Plants[name]                 = plant; // The same data for the clone on its own
            Plants[clone.name]           = plant;
        }

        // Saplings: the vanilla grow time (half by default); every plant still picks its own time in its own vanilla range.
        foreach (var sapling in PrefabManager.Cache.GetPrefabs(typeof(global::Plant)).Values.OfType<global::Plant>().OrderBy(sapling => sapling.name))
        {
            // Several prefabs can share a name, and the name sort makes the first one win
            // consistently; zero grow time means no growth to scale.
            if (sapling.m_growTime <= 0f || SaplingMinutes.ContainsKey(sapling.name))
                continue;
            SaplingMinutes[sapling.name] = _config.Bind(
                "World", $"{nameof(FarmEverything)}{sapling.name}Minutes",
                Mathf.Max(1, Mathf.RoundToInt(sapling.m_growTime / 60f * 0.5f)),
                Plugin.Synced($"Minutes until a planted {sapling.name} grows, at the earliest; the default is half of vanilla, " +
                              $"which takes {sapling.m_growTime / 60f:0} to {sapling.m_growTimeMax / 60f:0}. Each plant picks its " +
                              $"own time in that range, which scales with this value.", new AcceptableValueRange<int>(1, 10_000)));
        }
    }

    /// <summary>
    /// Shrinks a planted clone's model while it is picked and restores its size when the harvest is back. Finds the
    /// model by name under the instance.
    /// </summary>
    private static void ScaleBareModel(Pickable pickable, bool picked)
    {
        var name = Utils.GetPrefabName(pickable.gameObject.name);
        // Only planted clones, never wild pickables
        if (!Plants.TryGetValue(name, out var plant) || plant.ModelShrunkWhileBare is null || name != plant.Piece.name)
            return;
        // Found by name on the instance, since the stored transform belongs to the prefab, whose
        // scale is the full-size reference.
        var model = pickable.transform.Find(plant.ModelShrunkWhileBare!.name);
        if (model is not null)
            model.localScale = plant.ModelShrunkWhileBare!.localScale * (picked ? BareModelScale : 1f);
    }

    // Scale of the model while picked
    private const float BareModelScale = 0.4f;

    // Layers the uproot raycast hits
    private static readonly int UprootMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "piece_nonsolid", "terrain", "vehicle", "item");

    [HarmonyPatch(typeof(Player), nameof(Player.UpdatePlacement))]
    private static class UprootWithCultivator
    {
        // Remove with the Cultivator over a wild or planted plant uproots it: its harvest if any, its seeds, noise,
        // stamina, durability and the tool animation. The game's own removal is blocked for that press.
        private static void Prefix(Player __instance, bool takeInput, ref bool ___m_blockRemove, ref float ___m_lastToolUseTime, ref int ___m_buildRemoveDebt, ZSyncAnimation ___m_zanim)
        {
            if (!_enabled || !takeInput || Plants.Count == 0 || !__instance.InPlaceMode() || __instance.IsDead() ||
                __instance.GetBuildTool().name != PieceTables.Cultivator || Hud.IsPieceSelectionVisible() ||
                ZInput.GetButton("AltPlace") || ZInput.GetButton("JoyAltKeys") ||
                !((!ZInput.IsGamepadActive() && ZInput.GetButtonUp("Remove")) || ZInput.GetButtonUp("JoyRemove")) ||
                Time.time - ___m_lastToolUseTime < __instance.m_removeDelay)
                return;
            Transform cam = GameCamera.instance.transform;
            if (!Physics.Raycast(cam.position, cam.forward, out RaycastHit hit, 50f, UprootMask) ||
                Vector3.Distance(hit.point, __instance.m_eye.position) > __instance.m_maxPlaceDistance ||
                hit.collider.GetComponentInParent<Pickable>() is not { } pickable ||
                !Plants.TryGetValue(Utils.GetPrefabName(pickable.gameObject.name), out var plant))
                return;
            var znv = pickable.GetComponent<ZNetView>();
            if (znv is null || !znv.IsValid())
                return;
            var tool = __instance.RightItem;
            if (!__instance.HaveStamina(tool.m_shared.m_attack.m_attackStamina))
            {
                Hud.instance.StaminaBarEmptyFlash();
                return;
            }
            // Blocks the game's own removal of the same press, which would otherwise also remove
            // the planted piece and refund its seed.
            ___m_blockRemove = true;
            ___m_lastToolUseTime = Time.time;
            var point = pickable.transform.position;

            // Take ownership so the destroy below goes through
            znv.ClaimOwnership();
            if (pickable.GetPicked())
                pickable.m_pickEffector.Create(point, Quaternion.identity);
            else
                pickable.Interact(__instance, false, false); // The harvest, with the game's own effects
            // Spawned half a metre up so the seed does not fall through the ground.
            ItemDrop.OnCreateNew(UnityEngine.Object.Instantiate(plant.Seed, point + Vector3.up * 0.5f, Quaternion.identity));
            ZNetScene.instance.Destroy(pickable.gameObject);
            __instance.AddNoise(50f);
            __instance.UseStamina(GetBuildStamina(__instance));
            // Caps the debt at 20, as vanilla does, so repeated uproots cannot pile up skill gain.
            if (__instance.GetBuildTool().m_skill != Skills.SkillType.None && ___m_buildRemoveDebt < 20)
                ___m_buildRemoveDebt++;
            if (tool.m_shared.m_useDurability)
                tool.m_durability -= GetPlaceDurability(__instance, tool) * Game.m_durabilityRate;
            __instance.FaceLookDirection();
            ___m_zanim.SetTrigger(tool.m_shared.m_attack.m_attackAnimation);
        }
    }

    [HarmonyPatch(typeof(Piece), nameof(Piece.DropResources))]
    private static class HarvestOnRemove
    {
        // A planted plant that is removed while its harvest is grown drops the harvest too
        private static void Prefix(Piece __instance)
        {
            var player = Player.m_localPlayer;
            if (Plants.Count == 0 || player is null ||
                __instance.GetComponent<Pickable>() is not { } pickable || pickable.GetPicked() ||
                !Plants.ContainsKey(Utils.GetPrefabName(pickable.gameObject.name)))
                return;
            var znv = pickable.GetComponent<ZNetView>();
            // Only the owner interacts, so a removal does not drop the harvest once per client.
            if (znv is not null && znv.IsValid() && znv.IsOwner())
                pickable.Interact(player, false, false);
        }
    }

    [HarmonyPatch(typeof(Pickable), nameof(Pickable.UpdateRespawn))]
    private static class PlantedRegrowTime
    {
        // A planted plant regrows on its own setting, read on every update; wild pickables keep theirs.
        private static void Prefix(Pickable __instance)
        {
            if (Plants.Count == 0)
                return;
            var name = Utils.GetPrefabName(__instance.gameObject.name);
            if (Plants.TryGetValue(name, out var plant) && name == plant.Piece.name)
                __instance.m_respawnTimeMinutes = plant.Minutes.Value;
        }
    }

    [HarmonyPatch(typeof(global::Plant), nameof(global::Plant.GetGrowTime))]
    private static class SaplingGrowTime
    {
        // The sapling's own pick of its growth time in its own vanilla range, scaled by its setting
        private static void Postfix(global::Plant __instance, ref float __result)
        {
            if (!_enabled || __instance.m_growTime <= 0f)
                return;
            if (!SaplingMinutes.TryGetValue(Utils.GetPrefabName(__instance.gameObject.name), out var grow))
                return;
            // Keeps each plant's random pick in its range while scaling the range; a 4000 s
            // minimum set to 33 minutes multiplies by 1980/4000, about 0.5.
            __result *= grow.Value * 60f / __instance.m_growTime;
        }
    }

    // A planted model gets its picked size when it loads and follows every pick.

    [HarmonyPatch(typeof(Pickable), nameof(Pickable.Awake))]
    private static class ScaleBareModelOnLoad
    {
        /// <summary>
        /// Awake restores the saved picked state, so loaded bare plants start shrunk.
        /// </summary>
        private static void Postfix(Pickable __instance, bool ___m_picked) => ScaleBareModel(__instance, ___m_picked);
    }

    [HarmonyPatch(typeof(Pickable), nameof(Pickable.SetPicked))]
    private static class ScaleBareModelOnPick
    {
        private static void Postfix(Pickable __instance, bool picked) => ScaleBareModel(__instance, picked);
    }
}
