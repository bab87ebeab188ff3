// Stand-in for the game's map: the minimap and the large map (M opens and closes it, the mouse wheel zooms the
// one shown, the mouse clicks on the large map), the pins on them, and the pin icons and name boxes drawn on each
// map's pin layers. Each frame it
// moves other players' pins, centres the map on the local player, and draws the pins again when that is asked
// for. Nothing is rendered: a map shows the part of the world its uvRect names, and a pin sits on its layer at
// the picture pixel its position falls on.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Splatform;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class Minimap : MonoBehaviour
{
    public enum MapMode { None, Small, Large }

    /// <summary>The game's own kinds of pin; a mod's own icons are numbered after the last.</summary>
    public enum PinType { Icon0, Icon1, Icon2, Icon3, Icon4, Death, Bed, None, Boss, Hildir1, Hildir2, Hildir3, Hildir4, Shout, Player, RandomEvent, Ping, EventArea }

    public class PinData
    {
        public string m_name;
        public PinType m_type;
        public Sprite m_icon;
        public Vector3 m_pos;
        public bool m_save;
        public bool m_checked;
        public long m_ownerID;
        public PlatformUserID m_author;
        public bool m_animate;
        public bool m_doubleSize;
        /// <summary>Above 0, the pin covers this many metres of the world, and is drawn that big.</summary>
        public float m_worldSize;
        /// <summary>The pin's icon on the shown map's pin layer, while it is drawn.</summary>
        public RectTransform m_uiElement;
        public Image m_iconElement;
        /// <summary>The pin's name box on the large map's name layer, while it is drawn.</summary>
        public PinNameData m_NamePinData;
    }

    public class PinNameData
    {
        public GameObject PinNameGameObject;
        public RectTransform PinNameRectTransform;
        public TMP_Text PinNameText;
    }

    /// <summary>The picture of one kind of pin.</summary>
    public class SpriteData
    {
        public PinType m_name;
        public Sprite m_icon;
    }

    /// <summary>Two left clicks this close together make a double click.</summary>
    private const float DoubleClickSeconds = 0.3f;

    public static Minimap instance;

    public MapMode m_mode = MapMode.None;
    public GameObject m_smallRoot;
    public GameObject m_largeRoot;
    public RawImage m_mapImageSmall;
    public RawImage m_mapImageLarge;
    public RectTransform m_pinRootSmall;
    public RectTransform m_pinRootLarge;
    public RectTransform m_pinNameRootSmall;
    public RectTransform m_pinNameRootLarge;
    public TextMeshProUGUI m_biomeNameSmall;
    public TextMeshProUGUI m_biomeNameLarge;
    public Material m_mapSmallShader;
    public Material m_mapLargeShader;
    public List<SpriteData> m_icons = new List<SpriteData>();
    public float m_pinSizeSmall = 32f;
    public float m_pinSizeLarge = 32f;
    /// <summary>The zooms run from m_minZoom, fully in, to m_maxZoom, fully out: the share of the map's width shown.</summary>
    public float m_minZoom = 0.01f;
    public float m_maxZoom = 1f;
    /// <summary>The large map shows pins' names while its zoom is below this.</summary>
    public float m_showNamesZoom = 0.5f;
    public int m_textureSize = 256;
    /// <summary>Metres of the world per pixel of the map's texture.</summary>
    public float m_pixelSize = 64f;

    private float m_largeZoom = 0.1f;
    private float m_smallZoom = 0.02f;
    private readonly List<PinData> m_pins = new List<PinData>();
    private readonly List<PinData> m_playerPins = new List<PinData>();
    private bool m_pinUpdateRequired;
    private readonly bool[] m_visibleIconTypes = new bool[18];
    /// <summary>How much of the map friends shared (through a cartography table) shows: 0 none, 1 all.</summary>
    private float m_sharedMapDataFade = 1f;
    /// <summary>The game's pin name part, copied for a name shown beside a pin: a box with its text as its child.</summary>
    private GameObject m_pinNamePrefab;
    /// <summary>The game's pin, copied for each pin shown.</summary>
    public GameObject m_pinPrefab;
    private float m_lastLeftClick = -1f;

    public float LargeZoom => m_largeZoom;
    public float SmallZoom => m_smallZoom;

    private void Awake()
    {
        instance = this;
        RectTransform rect = (RectTransform)transform;
        gameObject.AddComponent<Canvas>().renderMode = RenderMode.ScreenSpaceOverlay;
        // An overlay canvas covers the screen, its centre at the screen's.
        rect.position = new Vector3(Screen.width / 2f, Screen.height / 2f, 0f);
        rect.sizeDelta = new Vector2(Screen.width, Screen.height);
        m_smallRoot = Part("small", rect, Vector2.zero, Vector2.one, Vector2.zero).gameObject;
        m_largeRoot = Part("large", rect, Vector2.zero, Vector2.one, Vector2.zero).gameObject;
        m_mapImageSmall = MapView(m_smallRoot, new Vector2(200f, 200f), out m_pinRootSmall, out m_pinNameRootSmall, out m_biomeNameSmall);
        m_mapImageLarge = MapView(m_largeRoot, new Vector2(1000f, 800f), out m_pinRootLarge, out m_pinNameRootLarge, out m_biomeNameLarge);
        m_mapSmallShader = new Material(Shader.Find("MapSmall"));
        m_mapLargeShader = new Material(Shader.Find("MapLarge"));
        m_mapSmallShader.SetFloat("_SharedFade", m_sharedMapDataFade);
        m_mapLargeShader.SetFloat("_SharedFade", m_sharedMapDataFade);
        for (int i = 0; i < m_visibleIconTypes.Length; i++)
        {
            m_visibleIconTypes[i] = true;
            Sprite icon = Sprite.Create(Texture2D.whiteTexture, new Rect(0f, 0f, 4f, 4f), new Vector2(0.5f, 0.5f));
            icon.name = "mapicon_" + ((PinType)i).ToString().ToLowerInvariant();
            m_icons.Add(new SpriteData { m_name = (PinType)i, m_icon = icon });
        }
        m_pinNamePrefab = Part("PinNamePrefab", rect, Vector2.zero, Vector2.zero, Vector2.zero).gameObject;
        m_pinNamePrefab.SetActive(false);
        m_pinPrefab = Part("PinPrefab", rect, Vector2.zero, Vector2.zero, Vector2.zero).gameObject;
        m_pinPrefab.AddComponent<Image>();
        m_pinPrefab.SetActive(false);
        Part("Text", m_pinNamePrefab.transform, Vector2.zero, Vector2.one, Vector2.zero).gameObject.AddComponent<TextMeshProUGUI>();
        SetMapMode(MapMode.Small);
    }

    public static bool IsOpen() => instance != null && instance.m_mode == MapMode.Large;

    private void OnDestroy() { if (instance == this) instance = null; }

    private static RectTransform Part(string name, Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 size)
    {
        RectTransform part = (RectTransform)new GameObject(name, typeof(RectTransform)).transform;
        part.SetParent(parent, false);
        part.anchorMin = anchorMin;
        part.anchorMax = anchorMax;
        part.sizeDelta = size;
        part.anchoredPosition = Vector2.zero;
        return part;
    }

    /// <summary>A map's picture in the middle of its root, with its pin layer and name layer over it, and its biome name.</summary>
    private static RawImage MapView(GameObject root, Vector2 size, out RectTransform pins, out RectTransform names, out TextMeshProUGUI biome)
    {
        RectTransform picture = Part("map", root.transform, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), size);
        RawImage image = picture.gameObject.AddComponent<RawImage>();
        pins = Part("pin_root", picture, Vector2.zero, Vector2.one, Vector2.zero);
        names = Part("pin_name_root", picture, Vector2.zero, Vector2.one, Vector2.zero);
        biome = Part("biome", root.transform, new Vector2(0.5f, 1f), new Vector2(0.5f, 1f), new Vector2(300f, 40f)).gameObject.AddComponent<TextMeshProUGUI>();
        return image;
    }

    private void Update()
    {
        if (Input.GetKeyDown(KeyCode.M)) SetMapMode(m_mode == MapMode.Large ? MapMode.Small : MapMode.Large);
        else if (m_mode == MapMode.Large)
        {
            if (Input.GetMouseButtonDown(0))
            {
                bool second = Time.time - m_lastLeftClick <= DoubleClickSeconds;
                m_lastLeftClick = second ? -1f : Time.time;
                if (second) OnMapDoubleClick();
                else OnMapLeftClick();
            }
            if (Input.GetMouseButtonDown(1)) OnMapRightClick();
        }
        float scroll = Input.mouseScrollDelta.y;
        if (scroll != 0f && m_mode != MapMode.None)
        {
            // Each notch of the wheel is one hundredth of the way between the zooms; forward zooms in.
            float zoom = Mathf.Clamp((m_mode == MapMode.Large ? m_largeZoom : m_smallZoom) * Mathf.Pow(m_maxZoom / m_minZoom, -scroll / 100f), m_minZoom, m_maxZoom);
            if (m_mode == MapMode.Large) m_largeZoom = zoom; else m_smallZoom = zoom;
            m_pinUpdateRequired = true;
        }
        UpdatePlayerPins(Time.deltaTime);
        Player player = Player.m_localPlayer;
        if (player != null) CenterMap(player.transform.position);
        if (m_pinUpdateRequired)
        {
            m_pinUpdateRequired = false;
            UpdatePins();
        }
    }

    public void SetMapMode(MapMode mode)
    {
        m_mode = mode;
        m_smallRoot.SetActive(mode == MapMode.Small);
        m_largeRoot.SetActive(mode == MapMode.Large);
        m_pinUpdateRequired = true;
    }

    public PinData AddPin(Vector3 pos, PinType type, string name, bool save, bool isChecked, long ownerID = 0L, PlatformUserID author = default)
    {
        PinData pin = new PinData
        {
            m_name = name,
            m_type = type,
            m_icon = GetSprite(type),
            m_pos = pos,
            m_save = save,
            m_checked = isChecked,
            m_ownerID = ownerID,
            m_author = author,
        };
        m_pins.Add(pin);
        m_pinUpdateRequired = true;
        return pin;
    }

    public void RemovePin(PinData pin)
    {
        DestroyPinMarker(pin);
        m_pins.Remove(pin);
        m_pinUpdateRequired = true;
    }

    private Sprite GetSprite(PinType type)
    {
        foreach (SpriteData icon in m_icons) if (icon.m_name == type) return icon.m_icon;
        return null;
    }

    /// <summary>The part of the map the shown picture covers, centred on <paramref name="centerPoint"/>; the pins are drawn again when it moves.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void CenterMap(Vector3 centerPoint)
    {
        if (m_mode == MapMode.None) return;
        RawImage image = m_mode == MapMode.Large ? m_mapImageLarge : m_mapImageSmall;
        float zoom = m_mode == MapMode.Large ? m_largeZoom : m_smallZoom;
        Vector2 size = image.rectTransform.rect.size;
        float width = zoom, height = zoom * size.y / size.x;
        Vector2 at = MapPoint(centerPoint);
        Rect shown = new Rect(at.x - width / 2f, at.y - height / 2f, width, height);
        if (shown == image.uvRect) return;
        image.uvRect = shown;
        m_pinUpdateRequired = true;
    }

    /// <summary>A pin for every other player who shares their position, kept where that player is.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdatePlayerPins(float dt)
    {
        int kept = 0;
        if (ZNet.instance != null)
        {
            ZDOID me = Player.m_localPlayer != null ? Player.m_localPlayer.GetZDOID() : ZDOID.None;
            foreach (ZNet.PlayerInfo player in ZNet.instance.GetPlayerList())
            {
                if (!player.m_publicPosition || (!me.IsNone() && player.m_characterID == me)) continue;
                if (kept == m_playerPins.Count) m_playerPins.Add(AddPin(player.m_position, PinType.Player, player.m_name, false, false));
                PinData pin = m_playerPins[kept++];
                if (pin.m_name != player.m_name) { pin.m_name = player.m_name; m_pinUpdateRequired = true; }
                if (pin.m_pos != player.m_position) { pin.m_pos = player.m_position; m_pinUpdateRequired = true; }
            }
        }
        while (m_playerPins.Count > kept)
        {
            RemovePin(m_playerPins[m_playerPins.Count - 1]);
            m_playerPins.RemoveAt(m_playerPins.Count - 1);
        }
    }

    /// <summary>
    /// Draws every pin the shown map covers on its pin layer, at its size, with its name box on the large map (shown
    /// while the zoom is below m_showNamesZoom); a pin outside the map, of a kind hidden, or a friend's while the
    /// shared map is faded out has nothing drawn.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdatePins()
    {
        bool large = m_mode == MapMode.Large;
        RawImage image = large ? m_mapImageLarge : m_mapImageSmall;
        RectTransform root = large ? m_pinRootLarge : m_pinRootSmall;
        RectTransform nameRoot = large ? m_pinNameRootLarge : m_pinNameRootSmall;
        Rect shown = image.uvRect;
        Vector2 picture = image.rectTransform.rect.size;
        float size = large ? m_pinSizeLarge : m_pinSizeSmall;
        foreach (PinData pin in m_pins)
        {
            Vector2 at = MapPoint(pin.m_pos);
            int kind = (int)pin.m_type;
            bool kindShown = kind < 0 || kind >= m_visibleIconTypes.Length || m_visibleIconTypes[kind];
            bool drawn = m_mode != MapMode.None && kindShown && (m_sharedMapDataFade > 0f || pin.m_ownerID == 0L)
                && at.x > shown.xMin && at.x < shown.xMax && at.y > shown.yMin && at.y < shown.yMax;
            if (!drawn)
            {
                DestroyPinMarker(pin);
                continue;
            }
            if (pin.m_uiElement == null || pin.m_uiElement.parent != root)
            {
                DestroyPinMarker(pin);
                RectTransform marker = (RectTransform)new GameObject("pin", typeof(RectTransform)).transform;
                marker.SetParent(root, false);
                marker.anchorMin = marker.anchorMax = Vector2.zero;
                pin.m_uiElement = marker;
                pin.m_iconElement = marker.gameObject.AddComponent<Image>();
            }
            pin.m_iconElement.sprite = pin.m_icon;
            Vector2 place = new Vector2((at.x - shown.xMin) / shown.width * picture.x, (at.y - shown.yMin) / shown.height * picture.y);
            pin.m_uiElement.anchoredPosition = place;
            float drawnSize = pin.m_doubleSize ? size * 2f : size;
            if (pin.m_worldSize > 0f) drawnSize = pin.m_worldSize / m_pixelSize / m_textureSize / shown.width * picture.x;
            // An animated pin pulses between 0.6 and 1 of its size.
            else if (pin.m_animate) drawnSize *= 0.8f + Mathf.Sin(Time.time * 5f) * 0.2f;
            pin.m_uiElement.sizeDelta = new Vector2(drawnSize, drawnSize);
            if (large && !string.IsNullOrEmpty(pin.m_name))
            {
                if (pin.m_NamePinData == null || pin.m_NamePinData.PinNameGameObject == null) CreateMapNamePin(pin, nameRoot);
                pin.m_NamePinData.PinNameRectTransform.anchoredPosition = place;
                pin.m_NamePinData.PinNameText.text = pin.m_name;
                pin.m_NamePinData.PinNameGameObject.SetActive(m_largeZoom < m_showNamesZoom);
            }
            else DestroyPinName(pin);
        }
    }

    /// <summary>Ticks or unticks the pin under the pointer.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnMapLeftClick()
    {
        PinData pin = PinAt(ZInput.pointerPosition);
        if (pin != null) pin.m_checked = !pin.m_checked;
    }

    /// <summary>Takes the player's own pin under the pointer off the map.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnMapRightClick()
    {
        PinData pin = PinAt(ZInput.pointerPosition);
        if (pin != null && pin.m_save) RemovePin(pin);
    }

    /// <summary>Puts a pin of the player's own where the pointer is on the large map.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnMapDoubleClick()
    {
        RectTransform picture = m_mapImageLarge.rectTransform;
        Rect shown = m_mapImageLarge.uvRect;
        Vector2 size = picture.rect.size;
        Vector2 local = (Vector2)ZInput.pointerPosition - (Vector2)picture.position + size / 2f;
        Vector2 uv = new Vector2(shown.xMin + local.x / size.x * shown.width, shown.yMin + local.y / size.y * shown.height);
        float half = m_textureSize / 2;
        AddPin(new Vector3((uv.x * m_textureSize - half) * m_pixelSize, 0f, (uv.y * m_textureSize - half) * m_pixelSize), PinType.Icon0, "", true, false);
    }

    private PinData PinAt(Vector2 screen)
        => m_pins.Find(pin => pin.m_uiElement != null && RectTransformUtility.RectangleContainsScreenPoint(pin.m_uiElement, screen, null));

    /// <summary>Makes the name box of a pin on the name layer <paramref name="parent"/>.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void CreateMapNamePin(PinData pin, RectTransform parent)
    {
        GameObject box = new GameObject("PinName", typeof(RectTransform));
        RectTransform rect = (RectTransform)box.transform;
        rect.SetParent(parent, false);
        rect.anchorMin = rect.anchorMax = Vector2.zero;
        pin.m_NamePinData = new PinNameData { PinNameGameObject = box, PinNameRectTransform = rect, PinNameText = box.AddComponent<TextMeshProUGUI>() };
    }

    private static void DestroyPinMarker(PinData pin)
    {
        if (pin.m_uiElement != null) Destroy(pin.m_uiElement.gameObject);
        pin.m_uiElement = null;
        pin.m_iconElement = null;
        DestroyPinName(pin);
    }

    private static void DestroyPinName(PinData pin)
    {
        if (pin.m_NamePinData != null && pin.m_NamePinData.PinNameGameObject != null) Destroy(pin.m_NamePinData.PinNameGameObject);
        pin.m_NamePinData = null;
    }

    /// <summary>Where a world position falls on the map's texture, 0 to 1 across and up.</summary>
    /// <summary>Where a point of the world lies on the map's picture, from 0 to 1 each way.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void WorldToMapPoint(Vector3 p, out float mx, out float my)
    {
        Vector2 at = MapPoint(p);
        mx = at.x;
        my = at.y;
    }

    /// <summary>Where a point of the map lies in a shown picture of it, from the picture's bottom-left corner.</summary>
    public Vector2 MapPointToLocalGuiPos(float mx, float my, RawImage img)
    {
        Rect shown = img.uvRect;
        Vector2 size = img.rectTransform.rect.size;
        return new Vector2((mx - shown.xMin) / shown.width * size.x, (my - shown.yMin) / shown.height * size.y);
    }

    private Vector2 MapPoint(Vector3 point)
    {
        float half = m_textureSize / 2;
        return new Vector2((point.x / m_pixelSize + half) / m_textureSize, (point.z / m_pixelSize + half) / m_textureSize);
    }
}
