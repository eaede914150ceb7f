using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace ValheimUtilsByAi.Features;

// The build range around a crafting station, which vanilla takes from the
// station's own m_rangeBuild and station upgrades. The bonus from upgrades
// comes on top of the setting.
//
// The area is the station's own trigger collider and is only there for a base
// the game has loaded around you, which at the lowest Simulation Distance
// setting is 64 m rather than the view distance.
[HarmonyPatch(typeof(CraftingStation), nameof(CraftingStation.GetExtensions))]
internal static class StationBuildRange {
    private static readonly AccessTools.FieldRef<CraftingStation, float> UpdateExtensionTimer =
        AccessTools.FieldRefAccess<CraftingStation, float>("m_updateExtensionTimer");

    private static ConfigEntry<bool> _enabled = null!;
    private static ConfigEntry<float> _rangeMeters = null!;

    public static void Bind(ConfigFile config) {
        _enabled = config.Bind("Building", "StationBuildRange", true,
            Plugin.Synced("You can build up to StationBuildRangeMeters from a workbench, forge or other crafting "
            + "station instead of their vanilla 20 m (artisan table 40 m).", null));
        _rangeMeters = config.Bind("Building", "StationBuildRangeMeters", 100f,
            Plugin.Synced(
                "Build range of every crafting station, in meters, before any bonus from station "
                + "upgrades. Vanilla is 20 (artisan table 40); this setting never shrinks a range. Only "
                + "stations the game has loaded count: the default Simulation Distance loads at least "
                + "128 m around you, the lowest only 64 m.",
                new AcceptableValueRange<float>(1f, 128f)));
    }

    private static void Prefix(CraftingStation __instance, out float __state) {
        // The vanilla range is kept in the state for the finalizer.
        __state = __instance.m_rangeBuild;
        if (!_enabled.Value) {
            return;
        }

        // the setting raises the range, it never shrinks it
        __instance.m_rangeBuild = Mathf.Max(__state, _rangeMeters.Value);
    }

    private static void Finalizer(CraftingStation __instance, float __state) {
        // Put back so other code that reads m_rangeBuild sees the vanilla value.
        __instance.m_rangeBuild = __state;
    }

    // Once the extensions are counted anew, the effect area is sized to the
    // raised range plus the bonus from the extensions.
    private static void Postfix(CraftingStation __instance) {
        // A timer of 0 means the extensions were just counted again; at other times the area stays
        // as it is.
        if (UpdateExtensionTimer(__instance) != 0f) {
            return;
        }

        // The range here is still the one the prefix raised (the finalizer puts it back later), for
        // example 100 plus 2 extensions at 4 m gives a radius of 108.
        float range = __instance.m_rangeBuild + __instance.GetExtentionCount() * __instance.m_extraRangePerLevel;
        Collider area = __instance.m_effectAreaCollider;
        // Only sphere and capsule areas have a radius; other collider shapes keep their size.
        switch (area) {
            case SphereCollider sphere:
                sphere.radius = range;
                break;
            case CapsuleCollider capsule:
                capsule.radius = range;
                break;
        }
    }
}
