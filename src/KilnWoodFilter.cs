/*
 * Limits the charcoal kiln to the configured wood. A prefix on Smelter.OnAddOre and
 * FindCookableItem swaps the kiln's m_conversion list for a filtered copy, and a finalizer puts
 * the original list back afterwards, so the kiln's stored data stays unchanged. The config string
 * is parsed into a case-insensitive set, re-parsed whenever the setting changes, and checked once
 * per parse against the kiln's real conversions.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;

namespace ValheimUtilsByAi.Features
{
    /// <summary>Narrows the charcoal kiln to plain wood by hiding the other conversions while OnAddOre/FindCookableItem run.</summary>
    internal static class KilnWoodFilter
    {
        private const string KilnPieceName = "$piece_charcoalkiln";

        private static ConfigEntry<bool> _enabled = null!;
        private static ConfigEntry<string> _allowedWood = null!;
        private static HashSet<string> _allowedNames = null!;
        /// <summary>
        /// Reset on each parse, so the warning runs once per configuration value.
        /// </summary>
        private static bool _allowedNamesChecked;

        public static void Bind(ConfigFile config)
        {
            _enabled = config.Bind("Crafting", "KilnWoodFilter", true,
                Plugin.Synced(
                    "The charcoal kiln only accepts the wood types listed in KilnAllowedWood. Other wood " +
                    "(fine wood, core wood, ...) is refused with the vanilla \"won't work\" message."));
            _allowedWood = config.Bind("Crafting", "KilnAllowedWood", "Wood",
                Plugin.Synced(
                    "Comma-separated item prefab names the kiln accepts when KilnWoodFilter is on. " +
                    "Vanilla kiln wood: Wood, FineWood, RoundLog, Blackwood."));
            ParseAllowedWood();
            _allowedWood.SettingChanged += (_, _) => ParseAllowedWood();
        }

        private static void ParseAllowedWood()
        {
            // Entries are trimmed and blanks dropped: "Wood, FineWood,," becomes {Wood, FineWood}.
            _allowedNames = new HashSet<string>(_allowedWood.Value.Split(',').Select(name => name.Trim())
                .Where(name => name.Length > 0), StringComparer.OrdinalIgnoreCase);
            _allowedNamesChecked = false;
        }

        private static void WarnAboutNonKilnWood(List<Smelter.ItemConversion> kilnConversions)
        {
            _allowedNamesChecked = true;
            var kilnWood = kilnConversions.Where(conversion => conversion.m_from != null)
                .Select(conversion => conversion.m_from.gameObject.name).ToList();
            // Configured names that match no kiln conversion are reported, because the filter can
            // only keep conversions the kiln already has.
            var ignored = _allowedNames.Where(name => !kilnWood.Contains(name, StringComparer.OrdinalIgnoreCase))
                .ToList();
            if (ignored.Count > 0)
            {
                Plugin.Log.LogWarning(
                    $"KilnAllowedWood: ignoring {string.Join(", ", ignored)}; the charcoal kiln only takes " +
                    $"{string.Join(", ", kilnWood)}");
            }
        }

        [HarmonyPatch]
        private static class Patch
        {
            private static IEnumerable<MethodBase> TargetMethods()
            {
                yield return AccessTools.Method(typeof(Smelter), "OnAddOre");
                yield return AccessTools.Method(typeof(Smelter), "FindCookableItem");
            }

            private static void Prefix(Smelter __instance, out List<Smelter.ItemConversion> __state)
            {
                // The original list is saved before any check, so the finalizer always restores
                // exactly what was there.
                __state = __instance.m_conversion;
                if (!_enabled.Value || __instance.m_name != KilnPieceName)
                {
                    return;
                }

                if (!_allowedNamesChecked)
                {
                    WarnAboutNonKilnWood(__state);
                }

                // Kiln conversions whose source is null are dropped; an empty allowed set leaves
                // the kiln accepting nothing.
                __instance.m_conversion = __state
                    .Where(conversion => conversion.m_from != null &&
                                         _allowedNames.Contains(conversion.m_from.gameObject.name)).ToList();
            }

            /// <summary>
            /// A finalizer runs even if the patched method throws, so the filtered list never stays
            /// on the kiln.
            /// </summary>
            private static void Finalizer(Smelter __instance, List<Smelter.ItemConversion> __state)
            {
                if (__state != null)
                {
                    __instance.m_conversion = __state;
                }
            }
        }
    }
}
