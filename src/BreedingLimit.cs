/*
 * Raises the breeding cap only while each Procreation.Procreate call runs. The prefix saves the
 * instance's own cap and swaps in the configured count, and the finalizer puts the saved value
 * back.
 */
using BepInEx.Configuration;
using HarmonyLib;

namespace ValheimUtilsByAi.Features;

/// <summary>
///     Replaces the per-animal breeding cap (Procreation.m_maxCreatures) with a configured count
///     while Procreation.Procreate runs, and restores the vanilla value afterwards.
/// </summary>
internal static class BreedingLimit
{
    private static ConfigEntry<bool> _enabled;
    private static ConfigEntry<int> _maxCreatures;

    public static void Bind(ConfigFile config)
    {
        _enabled = config.Bind("World", "BreedingLimit", true, Plugin.Synced(
            "Tamed animals keep breeding until BreedingLimitCount animals of their kind (adults and young) stand within 10 m, instead of the " +
            "handful vanilla allows."));
        _maxCreatures = config.Bind("World", "BreedingLimitCount", 20, Plugin.Synced(
            "How many animals of one kind, adults and young together, may stand within 10 m before tamed animals of that kind stop breeding. " +
            "Vanilla allows only a handful, set per animal.",
            new AcceptableValueRange<int>(1, 100)));
    }

    [HarmonyPatch(typeof(Procreation), "Procreate")]
    private static class Patch
    {
        private static void Prefix(Procreation __instance, out int __state)
        {
            // The cap is saved before the enabled check, so the finalizer restores the right value
            // even when the feature is off. For example, a cap of 4 becomes 20 during the call and
            // 4 again afterwards.
            __state = __instance.m_maxCreatures;
            if (!_enabled.Value)
            {
                return;
            }

            __instance.m_maxCreatures = _maxCreatures.Value;
        }

        private static void Finalizer(Procreation __instance, int __state)
        {
            // The finalizer runs even if Procreate throws, so the raised cap never stays on the
            // instance.
            __instance.m_maxCreatures = __state;
        }
    }
}
