/*
 * Draws one row for an integer zoom setting and turns the map's float zoom into the same level.
 * For returns a closure over Draw. Each Draw reads the entry, lets the slider, text field or
 * button write a new level back, and closes the horizontal group even if drawing throws. ZoomLevel
 * places a zoom logarithmically between the map's minimum and maximum.
 */
using System;
using System.Globalization;
using BepInEx.Configuration;
using UnityEngine;

namespace MapViewRules
{
    /// <summary>Draws a zoom setting as a slider, a number and an "use the map's zoom" button.</summary>
    internal static class ZoomDrawer
    {
        internal static Action<ConfigEntryBase> For(bool minimap, int lowest)
        {
            return (ConfigEntryBase entry) => Draw(entry, minimap, lowest);
        }

        private static void Draw(ConfigEntryBase entry, bool minimap, int lowest)
        {
            // A boxed value that is not an int falls back to the lowest level.
            int value = entry.BoxedValue is int ? (int)entry.BoxedValue : lowest;
            GUILayout.BeginHorizontal();
            try
            {
                int next = Mathf.RoundToInt(GUILayout.HorizontalSlider(value, lowest, 100, GUILayout.ExpandWidth(true), GUILayout.MinWidth(60f)));
                // The entry is written only when the rounded slider value moved.
                if (next != value) { entry.BoxedValue = next; value = next; }

                string text = value.ToString(CultureInfo.InvariantCulture);
                string typed = GUILayout.TextField(text, GUILayout.Width(40f));
                int parsed;
                // Text is parsed only when it differs from the shown value. Unparsable text is
                // ignored, and out-of-range numbers are clamped, so 250 becomes 100.
                if (typed != text && int.TryParse(typed, NumberStyles.Integer, CultureInfo.InvariantCulture, out parsed))
                    entry.BoxedValue = Mathf.Clamp(parsed, lowest, 100);

                Minimap map = Minimap.instance;
                bool wasEnabled = GUI.enabled;
                // The button is disabled while no map exists, and the earlier enabled state is
                // restored afterwards.
                GUI.enabled = wasEnabled && map != null;
                if (GUILayout.Button(map == null ? "No map yet"
                        : string.Format("Use {0} zoom: {1}", minimap ? "minimap" : "map",
                            ZoomLevel.Whole(minimap ? ZoomLevel.Small(map) : ZoomLevel.Large(map))),
                    GUILayout.ExpandWidth(false)) && map != null)
                {
                    entry.BoxedValue = ZoomLevel.Whole(minimap ? ZoomLevel.Small(map) : ZoomLevel.Large(map));
                }
                GUI.enabled = wasEnabled;
            }
            finally { GUILayout.EndHorizontal(); }
        }
    }

    /// <summary>A zoom as a level between zero and one hundred, which is how the sliders speak.</summary>
    internal static class ZoomLevel
    {
        internal static float Of(float zoom, float min, float max)
        {
            // A non-positive minimum, an empty range, a non-positive zoom or NaN all give 0.
            if (!(min > 0f) || !(max > min) || !(zoom > 0f)) return 0f;
            // For example, min 1, max 100 and zoom 10 give 100·ln10/ln100 = 50.
            return Mathf.Clamp(100f * Mathf.Log(zoom / min) / Mathf.Log(max / min), 0f, 100f);
        }

        internal static float Large(Minimap map) { return Of(map.LargeZoom, map.m_minZoom, map.m_maxZoom); }
        internal static float Small(Minimap map) { return Of(map.SmallZoom, map.m_minZoom, map.m_maxZoom); }

        internal static int Whole(float level) { return Mathf.RoundToInt(level); }
    }
}
