using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using UnityEngine;

namespace ValheimUtilsByAi.Features;

/// <summary>
/// Equipping a one-handed weapon with an empty offhand also equips a shield, and unequipping the
/// weapon unequips the shield too. The shield comes from the hotbar: the one last used, else the
/// leftmost.
/// </summary>
internal static class AutoShield
{
	private static readonly AccessTools.FieldRef<Humanoid, ItemDrop.ItemData> LeftItem =
		AccessTools.FieldRefAccess<Humanoid, ItemDrop.ItemData>("m_leftItem");
	private static readonly AccessTools.FieldRef<Player, List<Player.MinorActionData>> ActionQueue =
		AccessTools.FieldRefAccess<Player, List<Player.MinorActionData>>("m_actionQueue");
	private static readonly Func<Player, ItemDrop.ItemData, bool> ToggleEquipped =
		AccessTools.MethodDelegate<Func<Player, ItemDrop.ItemData, bool>>(
			AccessTools.Method(typeof(Player), "ToggleEquipped"));

	private static ItemDrop.ItemData? _lastShield;
	private static ItemDrop.ItemData? _queuedShield;
	private static ConfigEntry<bool> _enabled = null!;

	public static void Bind(ConfigFile config)
	{
		_enabled = config.Bind("Combat", "AutoShield", true,
			Plugin.Synced("Equipping a one-handed weapon with nothing in your left hand also " +
			              "equips a shield from your hotbar (the one you used last, else the " +
			              "leftmost), and unequipping that weapon unequips the shield too."));
	}

	/// <summary>Track the last shield and equip or unequip a shield alongside a one-handed weapon.</summary>
	private static void OnHandChanged(Player player, ItemDrop.ItemData item, bool equipped)
	{
		if (item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Shield)
		{
			if (equipped)
				_lastShield = item;
			return;
		}
		if (item.m_shared.m_itemType != ItemDrop.ItemData.ItemType.OneHandedWeapon)
			return;
		ItemDrop.ItemData left = LeftItem(player);
		// The shield in the left hand is remembered even when nothing is toggled, so it stays the
		// preferred choice later.
		bool shield = left != null && left.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Shield;
		if (shield)
			_lastShield = left;
		// Only an empty left hand gets a shield, and only an equipped shield is unequipped with
		// the weapon.
		if (equipped && left == null)
			Toggle(player, FindShield(player));
		else if (!equipped && shield)
			Toggle(player, left);
	}

	/// <summary>
	/// Toggle the shield unless an equip action for it is already queued, and remember it when
	/// the toggle was queued rather than applied at once.
	/// </summary>
	private static void Toggle(Player player, ItemDrop.ItemData? shield)
	{
		if (shield == null || player.IsEquipActionQueued(shield))
			return;
		ToggleEquipped(player, shield);
		// Checked again after the toggle: a queued action means the change happens later, and a
		// later manual toggle must be able to cancel it.
		if (player.IsEquipActionQueued(shield))
			_queuedShield = shield;
	}

	/// <summary>The shield carried last, else the leftmost shield in the top row.</summary>
	private static ItemDrop.ItemData? FindShield(Player player)
	{
		Inventory inventory = player.GetInventory();
		if (IsUsableShield(_lastShield, inventory))
			return _lastShield;
		// Scans the top row from the left, so the leftmost usable shield wins.
		for (int x = 0; x < inventory.GetWidth(); x++)
		{
			ItemDrop.ItemData? item = inventory.GetItemAt(x, 0);
			if (IsUsableShield(item, inventory))
				return item;
		}
		return null;
	}

	private static bool IsUsableShield(ItemDrop.ItemData? item, Inventory inventory)
	{
		// A shield moved off the hotbar, dropped, or broken is skipped, including the remembered
		// one.
		return item != null
		       && item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Shield
		       && item.m_gridPos.y == 0 // the hotbar row
		       && inventory.ContainsItem(item)
		       && (!item.m_shared.m_useDurability || item.m_durability > 0);
	}

	/// <summary>
	/// Drop a queued auto-shield toggle when another weapon, shield or tool is toggled, and react
	/// to equip changes that take effect at once.
	/// </summary>
	[HarmonyPatch(typeof(Player), "ToggleEquipped")]
	private static class TogglePatch
	{
		private static void Prefix(Player __instance, ItemDrop.ItemData item, out bool __state)
		{
			// The equipped state before the toggle lets the postfix react only when the toggle
			// applied at once, since a queued toggle leaves it unchanged.
			__state = __instance.IsItemEquiped(item);
			if (!_enabled.Value || __instance != Player.m_localPlayer || _queuedShield == null)
				return;
			if (!item.IsWeapon()
			    && item.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Shield
			    && item.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Tool)
				return;
			// Toggling the queued shield itself already cancels its action, so removing it here
			// would act on it twice.
			if (item != _queuedShield)
				__instance.RemoveEquipAction(_queuedShield);
			// Cleared for every weapon, shield or tool toggle, so a pending auto-shield never
			// outlives the player's next hand choice.
			_queuedShield = null;
		}

		private static void Postfix(Player __instance, ItemDrop.ItemData item, bool __state)
		{
			if (!_enabled.Value || __instance != Player.m_localPlayer)
				return;
			bool equipped = __instance.IsItemEquiped(item);
			if (equipped != __state)
				OnHandChanged(__instance, item, equipped);
		}
	}

	/// <summary>
	/// React when a queued equip or unequip action has finished.
	/// </summary>
	[HarmonyPatch(typeof(Player), "UpdateActionQueue")]
	private static class QueuePatch
	{
		private static void Prefix(Player __instance, out Player.MinorActionData? __state)
		{
			List<Player.MinorActionData> queue = ActionQueue(__instance);
			// Only the head of the queue is captured; the postfix compares it to the new head to
			// tell whether that action finished during this update.
			__state = _enabled.Value && queue.Count > 0 ? queue[0] : null;
		}

		private static void Postfix(Player __instance, Player.MinorActionData? __state)
		{
			if (__state == null || __instance != Player.m_localPlayer)
				return;
			List<Player.MinorActionData> queue = ActionQueue(__instance);
			// The head is unchanged, so the action is still running and nothing has taken effect
			// yet.
			if (queue.Count > 0 && queue[0] == __state)
				return;
			bool equipped = __instance.IsItemEquiped(__state.m_item);
			// A removed or cancelled action also leaves the queue, so the hand change is counted
			// only when the equipped state matches the action type.
			if ((__state.m_type == Player.MinorActionData.ActionType.Equip && equipped)
			    || (__state.m_type == Player.MinorActionData.ActionType.Unequip && !equipped))
			{
				OnHandChanged(__instance, __state.m_item, equipped);
			}
		}
	}
}
