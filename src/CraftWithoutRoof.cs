using BepInEx.Configuration;
using HarmonyLib;

namespace ValheimUtilsByAi.Features;

/// <summary>
/// Crafting stations, fermenters, smelters that require a roof (spinning wheel, ...) and beds work without a roof
/// and without cover.
/// </summary>
internal static class CraftWithoutRoof
{
    private static ConfigEntry<bool> _enabled = null!;

    public static void Bind(ConfigFile config) =>
        _enabled = config.Bind("Crafting", nameof(CraftWithoutRoof), true,
            Plugin.Synced("Crafting stations (workbench, forge, ...), fermenters, spinning wheels and beds work without a roof and without cover."));

    /// <summary>
    /// The station's roof requirement is switched off while CheckUsable runs and restored afterwards.
    /// </summary>
    [HarmonyPatch(typeof(CraftingStation), nameof(CraftingStation.CheckUsable))]
    private static class StationsWithoutRoof
    {
        private static void Prefix(CraftingStation __instance, out bool __state)
        {
            // The prior value is saved before the config check so the finalizer always writes back
            // what was there, whether or not this prefix changed it.
            __state = __instance.m_craftRequireRoof;
            if (_enabled.Value)
                __instance.m_craftRequireRoof = false;
        }

        /// <summary>
        /// A finalizer runs even when CheckUsable throws, so the station never keeps the lowered
        /// roof requirement past this call.
        /// </summary>
        private static void Finalizer(CraftingStation __instance, bool __state) =>
            __instance.m_craftRequireRoof = __state;
    }

    /// <summary>
    /// Fermenters always count as covered and under a roof.
    /// </summary>
    [HarmonyPatch(typeof(Fermenter), nameof(Fermenter.UpdateCover))]
    private static class FermenterWithoutCover
    {
        private static bool Prefix(ref bool ___m_exposed, ref bool ___m_hasRoof)
        {
            if (!_enabled.Value)
                return true;
            ___m_exposed = false;
            ___m_hasRoof = true;
            // Returning false skips the vanilla cover check, so its result never overwrites the
            // two fields set here.
            return false;
        }
    }

    /// <summary>
    /// Beds always pass the exposure check.
    /// </summary>
    [HarmonyPatch(typeof(Bed), nameof(Bed.CheckExposure))]
    private static class BedWithoutCover
    {
        private static bool Prefix(ref bool __result)
        {
            if (!_enabled.Value)
                return true;
            __result = true;
            // __result is true here because the exposure check reads true as "may sleep", and
            // returning false skips the vanilla check.
            return false;
        }
    }

    /// <summary>
    /// Smelters that require a roof (spinning wheel, ...) always have one.
    /// </summary>
    [HarmonyPatch(typeof(Smelter), nameof(Smelter.UpdateRoof))]
    private static class SpinningWheelWithoutRoof
    {
        private static void Postfix(Smelter __instance, ref bool ___m_haveRoof)
        {
            // Only roof-requiring smelters are touched, so others keep whatever UpdateRoof
            // computed.
            if (_enabled.Value && __instance.m_requiresRoof)
                ___m_haveRoof = true;
        }
    }
}
