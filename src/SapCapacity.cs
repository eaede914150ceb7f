using System.Collections.Generic;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace ValheimUtilsByAi.Features;

// Sap extractors holding up to SapCapacityAmount instead of 10, and taking
// what their ancient root regrew while you were away at once instead of one
// sap at a time.
internal static class SapCapacity {
    private static ConfigEntry<bool> _enabled = null!;
    private static ConfigEntry<int> _amount = null!;

    public static void Bind(ConfigFile config) {
        _enabled = config.Bind("Crafting", "SapCapacity", true,
            Plugin.Synced("Sap extractors hold up to SapCapacityAmount sap instead of 10, and when you come back the "
            + "extractor takes everything the ancient root under it regrew while you were away at once, up "
            + "to the root's 50.", null));
        _amount = config.Bind("Crafting", "SapCapacityAmount", 50,
            Plugin.Synced(
                "Most sap an extractor holds. An ancient root holds 50 and regrows about 9 an hour, so 50 "
                + "takes a full root at once.",
                new AcceptableValueRange<int>(10, 1000)));
    }

    private static readonly AccessTools.FieldRef<SapCollector, ZNetView> CollectorView =
        AccessTools.FieldRefAccess<SapCollector, ZNetView>("m_nview");
    private static readonly AccessTools.FieldRef<SapCollector, ResourceRoot> CollectorRoot =
        AccessTools.FieldRefAccess<SapCollector, ResourceRoot>("m_root");
    private static readonly AccessTools.FieldRef<ResourceRoot, ZNetView> RootView =
        AccessTools.FieldRefAccess<ResourceRoot, ZNetView>("m_nview");
    private static readonly System.Action<ResourceRoot> RootUpdateTick =
        AccessTools.MethodDelegate<System.Action<ResourceRoot>>(
            AccessTools.Method(typeof(ResourceRoot), nameof(ResourceRoot.UpdateTick)), virtualCall: true);

    // The raised capacity holds while the hover text, the tick and the
    // effects update read it; the vanilla value is restored after each.
    [HarmonyPatch]
    private static class ExtractorCapacity {
        private static IEnumerable<MethodBase> TargetMethods() {
            yield return AccessTools.Method(typeof(SapCollector), nameof(SapCollector.GetHoverText));
            yield return AccessTools.Method(typeof(SapCollector), "UpdateTick");
            yield return AccessTools.Method(typeof(SapCollector), "RPC_UpdateEffects");
        }

        /// <summary>
        /// The state is nullable so the finalizer can tell whether the prefix ran.
        /// </summary>
        private static void Prefix(SapCollector __instance, out int? __state) {
            __state = __instance.m_maxLevel;
            if (_enabled.Value) {
                // Max keeps a prefab that already holds more than the setting from being lowered.
                __instance.m_maxLevel = Mathf.Max(__instance.m_maxLevel, _amount.Value);
            }
        }

        private static void Finalizer(SapCollector __instance, int? __state) {
            if (__state.HasValue) {
                __instance.m_maxLevel = __state.Value;
            }

            // A fitted amount that no drain used is dropped here, so it never carries over into an
            // unrelated drain.
            _fitted = null;
        }
    }

    // While the root can give sap the vanilla clock runs; otherwise no time
    // passes for the extractor.
    [HarmonyPatch(typeof(SapCollector), nameof(SapCollector.GetTimeSinceLastUpdate))]
    private static class Clock {
        /// <summary>
        /// When the root has no sap to give, the clock reports no time passed, so the extractor
        /// does not bank time it cannot fill.
        /// </summary>
        private static bool Prefix(SapCollector __instance, ref float __result) {
            if (!_enabled.Value) {
                return true;
            }

            ResourceRoot root = CollectorRoot(__instance);
            if (root != null) {
                // The root's owner brings its level up to date before it is
                // read.
                ZNetView rootView = RootView(root);
                if (rootView != null && rootView.IsOwner()) {
                    // Only the owner ticks the root, so its level is current before CanDrain reads
                    // it.
                    RootUpdateTick(root);
                }

                if (root.CanDrain(1)) {
                    return true;
                }
            }

            __result = 0;
            return false;
        }
    }

    // Each increase is fitted to the room left in the extractor and to what
    // the root holds, and the drain below takes that same amount.
    [HarmonyPatch(typeof(SapCollector), nameof(SapCollector.IncreseLevel))]
    private static class Fit {
        private static void Prefix(SapCollector __instance, ref int i) {
            if (!_enabled.Value) {
                return;
            }

            ResourceRoot root = CollectorRoot(__instance);
            if (root == null) {
                return;
            }

            // Room is the raised maximum less the current level, for example 50 less 12 leaves 38.
            int room = __instance.m_maxLevel - CollectorView(__instance).GetZDO().GetInt(ZDOVars.s_level);
            ZNetView rootView = RootView(root);
            // The owner takes all but the last sap of the root, so a level of 20.3 gives 21 - 1 =
            // 20; other clients take 1 at a time.
            int waiting = rootView != null && rootView.IsOwner()
                ? Mathf.CeilToInt(root.GetLevel()) - 1 : 1;
            // Never below 0, so a full extractor asks for nothing.
            i = Mathf.Max(0, Mathf.Min(i, Mathf.Min(room, waiting)));
            _fitted = i;
        }
    }

    private static int? _fitted;

    // Drains the fitted amount instead of the vanilla one; nothing is drained
    // for 0.
    [HarmonyPatch(typeof(ResourceRoot), nameof(ResourceRoot.Drain))]
    private static class DrainFitted {
        private static bool Prefix(ref float amount, ref bool __result) {
            // Without a fitted amount, the drain runs as in vanilla.
            if (_fitted is not { } fitted) {
                return true;
            }

            amount = fitted;
            // Cleared at once, so the amount is used by only one drain.
            _fitted = null;
            if (amount > 0) {
                return true;
            }

            // A fitted amount of 0 drains nothing and reports that no drain took place.
            __result = false;
            return false;
        }
    }

    // Spawns the extracted sap in full stacks instead of one item per sap.
    [HarmonyPatch(typeof(SapCollector), nameof(SapCollector.RPC_Extract))]
    private static class ExtractStacks {
        private static bool Prefix(SapCollector __instance) {
            if (!_enabled.Value) {
                return true;
            }

            ZNetView nview = CollectorView(__instance);
            if (nview == null || !nview.IsValid()) {
                return true;
            }

            int level = nview.GetZDO().GetInt(ZDOVars.s_level);
            if (level <= 0) {
                return true;
            }

            ItemDrop prefab = __instance.m_spawnItem;
            // Max with 1 keeps the loop going even if a prefab has a maximum stack of 0.
            int stack = Mathf.Max(1, prefab.m_itemData.m_shared.m_maxStackSize);
            Vector3 point = __instance.m_spawnPoint.position;
            __instance.m_spawnEffect.Create(point, Quaternion.identity);
            // For example, a level of 120 with a maximum stack of 50 spawns stacks of 50, 50 and
            // 20.
            int left = level * Game.instance.ScaleDrops(prefab.m_itemData, 1);
            while (left > 0) {
                Object.Instantiate(prefab, point + Random.insideUnitSphere * 0.2f,
                    Quaternion.identity).SetStack(Mathf.Min(left, stack));
                left -= stack;
            }

            // The level is reset and every client is told to refresh its effects, as the vanilla
            // extract does.
            nview.GetZDO().Set(ZDOVars.s_level, 0);
            nview.InvokeRPC(ZNetView.Everybody, "RPC_UpdateEffects");
            return false;
        }
    }
}
