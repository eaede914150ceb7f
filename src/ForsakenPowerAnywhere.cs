/*
 * Adds a button to the Escape menu that switches the local player's Forsaken power. A postfix on
 * Menu.Show clones the settings button the first time a known power exists, then shows or hides it
 * and refreshes its label on every later show. Clicking cycles through the known powers in the
 * order of Powers. A power counts as known when the player has its unique key, its boss key is set
 * globally and ObjectDB has its status effect.
 */
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace ValheimUtilsByAi.Features
{
    /// <summary>
    /// Button in the Escape menu that switches to the next Forsaken power among those already
    /// picked at a guardian stone, instead of walking back to the stones. The cooldown and a
    /// running power are not affected.
    /// </summary>
    [HarmonyPatch(typeof(Menu), nameof(Menu.Show))]
    internal static class ForsakenPowerAnywhere
    {
        /// <summary>
        /// Cycling follows this order, skipping powers that are not known.
        /// </summary>
        private static readonly string[] Powers =
        {
            "GP_Eikthyr", "GP_TheElder", "GP_Bonemass",
            "GP_Moder", "GP_Yagluth", "GP_Queen",
            "GP_Ashlands", "GP_DeepNorth"
        };

        // Names shown on the button.
        private static readonly Dictionary<string, string> EnglishNames = new()
        {
            ["GP_Eikthyr"] = "Eikthyr",
            ["GP_TheElder"] = "The Elder",
            ["GP_Bonemass"] = "Bonemass",
            ["GP_Moder"] = "Moder",
            ["GP_Yagluth"] = "Yagluth",
            ["GP_Queen"] = "The Queen",
            ["GP_Ashlands"] = "Fader",
            ["GP_DeepNorth"] = "Deep North"
        };

        // Global key set when the boss granting each power was defeated.
        private static readonly Dictionary<string, string> BossKeys = new()
        {
            ["GP_Eikthyr"] = "defeated_eikthyr",
            ["GP_TheElder"] = "defeated_gdking",
            ["GP_Bonemass"] = "defeated_bonemass",
            ["GP_Moder"] = "defeated_dragon",
            ["GP_Yagluth"] = "defeated_goblinking",
            ["GP_Queen"] = "defeated_queen",
            ["GP_Ashlands"] = "defeated_fader",
            ["GP_DeepNorth"] = "defeated_frozenking_p3"
        };

        private static ConfigEntry<bool> _enabled = null!;
        /// <summary>
        /// Created lazily and reused across menu openings.
        /// </summary>
        private static Button _button;

        public static void Bind(ConfigFile config)
        {
            _enabled = config.Bind("Combat", nameof(ForsakenPowerAnywhere), true,
                Plugin.Synced(
                    "Adds a button to the Escape menu that switches your Forsaken power to the next one you " +
                    "already picked at a guardian stone, so you don't have to walk back to the stones. The " +
                    "cooldown and any running power are not affected."));
        }

        private static void Postfix(Menu __instance)
        {
            var player = Player.m_localPlayer;
            bool show = _enabled.Value && player != null && KnownPowers(player).Count > 0;
            // A destroyed button compares equal to null, so a fresh clone is made when the old one
            // is gone.
            if (_button == null)
            {
                if (!show)
                {
                    return;
                }

                var source = __instance.m_settingsButton;
                // Cloning the settings button keeps the menu's styling and layout.
                _button = Object.Instantiate(source, source.transform.parent);
                _button.name = "ForsakenPowerButton";
                _button.transform.SetSiblingIndex(source.transform.GetSiblingIndex() + 1);
                // A new event drops the listeners copied from the settings button.
                _button.onClick = new Button.ButtonClickedEvent();
                _button.onClick.AddListener(Cycle);
            }

            _button.gameObject.SetActive(show);
            if (show)
            {
                UpdateLabel(player);
            }
        }

        private static void Cycle()
        {
            var player = Player.m_localPlayer;
            if (!_enabled.Value || player == null)
            {
                return;
            }

            var known = KnownPowers(player);
            if (known.Count == 0)
            {
                return;
            }

            // IndexOf gives -1 when the current power is not in the list, so the first known power
            // is picked; with three known powers and index 2, (2 + 1) % 3 selects index 0.
            int index = known.IndexOf(player.GetGuardianPowerName());
            player.SetGuardianPower(known[(index + 1) % known.Count]);
            UpdateLabel(player);
        }

        private static List<string> KnownPowers(Player player)
        {
            // The status effect test relies on Unity's object-to-bool conversion, which is false
            // when ObjectDB lacks that power.
            return Powers.Where(power => player.HaveUniqueKey(power) && ZoneSystem.instance != null &&
                ZoneSystem.instance.GetGlobalKey(BossKeys[power]) && ObjectDB.instance.GetStatusEffect(power.GetStableHashCode()))
                .ToList();
        }

        private static void UpdateLabel(Player player)
        {
            // A current power missing from the table leaves name null and shows "-".
            EnglishNames.TryGetValue(player.GetGuardianPowerName(), out string? name);
            _button.GetComponentInChildren<TMPro.TMP_Text>().text = "Forsaken power: " + (name ?? "-");
        }
    }
}
