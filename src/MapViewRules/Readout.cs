using System;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
namespace MapViewRules;

/// <summary>
/// The corner zoom readout — the zoom as a whole number, in a chosen corner of the map.
/// </summary>
static class Readout
{
    #region Ticks per map

    /// <summary>The readout object's name.</summary>
    private const string ObjectName = "MapViewRules_ZoomReadout";

    /// <summary>The map the objects were built on — rebuilt for a map without them.</summary>
    private static Minimap builtOn;
    private static Label large, small;

    #endregion
    #region Ticks per frame

    /// <summary>Each frame while on.</summary>
    internal static void Tick()
    {
        Minimap map = Minimap.instance;
        if (!Module.IsOn || !Settings.ZoomReadout.Value || map == null) { Hide(); return; }

        // A dead label or a different map instance means the old objects were destroyed with their
        // scene, so both are rebuilt.
        if (builtOn != map || large is null || small is null || !large.Alive || !small.Alive)
        {
            Remove();
            builtOn = map;
            large = new Label(map.m_largeRoot, map.m_biomeNameLarge, 26, 14);
            small = new Label(map.m_smallRoot, map.m_biomeNameSmall, 17, 7);
        }

        if (map.m_mode == Minimap.MapMode.Large)
        {
            // The map's image rect is the anchor, so the readout stays on the picture's own corner
            // rather than on the root's.
            large.Show(map.m_mapImageLarge.rectTransform, Settings.ReadoutCornerLarge.Value, ZoomLevel.Large(map));
            small.Hide();
        }
        else if (map.m_mode == Minimap.MapMode.Small)
        {
            small.Show(map.m_mapImageSmall.rectTransform, Settings.ReadoutCornerMinimap.Value, ZoomLevel.Small(map));
            large.Hide();
        }
        else
            Hide();
    }

    internal static void Remove()
    {
        large?.Destroy();
        small?.Destroy();
        small = null;
        large = null;
        builtOn = null;
    }

    /// <summary>Out of the way, built.</summary>
    private static void Hide()
    {
        large?.Hide();
        small?.Hide();
    }

    /// <summary>
    /// One readout: the object, its rect over the map's corner and the text. The text is written only when
    /// the whole zoom or the corner changes.
    /// </summary>
    private sealed class Label
    {
        private readonly GameObject gameObject;
        private readonly RectTransform rect;
        private readonly TextMeshProUGUI text;
        private readonly float margin;
        private readonly Vector3[] corners = new Vector3[4];
        private int shownLevel = int.MinValue;
        /// <summary>
        /// Starting values that no real corner or zoom can take make the first Show always write
        /// the alignment and the text.
        /// </summary>
        private Corner shownCorner = (Corner)(-1);

        internal Label(GameObject root, TMP_Text look, float fontSize, float margin)
        {
            this.margin = margin;
            gameObject = new GameObject(ObjectName, typeof(RectTransform));
            gameObject.transform.SetParent(root.transform, false);
            gameObject.transform.SetAsLastSibling();
            rect = (RectTransform)gameObject.transform;
            rect.anchorMin = rect.anchorMax = new Vector2(0.5f, 0.5f);
            rect.sizeDelta = new Vector2(300, 60);

            text = gameObject.AddComponent<TextMeshProUGUI>();
            if (look != null)
            {
                text.font = look.font;
                text.fontSharedMaterial = look.fontSharedMaterial;
                Color color = look.color;
                // The colour is made fully opaque even when the biome name it copies is faded.
                color.a = 1;
                text.color = color;
            }
            text.fontSize = fontSize;
            text.raycastTarget = false;
            text.textWrappingMode = TextWrappingModes.NoWrap;
            text.overflowMode = TextOverflowModes.Overflow;
            gameObject.SetActive(false);
        }

        internal bool Alive => gameObject != null;

        /// <summary>
        /// Shows the readout in the given corner of the map, inset by the margin.
        /// </summary>
        internal void Show(RectTransform map, Corner corner, float level)
        {
            if (!gameObject.activeSelf) gameObject.SetActive(true);

            map.GetWorldCorners(corners);
            bool top = corner == Corner.TopLeft || corner == Corner.TopRight;
            bool left = corner == Corner.TopLeft || corner == Corner.BottomLeft;
            // GetWorldCorners order: 0 bottom-left, 1 top-left, 2 top-right, 3 bottom-right.
            Vector3 at = top ? (left ? corners[1] : corners[2]) : (left ? corners[0] : corners[3]);

            // The world corner in the readout parent's local space, then in from the edge.
            Vector3 local = rect.parent.InverseTransformPoint(at);
            // The pivot is set on the chosen corner so the text grows away from the edge, inward
            // over the map.
            rect.pivot = new Vector2(left ? 0 : 1, top ? 1 : 0);
            rect.localPosition = new Vector3(local.x + (left ? margin : -margin),
                local.y + (top ? -margin : margin), 0);

            if (corner != shownCorner)
            {
                shownCorner = corner;
                text.alignment = top
                    ? left ? TextAlignmentOptions.TopLeft : TextAlignmentOptions.TopRight
                    : left ? TextAlignmentOptions.BottomLeft : TextAlignmentOptions.BottomRight;
            }

            // Rewriting the text is costly for TextMeshPro, so it is written only when the whole
            // number changes.
            int whole = ZoomLevel.Whole(level);
            if (whole != shownLevel)
            {
                shownLevel = whole;
                text.text = "Zoom " + whole;
            }
        }

        internal void Hide()
        {
            if (gameObject != null && gameObject.activeSelf) gameObject.SetActive(false);
        }

        /// <summary>Removes the game object.</summary>
        internal void Destroy()
        {
            if (gameObject != null) UnityEngine.Object.Destroy(gameObject);
        }
    }

    #endregion
}
