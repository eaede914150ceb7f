using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace ValheimUtilsByAi.Features;

/// <summary>
/// Dead creatures vanish and drop their loot after FastCorpseDropSeconds, restarting the ragdoll's DestroyNow timer,
/// clamped so nothing ever takes longer than vanilla. Ragdolls without a CharacterDrop (player bodies) and bosses
/// keep the vanilla timing.
/// </summary>
[HarmonyPatch(typeof(Ragdoll), nameof(Ragdoll.Setup))]
internal static class FastCorpseDrop
{
    private static ConfigEntry<bool> _enabled = null!;
    private static ConfigEntry<float> _seconds = null!;

    public static void Bind(ConfigFile config)
    {
        _enabled = config.Bind("Combat", nameof(FastCorpseDrop), true,
            Plugin.Synced("Dead creatures vanish and drop their loot after FastCorpseDropSeconds instead of lying around for several seconds. Player bodies and bosses keep the vanilla timing."));
        _seconds = config.Bind("Combat", $"{nameof(FastCorpseDrop)}Seconds", 0.5f,
            Plugin.Synced("Seconds a dead creature's body stays before it vanishes and drops loot. Never makes it slower than vanilla.", new AcceptableValueRange<float>(0.1f, 10f)));
    }

    private static void Postfix(Ragdoll __instance, CharacterDrop characterDrop)
    {
        // Null characterDrop means a player body, which keeps the vanilla timing.
        if (!_enabled.Value || characterDrop == null)
            return;
        if (characterDrop.TryGetComponent<Character>(out var character) && character.IsBoss())
            return;
        // Cancels the vanilla scheduled DestroyNow so it does not still run at its original time.
        __instance.CancelInvoke("DestroyNow");
        // Min with the ragdoll's own lifetime means a shorter vanilla ttl is never lengthened; the
        // 1 second repeat retries if a call does not destroy it.
        __instance.InvokeRepeating("DestroyNow", Mathf.Min(__instance.m_ttl, _seconds.Value), 1f);
    }
}
