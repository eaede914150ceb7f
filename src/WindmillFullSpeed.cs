using BepInEx.Configuration;
using HarmonyLib;

namespace ValheimUtilsByAi.Features;

// A windmill always runs at full grinding speed, as in the strongest wind: GetPowerOutput returns 1 whatever the wind or cover.
internal static class WindmillFullSpeed
{
    private static ConfigEntry<bool> _enabled;

    public static void Bind(ConfigFile config) =>
        _enabled = config.Bind("Crafting", "WindmillFullSpeed", true,
            Plugin.Synced("Windmills always grind barley at full speed, as in the strongest wind, whatever the weather and even when walls or a roof cover the blades."));

    [HarmonyPatch(typeof(Windmill), nameof(Windmill.GetPowerOutput))]
    private static class FullPower
    {
        /// <summary>
        /// Postfix overrides whatever vanilla computed, including 0 for a covered windmill; when
        /// disabled, the original result stands.
        /// </summary>
        private static void Postfix(ref float __result)
        {
            if (_enabled.Value)
            {
                __result = 1f;
            }
        }
    }
}
