// Stand-in for the game's Player: the local player (m_localPlayer) and all players, with an
// inventory, equipment (equip actions queued for items with an equip duration), building with a
// tool's piece table, crafting requirements, unique keys, guardian power and on-screen messages.
using System.Collections.Generic;
using UnityEngine;

public class Player : Humanoid
{
    public static Player m_localPlayer;
    public static readonly List<Player> s_players = new List<Player>();

    public long m_playerID;
    public string m_playerName = "";
    public bool m_noPlacementCost;
    public bool m_teleporting;
    public bool m_inCutscene;
    public float m_removeDelay = 0.25f;
    public float m_maxPlaceDistance = 5f;
    public float m_buildStamina = 10f;
    public string m_guardianPower = "";
    public readonly Dictionary<string, string> m_uniques = new Dictionary<string, string>();
    public readonly Skills m_skills = new Skills();
    public List<MinorActionData> m_actionQueue = new List<MinorActionData>();
    public CraftingStation m_currentStation;
    public PieceTable m_buildPieces;
    public Piece m_selectedPiece;
    public Piece m_hoveringPiece;
    public GameObject m_placementGhost;
    public PlacementStatus m_placementStatus = PlacementStatus.Valid;
    public bool m_blockRemove;
    public float m_lastToolUseTime;
    public int m_buildRemoveDebt;
    private float m_lastUpdateTime;

    public class MinorActionData
    {
        public ActionType m_type;
        public ItemDrop.ItemData m_item;
        public float m_duration;
        public float m_time;

        public enum ActionType
        {
            Equip,
            Unequip,
            Reload,
        }
    }

    public enum PlacementStatus
    {
        Valid,
        Invalid,
        BlockedbyPlayer,
        NoBuildZone,
        PrivateZone,
        MoreSpace,
        NoTeleportArea,
        ExtensionMissingStation,
        WrongBiome,
        NeedCultivated,
        NeedDirt,
        NotInDungeon,
    }

    public enum RequirementMode
    {
        CanBuild,
        IsKnown,
        CanAlmostBuild,
    }

    public override void Awake()
    {
        base.Awake();
        s_players.Add(this);
        m_inventory.m_onChanged += OnInventoryChanged;
    }

    public override void OnDestroy()
    {
        base.OnDestroy();
        s_players.Remove(this);
        if (m_localPlayer == this)
            m_localPlayer = null;
    }

    public static List<Player> GetAllPlayers() => s_players;

    public void SetLocalPlayer() => m_localPlayer = this;

    public long GetPlayerID() => m_playerID;

    public string GetPlayerName() => m_playerName;

    public void OnSpawned()
    {
        m_lastUpdateTime = Time.time;
    }

    public void OnInventoryChanged()
    {
        foreach (ItemDrop.ItemData item in new List<ItemDrop.ItemData>(new[] { m_rightItem, m_leftItem, m_chestItem, m_legItem,
                     m_helmetItem, m_shoulderItem, m_utilityItem, m_trinketItem, m_ammoItem }))
        {
            if (item != null && !m_inventory.ContainsItem(item))
                UnequipItem(item, false);
        }
    }

    // Each frame: the equip queue moves on by the time passed, and the local player places or removes.
    public void Update()
    {
        float dt = Time.time - m_lastUpdateTime;
        m_lastUpdateTime = Time.time;
        UpdateActionQueue(dt);
        if (this == m_localPlayer)
            UpdatePlacement(!IsDead(), dt);
    }

    public override void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null)
    {
        if (this == m_localPlayer && MessageHud.instance != null)
            MessageHud.instance.ShowMessage(type, msg, amount, icon);
    }

    public override bool IsTeleporting() => m_teleporting;

    public bool InCutscene() => m_inCutscene;

    public bool NoCostCheat() => m_noPlacementCost;

    public bool IsTeleportable(bool allowAllItems = false)
    {
        if (allowAllItems)
            return true;
        foreach (ItemDrop.ItemData item in m_inventory.GetAllItems())
        {
            if (!item.m_shared.m_teleportable)
                return false;
        }
        return true;
    }

    public bool TeleportTo(Vector3 pos, Quaternion rot, bool distantTeleport)
    {
        if (IsTeleporting())
            return false;
        // The move is instant in this stub, unlike the game, which marks the player as teleporting
        // and waits for the target area to load before arriving.
        transform.position = pos;
        transform.rotation = rot;
        return true;
    }

    public override void RaiseSkill(Skills.SkillType skill, float value = 1f)
    {
        m_skills.RaiseSkill(skill, value);
    }

    public Skills GetSkills() => m_skills;

    public bool HaveUniqueKey(string name) => m_uniques.ContainsKey(name);

    public void AddUniqueKey(string name)
    {
        if (!m_uniques.ContainsKey(name))
            m_uniques[name] = "";
    }

    public void AddUniqueKeyValue(string key, string value) => m_uniques[key] = value;

    public bool RemoveUniqueKey(string name) => m_uniques.Remove(name);

    public bool TryGetUniqueKeyValue(string key, out string value) => m_uniques.TryGetValue(key, out value);

    public string GetGuardianPowerName() => m_guardianPower;

    public void SetGuardianPower(string name)
    {
        m_guardianPower = name ?? "";
    }

    public CraftingStation GetCurrentCraftingStation() => m_currentStation;

    public void SetCraftingStation(CraftingStation station)
    {
        m_currentStation = station;
    }

    // Equipping: an item with an equip duration is queued, others change at once; toggling a
    // queued item cancels its action.
    public bool ToggleEquipped(ItemDrop.ItemData item)
    {
        if (item == null || !item.IsEquipable())
            return false;
        if (IsEquipActionQueued(item))
        {
            RemoveEquipAction(item);
            return true;
        }
        bool equipped = IsItemEquiped(item);
        if (item.m_shared.m_equipDuration > 0f)
        {
            m_actionQueue.Add(new MinorActionData
            {
                m_type = equipped ? MinorActionData.ActionType.Unequip : MinorActionData.ActionType.Equip,
                m_item = item,
                m_duration = item.m_shared.m_equipDuration,
            });
            return true;
        }
        if (equipped)
            UnequipItem(item);
        else
            EquipItem(item);
        return true;
    }

    public bool IsEquipActionQueued(ItemDrop.ItemData item) =>
        item != null && m_actionQueue.Exists(action => action.m_item == item
            && action.m_type is MinorActionData.ActionType.Equip or MinorActionData.ActionType.Unequip);

    public void RemoveEquipAction(ItemDrop.ItemData item)
    {
        if (item != null)
            m_actionQueue.RemoveAll(action => action.m_item == item
                && action.m_type is MinorActionData.ActionType.Equip or MinorActionData.ActionType.Unequip);
    }

    public void UpdateActionQueue(float dt)
    {
        if (m_actionQueue.Count == 0)
            return;
        MinorActionData action = m_actionQueue[0];
        action.m_time += dt;
        if (action.m_time < action.m_duration)
            return;
        m_actionQueue.RemoveAt(0);
        if (action.m_type == MinorActionData.ActionType.Equip)
            EquipItem(action.m_item);
        else if (action.m_type == MinorActionData.ActionType.Unequip)
            UnequipItem(action.m_item);
    }

    protected override void OnEquipmentChanged()
    {
        ItemDrop.ItemData tool = m_rightItem ?? m_leftItem;
        PieceTable pieces = tool?.m_shared.m_buildPieces;
        if (pieces != m_buildPieces)
        {
            m_buildPieces = pieces;
            m_selectedPiece = null;
        }
    }

    // Building: placement mode is holding a tool with a piece table.
    public bool InPlaceMode() => m_buildPieces != null;

    public PieceTable GetBuildTool() => m_buildPieces;

    public Piece GetSelectedPiece() => InPlaceMode() ? m_selectedPiece : null;

    public void SetSelectedPiece(Piece piece)
    {
        m_selectedPiece = piece;
        SetupPlacementGhost();
    }

    public Piece GetHoveringPiece() => InPlaceMode() ? m_hoveringPiece : null;

    public void SetupPlacementGhost()
    {
        if (m_placementGhost != null)
            Object.Destroy(m_placementGhost);
        m_placementGhost = null;
        Piece piece = GetSelectedPiece();
        if (piece == null)
            return;
        // The ghost is an inactive copy, so none of its components wake up and join the world.
        GameObject prefab = piece.gameObject;
        bool active = prefab.activeSelf;
        prefab.SetActive(false);
        m_placementGhost = Object.Instantiate(prefab);
        prefab.SetActive(active);
        m_placementGhost.name = prefab.name;
    }

    public void UpdatePlacementGhost(bool flashGuardStone)
    {
        if (m_placementGhost == null)
        {
            m_placementStatus = PlacementStatus.Invalid;
            return;
        }
        // The ghost is set two metres in front of the player in this stub, unlike the game, which
        // puts it where the player's aim ray meets the ground or a piece.
        m_placementGhost.transform.position = transform.position + transform.forward * 2f;
        Piece piece = GetSelectedPiece();
        m_placementStatus = piece != null && HaveRequirements(piece, RequirementMode.CanBuild)
            ? PlacementStatus.Valid : PlacementStatus.Invalid;
        // No building in a no-build location; an extension needs its station within its range.
        Vector3 position = m_placementGhost.transform.position;
        StationExtension extension = m_placementGhost.GetComponent<StationExtension>();
        if (m_placementStatus == PlacementStatus.Valid && Location.IsInsideNoBuildLocation(position))
            m_placementStatus = PlacementStatus.NoBuildZone;
        else if (m_placementStatus == PlacementStatus.Valid && extension != null && extension.FindClosestStationInRange(position) == null)
            m_placementStatus = PlacementStatus.ExtensionMissingStation;
    }

    // Attack places the selected piece where the ghost is; releasing Remove removes the hovered piece (unless
    // something blocked removal for that press).
    public void UpdatePlacement(bool takeInput, float dt)
    {
        if (!InPlaceMode() || !takeInput)
            return;
        if (ZInput.GetButtonDown("Attack"))
        {
            Piece piece = GetSelectedPiece();
            // Only where the last ghost update found the placement valid.
            if (piece != null && m_placementGhost != null && m_placementStatus == PlacementStatus.Valid
                && HaveRequirements(piece, RequirementMode.CanBuild))
                PlacePiece(piece);
        }
        else if (ZInput.GetButtonUp("Remove") && !m_blockRemove)
        {
            RemovePiece();
        }
        m_blockRemove = false;
    }

    /// <summary>
    /// Placing costs no stamina and wears no durability from the build tool in this stub, unlike
    /// the game, which drains both on each placement.
    /// </summary>
    public bool PlacePiece(Piece piece)
    {
        Vector3 position = m_placementGhost != null ? m_placementGhost.transform.position : transform.position + transform.forward * 2f;
        GameObject placed = Object.Instantiate(piece.gameObject, position, transform.rotation);
        placed.name = piece.gameObject.name;
        Piece placedPiece = placed.GetComponent<Piece>();
        if (placedPiece != null)
            placedPiece.SetCreator(GetPlayerID());
        if (!NoCostCheat())
            ConsumeResources(piece.m_resources, 0, -1, 1);
        return true;
    }

    public bool RemovePiece()
    {
        Piece piece = m_hoveringPiece;
        if (piece == null || !piece.CanBeRemoved())
            return false;
        m_lastToolUseTime = Time.time;
        // The removed piece refunds its build cost.
        piece.DropResources();
        ZNetView view = piece.GetComponent<ZNetView>();
        if (view != null && ZNetScene.instance != null)
            ZNetScene.instance.Destroy(piece.gameObject);
        else
            Object.Destroy(piece.gameObject);
        m_hoveringPiece = null;
        return true;
    }

    public float GetBuildStamina() => m_buildStamina;

    public float GetPlaceDurability(ItemDrop.ItemData tool) => tool.m_shared.m_useDurabilityDrain;

    /// <summary>
    /// Empty in this stub, so nothing is refreshed; in the game it rebuilds the player's list of
    /// known recipes.
    /// </summary>
    public void UpdateKnownRecipesList()
    {
    }

    /// <summary>
    /// Empty in this stub; in the game it rebuilds the list of pieces the current build tool
    /// offers.
    /// </summary>
    public void UpdateAvailablePiecesList()
    {
    }

    // Requirements: counted in the player's own inventory.
    public bool HaveRequirements(Piece piece, RequirementMode mode)
    {
        if (mode == RequirementMode.IsKnown || NoCostCheat())
            return true;
        foreach (Piece.Requirement requirement in piece.m_resources)
        {
            if (!requirement.m_resItem || requirement.m_amount <= 0)
                continue;
            int have = m_inventory.CountItems(requirement.m_resItem.m_itemData.m_shared.m_name);
            if (mode == RequirementMode.CanBuild ? have < requirement.m_amount : have <= 0)
                return false;
        }
        return true;
    }

    public bool HaveRequirements(Recipe recipe, bool discover, int qualityLevel, int amount = 1)
    {
        if (!discover && recipe.m_craftingStation != null)
        {
            CraftingStation station = GetCurrentCraftingStation();
            if (station == null || station.m_name != recipe.m_craftingStation.m_name
                || station.GetLevel() < recipe.GetRequiredStationLevel(qualityLevel))
                return false;
        }
        return NoCostCheat() || HaveRequirementItems(recipe, discover, qualityLevel, amount);
    }

    // With m_requireOnlyOneIngredient one of the listed items is enough.
    public bool HaveRequirementItems(Recipe piece, bool discover, int qualityLevel, int amount = 1)
    {
        bool any = false;
        foreach (Piece.Requirement requirement in piece.m_resources)
        {
            if (!requirement.m_resItem)
                continue;
            int need = requirement.GetAmount(qualityLevel) * amount;
            if (need <= 0)
                continue;
            int have = m_inventory.CountItems(requirement.m_resItem.m_itemData.m_shared.m_name);
            bool enough = discover ? have > 0 : have >= need;
            if (piece.m_requireOnlyOneIngredient)
                any |= enough;
            else if (!enough)
                return false;
        }
        return !piece.m_requireOnlyOneIngredient || any;
    }

    public void ConsumeResources(Piece.Requirement[] requirements, int qualityLevel, int itemQuality = -1, int multiplier = 1)
    {
        foreach (Piece.Requirement requirement in requirements)
        {
            if (!requirement.m_resItem)
                continue;
            int amount = requirement.GetAmount(qualityLevel) * multiplier;
            if (amount > 0)
                m_inventory.RemoveItem(requirement.m_resItem.m_itemData.m_shared.m_name, amount, itemQuality);
        }
    }
}
