using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace ValheimUtilsByAi.Features;

// Tamed animals' calls played at a lower volume. Only their at-will calls are
// turned down: attacks, getting hurt, breeding, eating and wild animals stay
// as in vanilla.
internal static class QuietTamedAnimals {
    // A ZDO flag, copied with the rest of the ZDO when an object syncs to
    // players near it, so the sound is turned down for them too.
    private static readonly int CallKey = "mh_QuietTamedAnimalsCall".GetStableHashCode();

    // Set while a tamed animal's call is being played.
    private static bool _inCall = false;

    private static ConfigEntry<bool> _enabled = null!;
    private static ConfigEntry<int> _volume = null!;

    public static void Bind(ConfigFile config) {
        _enabled = config.Bind("World", "QuietTamedAnimals", true,
            Plugin.Synced("Tamed animals' calls (lox moo, wolf howl, grunts and clucks of boars, hens and asksvin) "
            + "play at QuietTamedAnimalsVolume. Attacks, getting hurt, eating, breeding and wild "
            + "animals sound as in vanilla.", null));
        _volume = config.Bind("World", "QuietTamedAnimalsVolume", 0,
            Plugin.Synced(
                "Volume of tamed animals' calls, in percent of vanilla: 0 mutes them, 100 is vanilla.",
                new AcceptableValueRange<int>(0, 100)));
    }

    /// <summary>
    /// Only tamed animals count, and those that start tamed are left out; a call during an attack
    /// is never turned down, so attack sounds keep their vanilla volume.
    /// </summary>
    private static bool IsTamedCall(Character? character) {
        if (character == null || character.IsPlayer() || !character.IsTamed()) {
            return false;
        }

        Tameable? tameable = character.GetComponent<Tameable>();
        return (tameable is null || !tameable.m_startsTamed) && !character.InAttack();
    }

    [HarmonyPatch(typeof(BaseAI), nameof(BaseAI.DoIdleSound))]
    private static class IdleSound {
        /// <summary>
        /// The flag covers only the time the idle sound is being spawned, so effects created inside
        /// the call pick it up.
        /// </summary>
        private static void Prefix(Character ___m_character) {
            _inCall = IsTamedCall(___m_character);
        }

        /// <summary>
        /// A finalizer runs even when the original throws, so the flag can never stay set and quiet
        /// later sounds.
        /// </summary>
        private static void Finalizer() {
            _inCall = false;
        }
    }

    [HarmonyPatch(typeof(AnimationEffect), nameof(AnimationEffect.Effect))]
    private static class AnimationSound {
        private static void Prefix(AnimationEffect __instance) {
            // Animation effects sit on child objects, so the character is looked up in the
            // parents.
            _inCall = IsTamedCall(__instance.GetComponentInParent<Character>());
        }

        private static void Finalizer() {
            _inCall = false;
        }
    }

    // On other clients the sound object is created from the marked ZDO, so
    // its sources are turned down there as well.
    [HarmonyPatch(typeof(ZNetScene), nameof(ZNetScene.CreateObject))]
    private static class RemoteCopy {
        /// <summary>
        /// A plain ZSFX volume change is local, so remote copies get it from the ZDO flag.
        /// </summary>
        private static void Postfix(ZDO zdo, GameObject __result) {
            if (__result == null || !_enabled.Value || !zdo.GetBool(CallKey)) {
                return;
            }

            foreach (ZSFX sfx in __result.GetComponentsInChildren<ZSFX>()) {
                // With the volume setting at 40 the modifier is 0.4; at 0 the sound is silent.
                sfx.SetVolumeModifier(_volume.Value / 100f);
            }
        }
    }

    [HarmonyPatch(typeof(ZNetView), nameof(ZNetView.Awake))]
    private static class FlagCopy {
        private static void Postfix(ZNetView __instance) {
            // Only the owner writes the ZDO, and only for objects created while a tamed call is
            // playing.
            if (_inCall && __instance.IsValid() && __instance.IsOwner()) {
                __instance.GetZDO().Set(CallKey, true);
            }
        }
    }

    [HarmonyPatch(typeof(ZSFX), nameof(ZSFX.Awake))]
    private static class Volume {
        private static void Postfix(ZSFX __instance) {
            // The flag is read again here because a call can be marked while the setting is off.
            if (_inCall && _enabled.Value) {
                __instance.SetVolumeModifier(_volume.Value / 100f);
            }
        }
    }
}
