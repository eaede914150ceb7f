using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;

namespace ValheimUtilsByAi.Features;

// Crystal walls act as supports, so they can be stacked and hold up what is
// built on them like stone walls. The walls are tracked so that a change of
// the setting applies to those already loaded; with it off, pieces resting
// only on crystal walls collapse.
internal static class StackableCrystalWalls {
    private static ConfigEntry<bool> _enabled = null!;

    private static readonly HashSet<WearNTear> Walls = [];

    [HarmonyPatch(typeof(WearNTear), nameof(WearNTear.Awake))]
    private static class Register {
        private static void Postfix(WearNTear __instance) {
            // Walls that already support are left untracked, so turning the setting off never
            // takes their support away.
            if (__instance.m_supports
                || !Utils.GetPrefabName(__instance.gameObject).StartsWith("crystal_wall")) {
                return;
            }

            Walls.Add(__instance);
            __instance.m_supports = _enabled.Value;
        }
    }

    [HarmonyPatch(typeof(WearNTear), nameof(WearNTear.OnDestroy))]
    private static class Unregister {
        private static void Postfix(WearNTear __instance) {
            Walls.Remove(__instance);
        }
    }

    public static void Bind(ConfigFile config) {
        _enabled = config.Bind("Building", "StackableCrystalWalls", true,
            Plugin.Synced("Crystal walls can be built on top of and against other crystal walls, and hold up what "
            + "is built on them like stone walls. Turning it off makes pieces resting only on crystal "
            + "walls collapse.", null));
        _enabled.SettingChanged += (_, _) => {
            // destroyed walls are dropped before the rest are flipped
            Walls.RemoveWhere(w => w == null);
            foreach (WearNTear wall in Walls) {
                // A change takes effect on loaded walls at once; new ones read the setting in
                // Awake.
                wall.m_supports = _enabled.Value;
            }
        };
    }
}
