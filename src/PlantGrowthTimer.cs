/*
 * Appends a "grows in" line to the hover text of saplings and of picked, player-built bushes. Both
 * patches turn a remaining number of seconds into text through Remaining. A sapling's remaining
 * time is its grow time minus its age, read through delegates to Plant's private methods. A bush's
 * remaining time is its respawn time minus the time since the pick timestamp stored in its ZDO.
 */
using BepInEx.Configuration;
using HarmonyLib;
using System;

namespace ValheimUtilsByAi.Features
{
    /// <summary>
    /// Hover texts say how long until a sapling grows or a planted bush regrows
    /// its harvest. The sapling's grow time and age are read through delegates
    /// to Plant's private methods.
    /// </summary>
    internal static class PlantGrowthTimer
    {
        private static ConfigEntry<bool> _enabled = null;

        public static void Bind(ConfigFile config)
        {
            _enabled = config.Bind("World", "PlantGrowthTimer", true,
                Plugin.Synced("Hovering a sapling or a planted bush shows how long until it grows (or regrows its harvest)."));
        }

        private static string Remaining(double seconds)
        {
            // Zero and negative values land here too, when the timer has already run out.
            if (seconds < 60) return "grows in less than a minute";
            TimeSpan t = TimeSpan.FromSeconds(seconds);
            // For example, 90 seconds gives "grows in 1m" and 3900 seconds gives TotalHours 1.08,
            // which prints as "grows in 1h 05m".
            return t.TotalHours < 1 ? $"grows in {t.Minutes}m" : $"grows in {(int)t.TotalHours}h {t.Minutes:00}m";
        }

        /// <summary>
        /// Both delegates are built once, when the class is initialized, so hovering does no
        /// reflection lookup.
        /// </summary>
        private static readonly Func<Plant, float> GrowTime =
            AccessTools.MethodDelegate<Func<Plant, float>>(AccessTools.Method(typeof(Plant), "GetGrowTime"));
        private static readonly Func<Plant, double> TimeSincePlanted =
            AccessTools.MethodDelegate<Func<Plant, double>>(AccessTools.Method(typeof(Plant), "TimeSincePlanted"));

        [HarmonyPatch(typeof(Plant), nameof(Plant.GetHoverText))]
        private static class SaplingTimer
        {
            private static void Postfix(Plant __instance, ZNetView ___m_nview, ref string __result)
            {
                // The timer is added only while the network view exists and is valid.
                if (!_enabled.Value || ___m_nview == null || !___m_nview.IsValid()) return;
                __result += "\n" + Remaining(GrowTime(__instance) - TimeSincePlanted(__instance));
            }
        }

        [HarmonyPatch(typeof(Pickable), nameof(Pickable.GetHoverText))]
        private static class PlantedPickableTimer
        {
            private static void Postfix(Pickable __instance, bool ___m_picked, ZNetView ___m_nview,
                ref string __result)
            {
                // Only a bush that has been picked and has a positive respawn time has a
                // countdown.
                if (!_enabled.Value || !___m_picked || __instance.m_respawnTimeMinutes <= 0) return;
                // Requiring a Piece limits this to bushes the player built, not wild ones.
                if (___m_nview == null || !___m_nview.IsValid() || __instance.GetComponent<Piece>() == null) return;
                // A missing timestamp is read as "just picked", not as year 1.
                long picked = ___m_nview.GetZDO().GetLong(ZDOVars.s_pickedTime, 0);
                // The ZDO stores the pick time as DateTime ticks.
                double elapsed = picked > 1
                    ? (ZNet.instance.GetTime() - new DateTime(picked)).TotalSeconds
                    : 0;
                // This replaces the vanilla text instead of appending to it. For example, a
                // respawn time of 300 minutes gives 18000 seconds minus the time elapsed since the
                // pick.
                __result = Localization.instance.Localize(__instance.GetHoverName()) +
                           "\n" + Remaining(__instance.m_respawnTimeMinutes * 60 - elapsed);
            }
        }
    }
}
