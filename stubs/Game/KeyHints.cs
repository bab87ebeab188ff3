// Stand-in for the game's key hints at the bottom of the HUD: groups of rows, each row a label and the keys that do
// it (a key picture with its name on it). The build hints show while a building tool is in hand, the combat hints
// while something else is.
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class KeyHints : MonoBehaviour
{
    public static KeyHints instance;
    public GameObject m_buildHints;
    public GameObject m_combatHints;
    public GameObject m_fishingHints;
    public GameObject m_radialHints;

    /// <summary>The key picture the rows' keys are drawn with.</summary>
    public static readonly Sprite KeySprite = Sprite.Create(Texture2D.whiteTexture, new Rect(0, 0, 32, 32), new Vector2(0.5f, 0.5f), 100f, 0, SpriteMeshType.FullRect, new Vector4(6f, 6f, 6f, 6f));

    private void Awake()
    {
        instance = this;
        m_buildHints = Group("BuildHints", ("$hud_place", "Mouse0"), ("$hud_remove", "Mouse2"), ("$hud_copy", "Mouse2"));
        m_combatHints = Group("CombatHints", ("$hud_attack", "Mouse0"), ("$hud_block", "Mouse1"));
        m_fishingHints = Group("FishingHints", ("$hud_reel", "Mouse0"));
        m_radialHints = Group("RadialHints", ("$hud_select", "Mouse0"));
    }

    private void OnDestroy() { if (instance == this) instance = null; }

    private void Update()
    {
        Player player = Player.m_localPlayer;
        bool building = player != null && player.InPlaceMode();
        m_buildHints.SetActive(building);
        m_combatHints.SetActive(!building && player != null && player.RightItem != null);
    }

    /// <summary>A hidden group whose "Keyboard" part holds a row per label, side by side.</summary>
    private GameObject Group(string name, params (string label, string key)[] rows)
    {
        GameObject group = new GameObject(name, typeof(RectTransform));
        group.transform.SetParent(transform, false);
        GameObject keyboard = new GameObject("Keyboard", typeof(RectTransform));
        keyboard.transform.SetParent(group.transform, false);
        keyboard.AddComponent<HorizontalLayoutGroup>().spacing = 20f;
        foreach ((string label, string key) in rows) Row(keyboard.transform, label, key);
        group.SetActive(false);
        return group;
    }

    /// <summary>A row: its label, then a key picture with the key's name on it.</summary>
    private static void Row(Transform keyboard, string label, string key)
    {
        GameObject row = new GameObject(label.TrimStart('$').Replace("hud_", "").Replace("copy", "Copy"), typeof(RectTransform));
        row.transform.SetParent(keyboard, false);
        row.AddComponent<HorizontalLayoutGroup>().spacing = 4f;
        GameObject text = new GameObject("Text", typeof(RectTransform));
        text.transform.SetParent(row.transform, false);
        text.AddComponent<TextMeshProUGUI>().text = label;
        text.AddComponent<Localize>();
        GameObject keyPicture = new GameObject("key_bkg", typeof(RectTransform));
        keyPicture.transform.SetParent(row.transform, false);
        Image image = keyPicture.AddComponent<Image>();
        image.sprite = KeySprite;
        image.type = Image.Type.Sliced;
        GameObject keyName = new GameObject("Key", typeof(RectTransform));
        keyName.transform.SetParent(keyPicture.transform, false);
        keyName.AddComponent<TextMeshProUGUI>().text = key;
    }
}
