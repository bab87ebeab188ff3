using System;
using System.Collections.Generic;
using Outfitter.Loadouts;
using Outfitter.Stands;
using DrareVex.Widgets;
using UnityEngine;
using UnityEngine.UI;

namespace Outfitter.Window;

using Text = UnityEngine.UI.Text;

/// <summary>A small pop-up menu of choices beside the window. When there are more choices than one page holds, the wheel scrolls them.</summary>
internal static class StandMenu
{
    /// <summary>
    /// Panel width in canvas units; rows, the title and row labels are all sized from it.
    /// </summary>
    private const float Width = 330f;
    private const float RowHeight = 28f;
    /// <summary>
    /// Never more rows than this are built; longer lists scroll through the same rows.
    /// </summary>
    private const int MostRows = 14;
    private static readonly List<(Clicks Row, Text Words)> rows = new();
    private static readonly List<Action> picks = new();
    private static GameObject catcher;
    private static GameObject panel;
    private static Text title;
    private static List<(string Label, bool Selectable, Action Chosen)> shown = new();
    private static string heading = string.Empty;
    private static int first;

    /// <summary>Whether the menu is currently open.</summary>
    internal static bool Showing => panel != null && panel.activeSelf;

    /// <summary>Opens the menu at an offset from <paramref name="window"/>'s top left; heading tells what the rows are.</summary>
    internal static void Show(Transform window, float x, float y, string heading, List<(string Label, bool Selectable, Action Chosen)> choices)
    {
        Build(window);
        // Stored on the class because Render rebuilds the title on every scroll.
        StandMenu.heading = heading ?? string.Empty;
        shown = choices ?? new List<(string, bool, Action)>();
        // A new list always opens at its top, whatever the last list was scrolled to.
        first = 0;
        Render();
        // Render runs first so the rows are filled before the panel is placed and sized to them.
        Ui.Place(panel, x, y, Width, HeightFor(shown.Count));
        catcher.SetActive(true);
        // The catcher goes last, then the panel after it, so the panel sits above the catcher and
        // the catcher above the rest of the window.
        catcher.transform.SetAsLastSibling();
        panel.SetActive(true);
        panel.transform.SetAsLastSibling();
    }

    /// <summary>The panel's height for that many choices; places beyond the most rows shown scroll.</summary>
    internal static float HeightFor(int choices) => 34f + (Mathf.Min(choices, MostRows) * 30f) + 8f;

    /// <summary>Shuts the menu.</summary>
    internal static void Close()
    {
        if (panel != null)
        {
            panel.SetActive(false);
        }

        if (catcher != null)
        {
            catcher.SetActive(false);
        }
    }

    /// <summary>Fills the visible rows, starting from the first shown one. Choices that cannot be selected are greyed out.</summary>
    private static void Render()
    {
        var listed = Mathf.Min(shown.Count, MostRows);
        // Keeps a full last page: with 20 choices, first stays within 0 to 6.
        first = Mathf.Clamp(first, 0, Mathf.Max(0, shown.Count - MostRows));
        // Example: 20 choices, first 6, reads "(7 to 20 of 20: scroll)".
        title.text = shown.Count > MostRows ? $"{heading}  ({first + 1} to {first + listed} of {shown.Count}: scroll)" : heading;
        picks.Clear();
        for (var index = 0; index < rows.Count; index++)
        {
            var (row, words) = rows[index];
            var shows = index < listed;
            row.gameObject.SetActive(shows);
            if (!shows)
            {
                continue;
            }

            var (label, selectable, chosen) = shown[first + index];
            words.text = label;
            words.color = selectable ? Ui.Plain : Ui.Quiet;
            // A copy of the index for the lambda to capture; capturing the loop variable would
            // leave every row with the final value.
            var pick = index;
            // Holds null for greyed rows, so clicking them only shuts the menu.
            picks.Add(selectable ? chosen : null);
            row.OnLeft = () =>
            {
                // The action is read from picks at click time, so it follows the current scroll
                // position. The bounds check covers a rebuilt list shorter than this row's index.
                var looked = pick < picks.Count ? picks[pick] : null;
                // Shut before invoking, so a choice that opens another menu is not hidden straight
                // after.
                Close();
                looked?.Invoke();
            };
        }
    }

    private static void Scrolled(int notches)
    {
        if (!Showing || shown.Count <= MostRows)
        {
            return;
        }

        // Turning the wheel up (a positive count) moves back toward the top; Render clamps the
        // result.
        first -= notches;
        Render();
    }

    private static void Build(Transform window)
    {
        // Rebuilt only when the menu belongs to another window; otherwise the existing objects are
        // reused.
        if (panel != null && panel.transform.parent == window)
        {
            return;
        }

        // Rows of a menu built for another window are dropped. Those objects are left in place.
        rows.Clear();

        // A faint sheet behind the menu, so that a left or right click anywhere outside the menu shuts it. It is
        // switched on only together with a menu.
        catcher = Ui.Box("Outfitter_StandMenuCatcher", window, 0f, 0f, 10f, 10f, new Color(0f, 0f, 0f, 0.15f));
        var sheet = (RectTransform)catcher.transform;
        sheet.anchorMin = Vector2.zero;
        sheet.anchorMax = Vector2.one;
        sheet.offsetMin = sheet.offsetMax = Vector2.zero;
        catcher.GetComponent<Image>().raycastTarget = true;
        var away = catcher.AddComponent<Clicks>();
        away.Lights = false;
        away.OnLeft = Close;
        away.OnRight = Close;
        panel = Ui.Box("Outfitter_StandMenu", window, 0f, 0f, Width, 100f, new Color(0.10f, 0.08f, 0.06f, 0.97f));
        panel.GetComponent<Image>().raycastTarget = true;

        // When there are more choices than one page holds, the wheel scrolls the shown rows.
        panel.AddComponent<WheelCatcher>().Turned = Scrolled;
        title = Ui.Label(panel.transform, string.Empty, 10f, 4f, Width - 20f, 26f, 15, TextAnchor.MiddleLeft, Ui.Orange, true);
        title.resizeTextForBestFit = true;
        title.resizeTextMinSize = 11;
        title.resizeTextMaxSize = 15;
        for (var index = 0; index < MostRows; index++)
        {
            var row = Ui.Box("Row", panel.transform, 6f, 34f + (index * 30f), Width - 12f, RowHeight, Ui.RowPlain);
            var background = row.GetComponent<Image>();
            background.raycastTarget = true;
            var rowClicks = row.AddComponent<Clicks>();
            rowClicks.Background = background;
            var words = Ui.Label(row.transform, string.Empty, 8f, 0f, Width - 28f, RowHeight, MostRows, TextAnchor.MiddleLeft);
            rows.Add((rowClicks, words));
        }

        catcher.SetActive(false);
        panel.SetActive(false);
    }
}
