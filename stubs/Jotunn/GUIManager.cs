// A small working replacement for Jotunn's GUI manager, the members the pack calls: the overlay canvas that
// custom GUI is put on, the game's fonts and colours, the woodpanel and button looks, text, toggle, woodpanel and
// text field makers, and blocking the game's input while a window shows.
using UnityEngine;
using UnityEngine.UI;

namespace Jotunn.Managers
{
    public class GUIManager
    {
        private static GUIManager instance;
        private static GameObject front;

        public static GUIManager Instance => instance ??= new GUIManager();

        /// <summary>How many asked for the game's input to be blocked (its keys and mouse kept from the character), and not yet let it go.</summary>
        public static int InputBlocks { get; private set; }

        /// <summary>Blocks the game's input while a mod's window shows, or lets it go again.</summary>
        public static void BlockInput(bool block) => InputBlocks = System.Math.Max(0, InputBlocks + (block ? 1 : -1));

        /// <summary>The canvas that custom GUI goes on, in front of the game's own GUI; made once the game's HUD exists.</summary>
        public static GameObject CustomGUIFront
        {
            get
            {
                if (front == null && Hud.instance != null)
                {
                    front = new GameObject("CustomGUIFront", typeof(RectTransform), typeof(Canvas));
                    front.GetComponent<Canvas>().renderMode = RenderMode.ScreenSpaceOverlay;
                }
                return front;
            }
        }

        public Font AveriaSerifBold { get; } = new Font("AveriaSerifLibre-Bold");
        public Font AveriaSerif { get; } = new Font("AveriaSerifLibre-Regular");
        public Color ValheimOrange { get; } = new Color(1f, 0.631f, 0.235f, 1f);
        public Color ValheimBeige { get; } = new Color(1f, 0.889f, 0.7f, 1f);

        /// <summary>The sprites the game's own controls are made with.</summary>
        public DefaultControls.Resources ValheimControlResources { get; } = new DefaultControls.Resources
        {
            standard = Sprite.Create(Texture2D.whiteTexture, new Rect(0, 0, 4, 4), new Vector2(0.5f, 0.5f)),
        };

        /// <summary>Gives a button the game's look: its words in the game's bold font at the size asked.</summary>
        public void ApplyButtonStyle(Button button, int fontSize = 16)
        {
            Text words = button != null ? button.GetComponentInChildren<Text>(true) : null;
            if (words == null) return;
            words.font = AveriaSerifBold;
            words.fontSize = fontSize;
            words.color = ValheimOrange;
        }

        /// <summary>A toggle of the game's look under <paramref name="parent"/>, of the size asked.</summary>
        public GameObject CreateToggle(Transform parent, float width, float height)
        {
            GameObject toggle = DefaultControls.CreateToggle(ValheimControlResources);
            toggle.transform.SetParent(parent, false);
            ((RectTransform)toggle.transform).sizeDelta = new Vector2(width, height);
            return toggle;
        }

        /// <summary>Gives an Image the woodpanel look (its sprite and sliced type).</summary>
        public void ApplyWoodpanelStyle(Transform transform)
        {
            Image image = transform.GetComponent<Image>();
            if (image == null) return;
            image.sprite = Sprite.Create(Texture2D.whiteTexture, new Rect(0, 0, 4, 4), new Vector2(0.5f, 0.5f));
            image.sprite.name = "woodpanel_settings";
            image.type = Image.Type.Sliced;
            image.color = Color.white;
        }

        /// <summary>A wooden panel under <paramref name="parent"/>, placed and sized as asked.</summary>
        public GameObject CreateWoodpanel(Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 position, float width, float height, bool draggable)
        {
            GameObject panel = new GameObject("Woodpanel", typeof(RectTransform), typeof(Image));
            panel.transform.SetParent(parent, false);
            Place(panel, anchorMin, anchorMax, position, width, height);
            ApplyWoodpanelStyle(panel.transform);
            return panel;
        }

        private static void Place(GameObject thing, Vector2 anchorMin, Vector2 anchorMax, Vector2 position, float width, float height)
        {
            RectTransform rt = (RectTransform)thing.transform;
            rt.anchorMin = anchorMin;
            rt.anchorMax = anchorMax;
            rt.anchoredPosition = position;
            rt.sizeDelta = new Vector2(width, height);
        }

        /// <summary>A text field of the game's look: an InputField with its text and placeholder children, placed and sized as asked.</summary>
        public GameObject CreateInputField(Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 position, InputField.ContentType contentType, string placeholderText, int fontSize, float width, float height)
        {
            GameObject field = new GameObject("InputField", typeof(RectTransform), typeof(Image));
            field.transform.SetParent(parent, false);
            RectTransform rt = (RectTransform)field.transform;
            rt.anchorMin = anchorMin;
            rt.anchorMax = anchorMax;
            rt.anchoredPosition = position;
            rt.sizeDelta = new Vector2(width, height);
            InputField input = field.AddComponent<InputField>();
            input.contentType = contentType;
            GameObject placeholder = CreateText(placeholderText, field.transform, Vector2.zero, Vector2.one, Vector2.zero, AveriaSerif, fontSize, Color.grey, false, Color.black, width, height, false);
            placeholder.name = "Placeholder";
            input.placeholder = placeholder.GetComponent<Text>();
            GameObject words = CreateText(string.Empty, field.transform, Vector2.zero, Vector2.one, Vector2.zero, AveriaSerif, fontSize, Color.white, false, Color.black, width, height, false);
            input.textComponent = words.GetComponent<Text>();
            return field;
        }

        /// <summary>The game's sprites by name, as the game's UI has them; the stand-in game's UI has none.</summary>
        public Sprite GetSprite(string spriteName) => null;

        /// <summary>A GameObject with a Text under <paramref name="parent"/>, placed and sized as asked.</summary>
        public GameObject CreateText(string text, Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 position, Font font, int fontSize, Color color, bool outline, Color outlineColor, float width, float height, bool addContentSizeFitter)
        {
            GameObject go = new GameObject("Text", typeof(RectTransform), typeof(Text));
            go.transform.SetParent(parent, false);
            RectTransform rt = (RectTransform)go.transform;
            rt.anchorMin = anchorMin;
            rt.anchorMax = anchorMax;
            rt.anchoredPosition = position;
            rt.sizeDelta = new Vector2(width, height);
            Text t = go.GetComponent<Text>();
            t.text = text;
            t.font = font;
            t.fontSize = fontSize;
            t.color = color;
            if (outline) go.AddComponent<Outline>().effectColor = outlineColor;
            return go;
        }
    }
}
