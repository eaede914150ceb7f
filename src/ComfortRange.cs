/*
 * Overrides the search radius passed to Piece.GetAllComfortPiecesInRadius with the configured
 * range while the feature is enabled, so every caller counts comfort pieces from that distance.
 */
using BepInEx.Configuration;
using HarmonyLib;

namespace ValheimUtilsByAi.Features;

/// <summary>
///     Counts the comfort pieces from further away: every call of Piece.GetAllComfortPiecesInRadius
///     uses the configured radius instead of the one passed in.
/// </summary>
[HarmonyPatch(typeof(Piece), nameof(Piece.GetAllComfortPiecesInRadius))]
internal static class ComfortRange
{
    private static ConfigEntry<bool> _enabled;
    private static ConfigEntry<float> _rangeMeters;

    public static void Bind(ConfigFile config)
    {
        _enabled = config.Bind("Building", "ComfortRange", true, Plugin.Synced(
            "Beds, chairs, rugs, fires and other comfort pieces count towards your comfort level from up to ComfortRangeMeters away " +
            "instead of the vanilla 10 m. Resting still starts only near a burning fire, sitting or under a roof; the longer range only " +
            "raises the comfort level, which sets how long Rested lasts."));
        // BepInEx clamps values outside 1 to 64 through the acceptable range.
        _rangeMeters = config.Bind("Building", "ComfortRangeMeters", 20f, Plugin.Synced(
            "How far from you, in meters, a comfort piece still counts. Vanilla is 10.",
            new AcceptableValueRange<float>(1f, 64f)));
    }

    private static void Prefix(ref float radius)
    {
        if (!_enabled.Value)
        {
            return;
        }

        // Replaces the caller's argument, so with the defaults a call that asks for 10 m searches
        // 20 m. When the feature is disabled, the caller's radius is kept.
        radius = _rangeMeters.Value;
    }
}
