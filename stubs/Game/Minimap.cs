// Stand-in for the game's map (Minimap): the small map and the large map (M opens and closes it), the pins on it
// with their kind, picture, name and place, and the large map's mouse clicks. The large map shows the world
// around the local player at m_largeZoom metres to a screen pixel; every frame its pins are laid out there as
// pictures under m_pinRootLarge, and a named pin's name under m_pinNameRootLarge. Nothing is drawn.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Splatform;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class Minimap : MonoBehaviour
{
    public enum MapMode { None, Small, Large }

    public enum PinType { Icon0, Icon1, Icon2, Icon3, Icon4, None }

    /// <summary>The picture of one kind of pin.</summary>
    public class SpriteData
    {
        public PinType m_name;
        public Sprite m_icon;
    }

    /// <summary>The name shown beside a pin on the large map.</summary>
    public class PinNameData
    {
        public GameObject PinNameGameObject;
        public TMP_Text PinNameText;
    }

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
        /// <summary>The pin's picture on the large map, while it is open.</summary>
        public RectTransform m_uiElement;
        public Image m_iconElement;
        public PinNameData m_NamePinData;
    }

    /// <summary>Two left clicks this close together make a double click.</summary>
    private const float DoubleClickSeconds = 0.3f;
    private const float PinSize = 32f;

    public static Minimap instance;
    public MapMode m_mode = MapMode.Small;
    public List<SpriteData> m_icons = new List<SpriteData>();
    public RectTransform m_pinRootLarge;
    public RectTransform m_pinNameRootLarge;
    /// <summary>World metres to one screen pixel on the large map.</summary>
    public float m_largeZoom = 1f;
    private GameObject m_pinNamePrefab;
    private List<PinData> m_pins = new List<PinData>();
    private float m_lastLeftClick = -1f;

    private void Awake()
    {
        instance = this;
        gameObject.AddComponent<Canvas>();
        m_pinRootLarge = Part("PinRootLarge");
        m_pinNameRootLarge = Part("PinNameRootLarge");
        m_pinNamePrefab = Part("PinNamePrefab").gameObject;
        m_pinNamePrefab.SetActive(false);
        new GameObject("Text", typeof(RectTransform)).transform.SetParent(m_pinNamePrefab.transform, false);
        m_pinNamePrefab.transform.GetChild(0).gameObject.AddComponent<TextMeshProUGUI>();
        foreach (PinType type in new[] { PinType.Icon0, PinType.Icon1, PinType.Icon2, PinType.Icon3, PinType.Icon4 })
        {
            Sprite icon = Sprite.Create(new Texture2D(32, 32), new Rect(0, 0, 32, 32), new Vector2(0.5f, 0.5f));
            icon.name = "mapicon_" + type;
            m_icons.Add(new SpriteData { m_name = type, m_icon = icon });
        }
    }

    private RectTransform Part(string name)
    {
        GameObject part = new GameObject(name, typeof(RectTransform));
        part.transform.SetParent(transform, false);
        return (RectTransform)part.transform;
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public static bool IsOpen() => instance != null && instance.m_mode == MapMode.Large;

    public void SetMapMode(MapMode mode) => m_mode = mode;

    public PinData AddPin(Vector3 pos, PinType type, string name, bool save, bool isChecked, long ownerID = 0L, PlatformUserID author = default)
    {
        PinData pin = new PinData
        {
            m_name = name, m_type = type, m_pos = pos, m_save = save, m_checked = isChecked, m_ownerID = ownerID,
            m_author = author, m_icon = m_icons.Find(icon => icon.m_name == type)?.m_icon,
        };
        m_pins.Add(pin);
        return pin;
    }

    public void RemovePin(PinData pin)
    {
        Undraw(pin);
        m_pins.Remove(pin);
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
        UpdatePins();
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

    /// <summary>Puts a pin of the player's own where the pointer is.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnMapDoubleClick()
    {
        Vector2 at = ZInput.pointerPosition;
        AddPin(Centre() + new Vector3(at.x - Screen.width / 2f, 0f, at.y - Screen.height / 2f) * m_largeZoom, PinType.Icon0, "", true, false);
    }

    private PinData PinAt(Vector2 screen)
        => m_pins.Find(pin => pin.m_uiElement != null && RectTransformUtility.RectangleContainsScreenPoint(pin.m_uiElement, screen, null));

    private static Vector3 Centre() => Player.m_localPlayer != null ? Player.m_localPlayer.transform.position : Vector3.zero;

    /// <summary>Where a place in the world is on the screen while the large map is open.</summary>
    private Vector2 ScreenOf(Vector3 world)
    {
        Vector3 centre = Centre();
        return new Vector2(Screen.width / 2f + (world.x - centre.x) / m_largeZoom, Screen.height / 2f + (world.z - centre.z) / m_largeZoom);
    }

    /// <summary>Lays the pins out on the large map while it is open, and takes them off it while it isn't.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdatePins()
    {
        foreach (PinData pin in m_pins)
        {
            if (m_mode != MapMode.Large)
            {
                Undraw(pin);
                continue;
            }
            if (pin.m_uiElement == null)
            {
                GameObject icon = new GameObject("Pin", typeof(RectTransform));
                icon.transform.SetParent(m_pinRootLarge, false);
                pin.m_uiElement = (RectTransform)icon.transform;
                pin.m_uiElement.anchorMin = pin.m_uiElement.anchorMax = Vector2.zero;
                pin.m_uiElement.sizeDelta = new Vector2(PinSize, PinSize);
                pin.m_iconElement = icon.AddComponent<Image>();
            }
            pin.m_iconElement.sprite = pin.m_icon;
            pin.m_iconElement.enabled = pin.m_icon != null;
            Vector2 at = ScreenOf(pin.m_pos);
            pin.m_uiElement.anchoredPosition = at;
            pin.m_uiElement.localPosition = at;
            if (string.IsNullOrEmpty(pin.m_name))
            {
                if (pin.m_NamePinData != null) Destroy(pin.m_NamePinData.PinNameGameObject);
                pin.m_NamePinData = null;
                continue;
            }
            if (pin.m_NamePinData == null)
            {
                GameObject name = Instantiate(m_pinNamePrefab, m_pinNameRootLarge);
                name.SetActive(true);
                pin.m_NamePinData = new PinNameData { PinNameGameObject = name, PinNameText = name.GetComponentInChildren<TMP_Text>(true) };
            }
            pin.m_NamePinData.PinNameText.text = pin.m_name;
            RectTransform nameAt = (RectTransform)pin.m_NamePinData.PinNameGameObject.transform;
            nameAt.anchoredPosition = at - new Vector2(0f, PinSize);
            nameAt.localPosition = nameAt.anchoredPosition;
        }
    }

    private static void Undraw(PinData pin)
    {
        if (pin.m_uiElement != null) Destroy(pin.m_uiElement.gameObject);
        if (pin.m_NamePinData != null) Destroy(pin.m_NamePinData.PinNameGameObject);
        pin.m_uiElement = null;
        pin.m_iconElement = null;
        pin.m_NamePinData = null;
    }
}
