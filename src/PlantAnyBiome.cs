/*
 * Lets saplings grow anywhere by temporarily widening a plant's biome and temperature tolerance
 * while its health check runs, then putting the real values back. Lift records the plant's own
 * biome and tolerance flags in a Saved value and overwrites them; Restore writes them back. Each
 * Harmony patch pairs a Prefix that calls Lift with a Finalizer that calls Restore, passing Saved
 * between them through __state. The vanilla health update is always patched; PlantEasily's grid
 * check is patched only when that plugin is loaded and its method is found.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Bootstrap;
using HarmonyLib;
using System;
using System.Reflection;

namespace ValheimUtilsByAi.Features
{
    /// <summary>
    /// A sapling dies outside its Plant.m_biome and in cold or heat it doesn't
    /// tolerate. While the plant's health update runs, its m_biome is set to
    /// every biome and both tolerance flags are set; afterwards the original
    /// values are restored.
    /// </summary>
    internal static class PlantAnyBiome
    {
        /// <summary>
        /// -1 has every bit set, so a test that ANDs this value with any biome flag finds a match.
        /// </summary>
        private const Heightmap.Biome AnyBiome = (Heightmap.Biome)(-1);

        private static ConfigEntry<bool> _enabled;

        public static void Bind(ConfigFile config)
        {
            _enabled = config.Bind("World", "PlantAnyBiome", true,
                Plugin.Synced("Saplings and seeds grow in any biome: barley and flax outside the Plains, " +
                              "Jotun puffs and magecap outside the Mistlands, crops in the cold Mountains and " +
                              "Deep North and in the hot Ashlands without a shield. Cultivated ground, " +
                              "sunlight and free space are still needed."));
        }

        private static Saved Lift(Plant plant)
        {
            // The default Saved has a null Plant, so Restore leaves a disabled or missing plant
            // alone.
            if (!_enabled.Value || plant == null) return default;
            Saved saved = new Saved
            {
                Plant = plant, Biome = plant.m_biome,
                TolerateHeat = plant.m_tolerateHeat, TolerateCold = plant.m_tolerateCold
            };
            // The originals are copied into saved before this, so they can be restored exactly.
            plant.m_biome = AnyBiome;
            plant.m_tolerateHeat = plant.m_tolerateCold = true;
            return saved;
        }

        private static void Restore(Saved saved)
        {
            if (saved.Plant == null) return;
            saved.Plant.m_biome = saved.Biome;
            saved.Plant.m_tolerateHeat = saved.TolerateHeat;
            saved.Plant.m_tolerateCold = saved.TolerateCold;
        }

        [HarmonyPatch(typeof(Plant), nameof(Plant.UpdateHealth))]
        private static class GrowAnywhere
        {
            private static void Prefix(Plant __instance, out Saved __state) => __state = Lift(__instance);
            /// <summary>
            /// A Harmony finalizer runs even when the original method throws, so the plant never
            /// keeps the lifted values.
            /// </summary>
            private static void Finalizer(Saved __state) => Restore(__state);
        }

        /// <summary>
        /// PlantEasily's EvaluateStatus checks the sapling's biome for its ghost
        /// grid, so it gets the same lifted values while it runs. Patched by name
        /// because that mod is optional.
        /// </summary>
        [HarmonyPatch]
        private static class PlantEasilyGhost
        {
            private const string Guid = "advize.PlantEasily";

            private static MethodBase _target;
            private static bool _searched;

            private static bool Prepare()
            {
                // Harmony can call Prepare more than once; _searched makes the lookup run once,
                // and later calls report the cached result.
                if (_searched) return _target != null;
                _searched = true;
                if (!Chainloader.PluginInfos.TryGetValue(Guid, out PluginInfo info) || info.Instance == null)
                    return false;
                _target = AccessTools.Method(
                    info.Instance.GetType().Assembly.GetType("Advize_PlantEasily.GhostStatus"), "EvaluateStatus");
                if (_target == null)
                    Plugin.Log.LogWarning("PlantAnyBiome: unknown PlantEasily " + info.Metadata.Version +
                                          ", its grid still checks the biome");
                // Returning false makes Harmony skip this patch, so nothing is patched when the
                // plugin is absent or its method is not found.
                return _target != null;
            }

            private static MethodBase TargetMethod() => _target;

            /// <summary>
            /// Harmony fills ghost from EvaluateStatus's parameter of that name; a ghost without a
            /// Plant gives a null plant, which Lift turns into a no-op.
            /// </summary>
            private static void Prefix(UnityEngine.GameObject ghost, out Saved __state) =>
                __state = Lift(ghost.GetComponent<Plant>());

            private static void Finalizer(Saved __state) => Restore(__state);
        }

        private struct Saved
        {
            public Plant Plant;
            public Heightmap.Biome Biome;
            public bool TolerateHeat;
            public bool TolerateCold;
        }
    }
}
