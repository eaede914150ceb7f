using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace ValheimUtilsByAi.Features
{
    /// <summary>
    /// Drops spawns whose spawn entry is the LavaRock prefab; lava heat, cinder
    /// rain and lava damage stay untouched.
    /// </summary>
    internal static class NoLavaRocks
    {
        private static ConfigEntry<bool> _enabled;

        public static void Bind(ConfigFile config)
        {
            _enabled = config.Bind("World", "NoLavaRocks", true,
                Plugin.Synced("Lava in the Ashlands no longer bubbles up and throws burning rocks. Cinder " +
                              "rain, lava heat and lava damage stay vanilla."));
        }

        [HarmonyPatch(typeof(SpawnSystem), nameof(SpawnSystem.Spawn))]
        private static class Patch
        {
            /// <summary>
            /// Returning false skips the spawn entirely; anything without a prefab, or with another
            /// name, goes ahead unchanged.
            /// </summary>
            private static bool Prefix(SpawnSystem.SpawnData critter) =>
                !_enabled.Value || critter?.m_prefab == null || critter.m_prefab.name != "LavaRock";
        }
    }
}
