// Stand-in for the Unity engine's UI (Canvas, CanvasGroup, Graphic, Image, Text, LayoutElement) and TextMeshPro text: components that
// hold their values; nothing is drawn.
using System;

namespace UnityEngine
{
    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }
    [Flags]
    public enum AdditionalCanvasShaderChannels { None = 0, TexCoord1 = 1, TexCoord2 = 2, TexCoord3 = 4, Normal = 8, Tangent = 16 }
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
    public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }

    public sealed class Canvas : Behaviour
    {
        public RenderMode renderMode { get; set; }
        public Camera worldCamera { get; set; }
        public int sortingOrder { get; set; }
        public bool overrideSorting { get; set; }
        public bool pixelPerfect { get; set; }
        public float referencePixelsPerUnit { get; set; } = 100f;
        public float scaleFactor { get; set; } = 1f;
        public AdditionalCanvasShaderChannels additionalShaderChannels { get; set; }
        public bool isRootCanvas => rootCanvas == this;
        public Canvas rootCanvas
        {
            get
            {
                Canvas top = this;
                for (Transform at = transform.parent; at != null; at = at.parent)
                {
                    Canvas c = at.GetComponent<Canvas>();
                    if (c != null) top = c;
                }
                return top;
            }
        }
    }

    /// <summary>The opacity of a UI object and its children, and whether they take input.</summary>
    public sealed class CanvasGroup : Behaviour
    {
        public float alpha { get; set; } = 1f;
        public bool interactable { get; set; } = true;
        public bool blocksRaycasts { get; set; } = true;
    }

    /// <summary>What a UI graphic is drawn with: here only the alpha it is drawn at.</summary>
    public sealed class CanvasRenderer : Component
    {
        private float alpha = 1f;
        public float GetAlpha() => alpha;
        public void SetAlpha(float value) => alpha = value;
    }

    public class Font : Object
    {
        public Font() { }
        public Font(string name) { this.name = name; }
    }

    public class Texture : Object
    {
        public virtual int width { get; set; }
        public virtual int height { get; set; }
    }

    public enum SpriteMeshType { FullRect, Tight }

    public class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Vector2 pivot { get; private set; }
        public Vector4 border { get; private set; }
        /// <summary>Where the picture lies in its texture, and how far its cells sit inside its rect (none here: not packed).</summary>
        public Rect textureRect => rect;
        public Vector2 textureRectOffset => Vector2.zero;
        public float pixelsPerUnit { get; private set; } = 100f;
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => new Sprite { texture = texture, rect = rect, pivot = pivot };
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit) => new Sprite { texture = texture, rect = rect, pivot = pivot, pixelsPerUnit = pixelsPerUnit };
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude, SpriteMeshType meshType)
            => Create(texture, rect, pivot, pixelsPerUnit, extrude, meshType, Vector4.zero);
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude, SpriteMeshType meshType, Vector4 border)
            => new Sprite { texture = texture, rect = rect, pivot = pivot, pixelsPerUnit = pixelsPerUnit, border = border };
    }
}

namespace UnityEngine.UI
{
    public class Graphic : Behaviour
    {
        public virtual Color color { get; set; } = Color.white;
        public bool raycastTarget { get; set; } = true;
        public virtual Material material { get; set; }
        public RectTransform rectTransform => transform as RectTransform;
        public Canvas canvas => GetComponentInParent<Canvas>();
        /// <summary>The renderer the engine gives every graphic, made with it on first use.</summary>
        public CanvasRenderer canvasRenderer => GetComponent<CanvasRenderer>() ?? gameObject.AddComponent<CanvasRenderer>();

        /// <summary>Not the engine's API: the mesh the graphic was last built into.</summary>
        public VertexHelper builtMesh { get; private set; }

        /// <summary>Asks for the graphic's mesh to be made again; the stand-in makes it at once.</summary>
        public virtual void SetVerticesDirty()
        {
            builtMesh = new VertexHelper();
            OnPopulateMesh(builtMesh);
        }

        protected virtual void OnPopulateMesh(VertexHelper vh) => vh.Clear();

        /// <summary>Fades the graphic to <paramref name="alpha"/>; the stand-in reaches it at once, whatever the time asked.</summary>
        public void CrossFadeAlpha(float alpha, float duration, bool ignoreTimeScale) => canvasRenderer.SetAlpha(alpha);
    }

    public class MaskableGraphic : Graphic { }

    public class Image : MaskableGraphic
    {
        public enum Type { Simple, Sliced, Tiled, Filled }
        public Sprite sprite { get; set; }
        public Type type { get; set; }
        public bool preserveAspect { get; set; }
        public float fillAmount { get; set; } = 1f;
        public bool fillCenter { get; set; } = true;
        public float pixelsPerUnitMultiplier { get; set; } = 1f;
        /// <summary>The sprite's pixels per unit over the canvas's reference pixels per unit.</summary>
        public float pixelsPerUnit => (sprite != null ? sprite.pixelsPerUnit : 100f) / (canvas != null ? canvas.referencePixelsPerUnit : 100f);
    }

    /// <summary>Tells a layout group how to place its object; with ignoreLayout the object is left where it is.</summary>
    public class LayoutElement : Behaviour
    {
        public bool ignoreLayout { get; set; }
        public float minWidth { get; set; } = -1f;
        public float minHeight { get; set; } = -1f;
        public float preferredWidth { get; set; } = -1f;
        public float preferredHeight { get; set; } = -1f;
    }

    /// <summary>A texture drawn on the UI, showing the part of it that uvRect names (0 to 1 on each axis).</summary>
    public class RawImage : MaskableGraphic
    {
        public Texture texture { get; set; }
        public Rect uvRect { get; set; } = new Rect(0f, 0f, 1f, 1f);
    }

    public class Text : MaskableGraphic
    {
        public string text { get; set; } = "";
        public Font font { get; set; }
        public int fontSize { get; set; } = 14;
        public FontStyle fontStyle { get; set; }
        public TextAnchor alignment { get; set; }
        public bool supportRichText { get; set; } = true;
        public HorizontalWrapMode horizontalOverflow { get; set; }
        public VerticalWrapMode verticalOverflow { get; set; }
        public bool resizeTextForBestFit { get; set; }
        public int resizeTextMinSize { get; set; } = 10;
        public int resizeTextMaxSize { get; set; } = 40;
        /// <summary>An estimate, as text measuring does: the longest line, each letter half as wide as the font size.</summary>
        public float preferredWidth
        {
            get
            {
                float widest = 0f;
                foreach (string line in (text ?? "").Split('\n')) widest = Math.Max(widest, line.Length * fontSize * 0.5f);
                return widest;
            }
        }
        /// <summary>An estimate, as the text measures do: a letter half the font size wide, lines wrapped at the rect's width.</summary>
        public float preferredHeight
        {
            get
            {
                float width = rectTransform != null ? rectTransform.rect.width : 0f;
                int perLine = width > 0f ? System.Math.Max(1, (int)(width / (fontSize * 0.5f))) : int.MaxValue;
                int lines = 0;
                foreach (string line in (text ?? "").Split('\n')) lines += System.Math.Max(1, (line.Length + perLine - 1) / perLine);
                return lines * fontSize * 1.2f;
            }
        }
    }
}

namespace TMPro
{
    using UnityEngine;
    using UnityEngine.UI;

    public enum HorizontalAlignmentOptions { Left = 1, Center = 2, Right = 4, Justified = 8, Flush = 16, Geometry = 32 }
    public enum TextAlignmentOptions { TopLeft, Top, TopRight, Left, Center, Right, BottomLeft, Bottom, BottomRight, Midline, MidlineLeft, MidlineRight, CenterGeoAligned }
    public enum TextOverflowModes { Overflow, Ellipsis, Masking, Truncate, ScrollRect, Page, Linked }
    public enum TextWrappingModes { NoWrap, Normal, PreserveWhitespace, PreserveWhitespaceNoWrap }
    [System.Flags]
    public enum FontStyles { Normal = 0, Bold = 1, Italic = 2, Underline = 4, LowerCase = 8, UpperCase = 16, SmallCaps = 32 }

    public class TMP_FontAsset : Object { }

    public abstract class TMP_Text : MaskableGraphic
    {
        public virtual string text { get; set; } = "";
        /// <summary>The box the text fills, about its rect's middle: a character's width at its size for each letter of the longest line.</summary>
        public Bounds textBounds
        {
            get
            {
                int longest = 0;
                foreach (string line in (text ?? "").Split('\n')) longest = System.Math.Max(longest, line.Length);
                int lines = string.IsNullOrEmpty(text) ? 0 : text.Split('\n').Length;
                return new Bounds(Vector3.zero, new Vector3(longest * fontSize * 0.5f, lines * fontSize, 0f));
            }
        }
        public float fontSize { get; set; } = 36f;
        /// <summary>The text's colour's alpha.</summary>
        public float alpha { get => color.a; set { Color c = color; c.a = value; color = c; } }
        public bool enableAutoSizing { get; set; }
        public float fontSizeMin { get; set; }
        public float fontSizeMax { get; set; }
        public TMP_FontAsset font { get; set; }
        public Material fontSharedMaterial { get; set; }
        public FontStyles fontStyle { get; set; }
        public TextWrappingModes textWrappingMode { get; set; } = TextWrappingModes.Normal;
        public bool isOrthographic { get; set; }
        public TextAlignmentOptions alignment { get; set; }
        public TextOverflowModes overflowMode { get; set; }
        public bool richText { get; set; } = true;
        public bool enableWordWrapping { get; set; } = true;
        public float lineSpacing { get; set; }
        /// <summary>The room left inside the text's rectangle: left, top, right, bottom.</summary>
        public Vector4 margin { get; set; }
        public HorizontalAlignmentOptions horizontalAlignment { get; set; } = HorizontalAlignmentOptions.Left;
        /// <summary>An estimate: a character is taken as half the font size wide.</summary>
        public float preferredWidth => (text ?? "").Length * fontSize * 0.5f;
        public float preferredHeight => fontSize * 1.2f * (1 + (text ?? "").Split('\n').Length - 1);
        public void SetText(string value) => text = value;
        /// <summary>
        /// The same estimate for a text of several lines: its longest line wide, a line's height for each; the tags of
        /// rich text take no room.
        /// </summary>
        public Vector2 GetPreferredValues(string value)
        {
            string[] lines = (richText ? System.Text.RegularExpressions.Regex.Replace(value ?? "", "<[^>]*>", "") : value ?? "").Split('\n');
            int longest = 0;
            foreach (string line in lines) longest = Math.Max(longest, line.Length);
            return new Vector2(longest * fontSize * 0.5f, lines.Length * fontSize * 1.2f);
        }
        /// <summary>The same estimate, each line wrapped at <paramref name="width"/>.</summary>
        public Vector2 GetPreferredValues(string value, float width, float height)
        {
            int perLine = Math.Max(1, (int)(width / (fontSize * 0.5f)));
            int lines = 0;
            foreach (string line in (value ?? "").Split('\n')) lines += Math.Max(1, (line.Length + perLine - 1) / perLine);
            return new Vector2(Math.Min(width, (value ?? "").Length * fontSize * 0.5f), lines * fontSize * 1.2f);
        }
    }

    public class TextMeshProUGUI : TMP_Text { }

    /// <summary>A TextMeshPro text box, which takes typing while it has focus.</summary>
    public class TMP_InputField : Selectable
    {
        public class OnChangeEvent : UnityEngine.Events.UnityEvent<string> { }

        private string value = "";
        public OnChangeEvent onValueChanged { get; set; } = new OnChangeEvent();
        public bool isFocused { get; set; }

        /// <summary>The text; setting another calls the listeners (what typing does).</summary>
        public string text
        {
            get => value;
            set
            {
                string now = value ?? "";
                if (this.value == now) return;
                this.value = now;
                onValueChanged.Invoke(now);
            }
        }

        public void SetTextWithoutNotify(string input) => value = input ?? "";
    }
    public class TextMeshPro : TMP_Text { }
}
