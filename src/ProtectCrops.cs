/*
 * Stops damage from anything other than a player to destructibles that carry a Plant or Pickable
 * component, by prefixing Destructible.RPC_Damage. A flag raised around Plant.Destroy lets a
 * plant's own destruction through.
 */
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace ValheimUtilsByAi.Features;

internal static class ProtectCrops
{
    private static ConfigEntry<bool> _enabled = null!;
    /// <summary>
    /// True only while Plant.Destroy is running.
    /// </summary>
    private static bool _withering;

    public static void Bind(ConfigFile config)
    {
        _enabled = config.Bind("World", "ProtectCrops", true, Plugin.Synced("Monsters and animals can't damage planted crops, saplings or pickable plants. Players can still remove them."));
    }

    [HarmonyPatch(typeof(Plant), nameof(Plant.Destroy))]
    private static class WitherPatch
    {
        private static void Prefix() => _withering = true;

        /// <summary>
        /// A finalizer runs even if Destroy throws, so the flag cannot stay stuck on.
        /// </summary>
        private static void Finalizer() => _withering = false;
    }

    [HarmonyPatch(typeof(Destructible), nameof(Destructible.RPC_Damage))]
    private static class Patch
    {
        private static bool Prefix(Destructible __instance, HitData hit)
        {
            if (!_enabled.Value || hit == null || _withering)
            {
                return true;
            }

            if (!__instance.GetComponent<Plant>() && !__instance.GetComponent<Pickable>())
            {
                return true;
            }

            // Only hits whose attacker is a Player pass. Hits with no attacker or from creatures
            // are dropped.
            return hit.GetAttacker() is Player;
        }
    }
}
