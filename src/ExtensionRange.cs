using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace ValheimUtilsByAi.Features;

/// <summary>
/// Every station extension (chopping block, tanning rack, bellows, ...) attaches to a crafting station within
/// vanilla 2-5 m; with the feature on every extension attaches within ExtensionRangeMeters instead, and can be
/// placed that far away.
/// </summary>
internal static class ExtensionRange
{
    private static ConfigEntry<bool>  _enabled     = null!;
    private static ConfigEntry<float> _rangeMeters = null!;
    /// <summary>
    /// The game's static list of every loaded extension, read through reflection; FindExtensions
    /// walks this same list, so raising ranges here affects every station it checks.
    /// </summary>
    private static readonly List<StationExtension> AllExtensions = AccessTools.StaticFieldRefAccess<List<StationExtension>>(typeof(StationExtension), "m_allExtensions");

    public static void Bind(ConfigFile config)
    {
        _enabled = config.Bind("Building", nameof(ExtensionRange), true,
            Plugin.Synced($"Extensions of the workbench, forge, black forge, artisan table, galdr table and cauldron (chopping block, tanning rack, bellows, ...) work from up to {nameof(ExtensionRange)}Meters away from the station instead of their vanilla 2-5 m, and can be placed that far away."));
        _rangeMeters = config.Bind(
            "Building", $"{nameof(ExtensionRange)}Meters", 10f,
            Plugin.Synced("How far from a crafting station, in meters, an extension still upgrades it. Vanilla is 2-5 depending on the extension; this setting never shrinks a range.", new AcceptableValueRange<float>(1f, 50f)));
    }

    /// <summary>
    /// Raises every extension's range while FindExtensions runs and restores the vanilla ranges afterwards.
    /// </summary>
    [HarmonyPatch(typeof(StationExtension), nameof(StationExtension.FindExtensions))]
    private static class FindExtensionsPatch
    {
        private static void Prefix(out List<float> __state)
        {
            // Null marks "nothing changed", so the finalizer skips restoring when the feature is
            // off.
            __state = null!;
            if (!_enabled.Value)
                return;
            // Original ranges are kept in list order, so the finalizer restores them by index.
            __state = new List<float>(AllExtensions.Count);
            foreach (var extension in AllExtensions)
            {
                __state.Add(extension.m_maxStationDistance);
                // Max keeps extensions whose vanilla range already exceeds the setting; with a
                // setting of 10, a 5 m bellows gets 10 and a 12 m one stays 12.
                extension.m_maxStationDistance = Mathf.Max(extension.m_maxStationDistance, _rangeMeters.Value);
            }
        }

        private static void Finalizer(List<float> __state)
        {
            if (__state is null)
                return;
            // Both counts bound the loop, so an extension added or removed during the call cannot
            // index past either list; a restore is then only correct for the entries that kept
            // their position.
            for (var i = 0; i < __state.Count && i < AllExtensions.Count; ++i)
                AllExtensions[i].m_maxStationDistance = __state[i];
        }
    }

    /// <summary>
    /// Raises this extension's range while FindClosestStationInRange runs and restores it afterwards.
    /// </summary>
    [HarmonyPatch(typeof(StationExtension), nameof(StationExtension.FindClosestStationInRange))]
    private static class FindClosestStationPatch
    {
        private static void Prefix(StationExtension __instance, out float __state)
        {
            // Saved unconditionally so the finalizer's write-back is a no-op when the feature is
            // off.
            __state = __instance.m_maxStationDistance;
            if (!_enabled.Value)
                return;
            __instance.m_maxStationDistance = Mathf.Max(__state, _rangeMeters.Value);
        }

        /// <summary>
        /// Runs even if the original throws, so the raised range never sticks to the extension.
        /// </summary>
        private static void Finalizer(StationExtension __instance, float __state) =>
            __instance.m_maxStationDistance = __state;
    }
}
