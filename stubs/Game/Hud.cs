// Stand-in for the game's HUD parts: the Hud (hidden and shown with Ctrl+F3, holding the radial menu, the build bar
// and the build menu), the message HUD that shows centre and top-left messages, and the enemy HUD that keeps a name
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
    /// <summary>The build bar's line naming the piece picked.</summary>
    public TMP_Text m_buildSelection;
    public BuildUi m_buildUi = new BuildUi();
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
        GameObject bar = new GameObject("BuildSelection", typeof(RectTransform));
        bar.transform.SetParent(transform, false);
        m_buildSelection = bar.AddComponent<TextMeshProUGUI>();
        GameObject hotbar = new GameObject("HotKeyBar", typeof(RectTransform));
        hotbar.transform.SetParent(transform, false);
        hotbar.AddComponent<HotkeyBar>();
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
        if (!building) m_buildUi.m_open = false;
        else if (ZInput.GetButtonDown("BuildMenu")) m_buildUi.m_open = !m_buildUi.m_open;
        if (building) SetupPieceInfo(player.GetSelectedPiece());
    }

    /// <summary>Writes the picked piece's name and its requirements in the build bar.</summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private void SetupPieceInfo(Piece piece)
    {
        m_buildSelection.text = piece != null ? Localization.instance.Localize(piece.m_name) : "";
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

/// <summary>The build menu, where a building tool's pieces are picked.</summary>
public class BuildUi
{
    public bool m_open;
    public bool SearchFieldFocused;
    public void OpenBuildMenu() => m_open = true;
    public void CloseBuildMenu() => m_open = false;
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
    }

    private readonly Dictionary<Character, HudData> m_huds = new Dictionary<Character, HudData>();

    private void Awake() => instance = this;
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
            gui.transform.SetParent(transform, false);
            m_huds[c] = new HudData { m_character = c, m_gui = gui, m_name = gui.AddComponent<TextMeshProUGUI>() };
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
