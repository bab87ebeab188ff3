using System;
using System.Collections.Generic;
using System.Reflection;
using DrareVex.Catalogue;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace UseCase;

/// <summary>
/// The panel that opens beside a game tooltip.  Its background, font and colours are borrowed from
/// the game's own tooltip.
/// </summary>
internal static class Panel
{
    internal const string ObjectName = "UseCase_Panel";

    private const float Gap = 4f;
    private const float Padding = 10f;
    private const float ColumnGap = 18f;
    /// <summary>The gap left under the title.</summary>
    private const float TitleGap = 4f;
    /// <summary>How close to the screen's edge the panel may sit.</summary>
    private const float ScreenMargin = 4f;

    /// <summary>Used when no background of the game's can be borrowed.</summary>
    private static readonly Color PlainBackground = new Color(0f, 0f, 0f, 0.85f);
    /// <summary>Used only when the game's own colour can't be had.</summary>
    private static readonly Color HeadingFallback = new Color(1f, .718f, .36f);

    /// <summary>
    /// The words about each resource, kept until the stamp they were built under changes, or until
    /// <see cref="Forget"/> is called.
    /// </summary>
    private static readonly Dictionary<string, PanelText> words = new Dictionary<string, PanelText>(StringComparer.Ordinal);
    private static int wordsStamp;

    private static GameObject shown;
    private static GameObject shownOn;
    private static string shownFor;
    /// <summary>Which part of the game the panel is open over.</summary>
    private static Where shownWhere;
    /// <summary>Which part of the game the pinned panel was opened over.</summary>
    private static Where pinnedWhere;
    private static int shownStamp;

    private static GameObject pinned;
    private static GameObject pinnedFrom;
    private static string pinnedFor;

    /// <summary>Re-read when the settings are changed, and only then.</summary>
    private static int viewVersion = -1;
    private static View view;
    private static Loose neverShow = new Loose();
    /// <summary>When the <see cref="Knowledge"/> was last looked at, so that it is asked at most a few times a second.</summary>
    private static float knowledgeAt = -10f;
    /// <summary>The stamp the knowledge last gave; part of what the panel is redrawn by.</summary>
    private static int knowledgeStamp = 0;

    /// <summary>Whether the shortcut key has the panel switched on, when it is toggled by the key.</summary>
    internal static bool ToggledOn = true;

    /// <summary>Which resource the visible panel is open over, or <c>null</c>.</summary>
    internal static string ShownFor => shown != null ? shownFor : null;

    /// <summary>
    /// The corners of a tooltip, kept between frames so that no array is allocated every frame
    /// for as long as a tooltip is on screen.
    /// </summary>
    private static readonly Vector3[] Corners = new Vector3[4];

    /// <summary>The game's own item tooltip, found once, for the font, outline and background.</summary>
    private static GameObject itemTooltipPrefab;

    /// <summary>
    /// Draws, hides or moves the panel beside <paramref name="owner"/>.  Called in
    /// <c>TooltipLateUpdate</c>, once the tooltip has been measured.
    /// </summary>
    internal static void Follow(UITooltip owner)
    {
        var tooltip = GameHooks.Tooltip();
        if (tooltip == null) return;

        string resource;
        Where where;
        int stamp;
        var text = Wanted(owner, out resource, out where, out stamp);

        // Nothing is to be said: only the panel that belonged to *this* tooltip is taken down, so
        // that a pinned one stays while every other tooltip comes and goes.
        if (text == null) { DropFrom(tooltip); return; }

        // The tooltip can be hidden without being destroyed.
        if (!tooltip.activeInHierarchy) return;

        // The tooltip that a pinned panel came from, over the same resource, shows no second copy
        // beside it; the pinned one already says it.
        if (tooltip == pinnedFrom && resource == pinnedFor && pinned != null)
        {
            DropFrom(tooltip);
            return;
        }

        // The text is only measured again when there is something new to say: pointing at another
        // item, learning something, or a change to the settings.
        if (shown == null || shownOn != tooltip || shownFor != resource || shownStamp != stamp)
        {
            // A new panel replaces the old one on this tooltip, so two are never stacked under the
            // same tooltip.
            DropFrom(tooltip);
            shown = Make(tooltip, text);
            shownOn = tooltip;
            shownFor = resource;
            shownWhere = where;
            shownStamp = stamp;
        }

        // Placed every frame, not only when built, because the tooltip moves with the pointer;
        // Make can return null, and then there is nothing to place.
        if (shown != null) Place(shown.transform as RectTransform, tooltip);
    }

    /// <summary>Takes down both the visible and the pinned panel.</summary>
    internal static void HideAll()
    {
        Destroy(ref shown);
        Destroy(ref pinned);
        shownOn = null;
        shownFor = null;
    }

    /// <summary>Forgets the words, and takes the panels down.</summary>
    internal static void Forget()
    {
        words.Clear();
        HideAll();
    }

    /// <summary>
    /// Keeps the visible panel after its tooltip has gone, or takes the pinned one down when none
    /// is showing.
    /// </summary>
    internal static void Pin()
    {
        // Pinning moves the panel itself rather than copying it, so shown is cleared and the next
        // tooltip builds a fresh one.
        if (shown != null && shownOn != null)
        {
            Destroy(ref pinned);
            pinned = shown;
            pinnedFrom = shownOn;
            pinnedFor = shownFor;
            pinnedWhere = shownWhere;
            var parent = shownOn.transform.parent;
            // Reparented beside the tooltip, keeping its world position, so that it outlives the
            // tooltip it was a child of; last sibling keeps it drawn on top.
            pinned.transform.SetParent(parent, true);
            pinned.transform.SetAsLastSibling();
            pinned.name = "UseCase_Panel_Pinned";
            shown = null;
            shownOn = null;
            shownFor = null;
        }
        else Destroy(ref pinned);
    }

    /// <summary>Takes a pinned panel away when the screen it was opened over has been closed.</summary>
    internal static void Tidy()
    {
        // A pinned panel is kept only while the screen it was opened over is still open; build
        // costs count as open while the piece menu or placing is.
        if (pinned == null) return;

        var player = Player.m_localPlayer;
        bool open;
        switch (pinnedWhere)
        {
            case Where.Trader: open = StoreGui.IsVisible(); break;
            case Where.BuildCost: open = Hud.IsPieceSelectionVisible() || (player != null && player.InPlaceMode()); break;
            default: open = InventoryGui.IsVisible(); break;
        }
        if (!open) Destroy(ref pinned);
    }

    /// <summary>What <c>TooltipLateUpdate</c> wants the panel to say, if anything.</summary>
    private static PanelText Wanted(UITooltip owner, out string resource, out Where where, out int stamp)
    {
        stamp = 0;
        where = Where.Inventory;

        bool physical;
        if (!Module.IsOn || !Settings.ShowPanel.Value ||
            !Sources.TryGet(owner, out resource, out where, out physical) || !On(where)) { resource = null; return null; }

        var forTrader = where == Where.Trader;
        // An inventory tooltip counts only for a physical item or when its topic is the resource
        // itself, so another tooltip that happens to be noted is not answered.
        var forInventory = where == Where.Inventory &&
                           (physical || owner.m_topic == resource);
        var forCosts = (where == Where.CraftingCost || where == Where.BuildCost) &&
                       owner.m_text == GameFacts.Localize(resource);
        if (!forInventory && !forTrader && !forCosts) return null;

        if (!Showing()) return null;

        var index = Index.Current;
        var knowledge = Knowledge.ThisFrame();
        if (index == null || knowledge == null) return null;

        // The view and the never-show-for list are re-read only when the settings change.
        if (viewVersion != Settings.Version)
        {
            viewVersion = Settings.Version;
            view = Settings.ReadView(GameFacts.Localize);
            neverShow = Loose.From(Settings.NeverShowFor.Value);
        }
        // The list is matched by the raw name, the localized name and the canonical prefab's name,
        // so any of the three the player wrote hides the panel.
        if (!neverShow.IsEmpty && neverShow.HasAny(resource, GameFacts.Localize(resource), CanonicalPrefab(resource))) return null;

        // What has been learned is asked at most four times a second.
        if (Time.unscaledTime - knowledgeAt > 0.25f)
        {
            knowledgeAt = Time.unscaledTime;
            // Only refreshed on this throttle, so a stamp change from knowledge can take up to a
            // quarter of a second to redraw the panel.
            knowledgeStamp = knowledge.Stamp((int)Time.unscaledTime);
        }
        // Folding only counts while the key is held and the player is not typing, so typing the
        // key into a chat box never unfolds the lists.
        var folded = view.Long == LongLists.FoldedUntilKeyHeld && !Module.Typing() && Settings.Held(Settings.Key.Value);

        // Every input that changes the words is folded in as a 31-based hash: settings, which
        // index and its version, knowledge, folding and language. A change in any clears every
        // cached text and rebuilds the panel.
        stamp = Settings.Version;
        stamp = stamp * 31 + index.GetHashCode();
        stamp = stamp * 31 + index.Version;
        stamp = stamp * 31 + knowledgeStamp;
        stamp = stamp * 31 + (folded ? 1 : 0);
        stamp = stamp * 31 + (Localization.instance != null ? Localization.instance.GetSelectedLanguage().GetHashCode() : 0);

        // The whole cache goes at once rather than one entry, because every entry was built under
        // the old stamp.
        if (wordsStamp != stamp) { words.Clear(); wordsStamp = stamp; }

        if (!words.TryGetValue(resource, out PanelText text))
        {
            var facts = GameFacts.FactsOf(resource);
            var others = index.For(resource, view.KindOn[(int)UseKind.Selling], view.AnythingRules, facts?.Value ?? 0);
            text = Lines.Build(others, view, knowledge, folded);
            words[resource] = text;
        }

        return text;
    }

    /// <summary>Whether the panel is wanted here at all.</summary>
    private static bool On(Where where)
    {
        switch (where)
        {
            case Where.Inventory: return Settings.InInventory.Value;
            case Where.Trader: return Settings.InTrader.Value;
            case Where.CraftingCost: return Settings.InCraftingCosts.Value;
            default: return Settings.InBuildCosts.Value;
        }
    }

    /// <summary>Whether it is to be shown at this moment, allowing for the shortcut setting.</summary>
    private static bool Showing()
    {
        var key = Settings.Key.Value;
        // With no key bound, the key-based modes always show, so the panel can't be locked away by
        // an unset key.
        var bound = key.MainKey != global::UnityEngine.KeyCode.None;

        switch (Settings.When.Value)
        {
            case ShowWhen.WhileKeyHeld:
                return !bound || (!Module.Typing() && Settings.Held(key));

            case ShowWhen.ToggledByKey:
                return !bound || ToggledOn;

            default:
                return true;
        }
    }

    /// <summary>What the canonical prefab of a resource is called, for the never-show-for list.</summary>
    private static string CanonicalPrefab(string resource)
    {
        var prefab = GameFacts.Canonical(resource);
        return prefab != null ? prefab.name : null;
    }

    // ------------------------------------------------------------------ Building the panel

    /// <summary>
    /// Builds the panel under the tooltip the game has just laid out, or returns <c>null</c> when
    /// the tooltip has no frame or no text to borrow a style from.
    /// </summary>
    private static GameObject Make(GameObject tooltip, PanelText text)
    {
        // The first child is taken as the tooltip's frame; without one there is nothing to measure
        // from, so no panel is made.
        var original = tooltip.transform.childCount > 0 ? tooltip.transform.GetChild(0) as RectTransform : null;
        if (original == null) return null;

        // The game's own item tooltip is the reference for any tooltip that lacks a background or
        // a text of its own.
        var reference = ItemTooltipPrefab();
        var background = original.GetComponent<Image>();
        if (background == null || background.sprite == null)
            if (reference != null && reference.transform.childCount > 0)
                background = reference.transform.GetChild(0).GetComponent<Image>();

        var textStyle = FindText(tooltip.transform, "Text") ?? (reference != null ? FindText(reference.transform, "Text") : null);
        var title = FindText(tooltip.transform, "Topic") ?? (reference != null ? FindText(reference.transform, "Topic") : null);
        // The text style is required because its font is copied; the title may be missing and then
        // falls back to the text's size and HeadingFallback.
        if (textStyle == null || textStyle.font == null) return null;

        // The tooltip is laid out now, so that its corners are the ones it will be drawn with.
        LayoutRebuilder.ForceRebuildLayoutImmediate(original);
        LayoutRebuilder.ForceRebuildLayoutImmediate((RectTransform)tooltip.transform);

        // The game keeps a tooltip on the screen, but this panel is measured from the tooltip's
        // own corners afterwards, so the two are agreed first.
        Utils.ClampUIToScreen(original);

        // The size is the player's, or the tooltip's own when it is set to 0.
        var textSize = Settings.TextSize.Value > 0 ? Settings.TextSize.Value : SizeOf(textStyle, 16f);
        // Without a title, the heading size falls back to the text size already worked out.
        var headingSize = Settings.TextSize.Value > 0 ? Settings.TextSize.Value : SizeOf(title, textSize);
        var headingColour = title != null ? title.color : HeadingFallback;

        var go = new GameObject(ObjectName, typeof(RectTransform));
        // Kept inactive while components are added, then switched on before measuring, since
        // inactive texts don't measure.
        go.SetActive(false);
        go.transform.SetParent(tooltip.transform, false);
        var rect = (RectTransform)go.transform;
        rect.anchorMin = rect.anchorMax = new Vector2(0.5f, 0.5f);
        rect.pivot = new Vector2(0f, 1f);

        var layout = go.AddComponent<LayoutElement>();
        // Ignored by layout so the tooltip's own layout group never resizes or moves it.
        layout.ignoreLayout = true;

        var group = go.AddComponent<CanvasGroup>();
        // The panel takes no clicks or hover, so it never steals the pointer from the tooltip
        // under it.
        group.blocksRaycasts = false;
        group.interactable = false;

        var image = go.AddComponent<Image>();
        image.raycastTarget = false;
        if (background != null && background.sprite != null)
        {
            image.sprite = background.sprite;
            image.type = background.type;
            image.pixelsPerUnitMultiplier = background.pixelsPerUnitMultiplier;
            image.material = background.material;
            image.color = Faded(background.color);
        }
        else image.color = Faded(PlainBackground);

        TMP_Text heading = null;
        if (text.Title.Length > 0)
        {
            heading = NewText(go.transform, "Title", title, headingSize);
            // The title is shown as written, never read as markup.
            heading.text = "<noparse>" + text.Title + "</noparse>";
        }

        var columns = new List<TMP_Text>();

        TMP_Text probe = null;
        float lineHeight;
        float titleHeight;
        float scale;
        int limit;
        int across;
        float room;
        List<List<Row>> laid;

        // The title and the columns are laid out at the size that was asked for before a single
        // word is tested against the screen, so that what is tested is what is shown.
        go.SetActive(true);
        if (heading != null)
        {
            heading.alignment = TextAlignmentOptions.TopLeft;
            heading.gameObject.SetActive(true);
        }

        // Clamped above zero because every height below is divided by it.
        scale = Mathf.Max(0.01f, original.lossyScale.y);

        probe = NewText(go.transform, "Column0", textStyle, textSize);
        probe.gameObject.SetActive(true);
        // One line's height is the difference between two lines and one, so padding above the
        // first line is left out. With "Ag" at 20 and "Ag\nAg" at 44, a line is 24.
        lineHeight = Mathf.Max(1f, probe.GetPreferredValues("Ag\nAg").y - probe.GetPreferredValues("Ag").y);
        titleHeight = heading != null ? heading.GetPreferredValues(heading.text).y + TitleGap : 0f;

        // Below the tooltip, only the room under it counts.
        float screenTop = Screen.height - ScreenMargin * 2f;
        if (Settings.Side.Value == PanelSide.Below)
        {
            original.GetWorldCorners(Corners);
            // Corners[0] is the bottom left, so the room is from the tooltip's bottom down to the
            // screen margin; never below zero.
            screenTop = Mathf.Max(0f, Corners[0].y - Gap * scale - ScreenMargin);
        }

        // The tallest a column may be is what fits on the screen; never less than two lines,
        // because one line to a column is no better than the list it replaces.
        float height = screenTop / scale - Padding * 2f - titleHeight;
        int tallest = Mathf.Max(2, Mathf.FloorToInt(height / lineHeight));
        // A limit above zero is kept only up to what fits; zero means no limit but the screen.
        int lineLimit = Settings.MostLinesPerColumn.Value > 0 ? Mathf.Min(tallest, Settings.MostLinesPerColumn.Value) : tallest;

        room = RoomAcross(original, scale);

        // The height decides the first split; while the columns do not all fit across, the rows
        // are spread over as many columns as do.
        laid = Columns.Split(text.Rows, lineLimit);
        Show(laid, columns, probe, go.transform, textStyle, textSize, headingColour);
        int together = Fits(columns, room);

        // Each pass tries the count that fit last time; one column is the floor, after which the
        // loop stops even if it is still too wide.
        while (together < laid.Count && together >= 1)
        {
            laid = Columns.Take(text.Rows, together, lineLimit);
            Show(laid, columns, probe, go.transform, textStyle, textSize, headingColour);
            if (together == 1) break;
            together = Fits(columns, room);
        }

        float x = Padding, y = -Padding, titleWidth = 0f, totalWidth = 0f;
        if (heading != null)
        {
            var size = heading.GetPreferredValues(heading.text);
            Put(heading.rectTransform, new Vector2(Padding, y), size);
            y -= titleHeight;
            titleWidth = size.x;
        }

        var tallestColumn = 0f;
        foreach (var column in columns)
        {
            var size = column.GetPreferredValues(column.text);
            Put(column.rectTransform, new Vector2(x, y), size);
            x += size.x + ColumnGap;
            // The gap is only counted between columns, unlike x, which already holds a trailing
            // gap after the last.
            totalWidth += size.x + (totalWidth > 0 ? ColumnGap : 0);
            tallestColumn = Mathf.Max(tallestColumn, size.y);
        }

        titleWidth = Mathf.Max(titleWidth, totalWidth);
        // The width covers the wider of title and columns; y is negative, so -y is the height used
        // above the columns.
        rect.sizeDelta = new Vector2(titleWidth + Padding * 2, -y + tallestColumn + Padding);

        return go;
    }

    /// <summary>
    /// Writes the columns into the panel's texts, creating or destroying texts so that there is
    /// exactly one per column.  The first column's text is the probe the line height was measured
    /// with.
    /// </summary>
    private static void Show(List<List<Row>> columns, List<TMP_Text> texts, TMP_Text probe,
                             Transform root, TMP_Text style, float size, Color headingColour)
    {
        for (int i = 0; i < columns.Count; i++)
        {
            if (i >= texts.Count)
            {
                // Column 0 reuses the probe, so the line height was measured with the same text
                // that shows the first column.
                var extra = i == 0 ? probe : NewText(root, "Column" + i, style, size);
                extra.gameObject.SetActive(true);
                texts.Add(extra);
            }

            texts[i].text = Join(columns[i], headingColour);
        }

        // Walked from the end so removing does not shift the indexes still to be visited.
        for (int i = texts.Count - 1; i >= columns.Count; i--)
        {
            UnityEngine.Object.Destroy(texts[i].gameObject);
            texts.RemoveAt(i);
        }
    }

    /// <summary>How many of the columns fit into a room, in points, across the screen.</summary>
    private static int Fits(List<TMP_Text> texts, float room)
    {
        float wide = 0f;
        for (int i = 0; i < texts.Count; i++)
        {
            float width = texts[i].GetPreferredValues(texts[i].text).x + (i > 0 ? ColumnGap : 0f);
            // The first column is always counted as fitting, so the result is never zero while
            // there are texts.
            if (i > 0 && wide + width > room) return i;
            wide += width;
        }

        return texts.Count;
    }

    /// <summary>
    /// How many points the panel may be wide: what is left of the screen on the side it goes on,
    /// with a <see cref="Gap"/> between it and the tooltip.  "Either side" takes the wider of the
    /// two, and "right" takes whatever the right side has, even when that is none of it.
    /// </summary>
    private static float RoomAcross(RectTransform frame, float scale)
    {
        frame.GetWorldCorners(Corners);
        float left = Corners[0].x - Gap * scale - ScreenMargin;
        float right = Screen.width - ScreenMargin - Corners[2].x - Gap * scale;

        float room;
        switch (Settings.Side.Value)
        {
            case PanelSide.AlwaysRight: room = right; break;
            case PanelSide.AlwaysLeft: room = left; break;
            case PanelSide.Below: room = Screen.width - ScreenMargin * 2f; break;
            default: room = Mathf.Max(left, right); break;
        }

        // Room is turned from screen pixels into the panel's own units before padding is taken
        // off; it can be negative when the side has no space.
        return Mathf.Max(0f, room) / scale - Padding * 2f;
    }

    /// <summary>
    /// A column's lines, each a row of its own; headings are written bold, in the heading colour.
    /// </summary>
    private static string Join(List<Row> rows, Color headingColour)
    {
        var heading = ColorUtility.ToHtmlStringRGB(headingColour);
        var sb = new System.Text.StringBuilder();
        foreach (var row in rows)
        {
            if (sb.Length > 0) sb.Append('\n');
            // Row text goes in noparse so item names holding angle brackets are shown, not read as
            // tags.
            if (row.Heading) sb.Append("<b><color=#").Append(heading).Append("><noparse>").Append(row.Text).Append("</noparse></color></b>");
            else sb.Append("<noparse>").Append(row.Text).Append("</noparse>");
        }

        return sb.ToString();
    }

    /// <summary>
    /// Creates a text element with the game's own font, size and colour, laid out by its
    /// preferred size rather than stretched across the panel.
    /// </summary>
    private static TMP_Text NewText(Transform parent, string name, TMP_Text style, float size)
    {
        var go = new GameObject(name, typeof(RectTransform));
        go.SetActive(false);
        go.transform.SetParent(parent, false);

        var text = go.AddComponent<TextMeshProUGUI>();
        if (style != null)
        {
            text.font = style.font;
            text.fontSharedMaterial = style.fontSharedMaterial;
            text.color = style.color;
            text.fontStyle = style.fontStyle;
            text.lineSpacing = style.lineSpacing;
        }

        text.fontSize = size;
        text.isOrthographic = true;
        text.raycastTarget = false;
        text.richText = true;
        text.textWrappingMode = TextWrappingModes.NoWrap;
        text.overflowMode = TextOverflowModes.Overflow;
        text.alignment = TextAlignmentOptions.TopLeft;
        text.margin = Vector4.zero;

        var rect = (RectTransform)go.transform;
        rect.anchorMin = rect.anchorMax = new Vector2(0f, 1f);
        rect.pivot = new Vector2(0f, 1f);

        return text;
    }

    /// <summary>
    /// Places a text out to its own size, rounded up so that the last letter of a line is not
    /// clipped by a fraction of a pixel.
    /// </summary>
    private static void Put(RectTransform rect, Vector2 topLeft, Vector2 size)
    {
        rect.anchoredPosition = topLeft;
        rect.sizeDelta = new Vector2(Mathf.Ceil(size.x) + 1f, Mathf.Ceil(size.y) + 1f);
    }

    /// <summary>
    /// The point size of a text; with automatic sizing, the bigger of its largest size and its
    /// set size.
    /// </summary>
    private static float SizeOf(TMP_Text text, float otherwise)
    {
        if (text == null) return otherwise;
        // With auto-sizing, fontSize may be the last fitted size, so the larger of that and
        // fontSizeMax is taken.
        return text.enableAutoSizing ? Mathf.Max(text.fontSizeMax, text.fontSize) : text.fontSize;
    }

    /// <summary>
    /// A prefab of the game's own item tooltip, found once by looking at the tooltip of the
    /// inventory's slot element.
    /// </summary>
    private static GameObject ItemTooltipPrefab()
    {
        // Only cached once found; while the inventory isn't built yet it is looked for again on
        // each call.
        if (itemTooltipPrefab == null)
        {
            var inventory = InventoryGui.instance;
            var element = inventory != null && inventory.m_playerGrid != null ? inventory.m_playerGrid.m_elementPrefab : null;
            var slot = element != null ? element.GetComponent<InventoryElement>() : null;
            itemTooltipPrefab = slot != null && slot.m_tooltip != null ? slot.m_tooltip.m_tooltipPrefab : null;
        }

        return itemTooltipPrefab;
    }

    /// <summary>A named text among a tooltip's children.</summary>
    private static TMP_Text FindText(Transform root, string name)
    {
        var child = Utils.FindChild(root, name);
        return child != null ? child.GetComponent<TMP_Text>() : null;
    }

    /// <summary>The background's colour, faded by the player's opacity setting.</summary>
    private static Color Faded(Color color)
    {
        color.a *= Mathf.Clamp01(Settings.Opacity.Value);
        return color;
    }

    /// <summary>
    /// Places the panel on the screen by its own size: on the chosen side of the tooltip, aligned
    /// with its top, and where the whole of it fits.  Both positions are absolute ones, so that no
    /// layout group above the tooltip moves it on the next frame.
    /// </summary>
    private static void Place(RectTransform panel, GameObject tooltip)
    {
        if (panel == null || tooltip.transform.childCount == 0) return;
        var original = tooltip.transform.GetChild(0) as RectTransform;
        if (original == null) return;

        var corners = Corners;
        original.GetWorldCorners(corners);
        float left = corners[0].x, bottom = corners[0].y, right = corners[2].x, top = corners[2].y;

        float scale = panel.transform.lossyScale.x;
        float width = panel.rect.width * scale;
        float height = panel.rect.height * scale;
        var gap = Gap * scale;

        float x, y = top;
        switch (Settings.Side.Value)
        {
            case PanelSide.AlwaysRight:
                x = right + gap;
                break;

            case PanelSide.AlwaysLeft:
                x = left - gap - width;
                break;

            case PanelSide.Below:
                // Under the tooltip, aligned with its left edge.
                x = left;
                y = bottom - gap;
                break;

            default:
                bool fitsRight = right + gap + width <= Screen.width - ScreenMargin;
                bool fitsLeft = left - gap - width >= ScreenMargin;
                // Right is preferred; when neither side fits, the side with more screen goes, with
                // ties going right.
                x = fitsRight || (!fitsLeft && Screen.width - right >= left) ? right + gap : left - gap - width;
                break;
        }

        x = Mathf.Clamp(x, ScreenMargin, Mathf.Max(ScreenMargin, Screen.width - ScreenMargin - width));
        // The top may sit no lower than the panel's height above the margin, so the whole panel
        // stays on screen; Min keeps the range valid when the panel is taller than the screen.
        y = Mathf.Clamp(y, Mathf.Min(Screen.height - ScreenMargin, ScreenMargin + height), Screen.height - ScreenMargin);

        // The tooltip's z is kept so the panel is drawn in the same plane.
        panel.transform.position = new Vector3(x, y, original.position.z);
    }

    /// <summary>Takes the visible panel down when it belongs to this tooltip, or to none.</summary>
    private static void DropFrom(GameObject tooltip)
    {
        // A panel whose tooltip is already gone belongs to none and is taken down by whichever
        // tooltip asks.
        if (shown != null && (shownOn == tooltip || shownOn == null))
        {
            Destroy(ref shown);
            shownOn = null;
            shownFor = null;
        }
    }

    /// <summary>Destroys a panel and clears the reference to it.</summary>
    private static void Destroy(ref GameObject panel)
    {
        if (panel != null) UnityEngine.Object.Destroy(panel);
        panel = null;
    }
}
