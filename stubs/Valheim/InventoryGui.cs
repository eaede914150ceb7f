// Stand-in for the game's InventoryGui: the inventory panel with the player's grid and an open
// container's grid, item dragging, crafting the selected recipe (a timed craft), and repairing.
// Awake builds the panel pieces found by name: "Weight", "Armor" (with "ac_text" and
// "armor_icon"), the Take all / Place stacks buttons and the requirement slots ("res_amount").
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Show and Hide open and close the panel, setting the open container's in-use flag. Each Update
/// while visible advances the craft timer, toggles the repair button, redraws the selected recipe's
/// requirement rows and refreshes both grids. OnCraftPressed rechecks the requirements and starts
/// m_craftTimer at 0, while a negative timer means nothing is queued. Once the timer reaches
/// m_craftDuration, DoCrafting removes any upgraded item, adds the result at that item's slot, then
/// consumes the resources unless the no-cost cheat is on.
/// </summary>
public class InventoryGui : MonoBehaviour
{
    public static InventoryGui instance;

    public RectTransform m_player;
    public RectTransform m_container;
    public InventoryGrid m_playerGrid;
    public InventoryGrid m_containerGrid;
    public Button m_takeAllButton;
    public Button m_stackAllButton;
    public Button m_repairButton;
    public Button m_craftButton;
    public RectTransform[] m_recipeRequirementList = new RectTransform[0];
    public bool m_visible;
    public Container m_currentContainer;
    public GameObject m_dragGo;
    public ItemDrop.ItemData m_dragItem;
    public Inventory m_dragInventory;
    public int m_dragAmount = 1;
    public ItemDrop.ItemData m_splitItem;
    public Inventory m_splitInventory;
    public RecipeDataPair m_selectedRecipe;
    public List<RecipeDataPair> m_availableRecipes = new List<RecipeDataPair>();
    public Recipe m_craftRecipe;
    public ItemDrop.ItemData m_craftUpgradeItem;
    public float m_craftTimer = -1f;
    public float m_craftDuration;
    public bool m_multiCrafting;
    public int m_multiCraftAmount = 1;
    public bool m_canCraft;
    private float m_lastUpdateTime;

    public InventoryGrid ContainerGrid => m_containerGrid;

    private void Awake()
    {
        instance = this;
        if (m_player == null)
            BuildPanel();
    }

    private void OnDestroy()
    {
        if (instance == this)
            instance = null;
    }

    /// <summary>
    /// Unlike the game, whose panel comes wired from its prefab, these pieces are bare GameObjects
    /// with no layout or sprites, and no onClick listeners are added to the buttons built here.
    /// </summary>
    private void BuildPanel()
    {
        m_player = NewRect("Player", transform);
        m_playerGrid = NewRect("PlayerGrid", m_player).gameObject.AddComponent<InventoryGrid>();
        NewText("Weight", m_player, "0/300");
        RectTransform armor = NewRect("Armor", m_player);
        NewText("ac_text", armor, "0");
        NewRect("armor_icon", armor).gameObject.AddComponent<Image>();
        m_container = NewRect("Container", transform);
        m_containerGrid = NewRect("ContainerGrid", m_container).gameObject.AddComponent<InventoryGrid>();
        m_takeAllButton = NewButton("TakeAll", m_container, "$inventory_takeall");
        m_stackAllButton = NewButton("StackAll", m_container, "$inventory_stackall");
        m_repairButton = NewButton("RepairButton", transform, "$inventory_repairbutton");
        m_repairButton.gameObject.SetActive(false);
        m_craftButton = NewButton("CraftButton", transform, "$inventory_craftbutton");
        m_recipeRequirementList = new RectTransform[4];
        for (int i = 0; i < m_recipeRequirementList.Length; i++)
        {
            m_recipeRequirementList[i] = NewRect("res" + i, transform);
            NewRect("res_icon", m_recipeRequirementList[i]).gameObject.AddComponent<Image>();
            NewText("res_name", m_recipeRequirementList[i], "");
            NewText("res_amount", m_recipeRequirementList[i], "");
        }
    }

    private static RectTransform NewRect(string name, Transform parent)
    {
        RectTransform rect = (RectTransform)new GameObject(name, typeof(RectTransform)).transform;
        rect.SetParent(parent, false);
        return rect;
    }

    private static TMP_Text NewText(string name, Transform parent, string text)
    {
        TMP_Text label = NewRect(name, parent).gameObject.AddComponent<TextMeshProUGUI>();
        label.text = text;
        return label;
    }

    private static Button NewButton(string name, Transform parent, string label)
    {
        RectTransform rect = NewRect(name, parent);
        rect.gameObject.AddComponent<Image>();
        Button button = rect.gameObject.AddComponent<Button>();
        NewText("Text", rect, label);
        return button;
    }

    public static bool IsVisible() => instance != null && instance.m_visible;

    public void Show(Container container, int activeGroup = 1)
    {
        Player player = Player.m_localPlayer;
        if (player == null)
            return;
        m_visible = true;
        m_lastUpdateTime = Time.time;
        if (container != null && container != m_currentContainer)
            CloseContainer();
        if (container != null)
        {
            m_currentContainer = container;
            container.SetInUse(true);
        }
        UpdateGrids(player);
    }

    public void Hide()
    {
        if (!m_visible)
            return;
        m_visible = false;
        SetupDragItem(null, null, 1);
        HideSplitDialog();
        CloseContainer();
        m_craftTimer = -1f;
    }

    public void CloseContainer()
    {
        if (m_currentContainer != null)
            m_currentContainer.SetInUse(false);
        m_currentContainer = null;
    }

    public bool IsContainerOpen() => m_currentContainer != null;

    public void Update()
    {
        float dt = Time.time - m_lastUpdateTime;
        m_lastUpdateTime = Time.time;
        Player player = Player.m_localPlayer;
        if (!m_visible || player == null)
            return;
        if (m_currentContainer == null && !ReferenceEquals(m_currentContainer, null))
            m_currentContainer = null;
        UpdateCraftingTimer(player, dt);
        UpdateRepair();
        UpdateRecipe(player, dt);
        UpdateGrids(player);
    }

    private void UpdateGrids(Player player)
    {
        if (m_playerGrid != null)
            m_playerGrid.UpdateInventory(player.GetInventory(), player, m_dragItem);
        if (m_containerGrid != null && m_currentContainer != null)
            m_containerGrid.UpdateInventory(m_currentContainer.GetInventory(), null, m_dragItem);
    }

    private void UpdateCraftingTimer(Player player, float dt)
    {
        if (m_craftTimer < 0f)
            return;
        m_craftTimer += dt;
        if (m_craftTimer < m_craftDuration)
            return;
        DoCrafting(player);
        m_craftTimer = -1f;
    }

    // The repair button shows at a station that repairs.
    public void UpdateRepair()
    {
        Player player = Player.m_localPlayer;
        CraftingStation station = player == null ? null : player.GetCurrentCraftingStation();
        if (m_repairButton != null)
            m_repairButton.gameObject.SetActive(station != null && station.m_canRepair);
    }

    // An item is repaired where it is crafted (or its repair station); one crafted by hand anywhere.
    public bool CanRepair(ItemDrop.ItemData item)
    {
        Player player = Player.m_localPlayer;
        if (player == null || ObjectDB.instance == null)
            return false;
        Recipe recipe = ObjectDB.instance.GetRecipe(item);
        if (recipe == null)
            return false;
        CraftingStation station = player.GetCurrentCraftingStation();
        CraftingStation needed = recipe.m_repairStation != null ? recipe.m_repairStation : recipe.m_craftingStation;
        if (needed == null)
            return true;
        return station != null && station.m_name == needed.m_name && station.GetLevel() >= Mathf.Min(recipe.m_minStationLevel, item.m_quality);
    }

    public void SetupDragItem(ItemDrop.ItemData item, Inventory inventory, int amount)
    {
        if (m_dragGo != null)
            Destroy(m_dragGo);
        m_dragGo = null;
        m_dragItem = item;
        m_dragInventory = inventory;
        m_dragAmount = amount;
        if (item != null)
        {
            m_dragGo = new GameObject("DragItem", typeof(RectTransform));
            m_dragGo.transform.SetParent(transform, false);
        }
    }

    public void HideSplitDialog()
    {
        m_splitItem = null;
        m_splitInventory = null;
    }

    public void SetRecipe(Recipe recipe, ItemDrop.ItemData upgradeItem)
    {
        m_selectedRecipe = new RecipeDataPair(recipe, upgradeItem);
    }

    public void UpdateCraftingPanel(bool focusView = false)
    {
        Player player = Player.m_localPlayer;
        if (player != null)
            UpdateRecipe(player, 0f);
    }

    public void UpdateRecipe(Player player, float dt)
    {
        Recipe recipe = m_selectedRecipe.Recipe;
        if (recipe == null)
            return;
        int quality = m_selectedRecipe.ItemData != null ? m_selectedRecipe.ItemData.m_quality + 1 : 1;
        SetupRequirementList(quality, player, true);
        m_canCraft = player.HaveRequirements(recipe, false, quality, CraftAmount());
    }

    public void SetupRequirementList(int quality, Player player, bool allowedQuality)
    {
        Recipe recipe = m_selectedRecipe.Recipe;
        int i = 0;
        if (recipe != null)
        {
            foreach (Piece.Requirement requirement in recipe.m_resources)
            {
                if (i < m_recipeRequirementList.Length
                    && SetupRequirement(m_recipeRequirementList[i], requirement, player, true, quality, CraftAmount()))
                    i++;
            }
        }
        for (; i < m_recipeRequirementList.Length; i++)
            m_recipeRequirementList[i].gameObject.SetActive(false);
    }

    // Shows what the requirement needs; says whether it is shown at all.
    public bool SetupRequirement(Transform elementRoot, Piece.Requirement req, Player player, bool craft, int quality, int craftMultiplier)
    {
        int need = req.m_resItem == null ? 0 : req.GetAmount(quality) * craftMultiplier;
        if (need <= 0)
        {
            elementRoot.gameObject.SetActive(false);
            return false;
        }
        elementRoot.gameObject.SetActive(true);
        string name = req.m_resItem.m_itemData.m_shared.m_name;
        Transform nameText = elementRoot.Find("res_name");
        if (nameText != null)
            nameText.GetComponent<TMP_Text>().text = Localization.instance.Localize(name);
        TMP_Text amount = elementRoot.Find("res_amount")?.GetComponent<TMP_Text>();
        if (amount != null)
        {
            amount.text = need.ToString();
            amount.color = player.GetInventory().CountItems(name) < need ? new Color(1f, 0f, 0f) : new Color(1f, 1f, 1f);
        }
        return true;
    }

    private int CraftAmount() => m_multiCrafting ? m_multiCraftAmount : 1;

    // The craft button: queues the selected recipe when the panel, drawn as the button is pressed, shows it
    // craftable (m_canCraft).
    public void OnCraftPressed()
    {
        Player player = Player.m_localPlayer;
        Recipe recipe = m_selectedRecipe.Recipe;
        if (player == null || recipe == null || m_craftTimer >= 0f)
            return;
        UpdateRecipe(player, 0f);
        if (!m_canCraft)
            return;
        m_craftRecipe = recipe;
        m_craftUpgradeItem = m_selectedRecipe.ItemData;
        m_craftTimer = 0f;
    }

    public void OnCraftCancelPressed()
    {
        m_craftTimer = -1f;
    }

    // Crafts (or upgrades) the queued recipe: pays its resources and adds the item.
    public void DoCrafting(Player player)
    {
        Recipe recipe = m_craftRecipe;
        if (recipe == null || recipe.m_item == null)
            return;
        ItemDrop.ItemData upgrade = m_craftUpgradeItem;
        if (upgrade != null && !player.GetInventory().ContainsItem(upgrade))
            return;
        int quality = upgrade != null ? upgrade.m_quality + 1 : 1;
        int amount = CraftAmount();
        if (!player.HaveRequirements(recipe, false, quality, amount))
            return;
        Inventory inventory = player.GetInventory();
        Vector2i position = new Vector2i(-1, -1);
        int variant = 0;
        if (upgrade != null)
        {
            position = upgrade.m_gridPos;
            variant = upgrade.m_variant;
            player.UnequipItem(upgrade, false);
            inventory.RemoveItem(upgrade);
        }
        string prefabName = recipe.m_item.gameObject.name;
        ItemDrop.ItemData crafted = inventory.AddItem(prefabName, recipe.m_amount * amount, quality, variant,
            player.GetPlayerID(), player.GetPlayerName(), position, true, false, true);
        if (crafted == null)
            return;
        if (!player.NoCostCheat())
            player.ConsumeResources(recipe.m_resources, quality, -1, amount);
        if (Game.instance != null)
            Game.instance.IncrementPlayerStat(PlayerStatType.CraftsOrUpgrades);
    }
}

// One entry of the recipe list: a recipe, and the item it upgrades (or none).
public struct RecipeDataPair
{
    public Recipe Recipe { get; }
    public ItemDrop.ItemData ItemData { get; }

    public RecipeDataPair(Recipe recipe, ItemDrop.ItemData data)
    {
        Recipe = recipe;
        ItemData = data;
    }
}
