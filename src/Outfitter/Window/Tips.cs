using System;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Outfitter.Window;

using Text = UnityEngine.UI.Text;

/// <summary>The hover help: a small dark box near the button the pointer rests on, holding that button's words. It appears after a short delay. The words are asked for again now and then while the box stays up, and again after a click.</summary>
internal static class Tips
{
    private const float Delay = 0.45f;
    private const float BoxWidth = 320f;

    /// <summary>At most how often the words are asked for again while the tip stays up.</summary>
    private const float Reask = 0.5f;
    private static readonly Vector3[] corners = new Vector3[4];
    private static GameObject box;
    private static Text words;
    private static Tip resting;
    private static float since;
    private static float nextAsk;

    /// <summary>Shows or hides the tip each frame, depending on whether the window shows.</summary>
    internal static void Update(bool windowShows) => Update(windowShows, false);

    /// <summary>Same, but an open popup hides the ordinary tips. Tips marked Always still show over it.</summary>
    internal static void Update(bool windowShows, bool popupShows)
    {
        // Hidden when nothing is hovered, when the owner is switched off, or before the delay has
        // passed. Always tips need only the window or a popup to show. Other tips need the window,
        // no popup, and hover help turned on.
        if (resting == null || !(resting.Always ? windowShows || popupShows : windowShows && !popupShows && Settings.HoverHelp != null && Settings.HoverHelp.Value) || !resting.isActiveAndEnabled || Time.unscaledTime - since < Delay)
        {
            Hide();
            return;
        }

        // While the box is up, the words are asked for again at most every Reask seconds.
        if (box != null && box.activeSelf && Time.unscaledTime < nextAsk)
        {
            return;
        }

        // Set before the call, so a failing or empty Words still waits a full Reask before asking
        // again.
        nextAsk = Time.unscaledTime + Reask;
        var shown = resting.Words?.Invoke();
        if (string.IsNullOrEmpty(shown))
        {
            Hide();
            return;
        }

        Show(shown, (RectTransform)resting.transform);
    }

    /// <summary>The pointer has come onto a button with a tip. The delay starts afresh for a new button.</summary>
    internal static void Rest(Tip tip)
    {
        if (resting != tip)
        {
            resting = tip;
            since = Time.unscaledTime;
            Hide();
        }
    }

    /// <summary>A click on the resting button asks for the words again at the next update.</summary>
    internal static void Clicked(Tip tip)
    {
        if (resting == tip)
        {
            nextAsk = 0f;
        }
    }

    /// <summary>A button's pointer has left: the tip stops here.</summary>
    internal static void Leave(Tip tip)
    {
        if (resting == tip)
        {
            resting = null;
            Hide();
        }
    }

    /// <summary>Forgets the resting button, so that the next enter starts the delay afresh.</summary>
    internal static void Forget()
    {
        resting = null;
        Hide();
    }

    /// <summary>Hides the box if it is up.</summary>
    private static void Hide()
    {
        if (box != null && box.activeSelf)
        {
            box.SetActive(false);
        }
    }

    /// <summary>Puts the words in the box and places the box under the button's left edge. If the canvas's bottom would cut it off, the box goes above the button instead. Its height follows the words, and it is kept inside the canvas sideways.</summary>
    private static void Show(string text, RectTransform over)
    {
        var canvas = Ui.CanvasRoot();
        // Rebuilt when the canvas root changes, since the old box would be drawn on a canvas that
        // is no longer used.
        if (box == null || box.transform.parent != canvas)
        {
            Make(canvas);
        }

        // Assigned only when changed, to avoid rebuilding the text layout on every re-ask.
        if (words.text != text)
        {
            words.text = text;
        }

        var canvasBlock = (RectTransform)canvas;
        var surface = (RectTransform)box.transform;
        // The width is set before preferredHeight is read, because wrapping depends on it.
        surface.sizeDelta = new Vector2(BoxWidth, surface.sizeDelta.y);
        // Example: words 60 high give a box 74 high, leaving the 6 and 8 margins set in Make.
        var height = Mathf.Ceil(words.preferredHeight) + 14f;
        surface.sizeDelta = new Vector2(BoxWidth, height);

        // Under the button's left edge with a gap; above the button when the canvas's bottom would cut the box off.
        over.GetWorldCorners(corners);
        var lowerLeft = (Vector2)canvasBlock.InverseTransformPoint(corners[0]);
        var upperLeft = (Vector2)canvasBlock.InverseTransformPoint(corners[1]);
        var inside = canvasBlock.rect;
        // Keeps the whole 320-wide box at least 4 inside each side of the canvas.
        var x = Mathf.Clamp(lowerLeft.x, inside.xMin + 4f, inside.xMax - BoxWidth - 4f);
        var y = lowerLeft.y - 6f;
        if (y - height < inside.yMin + 4f)
        {
            // Moved above the button: the top goes 6 over the button's top edge plus the box
            // height, so the box clears the button.
            y = upperLeft.y + 6f + height;
        }

        // The canvas corners are local to its centre, so the anchor goes at the centre. The pivot
        // at the top left makes y the box's top edge.
        surface.anchorMin = surface.anchorMax = new Vector2(0.5f, 0.5f);
        surface.pivot = new Vector2(0f, 1f);
        surface.anchoredPosition = new Vector2(x, y);
        if (!box.activeSelf)
        {
            box.SetActive(true);
        }

        // Drawn over everything else on the canvas.
        box.transform.SetAsLastSibling();
    }

    /// <summary>Builds the hidden box into the canvas: a dark backing, with the words filling it inside a small margin.</summary>
    private static void Make(Transform canvas)
    {
        if (box != null)
        {
            UnityEngine.Object.Destroy(box);
        }

        box = new GameObject("Outfitter_Tip", typeof(RectTransform));
        // SetParent with false keeps local values, so the size set next is in canvas units.
        box.transform.SetParent(canvas, false);
        ((RectTransform)box.transform).sizeDelta = new Vector2(BoxWidth, 40f);
        var backing = box.AddComponent<Image>();
        backing.color = new Color(0.08f, 0.07f, 0.06f, 0.94f);
        backing.raycastTarget = false;

        // A thin light outline, set a little down and to the right.
        var outline = box.AddComponent<Outline>();
        outline.effectColor = new Color(1f, 0.75f, 0.35f, 0.6f);
        outline.effectDistance = new Vector2(1f, -1f);

        // The whole box lets clicks through and is never a target.
        var popupBlind = box.AddComponent<CanvasGroup>();
        popupBlind.blocksRaycasts = false;
        popupBlind.interactable = false;
        var gui = GUIManager.Instance;
        var surface = gui.CreateText(string.Empty, box.transform, new Vector2(0f, 1f), new Vector2(0f, 1f), Vector2.zero, gui.AveriaSerif, 14, Ui.Plain, true, Color.black, BoxWidth - 16f, 40f, false);
        var wording = (RectTransform)surface.transform;
        wording.anchorMin = Vector2.zero;
        wording.anchorMax = Vector2.one;
        wording.pivot = new Vector2(0.5f, 0.5f);
        wording.offsetMin = new Vector2(8f, 6f);
        wording.offsetMax = new Vector2(-8f, -6f);
        words = surface.GetComponent<Text>();
        words.alignment = TextAnchor.UpperLeft;
        words.horizontalOverflow = HorizontalWrapMode.Wrap;
        // The text may overflow downward, so preferredHeight reports its full height and the box
        // grows to fit.
        words.verticalOverflow = VerticalWrapMode.Overflow;
        words.raycastTarget = false;
        // Rich text is off, so tags in the words show literally and cannot change how the tip is
        // laid out.
        words.supportRichText = false;
        box.SetActive(false);
    }
}

/// <summary>A button's hover help (Tips). Add it to the button's gameobject and set Words to the line to show. Set Always to true for help shown regardless of the setting. Disabling the button ends the tip.</summary>
internal sealed class Tip : MonoBehaviour, IPointerClickHandler, IPointerEnterHandler, IPointerExitHandler
{
    /// <summary>The words; asked for when the tip comes up. Null or empty stays silent.</summary>
    internal Func<string> Words;

    /// <summary>Shown regardless of the hover-help setting, also while a popup shows.</summary>
    internal bool Always;

    /// <summary>Whether the pointer is on the button.</summary>
    internal bool Over { get; private set; }

    /// <summary><see cref="IPointerEnterHandler"/>.</summary>
    public void OnPointerEnter(PointerEventData data)
    {
        Over = true;
        Module.Guard("showing a button's help", () => Tips.Rest(this));
    }

    /// <summary><see cref="IPointerClickHandler"/>: a click asks for the words again.</summary>
    public void OnPointerClick(PointerEventData data)
    {
        Module.Guard("showing a button's help", () => Tips.Clicked(this));
    }

    /// <summary><see cref="IPointerExitHandler"/>.</summary>
    public void OnPointerExit(PointerEventData data)
    {
        Over = false;
        Module.Guard("hiding a button's help", () => Tips.Leave(this));
    }

    /// <summary>The button is switched off: the tip ends.</summary>
    private void OnDisable()
    {
        Over = false;
        // A button hidden while hovered sends no exit event; this clears the resting tip so it
        // does not stay up.
        Module.Guard("hiding a button's help", () => Tips.Leave(this));
    }
}
