namespace DrareVex.ItemStands;

using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Badges that show how a stand takes an item, as UI children of a host transform: either a drawn
/// sign from <see cref="StandArrows"/> or a short text in the font of the inventory slots' quality
/// label.
/// </summary>
internal static class StandBadge
{
    /// <summary>The icon size the look's sizes are given for.</summary>
    internal const float FullIcon = 64f;

    // Per name, per host.
    private static readonly Dictionary<string, Dictionary<Transform, Made>> ByName = new();

    // The host count at which dead entries are swept.
    private static int pruneAt = 256;

    private static TMP_FontAsset font;

    // The inventory slot quality label's material.
    private static Material fontMaterial;

    private sealed class Made
    {
        internal string Name;
        internal GameObject Root;
        internal RectTransform Rect;
        internal Image Picture;

        // Text, used when its look asks for it
        internal TextMeshProUGUI Text;
        /// <summary>
        /// Shown is the fit on display, or None when hidden. Dressed is the fit that was last set
        /// up, which can stay set while the badge is hidden, so showing it again skips Dress.
        /// </summary>
        internal Fit Shown;
        internal Fit Dressed;
        internal StandLook Look;
        internal float Icon;
        internal bool AsText;
    }

    private static Dictionary<Transform, Made> Named(string name)
    {
        // A null name shares the entry for the empty name.
        if (!ByName.TryGetValue(name ?? string.Empty, out Dictionary<Transform, Made> byHost))
        {
            byHost = ByName[name ?? string.Empty] = new Dictionary<Transform, Made>();
        }

        return byHost;
    }

    /// <summary>
    /// Put a badge on <paramref name="host"/> if its look says there is a sign to put, or take the
    /// existing one off if not.
    /// </summary>
    internal static void Show(Transform host, string name, Fit fit, StandLook look, float icon)
    {
        if (host == null)
        {
            return;
        }

        bool want = look != null && fit != Fit.None && look.Shows(fit);
        Dictionary<Transform, Made> byHost = Named(name);
        _ = byHost.TryGetValue(host, out Made made);

        // The badge goes when its host is destroyed.
        if (made != null && made.Root == null)
        {
            _ = byHost.Remove(host);
            made = null;
        }

        if (!want)
        {
            // Deactivated rather than destroyed, so the objects are reused the next time it shows.
            if (made != null && made.Shown != Fit.None)
            {
                made.Root.SetActive(false);
                made.Shown = Fit.None;
            }

            return;
        }

        if (made == null)
        {
            made = Make(host, name);
            byHost[host] = made;
            // The sweep runs only when a host is added, so tables that do not grow are never
            // scanned.
            Prune(byHost);
        }

        // Dressed again only when something it shows has changed.
        if (made.Dressed != fit || ReferenceEquals(made.Look, look) == false || made.Icon != icon || made.AsText != WantsText(look))
        {
            Dress(made, fit, look, icon);
        }

        if (!made.Root.activeSelf)
        {
            made.Root.SetActive(true);
        }

        made.Shown = fit;
    }

    /// <summary>Hide <paramref name="host"/>'s badge for <paramref name="name"/>, whatever its current state.</summary>
    internal static void Hide(Transform host, string name)
    {
        if (host != null && Named(name).TryGetValue(host, out Made made) && made.Root != null && made.Shown != Fit.None)
        {
            made.Root.SetActive(false);
            made.Shown = Fit.None;
        }
    }

    /// <summary>Hide every one of <paramref name="name"/>'s badges.</summary>
    internal static void HideAll(string name)
    {
        foreach (Made made in Named(name).Values)
        {
            if (made.Root != null && made.Shown != Fit.None)
            {
                made.Root.SetActive(false);
                made.Shown = Fit.None;
            }
        }
    }

    /// <summary>How many of <paramref name="name"/>'s badges are shown.</summary>
    internal static int Showing(string name)
    {
        int count = 0;
        foreach (Made made in Named(name).Values)
        {
            if (made.Root != null && made.Shown != Fit.None)
            {
                count++;
            }
        }

        return count;
    }

    /// <summary>
    /// Which fit <paramref name="host"/>'s badge for <paramref name="name"/> shows;
    /// <see cref="Fit.None"/> when it shows none.
    /// </summary>
    internal static Fit ShownOn(Transform host, string name)
    {
        if (host == null || !Named(name).TryGetValue(host, out Made made) || made.Root == null)
        {
            return Fit.None;
        }

        return made.Shown;
    }

    /// <summary>
    /// Throw away the entries whose host or badge was destroyed, once the host count reaches the
    /// sweep threshold, then raise the threshold to twice the largest count.
    /// </summary>
    private static void Prune(Dictionary<Transform, Made> byHost)
    {
        if (byHost.Count < pruneAt)
        {
            return;
        }

        List<Transform> dead = new();
        foreach (KeyValuePair<Transform, Made> pair in byHost)
        {
            // The key can be a destroyed Transform that still compares equal to null. Dictionary
            // lookups use reference identity, so the entry can still be removed.
            if (pair.Key == null || pair.Value.Root == null)
            {
                dead.Add(pair.Key);
            }
        }

        foreach (Transform key in dead)
        {
            _ = byHost.Remove(key);
        }

        int most = 0;
        foreach (Dictionary<Transform, Made> hosts in ByName.Values)
        {
            most = Mathf.Max(most, hosts.Count);
        }

        // Doubling gives the next sweep room to grow: with 300 hosts the threshold becomes 600. It
        // never goes below 256.
        pruneAt = Mathf.Max(256, most * 2);
    }

    /// <summary>Whether the badge shows text rather than a sign; only when the font can be found.</summary>
    private static bool WantsText(StandLook look) => look != null && look.Look != default && FindFont();

    private static Made Make(Transform host, string name)
    {
        GameObject root = new(name, typeof(RectTransform), typeof(Image));
        // Starts inactive so nothing shows before Dress has run.
        root.SetActive(false);
        RectTransform rect = (RectTransform)root.transform;
        // false keeps the local layout instead of keeping world position, which the UI anchoring
        // needs.
        rect.SetParent(host, false);

        // Drawn over the host's other children.
        rect.SetAsLastSibling();

        Image picture = root.GetComponent<Image>();
        // The badge must not catch clicks meant for the slot under it.
        picture.raycastTarget = false;
        picture.preserveAspect = true;

        return new Made { Name = name, Root = root, Rect = rect, Picture = picture, Shown = Fit.None, Dressed = Fit.None };
    }

    /// <summary>
    /// Set the badge up for one fit: a sign from <see cref="StandArrows.Of"/> in its
    /// <see cref="Image"/>, or a text, sized and placed by the look.
    /// </summary>
    private static void Dress(Made made, Fit fit, StandLook look, float icon)
    {
        // The host's icon size against the size the look's sizes are given for.
        float scale = icon > 0f ? icon / FullIcon : 1f;

        bool text = WantsText(look);

        float inset = 3f * scale;

        Vector2 area;
        float shrink;
        if (text)
        {
            made.Picture.enabled = false;

            TextMeshProUGUI words = TextOf(made);
            float size = look.Size * scale;
            words.fontSize = size;
            words.color = look.Colour;
            words.text = look.TextOf(fit);
            words.alignment = AlignmentOf(look.PlaceOf(fit));

            words.gameObject.SetActive(true);

            // The area allows about two characters, and it is not shrunk since text has no drawn
            // margin.
            area = new Vector2(size * 2.4f, size * 1.3f);
            shrink = 0f;
        }
        else
        {
            if (made.Text != null)
            {
                made.Text.gameObject.SetActive(false);
            }

            ArrowKind kind = StandArrows.KindOf(fit, look.BothShape);

            // The look's size is an arrow's length.
            float length = look.Size / StandArrows.Length * scale;
            float rim = look.Outline ? StandArrows.Rim : 0f;

            made.Picture.sprite = StandArrows.Of(fit, look.BothShape, look.Outline);
            made.Picture.color = look.Colour;
            made.Picture.enabled = true;

            // The sprite's empty margin, less the ring, is taken back from the inset.
            area = StandArrows.UnitSize(kind) * length;
            // The margin is built into the sprite, so taking it back moves the shape itself to the
            // inset. An outline keeps the Rim's width, so the ring sits inside the inset too.
            shrink = (StandArrows.Margin - rim) * length;
        }

        Place(made.Rect, look.PlaceOf(fit), look.NudgeOf(fit), area, inset - shrink, scale);

        made.Dressed = fit;
        made.Look = look;
        made.Icon = icon;
        made.AsText = text;
    }

    /// <summary>
    /// Anchor <paramref name="rect"/> at <paramref name="place"/> of its host, inset from the edges
    /// and moved by <paramref name="nudge"/> times <paramref name="scale"/>.
    /// </summary>
    internal static void Place(RectTransform rect, MarkPlace place, Vector2 nudge, Vector2 size, float inset, float scale)
    {
        Vector2 anchor;
        Vector2 at;
        switch (place)
        {
            case MarkPlace.TopLeft:
                anchor = new Vector2(0f, 1f);
                at = new Vector2(inset, -inset);
                break;
            case MarkPlace.TopRight:
                anchor = new Vector2(1f, 1f);
                at = new Vector2(-inset, -inset);
                break;
            case MarkPlace.BottomLeft:
                anchor = new Vector2(0f, 0f);
                at = new Vector2(inset, inset);
                break;
            case MarkPlace.BottomRight:
                anchor = new Vector2(1f, 0f);
                at = new Vector2(-inset, inset);
                break;
            case MarkPlace.RightMiddle:
                anchor = new Vector2(1f, 0.5f);
                at = new Vector2(-inset, 0f);
                break;
            default:
                anchor = new Vector2(0f, 0.5f);
                at = new Vector2(inset, 0f);
                break;
        }

        rect.anchorMin = anchor;
        rect.anchorMax = anchor;
        // The pivot equals the anchor, so the badge grows away from the corner it is pinned to.
        rect.pivot = anchor;
        rect.sizeDelta = size;
        // A positive inset moves inward from each edge, as the signs above show.
        rect.anchoredPosition = at + (nudge * scale);
        // Scale and rotation are reset because a reused badge could have inherited either from an
        // earlier layout.
        rect.localScale = Vector3.one;
        rect.localRotation = Quaternion.identity;
    }

    private static TextAlignmentOptions AlignmentOf(MarkPlace place) => place switch
    {
        MarkPlace.TopLeft => TextAlignmentOptions.TopLeft,
        MarkPlace.TopRight => TextAlignmentOptions.TopRight,
        MarkPlace.BottomLeft => TextAlignmentOptions.BottomLeft,
        MarkPlace.BottomRight => TextAlignmentOptions.BottomRight,
        MarkPlace.RightMiddle => TextAlignmentOptions.Right,
        _ => TextAlignmentOptions.Left,
    };

    private static TextMeshProUGUI TextOf(Made made)
    {
        if (made.Text != null)
        {
            return made.Text;
        }

        GameObject host = new(made.Name + "_Text", typeof(RectTransform));
        host.SetActive(false);
        RectTransform rect = (RectTransform)host.transform;
        rect.SetParent(made.Root.transform, false);
        // Stretches across the badge's rect, so Place sizes the text through its parent.
        rect.anchorMin = Vector2.zero;
        rect.anchorMax = Vector2.one;
        rect.offsetMin = Vector2.zero;
        rect.offsetMax = Vector2.zero;

        TextMeshProUGUI text = host.AddComponent<TextMeshProUGUI>();
        text.font = font;
        if (fontMaterial != null)
        {
            text.fontSharedMaterial = fontMaterial;
        }

        text.raycastTarget = false;
        // Rich text is off, so tags in the look's text are shown literally.
        text.richText = false;

        text.fontStyle = FontStyles.Bold;
        text.textWrappingMode = TextWrappingModes.NoWrap;
        // NoWrap with Overflow lets a label longer than the area spill past it instead of being
        // cut.
        text.overflowMode = TextOverflowModes.Overflow;
        made.Text = text;

        return text;
    }

    private static bool FindFont()
    {
        if (font != null)
        {
            return true;
        }

        // Null until the inventory window exists. Nothing is cached on failure, so the next call
        // tries again.
        GameObject prefab = InventoryGui.instance != null && InventoryGui.instance.m_playerGrid != null
            ? InventoryGui.instance.m_playerGrid.m_elementPrefab
            : null;
        InventoryElement element = prefab != null ? prefab.GetComponent<InventoryElement>() : null;

        // The quality label of the inventory grid's slot prefab.
        TMP_Text text = element != null ? element.m_quality : null;
        if (text == null || text.font == null)
        {
            return false;
        }

        font = text.font;
        // The shared material is kept with the font so the text looks like the slot's quality
        // number.
        fontMaterial = text.fontSharedMaterial;
        return true;
    }
}
