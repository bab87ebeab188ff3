// Stand-in for the game's inventory screen: InventoryGui holds the player's grid and the open container's grid
// (in a scroll view inside the container's part of the window), each grid lays out one element per cell of its
// inventory every frame (UpdateGui), and a right click on a cell goes to InventoryGui.OnRightClickItem as the
// game's slot buttons send it; a left press on a cell (its UIInputHandler) goes to the grid's OnLeftDown and on to
// the window. Show opens a container's window, as using the container does; Hide closes it. The view stays
// scrolled where it was left. The chest part has its Take all and Stack all buttons and its weight; a click on a
// stack puts it on the cursor (and what follows the pointer with it), or with Shift opens the split window, whose
// amount goes on the cursor. Stack all puts the carried stacks the open chest holds into it; Esc or Tab closes the
// window from its second frame on. The crafting panel lists the recipes of the station the player stands at (or those made
// by hand), one row per recipe with its name; a picked recipe shows its requirements and its description, the Craft
// button starts its bar (Shift held: the multi-craft, several at once), and when the bar is full DoCrafting makes the
// item from what the player carries.
// The crafting part's recipe rows each carry whether the player carries what its recipe takes.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.UI;

public class InventoryGui : MonoBehaviour
{
    public static InventoryGui instance;
    /// <summary>The container's part of the window, shown while one is open.</summary>
    public RectTransform m_container;
    public InventoryGrid m_playerGrid;
    public InventoryGrid m_containerGrid;
    private Container m_currentContainer;
    private bool visible;
    /// <summary>The item last right-clicked without anything else taking the click.</summary>
    public ItemDrop.ItemData m_lastRightClicked;
    /// <summary>The chest part's buttons and its weight, and the crafting part's buttons, each with its tooltip.</summary>
    public Button m_takeAllButton;
    public Button m_stackAllButton;
    public TMPro.TMP_Text m_containerWeight;
    public Button m_craftButton;
    public Button m_repairButton;
    public EffectList m_moveItemEffects = new EffectList();
    /// <summary>The chance that something made or cooked by hand comes with extra, how many extra, and the effect then.</summary>
    public float m_craftBonusChance = 0.05f;
    public int m_craftBonusAmount = 1;
    public EffectList m_craftBonusEffect = new EffectList();
    /// <summary>The split window, the stack it splits and the inventory that stack is in.</summary>
    public SplitDialog m_splitDialog;
    private ItemDrop.ItemData m_splitItem;
    private Inventory m_splitInventory;
    /// <summary>What is on the cursor: an item, the inventory it is from, and how many of it.</summary>
    public ItemDrop.ItemData m_dragItem;
    public Inventory m_dragInventory;
    public int m_dragAmount = 1;
    private GameObject m_dragGo;
    /// <summary>The crafting part's tabs, the view the recipe list scrolls in, and a row every m_recipeListSpace.</summary>
    public Button m_tabCraft;
    public Button m_tabUpgrade;
    public ScrollRect m_recipeListScroll;
    public float m_recipeListSpace = 32f;
    /// <summary>The window's root, and the player's panel (its inventory and the buttons beside it).</summary>
    public RectTransform m_inventoryRoot;
    public RectTransform m_player;
    /// <summary>How many frames the window has shown; the closing keys work from its second frame on.</summary>
    private int m_shownFrames;

    /// <summary>The grid that shows the open container's slots.</summary>
    public InventoryGrid ContainerGrid => m_containerGrid;

    private void Awake()
    {
        instance = this;
        RectTransform window = StandInUI.Window(transform, "InventoryWindow");
        m_inventoryRoot = window;
        Vector2 middle = new Vector2(0.5f, 0.5f);
        Vector2 topLeft = new Vector2(0f, 1f);
        m_playerGrid = Grid(StandInUI.Panel(window, "PlayerGrid", middle, middle, new Vector2(560f, 280f), new Vector2(0f, -250f)));
        m_container = StandInUI.Panel(window, "Container", middle, middle, new Vector2(600f, 500f), new Vector2(0f, 200f));
        RectTransform view = StandInUI.Panel(m_container, "ContainerScroll", middle, middle, new Vector2(560f, 400f), Vector2.zero);
        view.gameObject.AddComponent<ScrollRect>();
        m_containerGrid = Grid(StandInUI.Panel(view, "ContainerGrid", middle, middle, new Vector2(560f, 800f), Vector2.zero));
        Vector2 bottomLeft = Vector2.zero;
        m_takeAllButton = LabelledButton(m_container, "TakeAll", new Vector2(60f, 20f));
        m_stackAllButton = LabelledButton(m_container, "StackAll", new Vector2(200f, 20f));
        RectTransform weight = StandInUI.Panel(m_container, "Weight", bottomLeft, middle, new Vector2(60f, 60f), new Vector2(560f, 40f));
        weight.gameObject.AddComponent<Image>();
        m_containerWeight = StandInUI.Panel(weight, "Text", middle, middle, new Vector2(60f, 30f), Vector2.zero).gameObject.AddComponent<TMPro.TextMeshProUGUI>();
        m_container.gameObject.SetActive(false);
        GameObject tooltip = StandInUI.Tooltip(window);
        m_craftButton = LabelledButton(window, "Craft", new Vector2(900f, 100f));
        m_craftButton.gameObject.AddComponent<UITooltip>().m_tooltipPrefab = tooltip;
        m_craftButton.onClick.AddListener(OnCraftPressed);
        m_repairButton = LabelledButton(window, "Repair", new Vector2(1000f, 100f));
        m_repairButton.gameObject.AddComponent<UITooltip>().m_tooltipPrefab = tooltip;
        m_splitDialog = SplitDialog.Make(window);
        m_stackAllButton.onClick.AddListener(OnStackAll);
        m_player = StandInUI.Panel(window, "Player", middle, middle, new Vector2(600f, 320f), new Vector2(0f, -250f));
        m_crafting = StandInUI.Panel(window, "Crafting", middle, middle, new Vector2(600f, 400f), new Vector2(-350f, 100f));
        m_tabCraft = StandInUI.Panel(m_crafting, "TabCraft", topLeft, topLeft, new Vector2(100f, 40f), new Vector2(10f, -10f)).gameObject.AddComponent<Button>();
        m_tabUpgrade = StandInUI.Panel(m_crafting, "TabUpgrade", topLeft, topLeft, new Vector2(100f, 40f), new Vector2(120f, -10f)).gameObject.AddComponent<Button>();
        RectTransform list = StandInUI.Panel(m_crafting, "RecipeListPanel", middle, middle, new Vector2(250f, 380f), new Vector2(-150f, 0f));
        RectTransform scroll = StandInUI.Panel(list, "Scroll", Vector2.zero, Vector2.zero, Vector2.zero, Vector2.zero);
        scroll.anchorMax = Vector2.one;
        m_recipeListScroll = scroll.gameObject.AddComponent<ScrollRect>();
        m_recipeListRoot = StandInUI.Panel(scroll, "RecipeList", topLeft, topLeft, new Vector2(250f, 380f), Vector2.zero);
        m_recipeListScroll.content = m_recipeListRoot;
        m_craftCancelButton = StandInUI.Panel(m_crafting, "CraftCancel", middle, middle, new Vector2(120f, 40f), new Vector2(150f, -120f)).gameObject.AddComponent<Button>();
        m_craftCancelButton.onClick.AddListener(OnCraftCancelPressed);
        m_recipeDecription = StandInUI.Panel(m_crafting, "Description", middle, middle, new Vector2(300f, 150f), new Vector2(150f, 100f)).gameObject.AddComponent<TMPro.TextMeshProUGUI>();
        m_recipeIcon = StandInUI.Panel(m_crafting, "RecipeIcon", middle, middle, new Vector2(64f, 64f), new Vector2(60f, 120f)).gameObject.AddComponent<Image>();
        m_upgradeItemIcon = StandInUI.Panel(m_crafting, "UpgradeIcon", middle, middle, new Vector2(32f, 32f), new Vector2(110f, 120f)).gameObject.AddComponent<Image>();
        m_upgradeItemIcon.gameObject.SetActive(false);
        m_recipeRequirementList = new GameObject[4];
        for (int i = 0; i < m_recipeRequirementList.Length; i++)
            m_recipeRequirementList[i] = Requirement(StandInUI.Panel(m_crafting, "Requirement" + i, middle, middle, new Vector2(60f, 60f), new Vector2(60f + 70f * i, -40f)));
    }

    /// <summary>A requirement element: the material's icon, name and amount.</summary>
    public static GameObject Requirement(RectTransform at)
    {
        foreach (string part in new[] { "res_icon", "res_name", "res_amount" })
        {
            GameObject child = new GameObject(part, typeof(RectTransform));
            child.transform.SetParent(at, false);
            if (part == "res_icon") child.AddComponent<Image>();
            else child.AddComponent<TMPro.TextMeshProUGUI>().fontSize = 16f;
        }
        return at.gameObject;
    }

    /// <summary>A button with its words in a child text, placed from the bottom left of its parent.</summary>
    private static Button LabelledButton(RectTransform under, string words, Vector2 at)
    {
        Vector2 corner = Vector2.zero, middle = new Vector2(0.5f, 0.5f);
        Button button = StandInUI.Panel(under, words, corner, middle, new Vector2(120f, 40f), at).gameObject.AddComponent<Button>();
        button.gameObject.AddComponent<Image>();
        StandInUI.Panel(button.transform, "Text", middle, middle, new Vector2(110f, 30f), Vector2.zero).gameObject.AddComponent<TMPro.TextMeshProUGUI>().text = words;
        return button;
    }

    private InventoryGrid Grid(RectTransform at)
    {
        InventoryGrid grid = at.gameObject.AddComponent<InventoryGrid>();
        grid.m_onRightClick = OnRightClickItem;
        grid.m_onSelected = OnSelectedItem;
        grid.m_gridRoot = at;
        grid.m_elementPrefab = new GameObject("InventoryElement", typeof(RectTransform));
        grid.m_elementPrefab.transform.SetParent(at, false);
        grid.m_elementPrefab.SetActive(false);
        InventoryElement.Make(grid.m_elementPrefab, StandInUI.Tooltip(at));
        return grid;
    }

    private void OnDestroy() { if (instance == this) instance = null; }

    public static bool IsVisible() => instance != null && instance.visible;

    /// <summary>Opens the inventory, with a chest beside the player's inventory when one is given.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Show(Container container, int activeGroup = 1)
    {
        if (!visible) m_shownFrames = 0;
        visible = true;
        UpdateCraftingPanel(false);
        m_currentContainer = container;
        m_container.gameObject.SetActive(container != null);
    }

    public void Hide()
    {
        visible = false;
        if (m_splitDialog.IsActive) OnSplitCancel();
        if (m_currentContainer != null) m_currentContainer.SetInUse(false);
        m_currentContainer = null;
        m_container.gameObject.SetActive(false);
    }

    public bool IsContainerOpen() => m_currentContainer != null;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        Player player = Player.m_localPlayer;
        if (player == null) return;
        if (visible)
        {
            // Esc or Tab closes the window, from its second frame on.
            if (m_shownFrames > 1 && !m_splitDialog.IsActive && (Input.GetKeyDown(KeyCode.Escape) || Input.GetKeyDown(KeyCode.Tab))) { Hide(); return; }
            m_shownFrames++;
            UpdateContainer(player);
        }
        m_playerGrid.m_inventory = player.GetInventory();
        m_playerGrid.UpdateGui(player, null);
        m_containerGrid.m_inventory = m_currentContainer != null ? m_currentContainer.GetInventory() : null;
        if (m_containerGrid.m_inventory != null) m_containerGrid.UpdateGui(player, null);
        if (m_splitDialog.IsActive) UpdateSplitDialog();
        if (!visible) return;
        if (m_craftingFor != player.GetCurrentCraftingStation()) UpdateCraftingPanel(false);
        UpdateRecipe(player, Time.deltaTime);
    }

    /// <summary>A click on a stack: with the split modifier (Shift), a stack of more than one opens the split window; else the stack goes on the cursor.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnSelectedItem(InventoryGrid grid, ItemDrop.ItemData item, Vector2i pos, InventoryGrid.Modifier mod)
    {
        if (item == null || !visible) return;
        if (mod == InventoryGrid.Modifier.Split && item.m_stack > 1) ShowSplitDialog(item, grid.m_inventory);
        else SetupDragItem(item, grid.m_inventory, item.m_stack);
    }

    /// <summary>
    /// Each frame with the window open: a container gone takes the container's part of the window down; one left
    /// behind closes the window; else it is marked in use (from its first update on) and its contents are read again.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateContainer(Player player)
    {
        if (m_currentContainer == null)
        {
            if (m_container.gameObject.activeSelf) { m_currentContainer = null; m_container.gameObject.SetActive(false); }
            return;
        }
        if (Vector3.Distance(m_currentContainer.transform.position, player.transform.position) > m_autoCloseDistance) { Hide(); return; }
        if (!m_currentContainer.IsInUse()) m_currentContainer.SetInUse(true);
        m_currentContainer.ReadAgain();
    }

    /// <summary>The container's Place stacks button: the carried items it already holds go in.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnStackAll()
    {
        if (m_currentContainer == null || Player.m_localPlayer == null) return;
        SetupDragItem(null, null, 1);
        int moved = m_currentContainer.StackAll();
        Player.m_localPlayer.Message(MessageHud.MessageType.Center, moved > 0 ? "$msg_stackall " + moved : "$msg_stackall_none");
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void ShowSplitDialog(ItemDrop.ItemData item, Inventory fromInventory)
    {
        m_splitItem = item;
        m_splitInventory = fromInventory;
        m_splitDialog.gameObject.SetActive(true);
        m_splitDialog.UpdateLimits(item.m_stack, false);
    }

    /// <summary>The split window's keys, each frame it is open: the arrows move the amount a step, Enter takes it, Escape closes.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateSplitDialog()
    {
        if (Input.GetKeyDown(KeyCode.LeftArrow)) m_splitDialog.SliderValue -= 1f;
        if (Input.GetKeyDown(KeyCode.RightArrow)) m_splitDialog.SliderValue += 1f;
        if (Input.GetKeyDown(KeyCode.Return) || Input.GetKeyDown(KeyCode.KeypadEnter)) OnSplitOk();
        else if (Input.GetKeyDown(KeyCode.Escape)) OnSplitCancel();
        else m_splitDialog.m_splitAmount.text = ((int)m_splitDialog.SliderValue).ToString();
    }

    /// <summary>The amount set goes on the cursor, and the window closes.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnSplitOk()
    {
        SetupDragItem(m_splitItem, m_splitInventory, (int)m_splitDialog.SliderValue);
        OnSplitCancel();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnSplitCancel()
    {
        m_splitItem = null;
        m_splitInventory = null;
        m_splitDialog.gameObject.SetActive(false);
    }

    /// <summary>Puts that many of the item on the cursor; nothing clears the cursor.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void SetupDragItem(ItemDrop.ItemData item, Inventory inventory, int amount)
    {
        m_dragItem = item;
        m_dragInventory = item != null ? inventory : null;
        m_dragAmount = item != null ? amount : 1;
        if (item != null && m_dragGo == null)
        {
            m_dragGo = new GameObject("DragItem", typeof(RectTransform));
            m_dragGo.transform.SetParent(transform, false);
        }
        else if (item == null && m_dragGo != null)
        {
            Destroy(m_dragGo);
            m_dragGo = null;
        }
    }

    // Crafting.
    /// <summary>A row of the recipe list: its recipe, the item it upgrades (none here), and the row on screen.</summary>
    public struct RecipeDataPair
    {
        public RecipeDataPair(Recipe recipe, ItemDrop.ItemData item, GameObject element, bool canCraft)
        {
            Recipe = recipe;
            ItemData = item;
            InterfaceElement = element;
            CanCraft = canCraft;
        }

        public Recipe Recipe { get; }
        public ItemDrop.ItemData ItemData { get; }
        public GameObject InterfaceElement { get; }
        public bool CanCraft { get; }
    }

    public RectTransform m_crafting;
    public RectTransform m_recipeListRoot;
    public Button m_craftCancelButton;
    public TMPro.TMP_Text m_recipeDecription;
    /// <summary>The picked recipe's item, and the item it upgrades while it upgrades one.</summary>
    public Image m_recipeIcon;
    public Image m_upgradeItemIcon;
    public GameObject[] m_recipeRequirementList;
    public List<RecipeDataPair> m_availableRecipes = new List<RecipeDataPair>();
    public RecipeDataPair m_selectedRecipe;
    public int m_selectedVariant;
    public int m_craftVariant;
    public float m_craftTimer = -1f;
    public Recipe m_craftRecipe;
    public ItemDrop.ItemData m_craftUpgradeItem;
    public bool m_multiCrafting;
    /// <summary>The touch screen's multi-craft button is held.</summary>
    public bool m_touchMultiCrafting;
    public int m_multiCraftAmount = 5;
    public float m_craftDuration = 2f;
    public float m_multiCraftDuration = 4f;
    public float m_upgraderDuration = 2f;
    public float m_upgraderDurationPerLevel = 0.5f;
    public float m_craftDurationSkillMaxDecrease = 0.5f;
    private CraftingStation m_craftingFor;

    public bool InCraftTab() => true;

    /// <summary>Lists again the recipes made at the station the player stands at (by hand: those with no station).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateCraftingPanel(bool focusView = false)
    {
        Player player = Player.m_localPlayer;
        List<Recipe> recipes = new List<Recipe>();
        if (player != null && ObjectDB.instance != null)
        {
            m_craftingFor = player.GetCurrentCraftingStation();
            foreach (Recipe recipe in ObjectDB.instance.m_recipes)
            {
                if (recipe == null || !recipe.m_enabled || recipe.m_item == null) continue;
                string needs = recipe.m_craftingStation != null ? recipe.m_craftingStation.m_name : null;
                if (needs == (m_craftingFor != null ? m_craftingFor.m_name : null)) recipes.Add(recipe);
            }
        }
        UpdateRecipeList(recipes);
    }

    /// <summary>A row for each recipe, in the order given, the rows of before gone; the recipe picked stays picked.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateRecipeList(List<Recipe> recipes)
    {
        Player player = Player.m_localPlayer;
        Recipe was = m_selectedRecipe.Recipe;
        foreach (RecipeDataPair row in m_availableRecipes) if (row.InterfaceElement != null) Destroy(row.InterfaceElement);
        m_availableRecipes.Clear();
        m_selectedRecipe = default;
        if (player == null) return;
        foreach (Recipe recipe in recipes) AddRecipeToList(player, recipe, null, player.HaveRequirements(recipe, false, 1));
        foreach (RecipeDataPair row in m_availableRecipes) if (row.Recipe == was) m_selectedRecipe = row;
        if (m_selectedRecipe.Recipe == null && m_availableRecipes.Count > 0) m_selectedRecipe = m_availableRecipes[0];
        m_recipeListRoot.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, m_recipeListSpace * m_availableRecipes.Count);
    }

    /// <summary>A row for the recipe: its name, and a button that picks it.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void AddRecipeToList(Player player, Recipe recipe, ItemDrop.ItemData item, bool canCraft)
    {
        RectTransform row = StandInUI.Panel(m_recipeListRoot, "RecipeElement", new Vector2(0.5f, 1f), new Vector2(0.5f, 1f),
            new Vector2(250f, m_recipeListSpace), new Vector2(0f, -m_recipeListSpace * m_availableRecipes.Count));
        GameObject name = new GameObject("name", typeof(RectTransform));
        name.transform.SetParent(row, false);
        TMPro.TMP_Text text = name.AddComponent<TMPro.TextMeshProUGUI>();
        text.text = Localization.instance.Localize(recipe.m_item.m_itemData.m_shared.m_name);
        text.fontSize = 18f;
        GameObject icon = new GameObject("icon", typeof(RectTransform));
        icon.transform.SetParent(row, false);
        icon.AddComponent<Image>().sprite = recipe.m_item.m_itemData.m_shared.m_icons.Length > 0 ? recipe.m_item.m_itemData.m_shared.m_icons[0] : null;
        RecipeDataPair pair = new RecipeDataPair(recipe, item, row.gameObject, canCraft);
        row.gameObject.AddComponent<Button>().onClick.AddListener(() => { m_selectedRecipe = pair; m_selectedVariant = 0; });
        m_availableRecipes.Add(pair);
    }

    /// <summary>The picked recipe's requirements and description, and the bar of a craft under way; a full bar crafts.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateRecipe(Player player, float dt)
    {
        Recipe recipe = m_selectedRecipe.Recipe;
        int quality = m_selectedRecipe.ItemData != null ? m_selectedRecipe.ItemData.m_quality + 1 : 1;
        for (int i = 0; i < m_recipeRequirementList.Length; i++)
        {
            Transform element = m_recipeRequirementList[i].transform;
            if (recipe != null && i < recipe.m_resources.Length) SetupRequirement(element, recipe.m_resources[i], player, true, quality, 1);
            else HideRequirement(element);
        }
        m_recipeDecription.text = recipe != null ? Localization.instance.Localize(recipe.m_item.m_itemData.m_shared.m_description) : "";
        m_recipeIcon.enabled = recipe != null;
        m_recipeIcon.sprite = recipe != null && recipe.m_item.m_itemData.m_shared.m_icons.Length > 0 ? recipe.m_item.m_itemData.m_shared.m_icons[0] : null;
        if (m_craftTimer < 0f) return;
        m_craftTimer += dt;
        if (m_craftTimer < CraftDuration(player)) return;
        DoCrafting(player);
        m_craftTimer = -1f;
    }

    /// <summary>How long the craft's bar takes: an upgrader's grows with the quality, a multi-craft's is its own, and the station's skill shortens it.</summary>
    private float CraftDuration(Player player)
    {
        CraftingStation station = player.GetCurrentCraftingStation();
        int quality = m_craftUpgradeItem != null ? m_craftUpgradeItem.m_quality + 1 : 1;
        float length = station != null && station.m_upgrader ? m_upgraderDuration + quality * m_upgraderDurationPerLevel
            : m_multiCrafting ? m_multiCraftDuration : m_craftDuration;
        if (station != null && station.m_craftingSkill != Skills.SkillType.None)
            length *= 1f - player.GetSkillFactor(station.m_craftingSkill) * m_craftDurationSkillMaxDecrease;
        return length;
    }

    /// <summary>
    /// Shows one cost of a recipe or piece in its element: the element's tooltip names the item, and its icon, name and
    /// amount, the amount red while the player carries too few. False, with the element hidden, for a cost with no item.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool SetupRequirement(Transform elementRoot, Piece.Requirement req, Player player, bool craft, int quality, int craftMultiplier)
    {
        if (req == null || req.m_resItem == null)
        {
            HideRequirement(elementRoot);
            return false;
        }
        elementRoot.gameObject.SetActive(true);
        ItemDrop.ItemData.SharedData shared = req.m_resItem.m_itemData.m_shared;
        UITooltip tooltip = elementRoot.GetComponent<UITooltip>();
        if (tooltip != null) tooltip.Set("", Localization.instance.Localize(shared.m_name));
        Transform icon = elementRoot.Find("res_icon"), name = elementRoot.Find("res_name"), amount = elementRoot.Find("res_amount");
        if (icon != null) icon.GetComponent<Image>().sprite = shared.m_icons.Length > 0 ? shared.m_icons[0] : null;
        if (name != null) name.GetComponent<TMPro.TMP_Text>().text = Localization.instance.Localize(shared.m_name);
        if (amount == null) return true;
        TMPro.TMP_Text shown = amount.GetComponent<TMPro.TMP_Text>();
        int need = req.GetAmount(quality) * craftMultiplier;
        shown.text = need.ToString();
        shown.color = player.GetInventory().CountItems(shared.m_name) < need && !player.NoCostCheat() ? Color.red : Color.white;
        return true;
    }

    /// <summary>Not the game's: the recipes of the list's rows, in the order they stand.</summary>
    public List<Recipe> ListedRecipes() => m_availableRecipes.ConvertAll(pair => pair.Recipe);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void HideRequirement(Transform elementRoot)
    {
        Transform icon = elementRoot.Find("res_icon"), name = elementRoot.Find("res_name"), amount = elementRoot.Find("res_amount");
        if (icon != null) icon.GetComponent<Image>().sprite = null;
        if (name != null) name.GetComponent<TMPro.TMP_Text>().text = "";
        if (amount != null) amount.GetComponent<TMPro.TMP_Text>().text = "";
        elementRoot.gameObject.SetActive(false);
    }

    /// <summary>The Craft button: starts the picked recipe's bar when its station and materials are there; Shift makes it a multi-craft.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnCraftPressed()
    {
        Player player = Player.m_localPlayer;
        Recipe recipe = m_selectedRecipe.Recipe;
        if (player == null || recipe == null || m_craftTimer >= 0f) return;
        ItemDrop.ItemData upgrade = m_selectedRecipe.ItemData;
        int quality = upgrade != null ? upgrade.m_quality + 1 : 1;
        m_multiCrafting = upgrade == null && (ZInput.GetButton("AltPlace") || ZInput.GetButton("JoyLStick") || m_touchMultiCrafting);
        int multiplier = m_multiCrafting ? m_multiCraftAmount : 1;
        if (!player.HaveRequirements(recipe, false, quality, multiplier) && !player.NoCostCheat())
        {
            player.Message(MessageHud.MessageType.Center, "$msg_missingrequirement");
            return;
        }
        m_craftRecipe = recipe;
        m_craftUpgradeItem = upgrade;
        m_craftVariant = m_selectedVariant;
        m_craftTimer = 0f;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnCraftCancelPressed() => m_craftTimer = -1f;

    /// <summary>Whether the item can be repaired at the station the player stands at: one that repairs, where it is made (or repaired), at the level its quality needs.</summary>
    private bool CanRepair(ItemDrop.ItemData item)
    {
        Player player = Player.m_localPlayer;
        CraftingStation station = player != null ? player.GetCurrentCraftingStation() : null;
        if (station == null || !station.m_canRepair || item == null || !item.m_shared.m_canBeReparied) return false;
        Recipe recipe = ObjectDB.instance != null ? ObjectDB.instance.GetRecipe(item) : null;
        CraftingStation at = recipe == null ? null : recipe.m_repairStation != null ? recipe.m_repairStation : recipe.m_craftingStation;
        return at != null && at.m_name == station.m_name && station.GetLevel(true) >= Mathf.Min(item.m_quality, 4);
    }

    /// <summary>The full bar: the item is made, its materials taken from what the player carries, and the station's skill raised.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void DoCrafting(Player player)
    {
        Recipe recipe = m_craftRecipe;
        if (recipe == null) return;
        int quality = m_craftUpgradeItem != null ? m_craftUpgradeItem.m_quality + 1 : 1;
        int multiplier = m_multiCrafting ? m_multiCraftAmount : 1;
        bool free = player.NoCostCheat() || ZoneSystem.instance != null && ZoneSystem.instance.GetGlobalKey(GlobalKeys.NoCraftCost);
        if (!free && !player.HaveRequirements(recipe, false, quality, multiplier))
        {
            player.Message(MessageHud.MessageType.Center, "$msg_missingrequirement");
            return;
        }
        Inventory inventory = player.GetInventory();
        int amount = recipe.GetAmount(quality, out int need, out ItemDrop.ItemData single, multiplier);
        if (!inventory.CanAddItem(recipe.m_item.gameObject, amount))
        {
            player.Message(MessageHud.MessageType.Center, "$inventory_full");
            return;
        }
        if (!free)
        {
            if (single != null) inventory.RemoveItem(single.m_shared.m_name, need);
            else player.ConsumeResources(recipe.m_resources, quality, -1, multiplier);
        }
        inventory.AddItem(recipe.m_item.gameObject, amount);
        CraftingStation station = player.GetCurrentCraftingStation();
        if (station != null) player.RaiseSkill(station.m_craftingSkill, multiplier);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnRightClickItem(InventoryGrid grid, ItemDrop.ItemData item, Vector2i pos)
    {
        m_lastRightClicked = item;
    }
    /// <summary>How far from an open chest the player may go before it closes.</summary>
    public float m_autoCloseDistance = 4f;

}

/// <summary>A grid of inventory slots, with the slot a gamepad has selected.</summary>
public class InventoryGrid : MonoBehaviour
{
    public Inventory m_inventory;
    public List<InventoryElement> m_elements = new List<InventoryElement>();
    /// <summary>The cell every element is made like.</summary>
    public GameObject m_elementPrefab;
    internal Action<InventoryGrid, ItemDrop.ItemData, Vector2i> m_onRightClick;
    internal Action<InventoryGrid, ItemDrop.ItemData, Vector2i, Modifier> m_onSelected;
    /// <summary>What is held with a click: nothing, the split key (Shift), or the move key.</summary>
    public enum Modifier { Select, Split, Move }
    /// <summary>What the cells are made under.</summary>
    public RectTransform m_gridRoot;

    /// <summary>The slot the gamepad is on.</summary>
    public Vector2i Selection { get; private set; }

    public void SetSelection(Vector2i pos) => Selection = pos;

    public Inventory GetInventory() => m_inventory;

    /// <summary>The stack on the slot the gamepad is on, or null.</summary>
    public ItemDrop.ItemData GetGamepadSelectedItem() => m_inventory?.GetItemAt(Selection.x, Selection.y);

    /// <summary>
    /// One element per cell of the inventory, made again when the inventory's size changes; each element's tooltip
    /// tells of the item in its cell.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateGui(Player player, ItemDrop.ItemData dragItem)
    {
        if (m_inventory == null) return;
        int cells = m_inventory.GetWidth() * m_inventory.GetHeight();
        if (m_elements.Count != cells)
        {
            foreach (InventoryElement old in m_elements) Destroy(old.gameObject);
            m_elements.Clear();
            GameObject tooltip = m_elementPrefab != null ? m_elementPrefab.GetComponent<InventoryElement>()?.m_tooltip?.m_tooltipPrefab : null;
            for (int y = 0; y < m_inventory.GetHeight(); y++)
                for (int x = 0; x < m_inventory.GetWidth(); x++)
                {
                    GameObject cell = new GameObject("Element " + x + "," + y, typeof(RectTransform));
                    cell.transform.SetParent(transform, false);
                    // Cells 64 wide, 70 apart, row by row from the grid's top left.
                    RectTransform place = (RectTransform)cell.transform;
                    place.anchorMin = place.anchorMax = place.pivot = new Vector2(0f, 1f);
                    place.anchoredPosition = new Vector2(x * 70f, -y * 70f);
                    place.sizeDelta = new Vector2(64f, 64f);
                    InventoryElement element = InventoryElement.Make(cell, tooltip);
                    element.Position = new Vector2i(x, y);
                    cell.AddComponent<UIInputHandler>().m_onLeftDown = OnLeftDown;
                    m_elements.Add(element);
                }
        }
        foreach (InventoryElement element in m_elements)
        {
            if (element.m_tooltip == null) continue;
            ItemDrop.ItemData item = m_inventory.GetItemAt(element.Position.x, element.Position.y);
            if (item != null) CreateItemTooltip(item, element.m_tooltip);
            else element.m_tooltip.Set("", "");
        }
    }

    /// <summary>Writes the item's name and description into the cell's tooltip.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void CreateItemTooltip(ItemDrop.ItemData item, UITooltip tooltip) => tooltip.Set(item.m_shared.m_name, item.m_shared.m_description);

    /// <summary>A left press on a cell: its item, or the empty cell, goes to the window.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnLeftDown(UIInputHandler clickHandler)
    {
        InventoryElement element = clickHandler.GetComponent<InventoryElement>();
        if (element == null || m_inventory == null) return;
        Modifier mod = Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift) ? Modifier.Split : Modifier.Select;
        m_onSelected?.Invoke(this, m_inventory.GetItemAt(element.Position.x, element.Position.y), element.Position, mod);
    }


    /// <summary>A right click on the cell at <paramref name="pos"/>, as the cell's button sends it.</summary>
    public void RightClick(Vector2i pos)
    {
        ItemDrop.ItemData item = m_inventory?.GetItemAt(pos.x, pos.y);
        if (item != null) m_onRightClick?.Invoke(this, item, pos);
    }

    /// <summary>A left click on the cell at <paramref name="pos"/>, as the pointer gives it to the cell's input handler.</summary>
    public void Click(Vector2i pos) => GetElement(pos.x, pos.y)?.GetComponent<UIInputHandler>()?.OnPointerDown();

    public InventoryElement GetElement(int x, int y) => m_elements.Find(e => e.Position.x == x && e.Position.y == y);
}

/// <summary>One cell of an inventory grid on screen.</summary>
public class InventoryElement : MonoBehaviour
{
    public Vector2i Position;
    /// <summary>The cell's quality number, in the game's font.</summary>
    public TMPro.TMP_Text m_quality;
    /// <summary>The cell's tooltip, which tells of the item in it.</summary>
    public UITooltip m_tooltip;

    internal static InventoryElement Make(GameObject cell, GameObject tooltipPrefab = null)
    {
        InventoryElement element = cell.AddComponent<InventoryElement>();
        // The cell's background, which takes the pointer.
        cell.AddComponent<Image>();
        if (tooltipPrefab != null)
        {
            element.m_tooltip = cell.AddComponent<UITooltip>();
            element.m_tooltip.m_tooltipPrefab = tooltipPrefab;
        }
        GameObject quality = new GameObject("quality", typeof(RectTransform));
        quality.transform.SetParent(cell.transform, false);
        element.m_quality = quality.AddComponent<TMPro.TextMeshProUGUI>();
        element.m_quality.font = Font;
        return element;
    }

    private static readonly TMPro.TMP_FontAsset Font = new TMPro.TMP_FontAsset { name = "Valheim-AveriaSansLibre" };
}
