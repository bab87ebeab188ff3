using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace ComfortBuild;

/// <summary>
/// The comfort badges: on the Rested: Comfort tab (or on every tab, when the player asks) the build buttons with
/// comfort in them get their comfort number at the corner the player picks, in the player's colour; the ones adding
/// nothing this spot get a mark in the other bottom corner and, by the chosen look, a greyed or dimmed icon. One badge
/// per button, made the first time it shows and hidden when it doesn't.
/// </summary>
internal static class Badges
{
    /// <summary>One button's badge.</summary>
    private sealed class Badge
    {
        internal GameObject Root = null!;
        internal TextMeshProUGUI Number = null!;
        internal Image Veil = null!;
        internal Image? Mark;
        internal TextMeshProUGUI? PlainMark;
        internal Sprite? GreyShown;
    }

    /// <summary>The badge of each button, by the button (a button is recreated when the list is rebuilt).</summary>
    private static readonly Dictionary<BuildUiPieceButton, Badge> ByButton = new Dictionary<BuildUiPieceButton, Badge>();

    private const string BadgeName = "ComfortBuild_Badge";

    /// <summary>Shows or hides one button's badge to match the tab, with the number and the colour settings (they're read live).</summary>
    internal static void Dress(BuildUiPieceButton button)
    {
        if (button == null)
        {
            return;
        }
        Piece? piece = button.Piece;
        // The badge shows only on comfort pieces, and only on the comfort tab unless EveryTab is
        // set; anything else hides an existing badge.
        bool show = Module.IsOn && piece != null && ComfortTab.IsComfort(piece) && (Menu.OnOurTab || Settings.EveryTab.Value);
        ByButton.TryGetValue(button, out Badge? badge);
        if (!show)
        {
            if (badge != null)
            {
                Hide(button, badge);
            }
            return;
        }
        // A Root that Unity destroyed compares equal to null, so a badge whose objects went with a
        // rebuilt button is made again.
        if (badge == null || badge.Root == null)
        {
            Looks.Find(Menu.Ui);
            badge = Make(button);
            ByButton[button] = badge;
        }
        badge.Root.SetActive(true);
        Color colour = Settings.NumberColor.Value;
        Corner corner = Settings.NumberCorner.Value;
        // The number's box is 30 by 20, set 3 in from the side and 1 from the top or bottom of the
        // chosen corner.
        Place(badge.Number.rectTransform, corner, 30f, 20f, 3f, 1f);
        badge.Number.alignment = corner switch
        {
            Corner.TopRight => TextAlignmentOptions.TopRight,
            Corner.BottomLeft => TextAlignmentOptions.BottomLeft,
            Corner.TopLeft => TextAlignmentOptions.TopLeft,
            _ => TextAlignmentOptions.BottomRight
        };
        badge.Number.text = piece.m_comfort.ToString();
        badge.Number.color = colour;
        // Nothing here to gain: the mark (in the other bottom corner) and the grey-out below.
        bool nothing = Settings.GreyOut.Value && Nearby.Gain(piece) == 0;
        NothingLook look = Settings.Look.Value;
        // The mark always takes a bottom corner the number isn't using: bottom-left when the
        // number sits bottom-right, otherwise bottom-right.
        Corner mark = corner == Corner.BottomRight ? Corner.BottomLeft : Corner.BottomRight;
        // Make always fills exactly one of Mark and PlainMark, so when Mark is null PlainMark is
        // there.
        GameObject markObject = badge.Mark != null ? badge.Mark.gameObject : badge.PlainMark!.gameObject;
        Place((RectTransform)markObject.transform, mark, 16f, 16f, 3f, 3f);
        markObject.SetActive(nothing);
        if (badge.Mark != null)
        {
            badge.Mark.color = colour;
        }
        else
        {
            badge.PlainMark!.color = colour;
        }
        // The icon and its veil, where the look's "greyed" or "dimmed" part is on. If the tool's grey icon can't
        // be found, the dimming is what's left of "greyed".
        Image? icon = Game.Icon(button);
        bool greyed = nothing && look == NothingLook.GreyWithTick;
        // The grey sprite is only looked up when the icon exists and the grey look applies, which
        // keeps the lookup off the common path.
        Sprite? grey = greyed && icon != null ? DrareVex.Pictures.Greys.Of(piece.m_icon) : null;
        // When greyed is asked but no grey sprite exists, the dark veil stands in, so the piece
        // still looks different.
        bool fade = nothing && (look == NothingLook.DimmedWithTick || (greyed && grey == null));
        badge.Veil.gameObject.SetActive(fade);
        if (icon != null)
        {
            Sprite want = grey != null ? grey : piece.m_icon;
            // The sprite is only assigned when it differs, which saves a redraw on every dress.
            if (icon.sprite != want)
            {
                icon.sprite = want;
            }
            // GreyShown remembers the grey sprite that was set, so Hide puts back the real icon
            // only if the grey one is still showing.
            badge.GreyShown = grey;
        }
    }

    /// <summary>Dresses every button of the tool and clears the ones that left it.</summary>
    internal static void DressAll(BuildUi ui)
    {
        List<BuildUiPieceButton>? buttons = ui != null ? Game.PieceButtons(ui) : null;
        if (buttons == null)
        {
            return;
        }
        foreach (BuildUiPieceButton button in buttons)
        {
            if (button != null)
            {
                Dress(button);
            }
        }
        // Badges for buttons no longer in the list get hidden, which also gives them back their
        // normal icons.
        HashSet<BuildUiPieceButton> shown = new HashSet<BuildUiPieceButton>(buttons);
        foreach (KeyValuePair<BuildUiPieceButton, Badge> entry in ByButton)
        {
            if (entry.Key != null && !shown.Contains(entry.Key))
            {
                Hide(entry.Key, entry.Value);
            }
        }
    }

    /// <summary>Hides every badge (the tab is gone).</summary>
    internal static void UndressAll()
    {
        List<BuildUiPieceButton> dead = new List<BuildUiPieceButton>();
        foreach (KeyValuePair<BuildUiPieceButton, Badge> entry in ByButton)
        {
            // A destroyed button key compares equal to null; it is gathered here and removed
            // afterwards, because the dictionary can't change while it is being walked.
            if (entry.Key == null)
            {
                dead.Add(entry.Key);
            }
            else
            {
                Hide(entry.Key, entry.Value);
            }
        }
        foreach (BuildUiPieceButton key in dead)
        {
            ByButton.Remove(key);
        }
    }

    /// <summary>Forgets the badges (after a rebuild the old ones were destroyed with their cloned buttons).</summary>
    internal static void Forget()
    {
        ByButton.Clear();
    }

    private static void Hide(BuildUiPieceButton button, Badge badge)
    {
        if (badge.Root != null)
        {
            badge.Root.SetActive(false);
        }
        if (badge.Veil != null)
        {
            badge.Veil.gameObject.SetActive(false);
        }
        Image? icon = Game.Icon(button);
        // The icon is restored only while it still shows this badge's grey sprite, so a sprite set
        // by anything else is left alone.
        if (icon != null && badge.GreyShown != null && icon.sprite == badge.GreyShown && button.Piece != null)
        {
            icon.sprite = button.Piece.m_icon;
        }
        badge.GreyShown = null;
    }

    private static Badge Make(BuildUiPieceButton button)
    {
        // The badge, above everything a button has, so it's drawn last.
        Transform? old = button.transform.Find(BadgeName);
        if (old != null)
        {
            UnityEngine.Object.Destroy(old.gameObject);
        }
        GameObject root = new GameObject(BadgeName, typeof(RectTransform));
        root.transform.SetParent(button.transform, false);
        // As the last child it draws over the icon and the frame.
        root.transform.SetAsLastSibling();
        RectTransform stretch = (RectTransform)root.transform;
        stretch.anchorMin = Vector2.zero;
        stretch.anchorMax = Vector2.one;
        stretch.offsetMin = Vector2.zero;
        stretch.offsetMax = Vector2.zero;
        Badge badge = new Badge { Root = root };
        // The veil for a piece nothing here would add, just above its icon: it dims the icon where the look's dimmed
        // part is on.
        Transform? oldVeil = button.transform.Find(BadgeName + "_Veil");
        if (oldVeil != null)
        {
            UnityEngine.Object.Destroy(oldVeil.gameObject);
        }
        GameObject veil = new GameObject(BadgeName + "_Veil", typeof(RectTransform));
        veil.transform.SetParent(button.transform, false);
        Image? icon = Game.Icon(button);
        if (icon != null && icon.transform.parent == button.transform)
        {
            // Placed just after the icon, the veil darkens the icon but stays under the badge and
            // the button's other overlays.
            veil.transform.SetSiblingIndex(icon.transform.GetSiblingIndex() + 1);
        }
        RectTransform vr = (RectTransform)veil.transform;
        vr.anchorMin = Vector2.zero;
        vr.anchorMax = Vector2.one;
        vr.offsetMin = new Vector2(2f, 2f);
        vr.offsetMax = new Vector2(-2f, -2f);
        badge.Veil = veil.AddComponent<Image>();
        badge.Veil.color = new Color(0f, 0f, 0f, 0.55f);
        // Neither the veil nor the mark catches raycasts, so clicks still reach the button
        // underneath.
        badge.Veil.raycastTarget = false;
        veil.SetActive(false);
        // The number (its colour is set before each dress, so it can't go stale).
        badge.Number = Looks.Text(root.transform, "Number", true, 16f, true);
        // The nothing-here mark: the tick sprite when one was found, else a text "=" in the corner.
        if (Looks.Tick != null)
        {
            GameObject mark = new GameObject("Mark", typeof(RectTransform));
            mark.transform.SetParent(root.transform, false);
            badge.Mark = mark.AddComponent<Image>();
            badge.Mark.sprite = Looks.Tick;
            badge.Mark.preserveAspect = true;
            badge.Mark.raycastTarget = false;
        }
        else
        {
            badge.PlainMark = Looks.Text(root.transform, "Mark", true, 16f, true);
            badge.PlainMark.text = "=";
            badge.PlainMark.alignment = TextAlignmentOptions.Center;
        }
        return badge;
    }

    private static void Place(RectTransform rect, Corner corner, float width, float height, float x, float y)
    {
        bool left = corner == Corner.BottomLeft || corner == Corner.TopLeft;
        bool top = corner == Corner.TopLeft || corner == Corner.TopRight;
        Vector2 end = new Vector2(left ? 0f : 1f, top ? 1f : 0f);
        rect.anchorMin = end;
        rect.anchorMax = end;
        rect.pivot = end;
        rect.sizeDelta = new Vector2(width, height);
        // Offsets point inward from the corner. For example, TopLeft with x 3 and y 1 gives (3,
        // -1), and BottomRight gives (-3, 1).
        rect.anchoredPosition = new Vector2(left ? x : -x, top ? -y : y);
    }
}
