// Stand-in for the game's ItemDrop: an item lying in the world, and ItemData, the item itself
// (its stack, grid slot and custom data), sharing one SharedData per kind of item.
using System.Collections.Generic;
using UnityEngine;

public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new ItemData();
    public ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_itemData.m_dropPrefab == null && ObjectDB.instance != null)
            m_itemData.m_dropPrefab = ObjectDB.instance.GetItemPrefab(Utils.GetPrefabName(gameObject));
        if (m_nview != null && m_nview.IsValid())
            Load();
    }

    public bool IsPiece() => GetComponent<Piece>() != null;

    public void RequestOwn()
    {
        if (m_nview != null && m_nview.IsValid() && !m_nview.IsOwner())
            m_nview.InvokeRPC("RPC_RequestOwn");
    }

    /// <summary>
    /// autoPickupDelay is ignored in this stub, unlike the game, which refuses an automatic pickup
    /// for a short time after the item spawns.
    /// </summary>
    public bool CanPickup(bool autoPickupDelay = true) => m_nview == null || !m_nview.IsValid() || m_nview.IsOwner();

    public void Load()
    {
        if (m_nview == null || !m_nview.IsValid())
            return;
        ZDO zdo = m_nview.GetZDO();
        m_itemData.m_stack = zdo.GetInt("stack", m_itemData.m_stack);
        m_itemData.m_quality = zdo.GetInt("quality", m_itemData.m_quality);
        m_itemData.m_pickedUp = zdo.GetBool("pickedUp", m_itemData.m_pickedUp);
    }

    public void Save()
    {
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner())
            return;
        ZDO zdo = m_nview.GetZDO();
        zdo.Set("stack", m_itemData.m_stack);
        zdo.Set("quality", m_itemData.m_quality);
        zdo.Set("pickedUp", m_itemData.m_pickedUp);
    }

    public void SetStack(int stack)
    {
        m_itemData.m_stack = Mathf.Clamp(stack, 1, Mathf.Max(1, m_itemData.m_shared.m_maxStackSize));
        Save();
    }

    // A copy of the item's prefab (or a bare object) in the world, holding a copy of the item.
    public static ItemDrop DropItem(ItemData item, int amount, Vector3 position, Quaternion rotation)
    {
        GameObject go = item.m_dropPrefab != null
            ? Instantiate(item.m_dropPrefab, position, rotation)
            : new GameObject(item.m_shared.m_name);
        go.transform.position = position;
        go.transform.rotation = rotation;
        ItemDrop drop = go.GetComponent<ItemDrop>() ?? go.AddComponent<ItemDrop>();
        drop.m_itemData = item.Clone();
        drop.m_itemData.m_stack = amount;
        drop.m_itemData.m_equipped = false;
        drop.Save();
        return drop;
    }

    public static void OnCreateNew(GameObject go)
    {
        ItemDrop drop = go.GetComponent<ItemDrop>();
        if (drop != null)
            OnCreateNew(drop);
    }

    public static void OnCreateNew(ItemDrop item)
    {
        item.m_itemData.m_worldLevel = Game.m_worldLevel;
        item.Save();
    }

    [System.Serializable]
    public class ItemData
    {
        public int m_stack = 1;
        public float m_durability = 100f;
        public int m_quality = 1;
        public int m_variant;
        public int m_worldLevel;
        public long m_crafterID;
        public string m_crafterName = "";
        public bool m_equipped;
        public bool m_pickedUp;
        public bool m_cheated;
        public Vector2i m_gridPos;
        public GameObject m_dropPrefab;
        public Dictionary<string, string> m_customData = new Dictionary<string, string>();
        public SharedData m_shared = new SharedData();

        // The shared data stays shared; everything else is copied.
        public ItemData Clone()
        {
            ItemData copy = (ItemData)MemberwiseClone();
            copy.m_customData = new Dictionary<string, string>(m_customData ?? new Dictionary<string, string>());
            return copy;
        }

        public float GetMaxDurability() => m_shared.m_maxDurability + Mathf.Max(0, m_quality - 1) * m_shared.m_durabilityPerLevel;

        public Sprite GetIcon()
        {
            Sprite[] icons = m_shared.m_icons;
            return icons == null || icons.Length == 0 ? null : icons[Mathf.Clamp(m_variant, 0, icons.Length - 1)];
        }

        public string GetTooltip(int stackOverride = -1)
        {
            int stack = stackOverride >= 0 ? stackOverride : m_stack;
            string text = m_shared.m_description;
            if (m_shared.m_maxStackSize > 1)
                text += $"\n$item_stack: {stack}/{m_shared.m_maxStackSize}";
            if (m_shared.m_maxQuality > 1)
                text += $"\n$item_quality: {m_quality}";
            if (m_shared.m_useDurability)
                text += $"\n$item_durability: {Mathf.RoundToInt(m_durability)}/{Mathf.RoundToInt(GetMaxDurability())}";
            return Localization.instance.Localize(text);
        }

        public bool IsWeapon()
        {
            switch (m_shared.m_itemType)
            {
                case ItemType.OneHandedWeapon:
                case ItemType.Bow:
                case ItemType.TwoHandedWeapon:
                case ItemType.TwoHandedWeaponLeft:
                case ItemType.Torch:
                case ItemType.Attach_Atgeir:
                    return true;
            }
            return false;
        }

        public bool IsEquipable()
        {
            switch (m_shared.m_itemType)
            {
                case ItemType.None:
                case ItemType.Material:
                case ItemType.Consumable:
                case ItemType.Trophy:
                case ItemType.Misc:
                case ItemType.Fish:
                case ItemType.AmmoNonEquipable:
                    return false;
            }
            return true;
        }

        public enum ItemType
        {
            None = 0,
            Material = 1,
            Consumable = 2,
            OneHandedWeapon = 3,
            Bow = 4,
            Shield = 5,
            Helmet = 6,
            Chest = 7,
            Ammo = 9,
            Customization = 10,
            Legs = 11,
            Hands = 12,
            Trophy = 13,
            TwoHandedWeapon = 14,
            Torch = 15,
            Misc = 16,
            Shoulder = 17,
            Utility = 18,
            Tool = 19,
            Attach_Atgeir = 20,
            Fish = 21,
            TwoHandedWeaponLeft = 22,
            AmmoNonEquipable = 23,
            Trinket = 24,
        }

        [System.Serializable]
        public class SharedData
        {
            public string m_name = "";
            public string m_description = "";
            public ItemType m_itemType = ItemType.Misc;
            public Sprite[] m_icons = new Sprite[0];
            public int m_maxStackSize = 1;
            public int m_maxQuality = 1;
            public float m_weight = 1f;
            public bool m_questItem;
            public bool m_teleportable = true;
            public bool m_useDurability;
            public float m_useDurabilityDrain = 1f;
            public float m_maxDurability = 100f;
            public float m_durabilityPerLevel = 50f;
            public bool m_canBeReparied = true;
            public float m_equipDuration;
            public Skills.SkillType m_skillType = Skills.SkillType.None;
            public Attack m_attack = new Attack();
            public PieceTable m_buildPieces;
            public float m_food;
            public float m_foodStamina;
            public float m_foodRegen;
            public float m_foodEitr;
            public float m_foodBurnTime;
            public StatusEffect m_consumeStatusEffect;
        }
    }
}
