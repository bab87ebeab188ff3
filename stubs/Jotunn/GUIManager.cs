// A small working replacement for Jotunn's GUI manager, the members the pack calls: the overlay canvas that
// custom GUI is put on, the game's fonts and colours, the woodpanel and button looks, text, toggle, panel and input
// field makers, and holding the game's input.
using UnityEngine;
using UnityEngine.UI;

namespace Jotunn.Managers
{
    public class GUIManager
    {
        private static GUIManager instance;
        private static GameObject front;

        public static GUIManager Instance => instance ??= new GUIManager();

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

        /// <summary>How many holds on the game's input are in force; while any is, the game takes no keys or mouse.</summary>
        public static int InputBlocks { get; private set; }

        /// <summary>Holds the game's input (true) or lets one hold go (false).</summary>
        public static void BlockInput(bool block) => InputBlocks = block ? InputBlocks + 1 : System.Math.Max(0, InputBlocks - 1);

        /// <summary>A wooden panel under <paramref name="parent"/>, placed and sized as asked.</summary>
        public GameObject CreateWoodpanel(Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 position, float width, float height, bool draggable)
        {
            GameObject panel = new GameObject("Woodpanel", typeof(RectTransform), typeof(Image));
            panel.transform.SetParent(parent, false);
            Place(panel, anchorMin, anchorMax, position, width, height);
            ApplyWoodpanelStyle(panel.transform);
            return panel;
        }

        /// <summary>An InputField of the game's look under <paramref name="parent"/>, with its words and a placeholder.</summary>
        public GameObject CreateInputField(Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 position, InputField.ContentType contentType, string placeholderText, int fontSize, float width, float height)
        {
            GameObject box = new GameObject("InputField", typeof(RectTransform), typeof(Image));
            box.transform.SetParent(parent, false);
            Place(box, anchorMin, anchorMax, position, width, height);
            InputField field = box.AddComponent<InputField>();
            field.contentType = contentType;
            field.targetGraphic = box.GetComponent<Image>();
            Text placeholder = CreateText(placeholderText, box.transform, Vector2.zero, Vector2.one, Vector2.zero, AveriaSerif, fontSize, Color.grey, false, Color.black, 0f, 0f, false).GetComponent<Text>();
            placeholder.name = "Placeholder";
            field.placeholder = placeholder;
            Text words = CreateText("", box.transform, Vector2.zero, Vector2.one, Vector2.zero, AveriaSerif, fontSize, Color.white, false, Color.black, 0f, 0f, false).GetComponent<Text>();
            field.textComponent = words;
            return box;
        }

        private static void Place(GameObject thing, Vector2 anchorMin, Vector2 anchorMax, Vector2 position, float width, float height)
        {
            RectTransform rt = (RectTransform)thing.transform;
            rt.anchorMin = anchorMin;
            rt.anchorMax = anchorMax;
            rt.anchoredPosition = position;
            rt.sizeDelta = new Vector2(width, height);
        }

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
            return go;
        }
    }
}
