// Stand-in for the game's Humanoid: a character with an inventory and equipment slots (hands,
// armor, ammo) plus the weapons hidden while swimming or resting.
using UnityEngine;

/// <summary>
/// Keeps an 8-by-4 inventory and one field per equipment slot. EquipItem accepts only equipable
/// items already in the inventory. It clears whatever the new item displaces by type: a two-handed
/// weapon, bow or atgeir empties both hands, while a one-handed item or shield removes only a
/// two-handed item from the other hand. It then sets m_equipped and calls OnEquipmentChanged.
/// HideHandItems parks the hand items in the hidden fields, and ShowHandItems re-equips them from
/// there.
/// </summary>
public class Humanoid : Character
{
    public Inventory m_inventory = new Inventory("Inventory", null, 8, 4);
    public ItemDrop.ItemData m_rightItem;
    public ItemDrop.ItemData m_leftItem;
    public ItemDrop.ItemData m_chestItem;
    public ItemDrop.ItemData m_legItem;
    public ItemDrop.ItemData m_helmetItem;
    public ItemDrop.ItemData m_shoulderItem;
    public ItemDrop.ItemData m_utilityItem;
    public ItemDrop.ItemData m_trinketItem;
    public ItemDrop.ItemData m_ammoItem;
    public ItemDrop.ItemData m_hiddenRightItem;
    public ItemDrop.ItemData m_hiddenLeftItem;
    public EffectList m_consumeItemEffects = new EffectList();

    public override void Awake()
    {
        m_inventory = new Inventory("Inventory", null, 8, 4);
        base.Awake();
    }

    public ItemDrop.ItemData RightItem => m_rightItem;

    public ItemDrop.ItemData LeftItem => m_leftItem;

    public Inventory GetInventory() => m_inventory;

    public bool IsItemEquiped(ItemDrop.ItemData item) =>
        item != null && (m_rightItem == item || m_leftItem == item || m_chestItem == item || m_legItem == item
                         || m_helmetItem == item || m_shoulderItem == item || m_utilityItem == item
                         || m_trinketItem == item || m_ammoItem == item);

    /// <summary>
    /// Here triggerEquipEffects is only passed on to UnequipItem and no equip effects ever play,
    /// whereas the game's Humanoid creates its equip effects when the flag is true.
    /// </summary>
    public bool EquipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null || !item.IsEquipable() || !m_inventory.ContainsItem(item))
            return false;
        if (IsItemEquiped(item))
            return true;
        switch (item.m_shared.m_itemType)
        {
            case ItemDrop.ItemData.ItemType.OneHandedWeapon:
            case ItemDrop.ItemData.ItemType.Torch:
            case ItemDrop.ItemData.ItemType.Tool:
                if (m_leftItem != null && IsTwoHanded(m_leftItem))
                    UnequipItem(m_leftItem, triggerEquipEffects);
                UnequipItem(m_rightItem, triggerEquipEffects);
                m_rightItem = item;
                break;
            case ItemDrop.ItemData.ItemType.Shield:
                if (m_rightItem != null && IsTwoHanded(m_rightItem))
                    UnequipItem(m_rightItem, triggerEquipEffects);
                UnequipItem(m_leftItem, triggerEquipEffects);
                m_leftItem = item;
                break;
            case ItemDrop.ItemData.ItemType.Bow:
            case ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft:
                UnequipItem(m_rightItem, triggerEquipEffects);
                UnequipItem(m_leftItem, triggerEquipEffects);
                m_leftItem = item;
                break;
            case ItemDrop.ItemData.ItemType.TwoHandedWeapon:
            case ItemDrop.ItemData.ItemType.Attach_Atgeir:
                UnequipItem(m_rightItem, triggerEquipEffects);
                UnequipItem(m_leftItem, triggerEquipEffects);
                m_rightItem = item;
                break;
            case ItemDrop.ItemData.ItemType.Chest:
                UnequipItem(m_chestItem, triggerEquipEffects);
                m_chestItem = item;
                break;
            case ItemDrop.ItemData.ItemType.Legs:
                UnequipItem(m_legItem, triggerEquipEffects);
                m_legItem = item;
                break;
            case ItemDrop.ItemData.ItemType.Helmet:
                UnequipItem(m_helmetItem, triggerEquipEffects);
                m_helmetItem = item;
                break;
            case ItemDrop.ItemData.ItemType.Shoulder:
                UnequipItem(m_shoulderItem, triggerEquipEffects);
                m_shoulderItem = item;
                break;
            case ItemDrop.ItemData.ItemType.Utility:
                UnequipItem(m_utilityItem, triggerEquipEffects);
                m_utilityItem = item;
                break;
            case ItemDrop.ItemData.ItemType.Trinket:
                UnequipItem(m_trinketItem, triggerEquipEffects);
                m_trinketItem = item;
                break;
            case ItemDrop.ItemData.ItemType.Ammo:
                UnequipItem(m_ammoItem, triggerEquipEffects);
                m_ammoItem = item;
                break;
            default:
                return false;
        }
        item.m_equipped = true;
        OnEquipmentChanged();
        return true;
    }

    public void UnequipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null)
            return;
        if (m_hiddenRightItem == item)
            m_hiddenRightItem = null;
        if (m_hiddenLeftItem == item)
            m_hiddenLeftItem = null;
        if (!IsItemEquiped(item))
            return;
        if (m_rightItem == item) m_rightItem = null;
        if (m_leftItem == item) m_leftItem = null;
        if (m_chestItem == item) m_chestItem = null;
        if (m_legItem == item) m_legItem = null;
        if (m_helmetItem == item) m_helmetItem = null;
        if (m_shoulderItem == item) m_shoulderItem = null;
        if (m_utilityItem == item) m_utilityItem = null;
        if (m_trinketItem == item) m_trinketItem = null;
        if (m_ammoItem == item) m_ammoItem = null;
        item.m_equipped = false;
        OnEquipmentChanged();
    }

    public void UnequipAllItems()
    {
        foreach (ItemDrop.ItemData item in m_inventory.GetAllItems().ToArray())
            UnequipItem(item, false);
    }

    // Puts the hand items away (as when swimming) and takes them back out.
    public void HideHandItems()
    {
        if (m_leftItem == null && m_rightItem == null)
            return;
        ItemDrop.ItemData left = m_leftItem;
        ItemDrop.ItemData right = m_rightItem;
        UnequipItem(left, false);
        UnequipItem(right, false);
        m_hiddenLeftItem = left;
        m_hiddenRightItem = right;
    }

    public void ShowHandItems()
    {
        ItemDrop.ItemData left = m_hiddenLeftItem;
        ItemDrop.ItemData right = m_hiddenRightItem;
        m_hiddenLeftItem = null;
        m_hiddenRightItem = null;
        if (left != null)
            EquipItem(left, false);
        if (right != null)
            EquipItem(right, false);
    }

    protected virtual void OnEquipmentChanged()
    {
    }

    private static bool IsTwoHanded(ItemDrop.ItemData item) =>
        item.m_shared.m_itemType is ItemDrop.ItemData.ItemType.TwoHandedWeapon or ItemDrop.ItemData.ItemType.Bow
            or ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft or ItemDrop.ItemData.ItemType.Attach_Atgeir;
}
