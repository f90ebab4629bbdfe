// The game's stand-in: InventoryGui, the inventory screen (the player's grid, an open container's grid,
// the crafting panel with its selected recipe and amount), and InventoryGrid, a grid that shows an
// Inventory. Show/Hide open and close it; each frame (Update) it follows the open container and the
// player's crafting station. It draws nothing.
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class InventoryGui : MonoBehaviour
{
    public static InventoryGui instance;

    public class RecipeDataPair
    {
        public Recipe Recipe { get; set; }
        public ItemDrop.ItemData ItemData { get; set; }
    }

    public RectTransform m_player;
    public RectTransform m_container;
    public RectTransform m_crafting;
    public RectTransform m_info;
    public InventoryGrid m_playerGrid;
    public InventoryGrid m_containerGrid;
    public Button m_takeAllButton;
    public Button m_stackAllButton;
    public TMP_Text m_containerName;
    public TMP_Text m_containerWeight;
    public TMP_Text m_recipeDecription;

    private bool m_animatorOpen;
    private int m_activeGroup = 1;
    private Container m_currentContainer;
    private RecipeDataPair m_selectedRecipe;
    private readonly List<RecipeDataPair> m_availableRecipes = new List<RecipeDataPair>();
    private Recipe m_craftRecipe;
    private ItemDrop.ItemData m_craftUpgradeItem;
    private bool m_multiCrafting;
    private int m_multiCraftAmount = 1;
    private float m_craftTimer = -1f;
    private bool m_craftUpgradeTab;
    private int m_visibleRows = 4;
    private ItemDrop.ItemData m_dragItem;
    private Inventory m_dragInventory;
    private int m_dragAmount;

    public void Awake()
    {
        instance = this;
        m_player = UiParts.Part<RectTransform>(this, "Player");
        m_container = UiParts.Part<RectTransform>(this, "Container");
        m_crafting = UiParts.Part<RectTransform>(this, "Crafting");
        m_info = UiParts.Part<RectTransform>(this, "Info");
        m_playerGrid = UiParts.Part<InventoryGrid>(m_player.gameObject, "PlayerGrid");
        m_containerGrid = UiParts.Part<InventoryGrid>(m_container.gameObject, "ContainerGrid");
        m_takeAllButton = UiParts.Part<Button>(m_container.gameObject, "TakeAll");
        m_stackAllButton = UiParts.Part<Button>(m_container.gameObject, "StackAll");
        m_containerName = UiParts.Part<TextMeshProUGUI>(m_container.gameObject, "container_name");
        m_containerWeight = UiParts.Part<TextMeshProUGUI>(m_container.gameObject, "Weight");
        m_recipeDecription = UiParts.Part<TextMeshProUGUI>(m_crafting.gameObject, "Description");
        m_container.gameObject.SetActive(false);
    }

    public void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public static bool IsVisible() => instance != null && instance.m_animatorOpen;

    public bool IsContainerOpen() => m_currentContainer != null;

    public void Show(Container container, int activeGroup = 1)
    {
        Player player = Player.m_localPlayer;
        if (player == null) return;
        m_currentContainer = container;
        m_activeGroup = activeGroup;
        m_animatorOpen = true;
        m_container.gameObject.SetActive(container != null);
        UpdateContainer(player);
        UpdateCraftingPanel();
    }

    public void Hide()
    {
        if (!m_animatorOpen) return;
        m_animatorOpen = false;
        CloseContainer();
    }

    private void CloseContainer()
    {
        m_currentContainer = null;
        m_container.gameObject.SetActive(false);
    }

    public void SetInventorySize(int rows) => m_visibleRows = rows;

    public void Update()
    {
        Player player = Player.m_localPlayer;
        if (player == null) { if (m_animatorOpen) Hide(); return; }
        if (Input.GetKeyDown(KeyCode.Tab) || Input.GetKeyDown(KeyCode.I))
        {
            if (m_animatorOpen) Hide(); else Show(null);
        }
        else if (m_animatorOpen && Input.GetKeyDown(KeyCode.Escape)) Hide();
        if (!m_animatorOpen) return;
        UpdateContainer(player);
        UpdateRecipe(player, Time.deltaTime);
    }

    private void UpdateContainer(Player player)
    {
        if (m_currentContainer == null && m_container.gameObject.activeSelf) CloseContainer();
    }

    // The crafting panel.
    public void OnTabCraftPressed() { m_craftUpgradeTab = false; UpdateCraftingPanel(); }
    public void OnTabUpgradePressed() { m_craftUpgradeTab = true; UpdateCraftingPanel(); }

    private void UpdateCraftingPanel(bool focusView = false)
    {
        if (m_selectedRecipe == null && m_availableRecipes.Count > 0) SetRecipe(0, focusView);
    }

    private void SetRecipe(int index, bool center)
    {
        m_selectedRecipe = index >= 0 && index < m_availableRecipes.Count ? m_availableRecipes[index] : null;
    }

    private void UpdateRecipe(Player player, float dt)
    {
        if (m_craftTimer < 0f) return;
        m_craftTimer += dt;
        if (m_craftTimer > 0f)
        {
            m_craftTimer = -1f;
            DoCrafting(player);
        }
    }

    private void OnCraftPressed()
    {
        if (m_selectedRecipe == null) return;
        m_craftRecipe = m_selectedRecipe.Recipe;
        m_craftUpgradeItem = m_selectedRecipe.ItemData;
        m_craftTimer = 0f;
    }

    private void DoCrafting(Player player)
    {
        m_craftRecipe = null;
        m_craftUpgradeItem = null;
    }

    private bool HaveRequirementItems(Player player, bool discover) => false;

    public static bool SetupRequirement(Transform elementRoot, Piece.Requirement req, Player player, bool craft, int quality) => true;

    // Dragging items out of a grid.
    private void SetupDragItem(ItemDrop.ItemData item, Inventory inventory, int amount)
    {
        m_dragItem = item;
        m_dragInventory = inventory;
        m_dragAmount = amount;
    }

    private void OnDropOutside()
    {
        SetupDragItem(null, null, 1);
    }
}

public class InventoryGrid : MonoBehaviour
{
    public class Element
    {
        public Vector2i m_pos;
        public GameObject m_go;
        public Image m_icon;
        public TMP_Text m_amount;
        public bool m_used;
    }

    public int m_width = 8;
    private Inventory m_inventory;
    private readonly List<Element> m_elements = new List<Element>();

    public Inventory GetInventory() => m_inventory;

    public void UpdateInventory(Inventory inventory, Player player, ItemDrop.ItemData dragItem)
    {
        m_inventory = inventory;
        UpdateGui(player, dragItem);
    }

    private void UpdateGui(Player player, ItemDrop.ItemData dragItem) { }

    private bool DropItem(Inventory fromInventory, ItemDrop.ItemData item, int amount, Vector2i pos) => false;
}
