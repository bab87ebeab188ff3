using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using BepInEx.Configuration;
using DrareVex.Kit;
using UnityEngine;

namespace PortionControl;

/// <summary>
/// Draws the per-item, per-category and per-stack-size amount lists in the settings window, as rows to tick and fields to type in instead of lines of text.
/// </summary>
internal static class KindDrawers
{
    private const float RowHeight = 22f;
    private const float ItemsHeight = 320f;
    private const float CategoriesHeight = 260f;
    private const float NameWidth = 230f;
    private const float AmountsWidth = 170f;

    private static string search = string.Empty;
    private static bool onlyTicked;
    private static Vector2 itemScroll;
    private static Vector2 categoryScroll;
    private static GUIStyle? heading;
    private static GUIStyle? headingFrom;
    private static GUIStyle? hint;
    private static GUIStyle? hintFrom;

    // Prefix of every amounts field's control name, so a focused one can be recognised.
    private const string BoxName = "PortionControl_Amounts:";

    // The text each entry was last read from, with the entries parsed out of it.
    private static readonly Dictionary<ConfigEntryBase, (string Text, List<KeyValuePair<string, string>> Entries)> read = new();

    private static readonly HashSet<ConfigEntryBase> broken = new();

    private static readonly List<Row> rows = new();
    private static string? rowsFor;
    private static int first;
    private static int last;
    private static string? shownFor;
    private static bool letGo;

    internal static void Items(ConfigEntryBase entry) => Guarded(entry, DrawItems);
    internal static void Categories(ConfigEntryBase entry) => Guarded(entry, DrawCategories);
    internal static void StackSizes(ConfigEntryBase entry) => Guarded(entry, DrawStackSizes);

    /// <summary>Hides the setting name of each of these, so its drawer has the whole row.</summary>
    internal static void TakeWholeRow(params ConfigEntryBase[] entries)
    {
        foreach (ConfigEntryBase entry in entries)
        {
            ConfigurationManagerAttributes? hints = ModuleSettings.HintsOf(entry);
            if (hints != null) hints.HideSettingName = true;
        }
    }

    /// <summary>Draws a list; one that throws is shown as plain text from then on.</summary>
    private static void Guarded(ConfigEntryBase entry, Action<ConfigEntryBase> draw)
    {
        if (broken.Contains(entry))
        {
            GUILayout.Label(entry.Definition.Key + ": " + entry.BoxedValue, GUILayout.ExpandWidth(true));
            return;
        }

        // Groups left over from an earlier draw are dropped, so only this draw's groups get closed
        // after a failure.
        open.Clear();
        try { BeginVertical(GUILayout.ExpandWidth(true)); draw(entry); EndVertical(); }
        catch (ExitGUIException) { open.Clear(); throw; }
        catch (Exception exception)
        {
            // Marked first, so the next frame draws plain text even if closing the groups fails.
            broken.Add(entry);
            CloseOpenGroups();
            Module.Log?.LogWarning($"The list \"{entry.Definition.Key}\" in the settings window failed ({exception.GetType().Name}: {exception.Message}); it shows as plain text from now on, and can be edited in the settings file. Its setting still works.");
        }
    }

    /// <summary>Closes every group a draw that threw left open, newest first.</summary>
    private static void CloseOpenGroups()
    {
        // Each close is wrapped on its own, so one failing EndX does not leave the groups below it
        // open.
        while (open.Count > 0) try { switch (open.Pop()) { case Group.Horizontal: GUILayout.EndHorizontal(); break; case Group.Vertical: GUILayout.EndVertical(); break; default: GUILayout.EndScrollView(); break; } } catch (Exception) { }
    }

    /// <summary>
    /// Every layout group this class has opened and not yet closed, with its kind, so a draw that throws can close them again.
    /// </summary>
    private static readonly Stack<Group> open = new();

    private enum Group { Horizontal, Vertical, Scroll }

    private sealed class Row
    {
        internal string? Heading;
        internal KindItem? Item;
    }

    private static void BeginHorizontal(GUIStyle style, params GUILayoutOption[] options) { GUILayout.BeginHorizontal(style, options); open.Push(Group.Horizontal); }
    private static void BeginHorizontal(params GUILayoutOption[] options) { GUILayout.BeginHorizontal(options); open.Push(Group.Horizontal); }
    /// <summary>
    /// Pushed and popped alongside the real calls, so the stack always mirrors the groups IMGUI has
    /// open.
    /// </summary>
    private static void EndHorizontal() { open.Pop(); GUILayout.EndHorizontal(); }

    private static void BeginVertical(params GUILayoutOption[] options) { GUILayout.BeginVertical(options); open.Push(Group.Vertical); }
    private static void EndVertical() { open.Pop(); GUILayout.EndVertical(); }

    private static Vector2 BeginScrollView(Vector2 at, params GUILayoutOption[] options) { Vector2 scrolled = GUILayout.BeginScrollView(at, options); open.Push(Group.Scroll); return scrolled; }
    private static void EndScrollView() { open.Pop(); GUILayout.EndScrollView(); }

    // Parsed out of the entry's text, and re-parsed only when that text has been changed by something else.
    private static List<KeyValuePair<string, string>> Entries(ConfigEntryBase entry)
    {
        string text = entry.BoxedValue as string ?? string.Empty;
        // Edits made here store their own text in read, so typing does not trigger a reparse that
        // would lose the list object.
        if (!read.TryGetValue(entry, out (string Text, List<KeyValuePair<string, string>> Entries) last) || last.Text != text)
        {
            last = (text, AmountRules.ReadEntries(text));
            read[entry] = last;
        }

        return last.Entries;
    }

    /// <summary>Writes the entries back as the entry's text, and keeps them as read for that text.</summary>
    private static void Write(ConfigEntryBase entry, List<KeyValuePair<string, string>> entries)
    {
        string text = AmountRules.WriteEntries(entries);
        read[entry] = (text, entries);
        entry.BoxedValue = text;
    }

    /// <summary>Finds a key case-insensitively.</summary>
    private static int IndexOf(List<KeyValuePair<string, string>> entries, string key) =>
        entries.FindIndex(each => string.Equals(each.Key, key, StringComparison.OrdinalIgnoreCase));

    /// <summary>Given amounts, replaces the first line for the key, keeping its place and spelling, or appends one. Given nothing, removes the first line for the key.</summary>
    private static void Set(ConfigEntryBase entry, string key, string? amounts)
    {
        // A copy is changed, so the list handed to the drawing code this frame is not modified
        // while it is iterated.
        List<KeyValuePair<string, string>> entries = new(Entries(entry));
        int index = IndexOf(entries, key);

        if (amounts == null)
        {
            if (index >= 0) entries.RemoveAt(index);
        }
        else if (index >= 0)
        {
            // The stored key's spelling is kept; only the amounts change.
            entries[index] = new KeyValuePair<string, string>(entries[index].Key, amounts);
        }
        else
        {
            entries.Add(new KeyValuePair<string, string>(key, amounts));
        }

        Write(entry, entries);
    }

    private static void Title(string text, string help)
    {
        GUILayout.Label(text, HeadingStyle());
        if (!string.IsNullOrEmpty(help)) GUILayout.Label(help, HintStyle());
    }

    private static bool NotReady()
    {
        if (KindList.Ready()) return false;

        GUILayout.Label("The list fills once the game has read its items (at the main menu, or in a world).", HintStyle());
        return true;
    }

    // ------------------------------------------------------------------ by item ---

    /// <summary>Every item that stacks, grouped under headings: a tick and an amounts field per item. The rows are filtered and the visible window of them worked out on layout only, and only that window is drawn.</summary>
    private static void DrawItems(ConfigEntryBase entry)
    {
        Title("By item", "Tick an item and type its amounts, a % after a percentage: \"10, 20, 50, 25%\". Empty: its category's or the general ones.");
        if (NotReady()) return;

        List<KeyValuePair<string, string>> entries = Entries(entry);

        // Rows and the window are worked out on layout only, so layout and repaint events of one
        // frame see the same rows and draw the same controls.
        if (Event.current.type == EventType.Layout)
        {
            string ticked = TickedKeys(entries);
            Filter(entries, ticked);

            // Worked example: a scroll of 110 gives first 5; last is 5 + ceil(320/22) + 2 = 22,
            // capped at the row count.
            first = Mathf.Clamp(Mathf.FloorToInt(itemScroll.y / RowHeight), 0, rows.Count);
            last = Mathf.Clamp(first + Mathf.CeilToInt(ItemsHeight / RowHeight) + 2, first, rows.Count);

            // When the rows shown change, the focus is taken off the amounts fields.
            string note = first + "|" + last + "|" + rowsFor + "|" + ticked;
            // A focused text field would otherwise keep its text while a different row is drawn in
            // its place.
            letGo = note != shownFor;
            shownFor = note;
        }

        BeginHorizontal();
        GUILayout.Label("Search", GUILayout.Width(60));
        search = GUILayout.TextField(search ?? string.Empty, GUILayout.ExpandWidth(true));
        onlyTicked = GUILayout.Toggle(onlyTicked, " Only the ticked ones", GUILayout.Width(AmountsWidth));
        EndHorizontal();

        itemScroll = BeginScrollView(itemScroll, GUILayout.Height(ItemsHeight));

        // Spacers stand in for the rows above and below the window, so the list keeps its full height.
        GUILayout.Space(first * RowHeight);
        for (int index = first; index < last && index < rows.Count; index++)
        {
            Row row = rows[index];
            BeginHorizontal(GUIStyle.none, GUILayout.Height(RowHeight));
            if (row.Heading != null) GUILayout.Label(row.Heading, HeadingStyle(), GUILayout.Height(RowHeight));
            else DrawItemRow(entry, entries, row.Item!);
            EndHorizontal();
        }
        // Rows below the window keep their height, e.g. 100 rows with last 22 leave 78 × 22 = 1716
        // pixels.
        GUILayout.Space(Math.Max(0, rows.Count - last) * RowHeight);

        EndScrollView();
        LetGo(false);

        int foreign = 0;
        // Entries for items this game does not know are counted and kept, not removed.
        foreach (KeyValuePair<string, string> each in entries) if (!KindList.Knows(each.Key)) foreign++;
        string tally = entries.Count == 1 ? "1 item set" : entries.Count + " items set";
        if (foreign > 0) tally += $" ({foreign} not in this game: kept)";
        GUILayout.Label(tally + (rows.Count == 0 ? ". Nothing matches." : "."), HintStyle());
    }

    /// <summary>
    /// On the repaint after the rows shown have changed, takes the keyboard focus off an amounts field that holds it.
    /// </summary>
    private static void LetGo(bool lastList)
    {
        if (!letGo || Event.current.type != EventType.Repaint) return;

        if (GUI.GetNameOfFocusedControl().StartsWith(BoxName, StringComparison.Ordinal))
        {
            GUIUtility.keyboardControl = 0;
            letGo = false;
        }

        // The last list drawn in the window clears the flag, so it does not carry over to the next
        // frame.
        if (lastList) letGo = false;
    }

    /// <summary>The keys of all entries as one string, to tell when the ticks have changed.</summary>
    private static string TickedKeys(List<KeyValuePair<string, string>> entries)
    {
        StringBuilder keys = new();
        foreach (KeyValuePair<string, string> each in entries) keys.Append(each.Key).Append('\n');
        return keys.ToString();
    }

    /// <summary>Rebuilds the rows when the search, the tick filter, the ticks or the item list have changed.</summary>
    private static void Filter(List<KeyValuePair<string, string>> entries, string ticked)
    {
        string needle = (search ?? string.Empty).Trim().ToLowerInvariant();
        // The ticked keys matter only when filtering by tick, so ticking does not rebuild the rows
        // otherwise.
        string key = needle + "|" + onlyTicked + "|" + (onlyTicked ? ticked : string.Empty) + "|" + KindList.Version;
        if (key == rowsFor) return;

        rowsFor = key;
        rows.Clear();

        string? shown = null;
        foreach (KindItem item in KindList.Items)
        {
            if (needle.Length > 0 && !item.Search.Contains(needle)) continue;
            if (onlyTicked && IndexOf(entries, item.SharedName) < 0) continue;

            // A heading row is added whenever the group changes, so items are expected in group
            // order.
            string family = string.IsNullOrEmpty(item.Member) ? item.Family : item.Family + " / " + item.Member;
            if (family != shown)
            {
                shown = family;
                rows.Add(new Row { Heading = family });
            }

            rows.Add(new Row { Item = item });
        }
    }

    /// <summary>One item's row: its tick, its amounts field while ticked, and its stack size.</summary>
    private static void DrawItemRow(ConfigEntryBase entry, List<KeyValuePair<string, string>> entries, KindItem item)
    {
        int index = IndexOf(entries, item.SharedName);
        bool ticked = index >= 0;
        bool toggled = GUILayout.Toggle(ticked, " " + item.Name, GUILayout.Width(NameWidth), GUILayout.Height(RowHeight));

        if (toggled != ticked)
        {
            // Ticking adds an empty amount; unticking removes the key's line.
            Set(entry, item.SharedName, toggled ? string.Empty : null);
            // Returns so the field is not drawn against the entries read before the change.
            return;
        }

        if (ticked)
        {
            string text = entries[index].Value;

            GUI.SetNextControlName(BoxName + item.SharedName);
            string typed = GUILayout.TextField(text, GUILayout.Width(AmountsWidth), GUILayout.Height(20));
            if (typed != text) Set(entry, item.SharedName, typed);
        }

        GUILayout.Label("stacks to " + item.StackSize.ToString(CultureInfo.InvariantCulture), HintStyle(), GUILayout.Height(RowHeight));
    }

    // ----------------------------------------------------------------- by group ---

    /// <summary>The pack's categories and their members: one amounts field for each, members indented under their category.</summary>
    private static void DrawCategories(ConfigEntryBase entry)
    {
        Title("By category", "The pack's categories and their members, as Add to Cart lists them. A member's amounts win over its category's; empty: not set.");
        if (NotReady()) return;

        List<KeyValuePair<string, string>> entries = Entries(entry);

        categoryScroll = BeginScrollView(categoryScroll, GUILayout.Height(CategoriesHeight));
        foreach (KindCategory category in KindList.Categories)
        {
            BeginHorizontal(GUIStyle.none, GUILayout.Height(RowHeight));
            if (category.IsMember) GUILayout.Space(20);
            GUILayout.Label(category.Label + " (" + category.Count.ToString(CultureInfo.InvariantCulture) + ")",
                category.IsMember ? GUI.skin.label : HeadingStyle(), GUILayout.Width(category.IsMember ? 210 : NameWidth), GUILayout.Height(RowHeight));
            AmountsField(entry, entries, category.Key);
            EndHorizontal();
        }
        EndScrollView();

        LetGo(false);
    }

    /// <summary>One amounts field per stack size that items stack to, with how many kinds stack to it.</summary>
    private static void DrawStackSizes(ConfigEntryBase entry)
    {
        Title("By stack size", "Every item that stacks to one size. Empty: not set.");
        if (NotReady()) return;

        List<KeyValuePair<string, string>> entries = Entries(entry);

        foreach (KeyValuePair<int, int> each in KindList.StackSizes)
        {
            BeginHorizontal(GUIStyle.none, GUILayout.Height(RowHeight));
            string kinds = each.Value == 1 ? "1 kind" : each.Value.ToString(CultureInfo.InvariantCulture) + " kinds";
            GUILayout.Label("Stacks of " + each.Key.ToString(CultureInfo.InvariantCulture) + " (" + kinds + ")",
                GUILayout.Width(NameWidth), GUILayout.Height(RowHeight));
            AmountsField(entry, entries, each.Key.ToString(CultureInfo.InvariantCulture));
            EndHorizontal();
        }

        LetGo(true);
    }

    /// <summary>An amounts field for a key, named after <see cref="BoxName"/>; emptied, it removes the key's line.</summary>
    private static void AmountsField(ConfigEntryBase entry, List<KeyValuePair<string, string>> entries, string key)
    {
        int index = IndexOf(entries, key);
        string text = index >= 0 ? entries[index].Value : string.Empty;
        // The setting's key is part of the name, so fields for the same key in different lists
        // stay apart.
        GUI.SetNextControlName(BoxName + entry.Definition.Key + ":" + key);
        string typed = GUILayout.TextField(text, GUILayout.Width(AmountsWidth), GUILayout.Height(20));
        // Blank or whitespace-only text removes the line rather than storing an empty amount.
        if (typed != text) Set(entry, key, typed.Trim().Length == 0 ? null : typed);
    }

    // ------------------------------------------------------------------- fonts ---

    private static GUIStyle HeadingStyle()
    {
        // Rebuilt when the skin's label style changes, and the font size copied every call, so the
        // heading follows the current skin.
        if (heading == null || headingFrom != GUI.skin.label) { headingFrom = GUI.skin.label; heading = new GUIStyle(headingFrom) { fontStyle = FontStyle.Bold }; }
        heading.fontSize = headingFrom.fontSize;
        return heading;
    }

    private static GUIStyle HintStyle()
    {
        if (hint == null || hintFrom != GUI.skin.label) { hintFrom = GUI.skin.label; hint = new GUIStyle(hintFrom) { wordWrap = true, fontStyle = FontStyle.Italic }; }
        hint.fontSize = hintFrom.fontSize;
        return hint;
    }
}
