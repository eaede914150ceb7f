using BepInEx.Configuration;
using HarmonyLib;

namespace ValheimUtilsByAi.Features;

// The grind and turn of windmills playing back quietly. The loops have a
// maximum volume, so lowering that maximum lowers the sound through the usual
// fade with distance, and a volume of 0 mutes them; the sounds of barley going
// in and flour coming out are other sources and stay.
internal static class QuietWindmills {
    private static ConfigEntry<bool> _enabled = null!;
    private static ConfigEntry<int> _volume = null!;

    public static void Bind(ConfigFile config) {
        _enabled = config.Bind("Crafting", "QuietWindmills", true,
            Plugin.Synced("The grinding and turning blades of windmills play at QuietWindmillsVolume. Adding barley "
            + "and dropping flour sound as in vanilla.", null));
        _volume = config.Bind("Crafting", "QuietWindmillsVolume", 0,
            Plugin.Synced(
                "Volume of windmills grinding and turning, in percent of vanilla: 0 mutes them, 100 is vanilla.",
                new AcceptableValueRange<int>(0, 100)));
    }

    [HarmonyPatch(typeof(Windmill), nameof(Windmill.UpdateAudio))]
    private static class Sound {
        /// <summary>
        /// The vanilla maximum goes into the state, so the scaled value lives only for this one
        /// update.
        /// </summary>
        private static void Prefix(Windmill __instance, out float __state) {
            __state = __instance.m_maxVol;
            if (_enabled.Value) {
                // A volume of 25 turns a maximum of 1 into 0.25; the distance fade then scales
                // from that.
                __instance.m_maxVol *= _volume.Value / 100f;
            }
        }

        /// <summary>
        /// Restored in a finalizer so a throwing update can never leave the maximum scaled down.
        /// </summary>
        private static void Finalizer(Windmill __instance, float __state) {
            __instance.m_maxVol = __state;
        }
    }
}
