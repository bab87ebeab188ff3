using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace MenUI
{
    /// <summary>
    /// Puts the main menu back on screen when one of its buttons reaches past the window, by shrinking
    /// the list about a point within it and moving the list - and, optionally, the in-game menu the same way.
    /// Lets the arrow keys reach the buttons the game doesn't know about.
    /// </summary>
    internal static class MenuFit
    {
        /// <summary>
        /// The main menu keeps its top button in place; the in-game menu stays about its middle.
        /// </summary>
        private static readonly Fitter MainMenu = new Fitter("main menu", 1f, true);
        private static readonly Fitter InGame = new Fitter("in-game menu", 0.5f, false);

        /// <summary>
        /// What switching the mod off walks back: the two menus and the game's arrow keys.
        /// </summary>
        internal static IEnumerable<Action> UndoSteps
        {
            get
            {
                // Not quiet, so switching off is logged for any menu that was fitted.
                yield return () => MainMenu.Release(false);
                yield return () => InGame.Release(false);
                yield return GiveBackArrowKeys;
            }
        }

        /// <summary>
        /// A reference, compared with what the game holds, to tell whether our array is still the
        /// one in use.
        /// </summary>
        private static UnityEngine.UI.Button[] gameArrowKeys;   // the game's own list, while ours has been given to it
        private static UnityEngine.UI.Button[] ourArrowKeys;    // ours, if we gave one (so we know whether it is still the one in use)
        /// <summary>
        /// Reused every check so the search makes no new list each time.
        /// </summary>
        private static readonly List<UnityEngine.UI.Button> Shown = new List<UnityEngine.UI.Button>();    // the main menu's buttons that are shown

        // The arrow keys' list is found by searching the menu for buttons; do that no more often than
        // a few times a second, and only when there is a main menu.
        private const float ArrowKeysEvery = 0.25f;
        private static float arrowKeysCheckedAt = -1f;

        internal static void AfterFrame(bool on)
        {
            RectTransform list = GameHooks.MainMenuList();
            // The main menu is measured by itself, so the same transform is passed twice.
            MainMenu.Tick(list, list, on);

            // The in-game menu is measured by the part its entries live in, and fitted about its middle.
            RectTransform inGame = GameHooks.InGameMenu();
            InGame.Tick(inGame, GameHooks.InGameEntries(inGame), on && Settings.InGameMenu.Value);

            if (on && Settings.ArrowKeysReachAll.Value && list != null && GameHooks.CanSetArrowKeys)
            {
                CheckArrowKeys(list);
            }
            else if (ourArrowKeys != null)
            {
                // Also runs once the main menu is gone, so the arrow keys are given back when the
                // menu closes as well as when switched off.
                GiveBackArrowKeys();
            }
        }

        /// <summary>
        /// Give the game's arrow keys the buttons the player now sees - the game's own, plus those other
        /// mods added - when that is not what they had. Checked a few times a second.
        /// </summary>
        private static void CheckArrowKeys(RectTransform list)
        {
            // Unscaled time, so the check keeps going while the game is paused or slowed.
            if (arrowKeysCheckedAt >= 0f && Time.unscaledTime - arrowKeysCheckedAt < ArrowKeysEvery)
            {
                return;
            }

            arrowKeysCheckedAt = Time.unscaledTime;

            // The buttons of the menu that are shown, in the order they are shown.
            list.GetComponentsInChildren<UnityEngine.UI.Button>(false, Shown);
            if (Shown.Count == 0)
            {
                // No buttons shown yet, so the game's list is left alone rather than emptied.
                return;
            }

            UnityEngine.UI.Button[] current = GameHooks.ArrowKeyButtons();
            if (current != null && ContainsAll(current, Shown))
            {
                // A list holding every shown button is left in place even if it isn't ours, so
                // nothing is written over it each check.
                return;                                 // ours (or one with everything on it) is in use already
            }

            if (ourArrowKeys == null || current != ourArrowKeys)
            {
                // When ours is still the one in use, the kept list stays as it was, so our own
                // array is never kept as the one to give back.
                gameArrowKeys = current;                // the game's own list, or one another mod gave it; kept to give back when off
            }

            ourArrowKeys = Shown.ToArray();
            GameHooks.SetArrowKeyButtons(ourArrowKeys);
        }

        private static void GiveBackArrowKeys()
        {
            UnityEngine.UI.Button[] current = GameHooks.ArrowKeyButtons();
            // Given back only if ours is still in use; a list another mod set since then is left
            // alone.
            if (ourArrowKeys != null && current == ourArrowKeys && gameArrowKeys != null)
            {
                GameHooks.SetArrowKeyButtons(gameArrowKeys);
            }

            ourArrowKeys = null;
            gameArrowKeys = null;
            // Cleared so the first check after turning on again runs at once.
            arrowKeysCheckedAt = -1f;
        }

        private static bool ContainsAll(UnityEngine.UI.Button[] list, List<UnityEngine.UI.Button> wanted)
        {
            foreach (UnityEngine.UI.Button wish in wanted)
            {
                if (Array.IndexOf(list, wish) < 0)
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Fits one menu, recording what we did so that putting it back changes nothing else.
        /// </summary>
        private sealed class Fitter
        {
            /// <summary>
            /// Small enough not to be seen, and big enough to absorb float noise when scales are
            /// read back from Unity.
            /// </summary>
            private const float Same = 0.0005f;     // scales and lengths this close are the same
            private const float Edge = 0.01f;       // buttons may reach this far past the window before we fit

            private readonly string what;           // for logging: the main menu, the in-game menu
            private readonly float anchor;          // which buttons stay put: 0 = the bottom one, 1 = the top one, 0.5 = the middle

            // The main menu may move up only as far as the highest point set; the in-game menu keeps the same gap
            // above its buttons as below them.
            private readonly bool isMainMenu;

            private readonly List<UnityEngine.UI.Button> buttons = new List<UnityEngine.UI.Button>();      // its own buttons that are shown
            private readonly Vector3[] corners = new Vector3[4];

            private RectTransform target;           // the menu, as the game made it
            private Canvas canvas;                  // its own

            // What the menu is (scale and place), as the game and we last left it.
            private Vector3 ownScale;
            private bool scaleOurs;
            /// <summary>
            /// Our write is told from the game's by comparing with this: if the menu no longer
            /// holds it, the game has set its own value since.
            /// </summary>
            private Vector3 wroteScale;             // what we last left in it
            private Vector2 ownPlace;
            private bool placeOurs;
            private Vector2 wrotePlace;

            // The buttons' own parts, in the menu's lengths (in local coordinates).
            private bool hasButtons;
            private float localBottom;
            private float localTop, localLeft, localRight;

            private bool told;                      // we have adjusted something
            private bool described;                 // the menu has been described in the log, once

            /// <summary>
            /// Set from the scale in twentieths, times two, plus one if the list moved.
            /// </summary>
            private int lastSaid = -1;      // the size and move last reported, so each is logged once

            internal Fitter(string what, float anchor, bool isMainMenu)
            {
                this.what = what;
                this.anchor = anchor;
                this.isMainMenu = isMainMenu;
            }

            internal void Tick(RectTransform menu, RectTransform measured, bool wanted)
            {
                // A compared reference: a destroyed menu that Unity calls null still counts as a
                // change, so its state is dropped before the new one is taken.
                if ((object) menu != (object) target)
                {
                    // Quiet, since the old menu is gone or replaced rather than switched off.
                    Release(true);
                    target = menu;
                    canvas = null;
                }

                if (target == null)
                {
                    return;
                }

                // The game's writes are its own until we have put something there.
                if (!scaleOurs || !Near(target.localScale, wroteScale))
                {
                    ownScale = target.localScale;
                    scaleOurs = false;
                }

                if (!placeOurs || !Near(target.anchoredPosition, wrotePlace))
                {
                    ownPlace = target.anchoredPosition;
                    placeOurs = false;
                }

                if (!wanted)
                {
                    Release(false);                 // switched off, or not wanted for this menu
                    return;
                }

                // Measured before Place, which works from these local lengths and the game's own
                // scale, not the current one.
                Measure(measured != null ? measured : target);
                if (!hasButtons)
                {
                    Release(false);
                    return;
                }

                Place();
            }

            /// <summary>Put the menu where the game had it.</summary>
            internal void Release(bool quietly)
            {
                if (target != null)
                {
                    // Put back only while the menu still holds our write, so a value the game set
                    // since is never overwritten.
                    if (scaleOurs && Near(target.localScale, wroteScale))
                    {
                        target.localScale = ownScale;
                    }

                    if (placeOurs && Near(target.anchoredPosition, wrotePlace))
                    {
                        target.anchoredPosition = ownPlace;
                    }
                }

                if (told && !quietly)
                {
                    Module.Log.LogInfo("MenUI: the " + what + " is back as the game had it.");
                    // Reset so the next fit is logged again.
                    lastSaid = -1;
                }

                scaleOurs = false;
                placeOurs = false;
                told = false;
            }

            /// <summary>The buttons, as the game has them right now: the whole spread of their own lengths.</summary>
            private void Measure(RectTransform root)
            {
                hasButtons = false;
                // Buttons hidden in the hierarchy are skipped, so they neither stretch the measure
                // nor get counted.
                root.GetComponentsInChildren<UnityEngine.UI.Button>(false, buttons);

                float bottom = float.MaxValue, top = float.MinValue, left = float.MaxValue, right = float.MinValue;
                foreach (UnityEngine.UI.Button button in buttons)
                {
                    RectTransform rectangle = button.transform as RectTransform;
                    if (rectangle == null)
                    {
                        continue;
                    }

                    rectangle.GetWorldCorners(corners);
                    for (int i = 0; i < 4; i++)
                    {
                        // Turned into the menu's own lengths so the measure doesn't depend on the
                        // scale we wrote; Place turns it back with the game's own scale.
                        Vector3 corner = target.InverseTransformPoint(corners[i]);
                        bottom = Math.Min(bottom, corner.y);
                        top    = Math.Max(top, corner.y);
                        left   = Math.Min(left, corner.x);
                        right  = Math.Max(right, corner.x);
                    }
                }

                // With no buttons, bottom stays at MaxValue and top at MinValue, so this test
                // fails and the menu is released.
                if (bottom < top)
                {
                    hasButtons = true;
                    localBottom = bottom;
                    localTop    = top;
                    localLeft   = left;
                    localRight  = right;
                }
            }

            /// <summary>
            /// Fit the menu to the window: if some button reaches past it, shrink it about its anchored point and
            /// move it as far as it takes, so every button ends up within the window.
            /// </summary>
            private void Place()
            {
                if (canvas == null)
                {
                    Canvas above = target.GetComponentInParent<Canvas>();
                    // The root canvas stands for the whole window; a nested canvas would give only
                    // part of it.
                    canvas = above != null ? above.rootCanvas : null;
                }

                RectTransform window = canvas != null ? canvas.transform as RectTransform : null;
                if (window == null)
                {
                    return;
                }

                window.GetWorldCorners(corners);
                // World corners go clockwise from the bottom left, so 0 is the bottom and 1 the
                // top.
                float low = corners[0].y;
                float high = corners[1].y;
                float room = high - low;
                if (room <= 0f)
                {
                    return;
                }

                // Where the buttons would be with the game's own place and size.
                Transform parent = target.parent;
                // The game's own place and scale are used in place of ours, so every frame fits
                // from the same start and the fit doesn't feed on itself.
                Vector3 where = target.localPosition + (Vector3) (ownPlace - target.anchoredPosition);
                Matrix4x4 usToParent = (parent != null ? parent.localToWorldMatrix : Matrix4x4.identity)
                                        * Matrix4x4.TRS(where, target.localRotation, ownScale);

                Vector3 bottomLeft = usToParent.MultiplyPoint3x4(new Vector3(localLeft, localBottom, 0f));
                Vector3 topRight   = usToParent.MultiplyPoint3x4(new Vector3(localRight, localTop, 0f));
                Vector3 pivot      = usToParent.MultiplyPoint3x4(Vector3.zero);

                float bottom = Math.Min(bottomLeft.y, topRight.y);
                float top    = Math.Max(bottomLeft.y, topRight.y);
                float middle = (bottomLeft.x + topRight.x) / 2f;        // the buttons' middle stays where it is horizontally

                // The small allowance keeps a list that just touches the edge from being fitted
                // back and forth.
                bool missing = bottom < low - Edge || top > high + Edge;

                float goesTo = 1f;
                float moveUp = 0f;
                if (missing)
                {
                    float edge = room * Settings.SpaceBelow.Value / 100f;      // the gap below the last button (and, in the in-game menu, above the first)
                    float lowest = low + edge;
                    float highest = isMainMenu
                        ? Math.Max(top, low + room * Settings.HighestPoint.Value / 100f)   // no higher than the highest point, unless the list already starts higher
                        : high - edge;
                    // The top edge is never past the window, even when the list already starts
                    // above it.
                    highest = Math.Min(highest, high);

                    // When nothing can or need be done, the menu is left as the game had it.
                    if (!FitMath.Solve(bottom, top, pivot.y, lowest, highest, anchor, Settings.HowToFit.Value, Settings.SmallestSize.Value / 100f, out goesTo, out moveUp))
                    {
                        goesTo = 1f;
                        moveUp = 0f;
                    }
                }

                // Shrinking about the pivot moves the buttons' middle sideways; this puts it back.
                // For example, a middle 100 right of the pivot at 0.8 moves 20.
                float moveRight = (middle - pivot.x) * (1f - goesTo);

                Vector3 wantScale = ownScale * goesTo;
                Vector2 wantPlace = ownPlace;
                if (Math.Abs(moveRight) > Same || Math.Abs(moveUp) > Same)
                {
                    Vector3 away = new Vector3(moveRight, moveUp, 0f);
                    if (parent != null)
                    {
                        // The move is in world lengths, but the anchored position is in the
                        // parent's, so it is turned into those first.
                        away = parent.InverseTransformVector(away);
                    }

                    wantPlace = ownPlace + new Vector2(away.x, away.y);
                }

                // With nothing left to change, what we wrote is undone and the menu is left as the
                // game had it.
                if (Near(wantScale, ownScale) && Near(wantPlace, ownPlace))
                {
                    Release(false);
                    return;
                }

                told = true;

                // One sentence per size and move of the menu, and a description of the layout, once.
                int shape = (int) Math.Round(goesTo * 20f) * 2 + (Math.Abs(moveUp) > 0.5f ? 1 : 0);
                if (shape != lastSaid)
                {
                    lastSaid = shape;
                    Module.Log.LogInfo(string.Format("MenUI: the {0}'s {1} buttons reached past the window; fitted at ", what, buttons.Count)
                                         + string.Format("{0:0}% of their size{1}.", goesTo * 100f, Math.Abs(moveUp) > 0.5f ? ", moved" : string.Empty));

                    if (!described)
                    {
                        described = true;
                        Module.Log.LogInfo(Describe(window, bottom, top));
                    }
                }

                Apply(wantScale, wantPlace);
            }

            /// <summary>
            /// Write the wanted scale and place and record what was stored, so that releasing can tell our writes
            /// from the game's.
            /// </summary>
            private void Apply(Vector3 wantScale, Vector2 wantPlace)
            {
                if (Near(wantScale, ownScale))
                {
                    if (scaleOurs && Near(target.localScale, wroteScale))
                    {
                        target.localScale = ownScale;
                    }

                    scaleOurs = false;
                }
                else
                {
                    if (!Near(target.localScale, wantScale))
                    {
                        target.localScale = wantScale;
                    }

                    scaleOurs = true;
                    // Read back from the menu rather than the wanted value, so the next frame's
                    // compare matches what Unity actually holds.
                    wroteScale = target.localScale;     // what was actually stored
                }

                if (Near(wantPlace, ownPlace))
                {
                    if (placeOurs && Near(target.anchoredPosition, wrotePlace))
                    {
                        target.anchoredPosition = ownPlace;
                    }

                    placeOurs = false;
                    return;
                }

                if (!Near(target.anchoredPosition, wantPlace))
                {
                    target.anchoredPosition = wantPlace;
                }

                placeOurs = true;
                wrotePlace = target.anchoredPosition;
            }

            private string Describe(RectTransform window, float bottom, float top)
            {
                var text = new System.Text.StringBuilder();
                text.Append(string.Format("MenUI: the {0} is \"{1}\" (pivot {2}, anchors {3}-{4}", what, target.name, target.pivot, target.anchorMin, target.anchorMax));
                text.Append(", parent layout group: " + (target.parent != null && target.parent.GetComponent<LayoutGroup>() != null ? "yes" : "no"));
                text.Append(", animator above: " + (HasAnimatorAbove(target) ? "yes" : "no"));
                text.Append(string.Format(", canvas {0}, window {1:0}x{2:0})", canvas != null ? canvas.renderMode.ToString() : "?", window.rect.width, window.rect.height));
                text.Append(string.Format("; its buttons span {0:0} to {1:0} in world height:", bottom, top));

                int shown = 0;
                foreach (UnityEngine.UI.Button button in buttons)
                {
                    // At most 16 names, so a menu with many added buttons gives one short line.
                    if (shown++ == 16)
                    {
                        text.Append(" …");
                        break;
                    }

                    text.Append(shown == 1 ? " " : ", ").Append(button.name);
                }

                return text.ToString();
            }

            private static bool HasAnimatorAbove(Transform from)
            {
                for (Transform t = from; t != null; t = t.parent)
                {
                    foreach (Component c in t.GetComponents<Component>())
                    {
                        // Matched by name, so a look through the parents needs no reference to the
                        // animation module.
                        if (c != null && c.GetType().Name == "Animator")
                        {
                            return true;
                        }
                    }
                }

                return false;
            }

            private static bool Near(Vector3 a, Vector3 b)
            {
                return Math.Abs(a.x - b.x) < Same && Math.Abs(a.y - b.y) < Same && Math.Abs(a.z - b.z) < Same;
            }

            private static bool Near(Vector2 a, Vector2 b)
            {
                return Math.Abs(a.x - b.x) < Same && Math.Abs(a.y - b.y) < Same;
            }
        }
    }
}
