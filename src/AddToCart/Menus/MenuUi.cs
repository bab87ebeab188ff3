using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using DrareVex.Catalogue;
using DrareVex.Kit;

namespace AddToCart.Menus
{
    /// <summary>
    /// A rectangle in the game's content space, from its top-left corner.
    /// </summary>
    internal readonly struct Spot
    {
        internal readonly float X, Y, Width, Height;

        internal Spot(float x, float y, float width, float height)
        {
            X = x; Y = y; Width = width; Height = height;
        }

        internal float Right => X + Width;
        internal float Bottom => Y + Height;
    }

    /// <summary>The helpers the menus' views stand on.</summary>
    internal static class MenuUi
    {
        /// <summary>One element's extent in the game's points from the top-left corner of <paramref name="space"/>, corners taken
        /// as drawn.</summary>
        internal static Spot In(RectTransform element, RectTransform space)
        {
            // Corners is one shared buffer, filled and read within this call.
            element.GetWorldCorners(Corners);
            // The extremes start reversed, so the first corner sets both.
            var lo = new Vector2(float.MaxValue, float.MaxValue);
            var hi = new Vector2(float.MinValue, float.MinValue);
            foreach (var corner in Corners)
            {
                // All four corners are taken into the space's frame. Their min and max give the
                // drawn extent even when the element is rotated or scaled relative to it.
                var local = space.InverseTransformPoint(corner);
                lo = Vector2.Min(lo, local);
                hi = Vector2.Max(hi, local);
            }
            var rect = space.rect;
            // Local y grows upward, so the distance from the top is yMax minus the highest corner.
            // With yMax 200 and a top at 150, Y is 50.
            return new Spot(lo.x - rect.xMin, rect.yMax - hi.y, hi.x - lo.x, hi.y - lo.y);
        }

        /// <summary>Takes a control off the keyboard's paths, where it has a <see cref="Selectable"/>.</summary>
        internal static void OffThePaths(Selectable selectable)
        {
            // With no navigation, arrow keys and gamepads never move focus onto the control.
            if (selectable != null) selectable.navigation = new Navigation { mode = Navigation.Mode.None };
        }

        /// <summary>A dropdown's options and pick, its caption led by <paramref name="before"/> where one is given.</summary>
        internal static void Choices(Dropdown dropdown, List<string> shown, List<string> labels, int value, string before = null)
        {
            Ui.SetChoices(dropdown, shown, labels, value);
            // The caption is rewritten after SetChoices. The value is clamped so an out-of-range
            // pick shows the nearest label. With no labels, the caption is left as set.
            if (!string.IsNullOrEmpty(before) && dropdown.captionText != null && labels.Count > 0)
                dropdown.captionText.text = before + ": "
                    + labels[Mathf.Clamp(value, 0, labels.Count - 1)];
        }

        /// <summary>Shows a control's object or parks it.</summary>
        internal static void Show(Component control, bool shown)
        {
            if (control != null) Show(control.gameObject, shown);
        }

        /// <summary>Shows an object or parks it; returns true where that changed it.</summary>
        internal static bool Show(GameObject thing, bool shown)
        {
            // SetActive is called only on a real change. A null object reports no change.
            if (thing != null && thing.activeSelf != shown)
            {
                thing.SetActive(shown);
                return true;
            }
            return false;
        }

        /// <summary>A dropdown's caption fitted in its button: margins kept so the words start clear of the edge and the
        /// chevron, and a smallest size of nine points.</summary>
        internal static void Fit(UnityEngine.UI.Dropdown dropdown)
        {
            if (dropdown == null || dropdown.captionText == null) return;
            // The wider right margin, 24 points, keeps the words off the chevron.
            Stretch(dropdown.captionText.rectTransform, 8f, 1f, 24f, 1f);
            dropdown.captionText.resizeTextMinSize = 9;
        }

        /// <summary>An input field's text and placeholder stretched over the box with fixed margins, so the typing starts
        /// clear of the box's left edge.</summary>
        internal static void Fit(InputField field)
        {
            if (field == null) return;
            if (field.textComponent != null) Stretch(field.textComponent.rectTransform, 8f, 2f, 8f, 2f);
            if (field.placeholder != null) Stretch(field.placeholder.rectTransform, 8f, 2f, 8f, 2f);
        }

        private static void Stretch(RectTransform rect, float left, float bottom, float right, float top)
        {
            // Full-stretch anchors make the offsets plain margins from the box's edges.
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.one;
            rect.pivot = new Vector2(0.5f, 0.5f);
            rect.offsetMin = new Vector2(left, bottom);
            rect.offsetMax = new Vector2(-right, -top);
        }

        private static readonly Vector3[] Corners = new Vector3[4];
    }

    /// <summary>
    /// A click on a bar's text: left, right and middle can mean different things, and a toggle label is one control as far as
    /// the game's handlers are concerned.
    /// </summary>
    internal sealed class MenuClick : MonoBehaviour, IPointerClickHandler
    {
        internal MenuKind Menu;
        internal Action Left;
        internal Action Right;
        internal Action Middle;

        public void OnPointerClick(PointerEventData data)
        {
            // Any button that is neither middle nor right counts as left.
            var step = data.button == PointerEventData.InputButton.Middle ? Middle
                : data.button == PointerEventData.InputButton.Right ? Right
                : Left;
            // A button with no action does nothing and never reaches the guard.
            if (step == null) return;
            // The action runs inside the menu's guard, with the words naming what was being
            // handled.
            if (Menu == MenuKind.Crafting) MenuGuard.Crafting("handling a click in the crafting window's bar", step);
            else MenuGuard.Build("handling a click in the build menu's bar", step);
        }
    }
}
