/*
 * Draws the shared-range setting in the configuration window each time the window is laid out. It
 * reads the entry's switch, shows a two-click button and the list of registered distances from
 * ChestSettings, and writes any change back only after the layout is closed. The button's state
 * lives in confirmUntil, a real-time deadline kept from one draw to the next: the first click sets
 * it, and a click before it passes makes every mod follow the shared range. The two text styles
 * are made on first use and reused.
 */
using BepInEx.Configuration;
using UnityEngine;
using static DrareVex.Chests.ChestSettings;

namespace DrareVex.Chests
{
    /// <summary>
    /// Draws the "Use this range in every mod" setting in the configuration window: its switch, a
    /// button that sets every mod's own range to 0 (after a second click to confirm), and the list
    /// of every chest distance in the pack.
    /// </summary>
    internal static class ChestRangeDrawer
    {
        /// <summary>The switch's name in the window.</summary>
        internal const string Title = "Use this range in every mod";

        /// <summary>Seconds the button waits for the confirming second click.</summary>
        internal const float ConfirmFor = 5f;
        /// <summary>
        /// -1 means no confirmation is pending, because realtimeSinceStartup is never below 0 and
        /// so asking starts out false.
        /// </summary>
        private static float confirmUntil = -1f;
        private static GUIStyle wrapped;
        private static GUIStyle note;

        internal static void Draw(ConfigEntryBase entry)
        {
            // A null entry, or a value that isn't a bool, reads as off.
            bool on = entry?.BoxedValue is bool flag && flag;
            float seconds = Time.realtimeSinceStartup;
            bool asking = seconds < confirmUntil;
            int notFollowing = ChestSettings.NotFollowing();
            // The colour and enabled state are saved so the dimming and disabling below can be
            // undone for whatever the window draws next.
            Color colour = GUI.contentColor;
            bool wasEnabled = GUI.enabled;
            GUILayout.BeginVertical();

            GUILayout.Label(new GUIContent(Title, entry?.Description?.Description), Wrapped(),
                GUILayout.ExpandWidth(true));

            bool wants = GUILayout.Toggle(on, on ? " On" : " Off", GUILayout.ExpandWidth(false));
            GUI.contentColor = Dim(colour);
            GUILayout.Label(on
                ? "Every mod looks as far as \"Chest range\" above; their own ranges below are kept for when it's off."
                : "A mod uses \"Chest range\" above only where its own range below is 0.", Note());
            GUI.contentColor = colour;

            // The button stays disabled when no range is left to set to 0, and also while the
            // whole window is disabled.
            GUI.enabled = wasEnabled && notFollowing > 0;
            bool clicked = GUILayout.Button(
                asking
                    ? string.Format("Click again to set {0} setting{1} below to 0", notFollowing,
                        notFollowing == 1 ? string.Empty : "s")
                    : "Make every mod follow \"Chest range\" for good",
                GUILayout.ExpandWidth(false));
            GUI.enabled = wasEnabled;
            GUI.contentColor = Dim(colour);
            GUILayout.Label(notFollowing > 0
                    ? "The button sets each mod's own range below to 0, which follows \"Chest range\" above."
                    : "Every mod's own range below is 0: each follows \"Chest range\" above.", Note());
            GUI.contentColor = colour;

            GUILayout.Label(
                "Every chest distance in the pack, where it is in this window, and what it reaches now:",
                Wrapped());
            bool any = false;
            foreach (Distance each in ChestSettings.Distances)
            {
                // The first pass lists the Own and Through distances. The Elsewhere ones follow in
                // a second pass under their own heading.
                if (each.How == ChestSettings.Follows.Elsewhere)
                {
                    continue;
                }
                GUILayout.Label("  " + ChestSettings.Line(each), Note());
                any = true;
            }
            if (!any)
            {
                GUILayout.Label("  (none)", Note());
            }
            bool measured = false;
            foreach (Distance each in ChestSettings.Distances)
            {
                if (each.How != ChestSettings.Follows.Elsewhere)
                {
                    continue;
                }
                // The heading appears once, just before the first Elsewhere distance, and not at
                // all when there are none.
                if (!measured)
                {
                    GUILayout.Label(
                        "Measured from somewhere else, so the switch and the button leave them alone "
                            + "(0 there takes \"Chest range\" above, measured from that place):",
                        Wrapped());
                    measured = true;
                }
                GUILayout.Label("  " + ChestSettings.Line(each), Note());
            }
            GUILayout.EndVertical();

            // The entry is written only when the toggle actually changed, not on every draw.
            if (wants != on && entry != null)
            {
                entry.BoxedValue = wants;
            }
            if (!clicked)
            {
                return;
            }
            // Worked example: a click at 10.0 s arms the button until 15.0 s. A click at 12.0 s
            // then zeroes the ranges and disarms it. A click at 16.0 s would only re-arm it, until
            // 21.0 s.
            if (asking)
            {
                confirmUntil = -1f;
                ChestSettings.FollowEverywhere();
                return;
            }
            confirmUntil = seconds + ConfirmFor;
        }

        private static GUIStyle Wrapped()
        {
            return wrapped ?? (wrapped = new GUIStyle(GUI.skin.label) { wordWrap = true });
        }

        private static GUIStyle Note()
        {
            return note ?? (note = new GUIStyle(GUI.skin.label) { wordWrap = true, fontStyle = FontStyle.Italic });
        }

        private static Color Dim(Color colour)
        {
            // Keeps the hue and lowers the alpha to 70%, so an alpha of 1.0 becomes 0.7.
            return new Color(colour.r, colour.g, colour.b, colour.a * 0.7f);
        }
    }
}
