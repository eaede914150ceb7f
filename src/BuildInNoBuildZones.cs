using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace ValheimUtilsByAi.Features;

/// <summary>
///     Lifts the vanilla no-build ban at the trader camps (Haldor, Hildir, Bog Witch) and at the
///     spawn stones; the start temple keeps its ban within 5 m. Pieces not placed by a player that
///     stand in a vanilla no-build zone still cannot be removed with the hammer.
/// </summary>
internal static class BuildInNoBuildZones
{
    /// <summary>No-build locations whose ban is lifted.</summary>
    private static readonly HashSet<string> BuildableLocations = new()
    {
        "StartTemple", "Vendor_BlackForest", "Hildir_camp", "BogWitch_Camp"
    };

    private static ConfigEntry<bool> _enabled;

    /// <summary>True while Player.RemovePiece runs.</summary>
    private static bool _removingWithHammer;

    public static void Bind(ConfigFile config)
    {
        _enabled = config.Bind("Building", "BuildInNoBuildZones", true, Plugin.Synced(
            "Build, remove your own pieces and use the hoe or pickaxe at the traders (Haldor, Hildir, Bog Witch) and at the spawn stones. " +
            "Monsters still stay out of the traders' safe zone."));
    }

    /// <summary>
    ///     IsInsideNoBuildLocation says “no building here” for every no-build location; the
    ///     postfix keeps that answer only for locations whose ban is not lifted.
    /// </summary>
    [HarmonyPatch(typeof(Location), nameof(Location.IsInsideNoBuildLocation))]
    private static class AllowBuilding
    {
        private static void Postfix(Vector3 point, List<Location> ___s_allLocations, ref bool __result)
        {
            if (!__result || !_enabled.Value)
            {
                return;
            }

            // Only a true answer is re-checked: the point stays no-build when any location still
            // bans it by StaysNoBuild. If none does, building is allowed.
            __result = ___s_allLocations.Any(location => StaysNoBuild(location, point));
        }

        /// <summary>
        ///     A location keeps the ban while it is a no-build spot and the point is in it, except
        ///     for the start temple beyond its own 5 m.
        /// </summary>
        private static bool StaysNoBuild(Location location, Vector3 point)
        {
            if (!location.m_noBuild || !location.IsInside(point, 0f, true))
            {
                return false;
            }

            // StartTemple is in BuildableLocations, yet it is handled here before that set is
            // checked, so it keeps a 5 m ban.
            string prefab = Utils.GetPrefabName(location.gameObject.name);
            return prefab == "StartTemple"
                ? Utils.DistanceXZ(location.transform.position, point) < 5f // Start temple: outside its circle doesn't count.
                : !BuildableLocations.Contains(prefab); // Trader camps are buildable now.
        }
    }

    /// <summary>The original no-build test, without the postfix above.</summary>
    [HarmonyPatch]
    private static class VanillaNoBuildZone
    {
        /// <summary>
        /// Harmony copies the unpatched IsInsideNoBuildLocation into this stub, so it returns the
        /// vanilla answer without the AllowBuilding postfix; the throw is replaced when the patch
        /// is applied.
        /// </summary>
        [HarmonyReversePatch]
        [HarmonyPatch(typeof(Location), nameof(Location.IsInsideNoBuildLocation))]
        public static bool Contains(Vector3 point) => throw new System.InvalidOperationException("reverse patch not applied");
    }

    /// <summary>Marks the removals that come from the hammer.</summary>
    [HarmonyPatch(typeof(Player), "RemovePiece")]
    private static class TrackHammerRemoval
    {
        /// <summary>
        /// The flag limits KeepLocationPieces to removals made through Player.RemovePiece; other
        /// CanBeRemoved calls are left alone.
        /// </summary>
        private static void Prefix() => _removingWithHammer = true;

        /// <summary>
        /// A finalizer clears the flag even if RemovePiece throws, so later CanBeRemoved calls are
        /// not treated as hammer removals.
        /// </summary>
        private static void Finalizer() => _removingWithHammer = false;
    }

    /// <summary>
    ///     Pieces not placed by a player that stand in a vanilla no-build zone cannot be removed with the hammer.
    /// </summary>
    [HarmonyPatch(typeof(Piece), nameof(Piece.CanBeRemoved))]
    private static class KeepLocationPieces
    {
        private static void Postfix(Piece __instance, ref bool __result)
        {
            // The vanilla zone test is used on purpose: the patched one would report trader camps
            // as buildable, and world pieces there could then be removed.
            if (__result && _removingWithHammer && _enabled.Value
                && !__instance.IsPlacedByPlayer()
                && VanillaNoBuildZone.Contains(__instance.transform.position))
            {
                __result = false;
            }
        }
    }
}
