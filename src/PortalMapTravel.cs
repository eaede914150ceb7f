/*
 * Turns portal use into a choice on the map. A Harmony prefix on TeleportWorld.Teleport runs the
 * vanilla block checks and records the entered portal's position, exit distance and item rule. It
 * then fills Pins with one pin per other portal and opens the large map. A left click picks the
 * nearest pin within a zoom-scaled radius and teleports the player in front of that portal. The
 * patches share static state through _choosing, Pins and the recorded portal values, and leaving
 * large map mode clears the pins and ends choosing. Portal build costs are rescaled from recorded
 * vanilla amounts.
 */
using System;
using System.Collections.Generic;
using System.IO;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;
using static Minimap;

namespace ValheimUtilsByAi.Features;

internal static class PortalMapTravel
{
    private static ConfigEntry<bool> _enabled = null!;
    private static ConfigEntry<float> _costMultiplier = null!;
    private static ConfigEntry<bool> _showOnMap = null!;
    /// <summary>
    /// Bound once by reflection to Minimap's ScreenToWorldPoint, so a click can be turned from
    /// pointer coordinates into a world position.
    /// </summary>
    private static readonly Func<Minimap, Vector3, Vector3> ScreenToWorldPoint =
        AccessTools.MethodDelegate<Func<Minimap, Vector3, Vector3>>(AccessTools.Method(typeof(Minimap), "ScreenToWorldPoint"));
    /// <summary>
    /// Resolved by type name from UnityEngine.ImageConversion and used only to decode the embedded
    /// pin image.
    /// </summary>
    private static readonly Func<Texture2D, byte[], bool> LoadImage =
        AccessTools.MethodDelegate<Func<Texture2D, byte[], bool>>(AccessTools.Method(AccessTools.TypeByName("UnityEngine.ImageConversion"), "LoadImage", new[] { typeof(Texture2D), typeof(byte[]) }));
    private static Sprite? _pinIcon;
    /// <summary>
    /// Holds only the pins this class added, each mapped to its portal's rotation, which gives the
    /// exit direction on travel and lets ClearPins remove exactly these pins.
    /// </summary>
    private static readonly Dictionary<PinData, Quaternion> Pins = new();
    /// <summary>
    /// _exitDistance, _portalPosition and _allowAllItems are copied from the entered portal when
    /// the map opens, because the click that uses them arrives later through Minimap, which has no
    /// portal reference.
    /// </summary>
    private static float _exitDistance;
    private static Vector3 _portalPosition;
    private static bool _allowAllItems;
    /// <summary>
    /// True from the Teleport prefix until the map leaves large mode; it separates travel pins from
    /// the view-only pins that PortalsOnMap shows.
    /// </summary>
    private static bool _choosing;
    /// <summary>
    /// The pulse scales pin size by 1 ± 0.15, that is between 0.85 and 1.15 times m_pinSizeLarge,
    /// with a period of about 2.5 seconds.
    /// </summary>
    private const float PulseSpeed = 2.5f;
    private const float PulseAmount = 0.15f;
    private const float ChooseRange = 5f;
    /// <summary>
    /// Keys are the live Requirement objects of the portal pieces and values are the amounts read
    /// once at startup, so repeated ApplyCost calls never compound the multiplier.
    /// </summary>
    private static readonly Dictionary<Piece.Requirement, int> VanillaAmounts = new();

    public static void Bind(ConfigFile config)
    {
        _enabled = config.Bind("World", "PortalMapTravel", true, Plugin.Synced("Stepping into a portal opens the map with a pin for every portal in the world. Click a pin to travel there; close the map to stay. Portal tags no longer matter."));
        _costMultiplier = config.Bind("World", "PortalCostMultiplier", 1.5f, Plugin.Synced("While PortalMapTravel is on, every material of the portal and stone portal costs this many times the vanilla amount, rounded up. 1 keeps vanilla prices.", new AcceptableValueRange<float>(0.1f, 10f)));
        _showOnMap = config.Bind("World", "PortalsOnMap", true, Plugin.Synced("Every portal in the world is shown on the large map (M) all the time, not only when stepping into one. These pins are for viewing; travel still starts at a portal."));
        // Changing either setting rescales the costs at once. Turning the feature off restores the
        // recorded amounts.
        _enabled.SettingChanged += (_, _) => ApplyCost();
        _costMultiplier.SettingChanged += (_, _) => ApplyCost();
        // FindPortalPieces unsubscribes itself, so the vanilla amounts are captured only on the
        // first notification.
        PrefabManager.OnVanillaPrefabsAvailable += FindPortalPieces;
    }

    private static void FindPortalPieces()
    {
        PrefabManager.OnVanillaPrefabsAvailable -= FindPortalPieces;
        // Any hammer build piece with a TeleportWorld component counts as a portal.
        List<GameObject>? pieces = PrefabManager.Instance.GetPrefab("Hammer")?.GetComponent<ItemDrop>()?.m_itemData.m_shared.m_buildPieces?.m_pieces;
        if (pieces is null)
        {
            Plugin.Log.LogWarning("PortalMapTravel: hammer piece table not found, portal cost unchanged");
            return;
        }

        foreach (GameObject piece in pieces)
        {
            if (piece == null || piece.GetComponent<TeleportWorld>() == null)
            {
                continue;
            }

            foreach (Piece.Requirement resource in piece.GetComponent<Piece>().m_resources)
            {
                VanillaAmounts[resource] = resource.m_amount;
            }

            Plugin.Log.LogInfo("PortalMapTravel: cost multiplier applies to " + piece.name);
        }

        ApplyCost();
    }

    private static void ApplyCost()
    {
        // When the feature is off, a multiplier of 1 writes the recorded vanilla amounts back.
        float multiplier = _enabled.Value ? _costMultiplier.Value : 1f;
        foreach (KeyValuePair<Piece.Requirement, int> entry in VanillaAmounts)
        {
            // Rounds up and never goes below 1: 5 × 1.5 = 7.5 becomes 8, 1 × 0.1 becomes 1, and an
            // amount of 0 also becomes 1.
            entry.Key.m_amount = Mathf.Max(1, Mathf.CeilToInt(entry.Value * multiplier));
        }
    }

    /// <summary>
    /// Caches the sprite only on success, so a missing resource or a failed decode is retried on
    /// the next call and the caller falls back to a stock pin type.
    /// </summary>
    private static Sprite? PinIcon()
    {
        if (_pinIcon != null)
        {
            return _pinIcon;
        }

        using Stream? stream = typeof(PortalMapTravel).Assembly.GetManifestResourceStream("portal-pin.png");
        if (stream == null)
        {
            return null;
        }

        byte[] bytes = new byte[stream.Length];
        _ = stream.Read(bytes, 0, bytes.Length);
        // The 2×2 size is a placeholder that LoadImage replaces with the image's own size. Clamp
        // stops edge pixels from wrapping onto the opposite side.
        Texture2D texture = new Texture2D(2, 2)
        {
            wrapMode = TextureWrapMode.Clamp,
        };
        if (!LoadImage(texture, bytes))
        {
            return null;
        }

        // A centre pivot keeps the icon centred on the portal's map position.
        _pinIcon = Sprite.Create(texture, new Rect(0, 0, texture.width, texture.height), new Vector2(0.5f, 0.5f));
        return _pinIcon;
    }

    private static void ClearPins()
    {
        foreach (PinData pin in Pins.Keys)
        {
            Minimap.instance.RemovePin(pin);
        }

        Pins.Clear();
    }

    /// <summary>
    /// Pass the entered portal's ZDO to leave it off the map, or null to list every portal.
    /// </summary>
    private static void AddPortalPins(ZDO? skip)
    {
        Sprite? icon = PinIcon();
        foreach (ZDO portal in ZDOMan.instance.GetPortalList())
        {
            if (portal == skip)
            {
                continue;
            }

            string cleanTag = portal.GetString(ZDOVars.s_tag).RemoveRichTextTags();
            string author = portal.GetString(ZDOVars.s_tagauthor);
            // With the custom icon the pin uses PinType.None and gets the sprite assigned
            // afterwards; without it, the pin uses Icon4. The label is the tag with rich text
            // stripped, or "$piece_portal" when blank. The pin is not saved or checked and is
            // attributed to the tag author if one is set.
            PinData pin = Minimap.instance.AddPin(
                portal.GetPosition(),
                icon != null ? Minimap.PinType.None : Minimap.PinType.Icon4,
                string.IsNullOrWhiteSpace(cleanTag) ? "$piece_portal" : cleanTag,
                false,
                false,
                0L,
                string.IsNullOrEmpty(author) ? Splatform.PlatformUserID.None : new Splatform.PlatformUserID(author));
            if (icon != null)
            {
                pin.m_icon = icon;
            }

            Pins[pin] = portal.GetRotation();
        }
    }

    /// <summary>
    /// Applies the vanilla block rules in order: the NoPortals key, NoBossPortals during a boss
    /// event or a positive PlayerEvents value, and then the player's item check. Each failure shows
    /// its message and returns false.
    /// </summary>
    private static bool PassesVanillaChecks(Player player, bool allowAllItems)
    {
        if (ZoneSystem.instance.GetGlobalKey(GlobalKeys.NoPortals))
        {
            player.Message(MessageHud.MessageType.Center, "$msg_blocked");
            return false;
        }

        if (ZoneSystem.instance.GetGlobalKey(GlobalKeys.NoBossPortals)
            && (RandEventSystem.instance.GetBossEvent() != null || (ZoneSystem.instance.GetGlobalKey(GlobalKeys.PlayerEvents, out float playerEvent) && playerEvent > 0f)))
        {
            player.Message(MessageHud.MessageType.Center, "$msg_blockedbyboss");
            return false;
        }

        if (!player.IsTeleportable(allowAllItems))
        {
            player.Message(MessageHud.MessageType.Center, "$msg_noteleport");
            return false;
        }

        return true;
    }

    /// <summary>
    /// Returns true after dropping to the small map when the player is more than 5 m from the
    /// recorded portal. The mode change lets SyncPinsWithMapMode clear the pins and reset
    /// _choosing.
    /// </summary>
    private static bool CloseIfWalkedAway(Minimap minimap, Player player)
    {
        if (Vector3.Distance(player.transform.position, _portalPosition) <= ChooseRange)
        {
            return false;
        }

        minimap.SetMapMode(Minimap.MapMode.Small);
        player.Message(MessageHud.MessageType.Center, "Too far from the portal");
        return true;
    }

    [HarmonyPatch(typeof(TeleportWorld), nameof(TeleportWorld.Teleport))]
    private static class OpenMapInsteadOfTeleport
    {
        /// <summary>
        /// Returning true lets vanilla teleport run when the feature is off, in no-map mode or
        /// without a minimap. Every other path returns false, so vanilla tag pairing never runs.
        /// </summary>
        private static bool Prefix(TeleportWorld __instance, Player player)
        {
            if (!_enabled.Value || Game.m_noMap || Minimap.instance == null)
            {
                return true;
            }

            if (player.IsTeleporting() || !PassesVanillaChecks(player, __instance.m_allowAllItems))
            {
                return false;
            }

            _exitDistance = __instance.m_exitDistance;
            _portalPosition = __instance.transform.position;
            _allowAllItems = __instance.m_allowAllItems;
            // Removes any view-only pins first so that only travel pins, minus the entered portal,
            // are listed.
            ClearPins();
            AddPortalPins(__instance.GetComponent<ZNetView>()?.GetZDO());
            // Set before SetMapMode, so that when no other portal exists the SyncPinsWithMapMode
            // postfix does not refill the map with view-only pins.
            _choosing = true;
            if (InventoryGui.IsVisible())
            {
                InventoryGui.instance.Hide();
            }

            Minimap.instance.SetMapMode(Minimap.MapMode.Large);
            player.Message(MessageHud.MessageType.Center, "Click a portal on the map");
            return false;
        }
    }

    [HarmonyPatch(typeof(Minimap), nameof(Minimap.OnMapLeftClick))]
    private static class PickPortalOnClick
    {
        /// <summary>
        /// Ordinary map clicks go to vanilla unless the player is choosing and travel pins exist.
        /// </summary>
        private static bool Prefix(Minimap __instance)
        {
            if (!_enabled.Value || !_choosing || Pins.Count == 0)
            {
                return true;
            }

            Player? player = Player.m_localPlayer;
            if (player == null)
            {
                return true;
            }

            Vector3 clicked = ScreenToWorldPoint(__instance, ZInput.pointerPosition);
            // The hit radius grows with zoom: for example, a remove radius of 10 at zoom 2 accepts
            // pins within 40 units in XZ.
            float maxDistance = __instance.m_removeRadius * __instance.LargeZoom * 2f;
            PinData? target = null;
            // Starting at the maximum means only a pin strictly inside the radius can win, and the
            // nearest one does.
            float best = maxDistance;
            foreach (PinData pin in Pins.Keys)
            {
                float distance = Utils.DistanceXZ(clicked, pin.m_pos);
                if (distance < best)
                {
                    target = pin;
                    best = distance;
                }
            }

            // A click away from every pin is swallowed and the map stays open.
            if (target == null)
            {
                return false;
            }

            // Distance is checked again at click time because the per-frame check runs only in
            // large mode.
            if (CloseIfWalkedAway(__instance, player))
            {
                return false;
            }

            Quaternion rotation = Pins[target];
            // Places the player exitDistance ahead along the target portal's facing and 1 unit up:
            // a portal at (10,0,20) facing +Z with exit distance 1 gives (10,1,21).
            Vector3 destination = target.m_pos + rotation * Vector3.forward * _exitDistance + Vector3.up;
            // The checks run again because events or inventory may have changed while the map was
            // open. The stat counts only when TeleportTo succeeds.
            if (PassesVanillaChecks(player, _allowAllItems) && player.TeleportTo(destination, rotation, true))
            {
                Game.instance.IncrementPlayerStat(PlayerStatType.PortalsUsed);
            }

            // Closing the map, whether travel succeeded or not, ends choosing through
            // SyncPinsWithMapMode.
            __instance.SetMapMode(Minimap.MapMode.Small);
            return false;
        }
    }

    [HarmonyPatch(typeof(Minimap), nameof(Minimap.ShowPinNameInput))]
    private static class BlockNewPinsWhileChoosing
    {
        /// <summary>
        /// With the feature on, pin-name input is allowed only on the large map outside choosing,
        /// so a click during a choice never creates a new pin.
        /// </summary>
        private static bool Prefix(Minimap __instance)
        {
            return !_enabled.Value || (__instance.m_mode == Minimap.MapMode.Large && !_choosing);
        }
    }

    [HarmonyPatch(typeof(Minimap), nameof(Minimap.UpdatePins))]
    private static class DrawPortalPinsOnTop
    {
        /// <summary>
        /// Runs after vanilla repositions its pins and moves each added pin and its label to the
        /// end of its sibling list, so they are drawn above other pins.
        /// </summary>
        private static void Postfix()
        {
            foreach (PinData pin in Pins.Keys)
            {
                if (pin.m_uiElement != null)
                {
                    pin.m_uiElement.SetAsLastSibling();
                }

                RectTransform? label = pin.m_NamePinData?.PinNameRectTransform;
                if (label != null)
                {
                    label.SetAsLastSibling();
                }
            }
        }
    }

    [HarmonyPatch(typeof(Minimap), nameof(Minimap.Update))]
    private static class CancelWhenWalkedAway
    {
        /// <summary>
        /// Repeats the walk-away check every frame while a choice is open on the large map.
        /// </summary>
        private static void Postfix(Minimap __instance)
        {
            Player? player = Player.m_localPlayer;
            if (_choosing && player != null && __instance.m_mode == Minimap.MapMode.Large)
            {
                _ = CloseIfWalkedAway(__instance, player);
            }
        }
    }

    [HarmonyPatch(typeof(Minimap), nameof(Minimap.Update))]
    private static class PulsePortalPins
    {
        private static void Postfix(Minimap __instance)
        {
            if (!_choosing || Pins.Count == 0 || __instance.m_mode != Minimap.MapMode.Large)
            {
                return;
            }

            // Size is computed once per frame and applied to both axes, so pins stay square.
            float size = __instance.m_pinSizeLarge * (1f + Mathf.Sin(Time.time * PulseSpeed) * PulseAmount);
            foreach (PinData pin in Pins.Keys)
            {
                if (pin.m_uiElement == null)
                {
                    continue;
                }

                pin.m_uiElement.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, size);
                pin.m_uiElement.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, size);
            }
        }
    }

    [HarmonyPatch(typeof(Minimap), nameof(Minimap.SetMapMode))]
    private static class SyncPinsWithMapMode
    {
        /// <summary>
        /// Leaving large mode clears the pins and ends choosing. Opening the large map normally,
        /// with no pins and no choice, shows every portal for viewing when PortalsOnMap is on.
        /// </summary>
        private static void Postfix(Minimap __instance)
        {
            if (__instance.m_mode != Minimap.MapMode.Large)
            {
                if (Pins.Count > 0)
                {
                    ClearPins();
                }

                _choosing = false;
                return;
            }

            if (Pins.Count == 0 && !_choosing && _showOnMap.Value)
            {
                AddPortalPins(null);
            }
        }
    }

    [HarmonyPatch(typeof(Game), nameof(Game.ConnectPortals))]
    private static class SendAllPortalsToClients
    {
        /// <summary>
        /// Runs only on the server, after vanilla portal connection, and force-sends every portal's
        /// ZDO to clients, whose pin lists come from their own portal list.
        /// </summary>
        private static void Postfix()
        {
            if ((!_enabled.Value && !_showOnMap.Value) || ZNet.instance == null || !ZNet.instance.IsServer())
            {
                return;
            }

            foreach (ZDO portal in ZDOMan.instance.GetPortalList())
            {
                ZDOMan.instance.ForceSendZDO(portal.m_uid);
            }
        }
    }
}
