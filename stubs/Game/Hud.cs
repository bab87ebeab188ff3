// Stand-in for the game's HUD parts: the Hud (hidden and shown with Ctrl+F3, holding the radial menu, the build bar,
// the build menu and the hover text of what the player points at), the message HUD that shows centre and top-left messages, and the enemy HUD that keeps a name
// label over each character near the player.
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using Valheim.UI;

public class Hud : MonoBehaviour
{
    public static Hud instance;
    public bool m_userHidden;
    public RadialBase m_radialMenu;
    /// <summary>The build bar's line naming the piece picked, and the piece's description in its panel.</summary>
    public TMP_Text m_buildSelection;
    public TMP_Text m_pieceDescription;
    public BuildUi m_buildUi;
    /// <summary>The name of what the crosshair is on, and the line under it.</summary>
    public TMP_Text m_hoverName;
    /// <summary>What the HUD shows in the world, and in it the list of the player's status effects (at the top right).</summary>
    public GameObject m_rootObject;
    public RectTransform m_statusEffectListRoot;
    /// <summary>The build bar's cost elements, one for each thing the picked piece costs.</summary>
    public GameObject[] m_requirementItems = new GameObject[0];
    /// <summary>Stand-in record, not the game's: how many times the build menu's pieces were marked buildable or not.</summary>
    public int m_buildStatusUpdates;

    private void Awake()
    {
        instance = this;
        m_rootObject = new GameObject("hudroot", typeof(RectTransform));
        m_rootObject.transform.SetParent(transform, false);
        Vector2 topRight = new Vector2(1f, 1f);
        m_statusEffectListRoot = StandInUI.Panel(m_rootObject.transform, "StatusEffects", topRight, topRight, new Vector2(32f, 32f), new Vector2(-200f, -60f));
        m_radialMenu = RadialBase.Build(transform);
        GameObject menu = new GameObject("BuildMenu", typeof(RectTransform));
        menu.SetActive(false);
        menu.transform.SetParent(transform, false);
        m_buildUi = menu.AddComponent<BuildUi>();
        GameObject bar = new GameObject("BuildSelection", typeof(RectTransform));
        bar.transform.SetParent(transform, false);
        m_buildSelection = bar.AddComponent<TextMeshProUGUI>();
        GameObject hover = new GameObject("HoverName", typeof(RectTransform));
        hover.transform.SetParent(transform, false);
        m_hoverName = hover.AddComponent<TextMeshProUGUI>();
        GameObject hotbar = new GameObject("HotKeyBar", typeof(RectTransform));
        hotbar.transform.SetParent(transform, false);
        hotbar.AddComponent<HotkeyBar>();
        RectTransform buildHud = StandInUI.Panel(transform, "BuildHud", new Vector2(0.5f, 0f), new Vector2(0.5f, 0f), new Vector2(700f, 120f), Vector2.zero);
        RectTransform panel = StandInUI.Panel(buildHud, "SelectedInfo", new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), new Vector2(400f, 100f), Vector2.zero);
        m_pieceDescription = StandInUI.Panel(panel, "PieceDescription", new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), new Vector2(380f, 60f), Vector2.zero)
            .gameObject.AddComponent<TextMeshProUGUI>();
        GameObject tooltip = StandInUI.Tooltip(transform);
        m_requirementItems = new GameObject[4];
        Vector2 bottom = new Vector2(0.5f, 0f);
        for (int i = 0; i < m_requirementItems.Length; i++)
        {
            m_requirementItems[i] = InventoryGui.Requirement(StandInUI.Panel(bar.transform, "res" + i, bottom, bottom, new Vector2(60f, 60f), new Vector2(70f * i, 80f)));
            m_requirementItems[i].AddComponent<UITooltip>().m_tooltipPrefab = tooltip;
            m_requirementItems[i].SetActive(false);
        }
    }

    /// <summary>Under the crosshair: the hover text of what the player points at.</summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private void UpdateCrosshair(Player player, float bowDrawPercentage)
    {
        GameObject hovering = player.GetHoverObject();
        Hoverable hoverable = hovering != null ? hovering.GetComponentInParent<Hoverable>() : null;
        m_hoverName.text = hoverable != null ? hoverable.GetHoverText() : "";
    }

    private void OnDestroy() { if (instance == this) instance = null; }

    private void Update()
    {
        if (Input.GetKey(KeyCode.LeftControl) && Input.GetKeyDown(KeyCode.F3)) m_userHidden = !m_userHidden;
        if (ZInput.GetButtonDown("OpenRadial"))
        {
            if (InRadial()) m_radialMenu.QueuedClose();
            else if (!m_radialMenu.InRadialBlockingPlaceMode) m_radialMenu.Open(ScriptableObject.CreateInstance<OpenRadialConfig>(), null);
        }
        Player player = Player.m_localPlayer;
        bool building = player != null && player.InPlaceMode();
        if (!building) m_buildUi.CloseBuildMenu();
        else if (ZInput.GetButtonDown("BuildMenu"))
        {
            if (m_buildUi.m_open) m_buildUi.CloseBuildMenu();
            else m_buildUi.OpenBuildMenu();
        }
        if (building) SetupPieceInfo(player.GetSelectedPiece());
        if (player != null) UpdateCrosshair(player, 0f);
    }

    /// <summary>Writes the picked piece's name and its requirements in the build bar.</summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private void SetupPieceInfo(Piece piece)
    {
        m_buildSelection.text = piece != null ? Localization.instance.Localize(piece.m_name) : "";
        m_pieceDescription.text = piece != null ? Localization.instance.Localize(piece.m_description) : "";
        for (int i = 0; i < m_requirementItems.Length; i++)
        {
            if (piece != null && i < piece.m_resources.Length) InventoryGui.SetupRequirement(m_requirementItems[i].transform, piece.m_resources[i], Player.m_localPlayer, false, 0, 1);
            else InventoryGui.HideRequirement(m_requirementItems[i].transform);
        }
    }

    /// <summary>Marks each piece of the build menu as buildable or not with what the player carries.</summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private void UpdatePieceBuildStatusAll(List<Piece> buildPieces, Player player) => m_buildStatusUpdates++;

    /// <summary>Whether the build menu, where the pieces are picked, is open.</summary>
    public static bool IsPieceSelectionVisible() => instance != null && instance.m_buildUi.m_open;

    public bool IsVisible() => !m_userHidden;
    public static bool IsUserHidden() => instance != null && instance.m_userHidden;
    /// <summary>Whether the game's radial wheel is open.</summary>
    public static bool InRadial() => instance != null && instance.m_radialMenu != null && instance.m_radialMenu.gameObject.activeSelf;
}

/// <summary>
/// The build menu, where a building tool's pieces are picked: a tab for each list of pieces (the tool's own, the
/// favourites, the ones placed last), the tags of the list picked, a filter box, and a button for each piece the
/// list, its tag and the filter leave, in a grid. It fills its buttons when it opens, when another list or tag is
/// picked, and when the tool or its pieces change; typing in the filter only shows and hides the buttons.
/// </summary>
public class BuildUi : MonoBehaviour
{
    public bool m_open;
    public bool SearchFieldFocused;
    public RectTransform m_pieceView;
    public RectTransform m_tabContainer;
    public TabHandler m_tabHandler;
    public RectTransform m_tagListScrollContent;
    public GameObject m_tagButtonPrefab;
    public List<BuildUiTagButton> m_tagButtons = new List<BuildUiTagButton>();
    public List<IPieceList> m_pieceLists = new List<IPieceList>();
    public List<BuildUiPieceButton> m_pieceButtons = new List<BuildUiPieceButton>();
    public int m_currentPieceList;
    /// <summary>The tag picked within the list; -1 for all of them.</summary>
    public int m_currentTagId = -1;
    public PieceTable m_currentBuildTool;
    /// <summary>How many pieces the tool offered when the buttons were last filled.</summary>
    public int m_availablePieceCount;
    public TMP_InputField m_searchField;
    public BuildUiFavoritesDropdown m_favoritesDropdown;
    /// <summary>The list of the pieces placed last, newest first.</summary>
    public RecentPieceList m_recent = new RecentPieceList();
    /// <summary>The buttons in the order a gamepad moves through them, as last set.</summary>
    public readonly List<BuildUiPieceButton> m_navigation = new List<BuildUiPieceButton>();

    public BuildUi() => m_pieceLists = new List<IPieceList> { new PieceCategoryList(), new FavoritePieceList(), m_recent };

    private void Awake()
    {
        RectTransform window = (RectTransform)transform;
        window.sizeDelta = new Vector2(820f, 560f);
        m_tabContainer = StandInUI.Panel(transform, "Tabs", new Vector2(0f, 1f), new Vector2(0f, 1f), new Vector2(820f, 40f), Vector2.zero);
        m_tabHandler = m_tabContainer.gameObject.AddComponent<TabHandler>();
        m_tabHandler.m_onTabSelected = index => { m_currentPieceList = index; m_currentTagId = -1; UpdateTags(); UpdatePieceButtons(); };
        m_tagListScrollContent = StandInUI.Panel(transform, "Tags", new Vector2(0f, 1f), new Vector2(0f, 1f), new Vector2(180f, 480f), new Vector2(0f, -40f));
        m_tagButtonPrefab = new GameObject("TagButton", typeof(RectTransform));
        m_tagButtonPrefab.transform.SetParent(transform, false);
        m_tagButtonPrefab.SetActive(false);
        m_tagButtonPrefab.AddComponent<BuildUiTagButton>();
        new GameObject("Label", typeof(RectTransform)).transform.SetParent(m_tagButtonPrefab.transform, false);
        m_tagButtonPrefab.transform.GetChild(0).gameObject.AddComponent<TextMeshProUGUI>();
        m_pieceView = StandInUI.Panel(transform, "Pieces", new Vector2(0f, 1f), new Vector2(0f, 1f), new Vector2(640f, 480f), new Vector2(180f, -40f));
        RectTransform search = StandInUI.Panel(transform, "Search", new Vector2(0f, 0f), new Vector2(0f, 0f), new Vector2(300f, 32f), Vector2.zero);
        m_searchField = search.gameObject.AddComponent<TMP_InputField>();
        m_searchField.onValueChanged.AddListener(UpdateSearch);
        m_favoritesDropdown = StandInUI.Panel(transform, "Favorites", new Vector2(1f, 0f), new Vector2(1f, 0f), new Vector2(200f, 32f), Vector2.zero)
            .gameObject.AddComponent<BuildUiFavoritesDropdown>();
    }

    private void Update()
    {
        SearchFieldFocused = m_searchField.isFocused;
        Player player = Player.m_localPlayer;
        PieceTable tool = player != null ? player.GetBuildTool() : null;
        if (tool != m_currentBuildTool || (tool != null && tool.m_availablePieces.Count != m_availablePieceCount)) Setup(tool);
    }

    /// <summary>Opens the menu on the tool in the player's hand; an open menu is set up again, its lists as they are now.</summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void OpenBuildMenu()
    {
        m_open = true;
        gameObject.SetActive(true);
        Player player = Player.m_localPlayer;
        Setup(player != null ? player.GetBuildTool() : null);
    }

    public void CloseBuildMenu()
    {
        if (!m_open) return;
        m_open = false;
        gameObject.SetActive(false);
    }

    /// <summary>Lists the tabs for the tool and fills the buttons of the list picked.</summary>
    private void Setup(PieceTable tool)
    {
        m_currentBuildTool = tool;
        Player player = Player.m_localPlayer;
        int favorites = m_pieceLists.FindIndex(list => list == null || list is FavoritePieceList);
        if (favorites >= 0 && player != null) m_pieceLists[favorites] = player.FavoritePieces;
        m_tabHandler.SetTabs(m_pieceLists.ConvertAll(list => list != null ? Localization.instance.Localize(list.DisplayName) : ""));
        if (m_currentPieceList >= m_pieceLists.Count) m_currentPieceList = 0;
        UpdateTags();
        UpdatePieceButtons();
    }

    /// <summary>Makes a tag button for each tag of the list picked.</summary>
    private void UpdateTags()
    {
        foreach (BuildUiTagButton old in m_tagButtons) if (old != null) Destroy(old.gameObject);
        m_tagButtons.Clear();
        IPieceList list = CurrentList();
        if (list == null || m_currentBuildTool == null) return;
        list.UpdateAvailableTags(m_currentBuildTool);
        if (!list.ShowTags) return;
        for (int i = 0; i < list.TagCount; i++)
        {
            GameObject made = Instantiate(m_tagButtonPrefab, m_tagListScrollContent);
            made.SetActive(true);
            BuildUiTagButton tag = made.GetComponent<BuildUiTagButton>();
            tag.m_tagId = list.GetTagIdByIndex(i);
            made.GetComponentInChildren<TMP_Text>(true).text = list.GetTagDisplayName(i);
            m_tagButtons.Add(tag);
        }
    }

    /// <summary>Picks a tag of the list (-1 for all), as a click on its button does.</summary>
    public void SelectTag(int tagId)
    {
        m_currentTagId = tagId;
        UpdatePieceButtons();
    }

    private IPieceList CurrentList() => m_currentPieceList >= 0 && m_currentPieceList < m_pieceLists.Count ? m_pieceLists[m_currentPieceList] : null;

    /// <summary>A button for each piece the list picked and its tag give, then the filter applied.</summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private void UpdatePieceButtons()
    {
        foreach (BuildUiPieceButton old in m_pieceButtons) if (old != null) Destroy(old.gameObject);
        m_pieceButtons.Clear();
        PieceTable tool = m_currentBuildTool;
        m_availablePieceCount = tool != null ? tool.m_availablePieces.Count : 0;
        IPieceList list = CurrentList();
        if (tool == null || list == null) return;
        List<Piece> pieces = new List<Piece>();
        list.GetAvailablePiecesWithTag(m_currentTagId, tool, pieces);
        foreach (Piece piece in pieces)
        {
            GameObject made = new GameObject("PieceButton", typeof(RectTransform));
            made.transform.SetParent(m_pieceView, false);
            BuildUiPieceButton button = made.AddComponent<BuildUiPieceButton>();
            button.Setup(piece);
            m_pieceButtons.Add(button);
        }
        UpdateSearch(m_searchField.text);
        ConfigureButtonNavigation();
    }

    /// <summary>Shows the buttons whose piece answers the filter's words, hides the rest.</summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private void UpdateSearch(string text)
    {
        string term = (text ?? "").Replace(" ", "").ToLowerInvariant();
        foreach (BuildUiPieceButton button in m_pieceButtons)
        {
            bool shown = term.Length == 0;
            foreach (string words in button.LocalizedSearchTerms) shown |= words.Contains(term);
            button.gameObject.SetActive(shown);
        }
    }

    /// <summary>The shown buttons in their order under the grid, for a gamepad to move through.</summary>
    private void ConfigureButtonNavigation()
    {
        m_navigation.Clear();
        for (int i = 0; i < m_pieceView.childCount; i++)
        {
            BuildUiPieceButton button = m_pieceView.GetChild(i).GetComponent<BuildUiPieceButton>();
            if (button != null && button.gameObject.activeSelf) m_navigation.Add(button);
        }
    }
}

public class MessageHud : MonoBehaviour
{
    public enum MessageType { TopLeft = 1, Center = 2 }

    public static MessageHud instance;
    public TMP_Text m_messageText;
    public TMP_Text m_messageCenterText;
    /// <summary>Every message shown, oldest first, as the player saw it.</summary>
    public readonly List<string> m_shown = new List<string>();

    private void Awake()
    {
        instance = this;
        m_messageText = Label("TopLeftMessage", 420f);
        m_messageCenterText = Label("CenterMessage", 900f);
    }

    private TMP_Text Label(string name, float width)
    {
        GameObject go = new GameObject(name, typeof(RectTransform));
        go.transform.SetParent(transform, false);
        ((RectTransform)go.transform).sizeDelta = new Vector2(width, 60f);
        TMP_Text text = go.AddComponent<TextMeshProUGUI>();
        text.fontSize = 24f;
        return text;
    }

    private void OnDestroy() { if (instance == this) instance = null; }

    /// <summary>The unlock messages waiting their turn ("$msg_newitem" and the like, each with what was unlocked).</summary>
    public readonly List<string> m_unlockMsgQueue = new List<string>();

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void QueueUnlockMsg(Sprite icon, string topic, string description) => m_unlockMsgQueue.Add(topic + " " + description);

    public void ShowMessage(MessageType type, string text, int amount = 0, Sprite icon = null, bool fixAtlas = false)
    {
        if (Hud.IsUserHidden()) return;
        (type == MessageType.Center ? m_messageCenterText : m_messageText).text = text;
        m_shown.Add(text);
    }
}

public class EnemyHud : MonoBehaviour
{
    public static EnemyHud instance;
    public float m_maxShowDistance = 30f;

    public class HudData
    {
        public Character m_character;
        public GameObject m_gui;
        public TextMeshProUGUI m_name;
        /// <summary>The stars of a creature of level two and of three.</summary>
        public RectTransform m_level2;
        public RectTransform m_level3;
    }

    private readonly Dictionary<Character, HudData> m_huds = new Dictionary<Character, HudData>();
    /// <summary>What the name bars hang under.</summary>
    public GameObject m_hudRoot;
    /// <summary>The bar each creature's is copied from, with its Alerted mark.</summary>
    public GameObject m_baseHud;

    private void Awake()
    {
        instance = this;
        m_hudRoot = new GameObject("HudRoot", typeof(RectTransform));
        m_hudRoot.transform.SetParent(transform, false);
        m_baseHud = new GameObject("BaseHud", typeof(RectTransform));
        m_baseHud.transform.SetParent(transform, false);
        RectTransform alerted = (RectTransform)new GameObject("Alerted", typeof(RectTransform)).transform;
        alerted.SetParent(m_baseHud.transform, false);
        alerted.sizeDelta = new Vector2(24f, 24f);
        m_baseHud.SetActive(false);
    }
    private void OnDestroy() { if (instance == this) instance = null; }

    private void LateUpdate()
    {
        Player player = Player.m_localPlayer;
        if (player != null) UpdateHuds(player, null, Time.deltaTime);
    }

    /// <summary>Keeps a label for each character near the player, its text the character's name.</summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private void UpdateHuds(Player player, Sadle sadle, float dt)
    {
        foreach (Character c in Character.GetAllCharacters())
        {
            if (c == player || c == null || m_huds.ContainsKey(c)) continue;
            if (Vector3.Distance(c.transform.position, player.transform.position) > m_maxShowDistance) continue;
            GameObject gui = new GameObject("EnemyHud " + c.m_name, typeof(RectTransform));
            gui.transform.SetParent(m_hudRoot.transform, false);
            RectTransform level2 = (RectTransform)new GameObject("level_2", typeof(RectTransform)).transform;
            level2.SetParent(gui.transform, false);
            RectTransform level3 = (RectTransform)new GameObject("level_3", typeof(RectTransform)).transform;
            level3.SetParent(gui.transform, false);
            m_huds[c] = new HudData { m_character = c, m_gui = gui, m_name = gui.AddComponent<TextMeshProUGUI>(), m_level2 = level2, m_level3 = level3 };
        }
        foreach (Character c in new List<Character>(m_huds.Keys))
        {
            HudData data = m_huds[c];
            if (c == null || Vector3.Distance(c.transform.position, player.transform.position) > m_maxShowDistance)
            {
                Object.Destroy(data.m_gui);
                m_huds.Remove(c);
                continue;
            }
            data.m_name.text = c.GetHoverName();
        }
    }

    /// <summary>The label shown over <paramref name="c"/>, or null.</summary>
    public TMP_Text LabelOf(Character c) => m_huds.TryGetValue(c, out HudData d) ? d.m_name : null;
}
