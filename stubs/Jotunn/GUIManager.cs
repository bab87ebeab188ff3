// A small working replacement for Jotunn's GUI manager, the members the pack calls: the overlay canvas that
// custom GUI is put on, the game's fonts and colours, the woodpanel and button looks, and text and toggle makers.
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

        /// <summary>How many mods keep the game's input blocked now; the game takes no keys while any does.</summary>
        public static int InputBlocks { get; private set; }

        /// <summary>Blocks the game's input for a mod's window, or lets it go again; each block needs its own letting go.</summary>
        public static void BlockInput(bool block) => InputBlocks = System.Math.Max(0, InputBlocks + (block ? 1 : -1));

        /// <summary>A woodpanel of the size asked under <paramref name="parent"/>, anchored and placed as asked.</summary>
        public GameObject CreateWoodpanel(Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 position, float width, float height, bool draggable)
        {
            GameObject panel = new GameObject("Woodpanel", typeof(RectTransform), typeof(Image));
            panel.transform.SetParent(parent, false);
            RectTransform rt = (RectTransform)panel.transform;
            rt.anchorMin = anchorMin;
            rt.anchorMax = anchorMax;
            rt.anchoredPosition = position;
            rt.sizeDelta = new Vector2(width, height);
            ApplyWoodpanelStyle(panel.transform);
            return panel;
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
