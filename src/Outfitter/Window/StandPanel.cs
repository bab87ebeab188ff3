/*
 * Builds and fills a side panel that lists, for one loadout, each place on the armor stand and the
 * piece shown there. Build creates the panel with a fixed set of rows and leaves it hidden.
 * SetShown and Forget switch it and clear the cached stamp, so the next Refresh redraws. Refresh
 * does nothing while the panel is hidden or its stamp is unchanged. Otherwise it asks StandPlan
 * which piece goes to each place, fills one row per stand place, and writes notes about items that
 * could not be placed and places that did not fit.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Jotunn.Managers;
using Outfitter.Equip;
using Outfitter.Loadouts;
using Outfitter.Stands;
using UnityEngine;
using UnityEngine.UI;

namespace Outfitter.Window;

using Text = UnityEngine.UI.Text;

/// <summary>A wooden panel that lists the armor stand's places for a loadout. Each row shows the piece the loadout puts there, with its picture, and whether that piece is also worn.</summary>
internal static class StandPanel
{
    private const float Left = 20f;
    private const float RowsTop = 104f;
    private const float RowHeight = 54f;
    /// <summary>
    /// Rows are made once in Build; stand places beyond this count are not listed, only counted in
    /// the notes.
    /// </summary>
    private const int MostRows = 8;
    private static readonly List<(Image Picture, Text Head, Text Detail)> rows = new();
    private static GameObject panel;
    private static Text subtitle;
    private static Text notes;
    /// <summary>
    /// The stamp of the last fill; null makes the next Refresh redraw whatever it holds.
    /// </summary>
    private static string shown;

    /// <summary>Called when Hide is pressed in the panel.</summary>
    internal static Action Hidden;

    /// <summary>Whether the panel is open.</summary>
    internal static bool Shown => panel != null && panel.activeSelf;

    /// <summary>Builds the empty panel into the window's root at the given offset, its own height.</summary>
    internal static void Build(Transform windowRoot, float x, float y, float height)
    {
        // Any earlier panel is destroyed so only one exists; the rows and stamp are reset because
        // they referred to its children.
        if (panel != null)
        {
            UnityEngine.Object.Destroy(panel);
        }

        rows.Clear();
        shown = null;
        var built = GUIManager.Instance;
        var width = 640f;
        panel = built.CreateWoodpanel(windowRoot, new Vector2(0f, 1f), new Vector2(0f, 1f), Vector2.zero, width, height, false);
        panel.name = "Outfitter_StandSlots";
        Ui.Place(panel, x, y, width, height);
        var root = panel.transform;
        Ui.Label(root, "Stand slots", Left, 12f, 300f, 34f, 22, TextAnchor.MiddleLeft, Ui.Orange, true);
        var hide = DrareVex.Widgets.Controls.ClusterWidth(Ui.Room, new[] { "Hide" });
        Ui.Help(Ui.Button(root, "Hide", width - Left - hide, 16f, hide, 30f, () => Module.Guard("hiding the stand slots", () => Hidden?.Invoke())), "Hides the stand's slots.");
        subtitle = Ui.Label(root, string.Empty, Left, 50f, width - 40f, 50f, 14, TextAnchor.UpperLeft, Ui.Plain);
        for (var index = 0; index < MostRows; index++)
        {
            // Rows stack 54 apart from 104, so the eighth row (index 7) spans 482 to 536.
            var top = RowsTop + (index * RowHeight);
            var picture = Ui.Icon(root, Left, top + 2f, 46f);
            var head = Ui.Label(root, string.Empty, 76f, top, 260f, 22f, 15, TextAnchor.MiddleLeft, Ui.Orange, true);
            var detail = Ui.Label(root, string.Empty, 76f, top + 22f, width - 40f - 56f, RowHeight - 28f, 14, TextAnchor.MiddleLeft, Ui.Plain);
            rows.Add((picture, head, detail));
        }

        // The notes take the space below the rows: top at 104 + 8 × 54 + 6 = 542, height = height
        // − 562, so a 700-high panel leaves 138 for them.
        notes = Ui.Label(root, string.Empty, Left, RowsTop + (MostRows * RowHeight) + 6f, width - 40f, height - RowsTop - (MostRows * RowHeight) - 26f, 14, TextAnchor.UpperLeft, Ui.Quiet);
        panel.SetActive(false);
    }

    /// <summary>Opens or closes the panel. The next refresh then fills it afresh.</summary>
    internal static void SetShown(bool open)
    {
        if (panel != null && panel.activeSelf != open)
        {
            panel.SetActive(open);
        }

        // Cleared even when the state is unchanged, so reopening always refills.
        shown = null;
    }

    /// <summary>Closes the panel.</summary>
    internal static void Forget()
    {
        SetShown(false);
    }

    /// <summary>Fills the slots from a loadout. Skips the work when the loadout, the store's version and the stand's places are all unchanged.</summary>
    internal static void Refresh(Loadout loadout)
    {
        if (panel == null || !panel.activeSelf)
        {
            return;
        }

        // A null loadout leaves the first part empty, so its stamp still differs from any loaded
        // one's and the prompt gets drawn.
        var stamp = $"{loadout?.Id}|{Store.Version}|{StandPrototype.Places}";
        if (stamp == shown)
        {
            return;
        }

        shown = stamp;
        var places = StandPrototype.Places;
        // Every row is blanked first, so rows beyond the stand's places, or left from another
        // loadout, show nothing.
        foreach (var (picture, head, detail) in rows)
        {
            picture.enabled = false;
            head.text = string.Empty;
            detail.text = string.Empty;
        }

        notes.text = string.Empty;
        if (loadout == null)
        {
            subtitle.text = "Pick a loadout on the left.";
            return;
        }

        // With no places known there is nothing to list; the rows stay blank.
        if (places == 0)
        {
            subtitle.text = "The game's armor stand isn't in this game (another mod may have taken it out).";
            return;
        }

        subtitle.text = loadout.Name + " on a loadout stand: each place, and what it shows there. A cell's Displayed (beside the grid) puts it on the stand; its Worn puts it on you when you equip the loadout.";
        // The same place mapping goes to PiecesBy and NotShown and names each crowded item's place
        // below, so rows and notes agree.
        Func<string, int> fit = StandPrototype.FitForPrefab;
        var pieces = StandPlan.PiecesBy(loadout, fit);
        var sides = StandPrototype.Listed;
        for (var row = 0; row < sides.Count && row < rows.Count; row++)
        {
            var side = sides[row];
            var (picture, head, detail) = rows[row];
            head.text = StandPrototype.NameOf(side);
            // Only the first piece for a place is shown in its row.
            var piece = pieces.FirstOrDefault(each => each.Place == side);
            if (piece == null)
            {
                detail.text = "Empty";
                detail.color = Ui.Quiet;
            }
            else
            {
                var item = piece.Item;
                var template = Codes.Template(item.Prefab);
                var icons = template?.m_shared?.m_icons;
                // The variant is clamped into the icon array: variant 5 with 3 icons shows
                // icons[2], a negative one icons[0]; no icons leaves the picture hidden.
                picture.sprite = icons is { Length: > 0 } ? icons[Mathf.Clamp(item.Variant, 0, icons.Length - 1)] : null;
                picture.enabled = picture.sprite != null;
                detail.text = Messages.NameOf(item) + ": " + (item.Worn != 0 ? "shown, and worn when you put it on" : "shown only, carried when you put it on");
                detail.color = Ui.Plain;
            }
        }

        // Returns displayed items whose place is already taken; takenSide gets those that no place
        // accepts.
        var crowded = StandPlan.NotShown(loadout, pieces, fit, out var takenSide);
        var noted = new List<string>();
        if (crowded.Count > 0)
        {
            noted.Add("Displayed, but another item has its place (the first marked Displayed by hand wins, else the first in the loadout): " + string.Join(", ", crowded.Select(each => $"{Messages.NameOf(each)} ({StandPrototype.NameOf(fit(each.Prefab))})")) + ".");
        }

        if (takenSide.Count > 0)
        {
            noted.Add("Displayed, but no place of a stand takes it: " + string.Join(", ", takenSide.Select(each => Messages.NameOf(each))) + ".");
        }

        // Places past the rows are not drawn, so their count is reported here.
        if (sides.Count > rows.Count)
        {
            noted.Add($"The stand has {sides.Count} places; the first {rows.Count} are listed.");
        }

        notes.text = string.Join("\n", noted);
    }
}
