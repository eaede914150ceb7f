// Stand-in for the game's Container: a chest with an inventory, saved in and loaded from its ZDO,
// opened through its ZNetView (the owner grants the open and hands the chest over).
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

public class Container : MonoBehaviour
{
    public string m_name = "Container";
    public Sprite m_bkg;
    public int m_width = 3;
    public int m_height = 2;
    public PrivacySetting m_privacy = PrivacySetting.Public;
    public bool m_checkGuardStone;
    public bool m_autoDestroyEmpty;
    public GameObject m_open;
    public GameObject m_closed;
    public Vagon m_wagon;
    public ZNetView m_rootObjectOverride;
    public ZNetView m_nview;
    public Piece m_piece;
    public Inventory m_inventory;
    private string m_loadedData;
    private bool m_loading;

    public enum PrivacySetting
    {
        Private,
        Group,
        Public,
    }

    private void Awake()
    {
        m_nview = m_rootObjectOverride != null ? m_rootObjectOverride : GetComponentInParent<ZNetView>();
        m_piece = GetComponent<Piece>();
        m_inventory = new Inventory(m_name, m_bkg, m_width, m_height);
        m_inventory.m_onChanged += OnContainerChanged;
        if (m_nview == null || !m_nview.IsValid())
            return;
        m_nview.Register<long>("RPC_RequestOpen", RPC_RequestOpen);
        m_nview.Register<bool>("RPC_OpenResponse", RPC_OpenResponse);
        Load();
    }

    public Inventory GetInventory() => m_inventory;

    public bool IsOwner() => m_nview != null && m_nview.IsValid() && m_nview.IsOwner();

    public bool IsInUse() => m_nview != null && m_nview.IsValid() && m_nview.GetZDO().GetInt(ZDOVars.s_inUse, 0) == 1;

    public void SetInUse(bool inUse)
    {
        if (!IsOwner() || IsInUse() == inUse)
            return;
        m_nview.GetZDO().Set(ZDOVars.s_inUse, inUse ? 1 : 0);
        UpdateUseVisual();
    }

    public void UpdateUseVisual()
    {
        bool open = IsInUse();
        if (m_open != null)
            m_open.SetActive(open);
        if (m_closed != null)
            m_closed.SetActive(!open);
    }

    public bool CheckAccess(long playerID) =>
        m_privacy == PrivacySetting.Public || m_privacy == PrivacySetting.Group
        || (m_piece != null && m_piece.GetCreator() == playerID);

    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        if (hold || !(character is Player player))
            return false;
        if (!CheckAccess(player.GetPlayerID()))
        {
            player.Message(MessageHud.MessageType.Center, "$msg_cantopen");
            return true;
        }
        if (m_checkGuardStone && !PrivateArea.CheckAccess(transform.position, 0f, true, false))
            return true;
        m_nview.InvokeRPC("RPC_RequestOpen", player.GetPlayerID());
        return true;
    }

    // Runs where the chest is owned: a chest nobody has open goes to the asking peer.
    public void RPC_RequestOpen(long uid, long playerID)
    {
        if (!IsOwner())
            return;
        // Only the chest's own use is checked in this stub, so m_wagon is never consulted, while
        // the game also refuses the open while the wagon that carries the chest is in use.
        if (IsInUse() && uid != ZNet.GetUID())
        {
            m_nview.InvokeRPC(uid, "RPC_OpenResponse", false);
            return;
        }
        ZDOMan.instance.ForceSendZDO(uid, m_nview.GetZDO().m_uid);
        m_nview.GetZDO().SetOwner(uid);
        m_nview.InvokeRPC(uid, "RPC_OpenResponse", true);
    }

    public void RPC_OpenResponse(long uid, bool granted)
    {
        Player player = Player.m_localPlayer;
        if (player == null)
            return;
        if (granted)
        {
            if (InventoryGui.instance != null)
                InventoryGui.instance.Show(this);
        }
        else
        {
            player.Message(MessageHud.MessageType.Center, "$msg_inuse");
        }
    }

    private void OnContainerChanged()
    {
        if (m_loading || !IsOwner())
            return;
        Save();
    }

    public void Save()
    {
        m_loadedData = Serialize(m_inventory);
        m_nview.GetZDO().Set("items", m_loadedData);
    }

    // Reads the saved items when they differ from what this instance last read or wrote; says whether they did.
    public bool Load()
    {
        if (m_nview == null || !m_nview.IsValid())
            return false;
        string data = m_nview.GetZDO().GetString("items", "");
        if (data == (m_loadedData ?? ""))
            return false;
        m_loading = true;
        try
        {
            Deserialize(m_inventory, data);
            m_loadedData = data;
            UpdateRows();
            m_inventory.Changed();
        }
        finally
        {
            m_loading = false;
        }
        return true;
    }

    // The rows are the configured ones, plus any further rows that still hold items.
    public void UpdateRows()
    {
        int rows = m_height;
        foreach (ItemDrop.ItemData item in m_inventory.GetAllItems())
            rows = Mathf.Max(rows, item.m_gridPos.y + 1);
        if (m_inventory.GetHeight() != rows)
            m_inventory.SetHeight(rows);
    }

    // Called when the piece is destroyed: the owner drops the contents.
    public void OnDestroyed()
    {
        if (!IsOwner())
            return;
        foreach (ItemDrop.ItemData item in m_inventory.GetAllItems().ToArray())
            ItemDrop.DropItem(item, item.m_stack, transform.position + Vector3.up, Quaternion.identity);
        m_inventory.RemoveAll();
    }

    /// <summary>
    /// The items are written in this stub's own binary layout, while the game has the Inventory
    /// save itself into a ZPackage and stores that as base64.
    /// </summary>
    private static string Serialize(Inventory inventory)
    {
        using MemoryStream stream = new MemoryStream();
        using (BinaryWriter writer = new BinaryWriter(stream))
        {
            writer.Write(inventory.GetAllItems().Count);
            foreach (ItemDrop.ItemData item in inventory.GetAllItems())
            {
                writer.Write(item.m_dropPrefab != null ? item.m_dropPrefab.name : "");
                writer.Write(item.m_shared.m_name);
                writer.Write(item.m_stack);
                writer.Write(item.m_durability);
                writer.Write(item.m_gridPos.x);
                writer.Write(item.m_gridPos.y);
                writer.Write(item.m_equipped);
                writer.Write(item.m_quality);
                writer.Write(item.m_variant);
                writer.Write(item.m_crafterID);
                writer.Write(item.m_crafterName ?? "");
                writer.Write(item.m_worldLevel);
                writer.Write(item.m_pickedUp);
                writer.Write(item.m_cheated);
                writer.Write(item.m_customData.Count);
                foreach (KeyValuePair<string, string> pair in item.m_customData)
                {
                    writer.Write(pair.Key);
                    writer.Write(pair.Value ?? "");
                }
            }
        }
        return Convert.ToBase64String(stream.ToArray());
    }

    // Items are rebuilt from their prefabs; one whose prefab is unknown keeps the shared data of the
    // item of that name it replaces, if any.
    private static void Deserialize(Inventory inventory, string data)
    {
        Dictionary<string, ItemDrop.ItemData.SharedData> known = new Dictionary<string, ItemDrop.ItemData.SharedData>();
        foreach (ItemDrop.ItemData old in inventory.GetAllItems())
            known[old.m_shared.m_name] = old.m_shared;
        inventory.GetAllItems().Clear();
        if (string.IsNullOrEmpty(data))
            return;
        using BinaryReader reader = new BinaryReader(new MemoryStream(Convert.FromBase64String(data)));
        int count = reader.ReadInt32();
        for (int i = 0; i < count; i++)
        {
            string prefabName = reader.ReadString();
            string name = reader.ReadString();
            GameObject prefab = prefabName.Length > 0 && ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(prefabName) : null;
            ItemDrop drop = prefab == null ? null : prefab.GetComponent<ItemDrop>();
            ItemDrop.ItemData item = drop != null ? drop.m_itemData.Clone() : new ItemDrop.ItemData();
            if (drop == null)
                item.m_shared = known.TryGetValue(name, out ItemDrop.ItemData.SharedData shared) ? shared : new ItemDrop.ItemData.SharedData { m_name = name };
            item.m_dropPrefab = prefab;
            item.m_stack = reader.ReadInt32();
            item.m_durability = reader.ReadSingle();
            item.m_gridPos = new Vector2i(reader.ReadInt32(), reader.ReadInt32());
            item.m_equipped = reader.ReadBoolean();
            item.m_quality = reader.ReadInt32();
            item.m_variant = reader.ReadInt32();
            item.m_crafterID = reader.ReadInt64();
            item.m_crafterName = reader.ReadString();
            item.m_worldLevel = reader.ReadInt32();
            item.m_pickedUp = reader.ReadBoolean();
            item.m_cheated = reader.ReadBoolean();
            item.m_customData = new Dictionary<string, string>();
            int pairs = reader.ReadInt32();
            for (int p = 0; p < pairs; p++)
                item.m_customData[reader.ReadString()] = reader.ReadString();
            inventory.GetAllItems().Add(item);
        }
    }
}
