// The game's stand-in: InventoryGui, the inventory screen (the player's grid, an open container's grid,
// the crafting panel with its selected recipe and amount), and InventoryGrid, a grid that shows an
// Inventory. Show/Hide open and close it; each frame (Update) it follows the open container and the
// player's crafting station. OnGUI draws it the way the engine's IMGUI stand-in shows texts (see OnGUI).
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Keeps the inventory screen's state: the local player's grid, an optional open container's grid,
/// and a crafting panel. The panel's recipe list is rebuilt from the player's available recipes,
/// and its craft button starts a timer that Update completes after m_craftDuration seconds. Show
/// and Hide toggle m_animatorOpen, which Update, IsVisible and OnGUI all read, and each open frame
/// Update refreshes both grids and the selected recipe. The game shows this screen on a uGUI canvas
/// driven by an animator; this class instead draws it with IMGUI in OnGUI and handles slot clicks
/// and off-panel drops from there.
/// </summary>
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
    public TMP_Text m_recipeName;
    public TMP_Text m_recipeDecription;
    public Button m_craftButton;
    public Transform[] m_recipeRequirementList;
    public SkillsDialog m_skillsDialog;
    public float m_craftDuration = 2f;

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
    private GameObject m_dragGo;
    private Inventory m_dragInventory;
    private int m_dragAmount;
    private Vector2 m_recipeScroll;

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
        m_recipeName = UiParts.Part<TextMeshProUGUI>(m_crafting.gameObject, "RecipeName");
        m_recipeDecription = UiParts.Part<TextMeshProUGUI>(m_crafting.gameObject, "Description");
        m_craftButton = UiParts.Part<Button>(m_crafting.gameObject, "CraftButton");
        m_craftButton.onClick.AddListener(OnCraftPressed);
        m_recipeRequirementList = new Transform[4];
        for (int i = 0; i < m_recipeRequirementList.Length; i++)
        {
            var req = UiParts.Child(m_crafting.gameObject, "res" + i);
            UiParts.Part<Image>(req, "res_icon");
            UiParts.Part<TextMeshProUGUI>(req, "res_name");
            UiParts.Part<TextMeshProUGUI>(req, "res_amount");
            m_recipeRequirementList[i] = req.transform;
        }
        m_skillsDialog = UiParts.Part<SkillsDialog>(this, "SkillsDialog");
        m_skillsDialog.gameObject.SetActive(false);
        m_container.gameObject.SetActive(false);
    }

    public void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public static bool IsVisible() => instance != null && instance.m_animatorOpen;

    public bool IsContainerOpen() => m_currentContainer != null;

    // Opens the screen (with a container's grid beside the player's when one is given); activeGroup is
    // the part that takes the gamepad's focus.
    public void Show(Container container, int activeGroup = 1)
    {
        Player player = Player.m_localPlayer;
        if (player == null || player.IsDead()) return;
        if (m_currentContainer != null && m_currentContainer != container) CloseContainer();
        m_currentContainer = container;
        m_activeGroup = activeGroup;
        m_animatorOpen = true;
        m_container.gameObject.SetActive(container != null);
        m_playerGrid.UpdateInventory(player.GetInventory(), player, m_dragItem);
        UpdateContainer(player);
        UpdateCraftingPanel(true);
    }

    public void Hide()
    {
        if (!m_animatorOpen) return;
        m_animatorOpen = false;
        SetupDragItem(null, null, 1);
        m_craftTimer = -1f;
        m_skillsDialog.OnClose();
        CloseContainer();
    }

    // The container is free again for others once its grid closes.
    private void CloseContainer()
    {
        if (m_currentContainer != null) m_currentContainer.SetInUse(false);
        m_currentContainer = null;
        m_container.gameObject.SetActive(false);
        m_containerGrid.UpdateInventory(null, null, null);
    }

    public void SetInventorySize(int rows) => m_visibleRows = rows;

    public void Update()
    {
        Player player = Player.m_localPlayer;
        if (player == null || player.IsDead()) { if (m_animatorOpen) Hide(); return; }
        bool typing = Console.IsVisible() || TextInput.IsVisible() || (Chat.instance != null && Chat.instance.HasFocus());
        if (!typing && ZInput.GetButtonDown("Inventory"))
        {
            if (m_animatorOpen) Hide(); else Show(null);
        }
        else if (m_animatorOpen && UiParts.TakeEscape()) Hide();
        if (!m_animatorOpen) return;
        m_playerGrid.UpdateInventory(player.GetInventory(), player, m_dragItem);
        UpdateContainer(player);
        UpdateRecipe(player, Time.deltaTime);
    }

    private void UpdateContainer(Player player)
    {
        if (m_currentContainer == null)   // none, or destroyed while open
        {
            if (m_container.gameObject.activeSelf) CloseContainer();
            return;
        }
        Inventory inv = m_currentContainer.GetInventory();
        m_containerGrid.UpdateInventory(inv, null, m_dragItem);
        m_containerName.text = Localization.instance != null ? Localization.instance.Localize(m_currentContainer.m_name) : m_currentContainer.m_name;
        // This writes the container's item count, unlike the game, which shows the container's
        // total weight here.
        m_containerWeight.text = inv != null ? inv.GetAllItems().Count.ToString() : "0";
    }

    // The crafting panel: the recipes the player can make here (or, on the upgrade tab, the items in
    // the inventory the recipes can raise a quality level), the selected one, and the craft button.
    public void OnTabCraftPressed() { m_craftUpgradeTab = false; UpdateCraftingPanel(); }
    public void OnTabUpgradePressed() { m_craftUpgradeTab = true; UpdateCraftingPanel(); }

    private void UpdateCraftingPanel(bool focusView = false)
    {
        Player player = Player.m_localPlayer;
        m_availableRecipes.Clear();
        if (player == null) return;
        var recipes = new List<Recipe>();
        player.GetAvailableRecipes(ref recipes);
        foreach (var recipe in recipes)
        {
            if (recipe == null || recipe.m_item == null) continue;
            if (!m_craftUpgradeTab) { m_availableRecipes.Add(new RecipeDataPair { Recipe = recipe }); continue; }
            Inventory inv = player.GetInventory();
            if (inv == null) continue;
            foreach (var item in inv.GetAllItems())
                if (item.m_shared.m_name == recipe.m_item.m_itemData.m_shared.m_name && item.m_quality < item.m_shared.m_maxQuality)
                    m_availableRecipes.Add(new RecipeDataPair { Recipe = recipe, ItemData = item });
        }
        int keep = m_selectedRecipe != null ? m_availableRecipes.FindIndex(r => r.Recipe == m_selectedRecipe.Recipe && r.ItemData == m_selectedRecipe.ItemData) : -1;
        SetRecipe(keep >= 0 ? keep : 0, focusView);
    }

    /// <summary>
    /// The center argument is ignored here, unlike the game, which scrolls the recipe list to the
    /// chosen recipe when center is true.
    /// </summary>
    private void SetRecipe(int index, bool center)
    {
        m_selectedRecipe = index >= 0 && index < m_availableRecipes.Count ? m_availableRecipes[index] : null;
    }

    private void UpdateRecipe(Player player, float dt)
    {
        if (m_selectedRecipe != null && m_selectedRecipe.Recipe != null)
        {
            Recipe recipe = m_selectedRecipe.Recipe;
            int quality = m_selectedRecipe.ItemData != null ? m_selectedRecipe.ItemData.m_quality + 1 : 1;
            m_recipeName.text = Localize(recipe.m_item.m_itemData.m_shared.m_name);
            m_recipeDecription.text = Localize(recipe.m_item.m_itemData.m_shared.m_description);
            for (int i = 0; i < m_recipeRequirementList.Length; i++)
            {
                bool used = i < recipe.m_resources.Length && SetupRequirement(m_recipeRequirementList[i], recipe.m_resources[i], player, true, quality);
                m_recipeRequirementList[i].gameObject.SetActive(used);
            }
            m_craftButton.interactable = HaveRequirementItems(player, false);
        }
        else
        {
            m_recipeName.text = "";
            m_recipeDecription.text = "";
            m_craftButton.interactable = false;
        }
        if (m_craftTimer < 0f) return;
        m_craftTimer += dt;
        if (m_craftTimer >= m_craftDuration)
        {
            m_craftTimer = -1f;
            DoCrafting(player);
            UpdateCraftingPanel();
        }
    }

    private string Localize(string text) => Localization.instance != null ? Localization.instance.Localize(text) : text;

    private void OnCraftPressed()
    {
        Player player = Player.m_localPlayer;
        if (m_selectedRecipe == null || player == null || !HaveRequirementItems(player, false)) return;
        m_craftRecipe = m_selectedRecipe.Recipe;
        m_craftUpgradeItem = m_selectedRecipe.ItemData;
        m_craftTimer = 0f;
    }

    // Makes the recipe taken by the craft button: the item (or the upgraded item) goes into the
    // player's inventory and the requirements are taken from it.
    private void DoCrafting(Player player)
    {
        Recipe recipe = m_craftRecipe;
        ItemDrop.ItemData upgrade = m_craftUpgradeItem;
        m_craftRecipe = null;
        m_craftUpgradeItem = null;
        if (recipe == null || recipe.m_item == null || player == null) return;
        Inventory inv = player.GetInventory();
        if (inv == null) return;
        int multiplier = m_multiCrafting ? Mathf.Max(1, m_multiCraftAmount) : 1;
        int quality = upgrade != null ? upgrade.m_quality + 1 : 1;
        if (quality > recipe.m_item.m_itemData.m_shared.m_maxQuality) return;
        if (!player.HaveRequirements(recipe, false, quality, multiplier)) return;
        if (upgrade != null && !inv.GetAllItems().Contains(upgrade)) return;
        int variant = upgrade != null ? upgrade.m_variant : 0;
        if (upgrade != null) inv.RemoveItem(upgrade);
        ItemDrop.ItemData made = inv.AddItem(recipe.m_item.gameObject.name, recipe.m_amount * multiplier, quality, variant, player.GetPlayerID(), player.GetPlayerName());
        if (made == null)
        {
            if (upgrade != null) inv.AddItem(recipe.m_item.gameObject.name, upgrade.m_stack, upgrade.m_quality, variant, player.GetPlayerID(), player.GetPlayerName());
            return;
        }
        player.ConsumeResources(recipe.m_resources, quality, -1, multiplier);
        Debug.Log("[InventoryGui] crafted " + recipe.m_item.gameObject.name + " x" + recipe.m_amount * multiplier + " (quality " + quality + ")");
    }

    private bool HaveRequirementItems(Player player, bool discover)
    {
        if (m_selectedRecipe == null || m_selectedRecipe.Recipe == null || player == null) return false;
        int quality = m_selectedRecipe.ItemData != null ? m_selectedRecipe.ItemData.m_quality + 1 : 1;
        int amount = m_multiCrafting ? Mathf.Max(1, m_multiCraftAmount) : 1;
        return player.HaveRequirements(m_selectedRecipe.Recipe, discover, quality, amount);
    }

    // Fills a requirement's element (icon, name, amount); false if the requirement names no item.
    public static bool SetupRequirement(Transform elementRoot, Piece.Requirement req, Player player, bool craft, int quality)
    {
        if (elementRoot == null || req == null || req.m_resItem == null) return false;
        var icon = elementRoot.Find("res_icon")?.GetComponent<Image>();
        var name = elementRoot.Find("res_name")?.GetComponent<TMP_Text>();
        var amount = elementRoot.Find("res_amount")?.GetComponent<TMP_Text>();
        ItemDrop.ItemData data = req.m_resItem.m_itemData;
        if (icon != null) icon.sprite = data.GetIcon();
        if (name != null) name.text = Localization.instance != null ? Localization.instance.Localize(data.m_shared.m_name) : data.m_shared.m_name;
        if (amount != null) amount.text = req.GetAmount(quality).ToString();
        return true;
    }

    // Dragging items out of a grid.
    private void SetupDragItem(ItemDrop.ItemData item, Inventory inventory, int amount)
    {
        if (m_dragGo != null) { Destroy(m_dragGo); m_dragGo = null; }
        m_dragItem = item;
        m_dragInventory = inventory;
        m_dragAmount = amount;
        if (item == null) return;
        m_dragGo = UiParts.Child(this, "drag_item");
        UiParts.Part<Image>(m_dragGo, "icon").sprite = item.GetIcon();
        UiParts.Part<TextMeshProUGUI>(m_dragGo, "amount").text = amount > 1 ? amount.ToString() : "";
    }

    // An item dragged off the screen is dropped on the ground.
    private void OnDropOutside()
    {
        Player player = Player.m_localPlayer;
        if (player != null && m_dragItem != null && m_dragInventory != null && m_dragInventory.ContainsItem(m_dragItem))
            player.DropItem(m_dragInventory, m_dragItem, m_dragAmount);
        SetupDragItem(null, null, 1);
    }

    // A click on a slot: a left click takes up its item, or puts the item taken up there; a right click
    // uses the item (equips it).
    private void OnSelectedItem(InventoryGrid grid, ItemDrop.ItemData item, Vector2i pos, int button)
    {
        Player player = Player.m_localPlayer;
        Inventory inv = grid.GetInventory();
        if (button == 1) { if (m_dragItem == null && item != null) player.UseItem(inv, item, true); return; }
        if (m_dragItem == null) { if (item != null) SetupDragItem(item, inv, item.m_stack); return; }
        if (item == m_dragItem || !m_dragInventory.ContainsItem(m_dragItem)) { SetupDragItem(null, null, 1); return; }
        if (m_dragItem.m_equipped && m_dragInventory == player.GetInventory() && inv != m_dragInventory) player.UnequipItem(m_dragItem, false);
        if (grid.DropItem(m_dragInventory, m_dragItem, m_dragAmount, pos)) SetupDragItem(null, null, 1);
    }

    // The screen: the crafting panel on the left (the station's recipes, the selected one with its
    // requirements, Craft); on the right the open container's grid above the player's, each under its
    // title, a slot a 64 px square (68 px apart) showing its item's name and amount. A click outside
    // both panels with an item taken up drops it.
    private static readonly Rect s_craftRect = new Rect(60f, 60f, 480f, 960f), s_gridRect = new Rect(580f, 60f, 600f, 1000f);
    private const float Cell = 64f, Pitch = 68f;

    public void OnGUI()
    {
        Player player = Player.m_localPlayer;
        if (!m_animatorOpen || player == null) return;
        GUI.Box(s_craftRect, ""); GUI.Box(s_gridRect, "");
        DrawCrafting();
        float y = s_gridRect.y + 10f;
        if (m_currentContainer != null) y = DrawGrid(m_containerGrid, m_containerName.text, y) + 20f;
        DrawGrid(m_playerGrid, player.GetPlayerName(), y);
        Event e = Event.current;
        if (e.type == EventType.MouseUp && e.button == 0 && m_dragItem != null && !s_craftRect.Contains(e.mousePosition) && !s_gridRect.Contains(e.mousePosition))
        {
            e.Use();
            OnDropOutside();
        }
    }

    private void DrawCrafting()
    {
        float x = s_craftRect.x + 10f, w = s_craftRect.width - 20f;
        var view = new Rect(x, s_craftRect.y + 10f, w, 520f);
        m_recipeScroll = GUI.BeginScrollView(view, m_recipeScroll, new Rect(0f, 0f, w, m_availableRecipes.Count * 26f));
        for (int i = 0; i < m_availableRecipes.Count; i++)
        {
            if (i * 26f + 26f <= m_recipeScroll.y || i * 26f >= m_recipeScroll.y + view.height) continue;   // out of the view
            Recipe recipe = m_availableRecipes[i].Recipe;
            string name = Localize(recipe.m_item.m_itemData.m_shared.m_name) + (recipe.m_amount > 1 ? " x" + recipe.m_amount : "");
            if (GUI.Button(new Rect(0f, i * 26f, w, 24f), name)) SetRecipe(i, false);
        }
        GUI.EndScrollView();
        float y = view.yMax + 10f;
        GUI.Label(new Rect(x, y, w, 24f), m_recipeName.text);
        GUI.Label(new Rect(x, y + 28f, w, 72f), m_recipeDecription.text);
        y += 104f;
        foreach (Transform req in m_recipeRequirementList)
        {
            string name = req.Find("res_name").GetComponent<TMP_Text>().text;
            if (!req.gameObject.activeSelf || string.IsNullOrEmpty(name)) continue;
            GUI.Label(new Rect(x, y, w, 24f), name + " " + req.Find("res_amount").GetComponent<TMP_Text>().text);
            y += 26f;
        }
        GUI.enabled = m_craftButton.interactable && m_craftTimer < 0f;
        if (GUI.Button(new Rect(x, s_craftRect.yMax - 50f, w, 40f), "Craft")) m_craftButton.onClick.Invoke();
        GUI.enabled = true;
    }

    private float DrawGrid(InventoryGrid grid, string title, float y)
    {
        Inventory inv = grid.GetInventory();
        if (inv == null) return y;
        float x0 = s_gridRect.x + 20f;
        GUI.Label(new Rect(x0, y, 400f, 24f), title);
        y += 28f;
        Event e = Event.current;
        for (int gy = 0; gy < inv.GetHeight(); gy++)
            for (int gx = 0; gx < inv.GetWidth(); gx++)
            {
                var r = new Rect(x0 + gx * Pitch, y + gy * Pitch, Cell, Cell);
                ItemDrop.ItemData item = inv.GetItemAt(gx, gy);
                if (item != null && item != m_dragItem)
                {
                    GUI.Label(new Rect(r.x, r.y, Cell, 40f), Localize(item.m_shared.m_name));
                    if (item.m_stack > 1) GUI.Label(new Rect(r.x, r.y + 44f, Cell, 20f), item.m_stack.ToString());
                }
                if (!r.Contains(e.mousePosition) || (e.type != EventType.MouseDown && e.type != EventType.MouseUp)) continue;
                bool up = e.type == EventType.MouseUp;
                e.Use();
                if (up) OnSelectedItem(grid, item, new Vector2i(gx, gy), e.button);
            }
        return y + inv.GetHeight() * Pitch;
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

    // One element per slot of the inventory, showing the item in it (the dragged one shows empty).
    private void UpdateGui(Player player, ItemDrop.ItemData dragItem)
    {
        int w = m_inventory != null ? m_inventory.GetWidth() : 0;
        int h = m_inventory != null ? m_inventory.GetHeight() : 0;
        if (m_elements.Count != w * h)
        {
            foreach (var e in m_elements) Destroy(e.m_go);
            m_elements.Clear();
            m_width = w;
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                {
                    var go = UiParts.Child(this, "Element " + x + "," + y);
                    m_elements.Add(new Element { m_pos = new Vector2i(x, y), m_go = go, m_icon = UiParts.Part<Image>(go, "icon"), m_amount = UiParts.Part<TextMeshProUGUI>(go, "amount") });
                }
        }
        foreach (var e in m_elements)
        {
            ItemDrop.ItemData item = m_inventory.GetItemAt(e.m_pos.x, e.m_pos.y);
            e.m_used = item != null && item != dragItem;
            e.m_icon.sprite = e.m_used ? item.GetIcon() : null;
            e.m_icon.enabled = e.m_used;
            e.m_amount.text = e.m_used && item.m_shared.m_maxStackSize > 1 ? item.m_stack + "/" + item.m_shared.m_maxStackSize : "";
        }
    }


    // An item dropped on a slot of this grid: it moves (the amount given) from its inventory here.
    public bool DropItem(Inventory fromInventory, ItemDrop.ItemData item, int amount, Vector2i pos)
    {
        if (m_inventory == null || fromInventory == null || item == null) return false;
        return m_inventory.MoveItemToThis(fromInventory, item, amount, pos.x, pos.y);
    }
}
