using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using Jotunn.Utils;
using DrareVex.Widgets;

namespace Outfitter.Window
{
    // The cells a user has marked in the game's own inventory grid. Everything here is client-side only:
    // each player marks their own cells and nobody else sees them. They live in the open game session;
    // nothing is written to disk.
    internal static class Picks
    {
        /// <summary>
        /// A set, so toggling the same cell twice removes it and duplicates never count twice.
        /// </summary>
        private static readonly HashSet<Vector2i> Cells = new HashSet<Vector2i>();
        private static Player pickedFor;
        private static bool keyFailed;
        private static KeyboardShortcut failedKey = KeyboardShortcut.Empty;
        private static System.Reflection.FieldInfo elements;

        /// <summary>
        /// Goes up on every change to the marks, so a caller can tell the marks changed by
        /// comparing numbers instead of copying the set.
        /// </summary>
        internal static int Version { get; private set; }
        /// <summary>
        /// Checks the local player first, so after a change of player the count is 0, never the old
        /// player's marks.
        /// </summary>
        internal static int Count { get { Forget(); return Cells.Count; } }

        internal static bool Has(Vector2i cell)
        {
            Forget();
            return Cells.Contains(cell);
        }

        internal static List<Vector2i> All()
        {
            Forget();
            // A copy: callers may change it without touching the marks.
            return new List<Vector2i>(Cells);
        }

        internal static void Toggle(Vector2i cell)
        {
            Forget();
            // Remove reports whether the cell was there; only when it was not is it added, so one
            // call always flips the cell.
            if (!Cells.Remove(cell)) Cells.Add(cell);
            Version++;
        }

        // Replaces all marks with the given cells.
        internal static void Set(IEnumerable<Vector2i> cells)
        {
            Forget();
            Cells.Clear();
            foreach (var cell in cells) Cells.Add(cell);
            Version++;
        }

        internal static void Clear()
        {
            // Nothing to clear leaves Version alone, so an already empty set does not look
            // changed.
            if (Cells.Count <= 0) return;
            Cells.Clear();
            Version++;
        }

        // One player's marks are never somebody else's: a different local player starts clean.
        private static void Forget()
        {
            // Also true when both are null, so with no local player the marks stay as they are
            // until a player appears.
            if (Player.m_localPlayer == pickedFor) return;
            pickedFor = Player.m_localPlayer;
            // Clear, not Set or Toggle: those call Forget and would loop.
            Clear();
        }

        // Held and not failed. A key that cannot be read fails once per key and the feature then waits
        // for the key to be changed, so nothing logs every frame.
        internal static bool KeyHeld()
        {
            var key = Settings.PickKey.Value;
            // No key, or the setting that picks only in the window, means the key never counts as
            // held.
            if (key.MainKey == KeyCode.None || Settings.Picking.Value == PickingCells.ChooseCellsInTheWindow) return false;
            // Only the same key stays silent; any other shortcut is tried again and may fail and
            // warn once more.
            if (keyFailed && key.Equals(failedKey)) return false;
            keyFailed = false;
            try
            {
                return Held.Pick(key, code => ZInput.GetKey(code, false));
            }
            catch (Exception ex)
            {
                keyFailed = true;
                failedKey = key;
                Module.Warn("The key " + key + " of \"Pick cells\" can't be read (" + ex.Message
                    + "); pick in the window until it's changed.");
                return false;
            }
        }

        // The grid's own list (private, but the only way the game itself reports where it drew its cells).
        internal static List<InventoryElement> ElementsOf(InventoryGrid grid)
        {
            // Looked up once and kept; a null result is looked up again on the next call.
            if (elements == null) elements = AccessTools.Field(typeof(InventoryGrid), "m_elements");
            return elements?.GetValue(grid) as List<InventoryElement>;
        }

        // Add or switch frames until every on-screen cell shows whether it is picked. A frame is the last
        // child of its cell. On a grid where nothing is picked, no frame is ever created.
        internal static void DressFrames(InventoryGrid grid)
        {
            var cells = ElementsOf(grid);
            if (cells == null) return;
            // The owner check is here because this does not call Forget: marks left by another
            // player are hidden, not drawn, until something calls Forget.
            bool draw = Module.IsOn && Cells.Count > 0 && Player.m_localPlayer == pickedFor;
            foreach (var element in cells)
            {
                if (element == null) continue;
                bool picked = draw && Cells.Contains(element.Position);
                var frame = element.transform.Find(FrameName);
                if (frame == null)
                {
                    // Cells never picked get no frame at all, so a grid with no marks gains no
                    // objects.
                    if (!picked) continue;
                    frame = MakeFrame(element.transform);
                }
                // Set only on a change, so a redraw every frame does not switch objects that are
                // already right.
                if (frame.gameObject.activeSelf != picked) frame.gameObject.SetActive(picked);
            }
        }

        // Turns every frame off.
        internal static void HideFrames()
        {
            var window = InventoryGui.instance;
            var cells = window != null && window.m_playerGrid != null ? ElementsOf(window.m_playerGrid) : null;
            if (cells == null) return;
            foreach (var element in cells)
            {
                var frame = element != null ? element.transform.Find(FrameName) : null;
                if (frame != null) frame.gameObject.SetActive(false);
            }
        }

        private const string FrameName = "Outfitter_Pick";

        // One orange outline that follows the cell's rectangle: four thin bars, so the picked icon under it stays
        // fully visible. Non-interactive, so the grid still receives the click that picks the cell.
        private static Transform MakeFrame(Transform cell)
        {
            var holder = new GameObject(FrameName, typeof(RectTransform));
            holder.transform.SetParent(cell, false);
            var frame = (RectTransform)holder.transform;
            frame.anchorMin = Vector2.zero;
            frame.anchorMax = Vector2.one;
            // 2 units in from every edge of the cell, so the outline sits inside the cell's
            // rectangle.
            frame.offsetMin = new Vector2(2f, 2f);
            frame.offsetMax = new Vector2(-2f, -2f);

            var colour = new Color(1f, 0.6f, 0.1f, 0.95f);
            // Top, bottom, left and right bars, each 3 units thick and stretched along its edge by
            // the anchors.
            Bar(holder.transform, new Vector2(0f, 1f), new Vector2(1f, 1f), new Vector2(0f, -3f), Vector2.zero, colour);
            Bar(holder.transform, new Vector2(0f, 0f), new Vector2(1f, 0f), Vector2.zero, new Vector2(0f, 3f), colour);
            Bar(holder.transform, new Vector2(0f, 0f), new Vector2(0f, 1f), Vector2.zero, new Vector2(3f, 0f), colour);
            Bar(holder.transform, new Vector2(1f, 0f), new Vector2(1f, 1f), new Vector2(-3f, 0f), Vector2.zero, colour);
            // Last child, so the outline draws over the cell's icon and count, and DressFrames
            // finds it by name later.
            holder.transform.SetAsLastSibling();
            return holder.transform;
        }

        private static void Bar(Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 offsetMin, Vector2 offsetMax, Color colour)
        {
            var go = new GameObject("Bar", typeof(RectTransform));
            go.transform.SetParent(parent, false);
            var bar = (RectTransform)go.transform;
            bar.anchorMin = anchorMin;
            bar.anchorMax = anchorMax;
            bar.offsetMin = offsetMin;
            bar.offsetMax = offsetMax;
            var graphic = go.AddComponent<Image>();
            graphic.color = colour;
            // The bars must not catch the click, or the grid would never receive the click that
            // picks the cell.
            graphic.raycastTarget = false;
        }
    }

    // Holding the key while clicking a cell of the player's own grid toggles that cell, and only that:
    // the game's own handling of the click is skipped.
    [HarmonyPatch(typeof(InventoryGrid), "OnLeftDown")]
    internal static class PickClick
    {
        /// <summary>
        /// First, so the click is taken before any other patch acts on it when the key is held.
        /// </summary>
        [HarmonyPriority(Priority.First)]
        private static bool Prefix(InventoryGrid __instance, UIInputHandler clickHandler)
        {
            if (!Module.IsOn) return true;
            bool skip = false;
            Module.Guard("picking a cell", () =>
            {
                var window = InventoryGui.instance;
                // Only the player's own grid; a container grid and a click without the key go to
                // the game unchanged.
                if (window == null || __instance != window.m_playerGrid || clickHandler == null || !Picks.KeyHeld()) return;
                var element = clickHandler.gameObject.GetComponent<InventoryElement>();
                if (element == null) return;
                Picks.Toggle(element.Position);
                skip = true;
            });
            // False tells Harmony to skip the game's own handling, only when a cell was toggled.
            return !skip;
        }
    }

    // After the grid has drawn itself, put the frames where they belong.
    [HarmonyPatch(typeof(InventoryGrid), nameof(InventoryGrid.UpdateGui))]
    internal static class PickFrames
    {
        /// <summary>
        /// Last, so the frames are set after every other patch has changed the grid.
        /// </summary>
        [HarmonyPriority(Priority.Last)]
        private static void Postfix(InventoryGrid __instance)
        {
            var window = InventoryGui.instance;
            if (window == null || __instance != window.m_playerGrid) return;
            if (!Module.IsOn) return;
            Module.Guard("framing the picked cells", () => Picks.DressFrames(__instance));
        }
    }
}
