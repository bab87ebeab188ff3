using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace MapViewRules
{
    // How the map is drawn: which pins show their icon, at what size, and which name boxes show, redone each time the game draws its pins.
    internal static class Drawing
    {
        // The pins whose icons are off, and the pins whose icons were drawn smaller.
        private static HashSet<Minimap.PinData> iconsOff = new HashSet<Minimap.PinData>();
        /// <summary>
        /// Filled during a pass and swapped with `iconsOff` at its end, so that a pin dropped from
        /// the game's list falls out of the kept set without any extra sweep.
        /// </summary>
        private static HashSet<Minimap.PinData> iconsOffNext = new HashSet<Minimap.PinData>();
        private static Dictionary<Minimap.PinData, Shrunk> sized = new Dictionary<Minimap.PinData, Shrunk>();
        /// <summary>
        /// Same double buffer as the icon sets: after the swap the old dictionary is cleared and
        /// reused for the next pass.
        /// </summary>
        private static Dictionary<Minimap.PinData, Shrunk> sizedNext = new Dictionary<Minimap.PinData, Shrunk>();

        // The pins whose name box a rule turned off on the large map, rebuilt each pass; `AfterFrame` shows the one under the pointer.
        private static readonly List<Minimap.PinData> namesOff = new List<Minimap.PinData>();

        // The pins whose icon a rule made see-through so that their name stands alone, kept from one pass to the next.
        private static Dictionary<Minimap.PinData, Unseen> unseen = new Dictionary<Minimap.PinData, Unseen>();
        /// <summary>
        /// Swapped with `unseen` at the end of each pass; a pin no rule makes see-through this pass
        /// is undone first and then dropped by the swap.
        /// </summary>
        private static Dictionary<Minimap.PinData, Unseen> unseenNext = new Dictionary<Minimap.PinData, Unseen>();

        // The pins among `unseen` whose name alone stands for them, rebuilt each pass.
        private static readonly List<Minimap.PinData> namesAlone = new List<Minimap.PinData>();

        // The pins among `namesAlone` that `AfterFrame` turned off while their name was not showing, to turn on again once it shows.
        private static readonly HashSet<Minimap.PinData> offForName = new HashSet<Minimap.PinData>();

        // Where the pins with a hidden name box sit, and how near the pointer must come to show it; rebuilt each pass.
        private static readonly List<PointerTarget> pointerTargets = new List<PointerTarget>();

        // Where the pointer was last worked out - `NaN` for never - and the pass it was worked out on.
        private static Vector2 lastPointer = new Vector2(float.NaN, float.NaN);
        /// <summary>
        /// Compared against `pass` so a cached pointer result is reused only within one drawing
        /// pass; -1 forces a fresh lookup.
        /// </summary>
        private static int lastPointerPass = -1;
        /// <summary>
        /// Counts drawing passes; it only grows and only equality with `lastPointerPass` is ever
        /// tested.
        /// </summary>
        private static int pass;
        private static int lastUnderPass = -1;

        // The pin the pointer was last found over.
        private static Minimap.PinData lastUnder;

        /// <summary>
        /// The map the kept state belongs to; a different `Minimap.instance` means the kept pins
        /// belong to a map that is gone.
        /// </summary>
        private static Minimap drawnOn;
        private static bool redraw;
        /// <summary>
        /// Remembers the last seen on/off state so that switching off restores once, and switching
        /// on forces one redraw.
        /// </summary>
        private static bool wasOn;
        /// <summary>
        /// Set once per map so the sorting summary is logged only once, after the record is no
        /// longer pending.
        /// </summary>
        private static bool toldSorted;
        private static bool toldCartur;

        // The canvas the pins are drawn on, looked up once per map.
        private static Canvas pinCanvas;

        /// <summary>
        /// Only sets a flag; the actual redraw request goes out on the next `Follow`.
        /// </summary>
        internal static void RequestRedraw() => redraw = true;

        // A pin's UI element was moved: its pointer target follows it.
        internal static void Moved(Minimap.PinData pin)
        {
            // Every target of this pin is moved, not just the first.
            for (int i = 0; i < pointerTargets.Count; i++)
            {
                PointerTarget target = pointerTargets[i];

                // A pin whose UI element was destroyed keeps its old target position.
                if (target.Pin == pin && pin.m_uiElement != null)
                {
                    Vector3 at = pin.m_uiElement.localPosition;
                    pointerTargets[i] = new PointerTarget(pin, new Vector2(at.x, at.y), target.Radius);
                    // The pointer is looked up again against the moved target.
                    lastPointerPass = -1;
                }
            }
        }

        // Run each Update: restores everything once the module is switched off, and asks the game to redraw its pins when asked to.
        internal static void Follow()
        {
            // When off, nothing is ticked; the restore runs once, on the first frame after
            // switching off.
            if (!Module.IsOn)
            {
                if (wasOn)
                {
                    wasOn = false;
                    RestoreAll();
                }

                return;
            }

            if (!wasOn)
            {
                wasOn = true;
                // Turning on asks for a redraw so the rules apply without waiting for the game to
                // redraw by itself.
                redraw = true;
            }

            Settings.Tick();

            Minimap map = Minimap.instance;
            if (map == null)
            {
                return;
            }

            // The game may build a new minimap; state kept for the old one has to go before
            // anything reads it.
            if (map != drawnOn)
            {
                Forget(map);
            }

            Record.Tick(map);

            if (redraw)
            {
                // Cleared before the request so a redraw asked for during the request is not lost.
                redraw = false;
                GameHooks.RequestPinUpdate(map);

                // Warned once where Cartur's Map Pins still shrinks pins while a rule shrinks or names them.
                if (!toldCartur && Sections.AnyShrinkOrNames())
                {
                    // Null means there is nothing to warn about; the flag is set only once a
                    // warning has actually been logged, so the check repeats until then.
                    string say = Cartur.StillShrinks();
                    if (say != null)
                    {
                        toldCartur = true;
                        Module.Log.LogWarning(say);
                    }
                }
            }
        }

        // Run after the frame on the large map: keeps the name-alone pins' icons off while their name isn't showing, and shows only the hidden
        // name box that is under the pointer, when that setting is on.
        internal static void AfterFrame()
        {
            Minimap map = Minimap.instance;
            // Works only on the large map that the last pass drew; with nothing hidden there is
            // nothing to do.
            if (!Module.IsOn || map == null || map != drawnOn || map.m_mode != Minimap.MapMode.Large || (namesOff.Count == 0 && namesAlone.Count == 0))
            {
                return;
            }

            foreach (Minimap.PinData pin in namesAlone)
            {
                RectTransform rect = pin.m_uiElement;
                GameObject name = pin.m_NamePinData?.PinNameGameObject;
                // Skips pins whose see-through state belongs to an icon the game has since
                // replaced.
                if (rect == null || !unseen.TryGetValue(pin, out Unseen hiding) || !hiding.Holds(pin))
                {
                    continue;
                }

                bool nameShows = name != null && name.activeInHierarchy;
                GameObject icon = rect.gameObject;
                // The icon is turned off only while the name isn't showing, and `offForName`
                // records that this method did it so the reverse branch never turns on an icon a
                // rule hid.
                if (!nameShows && icon.activeSelf)
                {
                    icon.SetActive(false);
                    iconsOff.Add(pin);
                    offForName.Add(pin);
                }
                else if (nameShows && !icon.activeSelf && offForName.Remove(pin))
                {
                    icon.SetActive(true);
                    iconsOff.Remove(pin);
                }
            }

            // Name-alone handling above may run with no hidden names; the pointer work below needs
            // them.
            if (namesOff.Count == 0)
            {
                return;
            }

            // With the setting off `under` is null, so every hidden name box stays off.
            Minimap.PinData under = Settings.NameUnderPointer.Value ? PinUnderPointer(map) : null;
            foreach (Minimap.PinData pin in namesOff)
            {
                GameObject name = pin.m_NamePinData?.PinNameGameObject;
                if (name == null)
                {
                    continue;
                }

                bool show = pin == under;
                // SetActive is called only on a change, to avoid needless UI rebuilds each frame.
                if (name.activeSelf != show)
                {
                    name.SetActive(show);
                }
            }
        }

        /// <summary>
        /// Run each time the game draws its pins: applies the rules to every pin and keeps what it
        /// changed so it can be undone.
        /// </summary>
        internal static void Draw(Minimap map)
        {
            if (map != drawnOn)
            {
                Forget(map);
            }

            // Only while the minimap or the large map is shown.
            List<Minimap.PinData> pins = GameHooks.Pins(map);
            bool big = map.m_mode == Minimap.MapMode.Large;
            // Pins are left as drawn when the map is neither small nor large or the pin list can't
            // be read.
            if (pins == null || (!big && map.m_mode != Minimap.MapMode.Small))
            {
                return;
            }

            float zoom = big ? ZoomLevel.Large(map) : ZoomLevel.Small(map);
            RecordIndex record = Record.Index;
            bool pending = Record.Pending;
            // Bumped before any pin is decided so the chains and the pointer cache see this pass's
            // number.
            pass++;

            // Pins no longer on the map are dropped from the sorter before chains are looked up.
            Sorter.Prune(pins);

            // All per-pass lists start empty; `offForName` is cleared too because `AfterFrame`
            // rebuilds it against this pass's `namesAlone`.
            iconsOffNext.Clear();
            sizedNext.Clear();
            unseenNext.Clear();
            namesOff.Clear();
            namesAlone.Clear();
            offForName.Clear();
            pointerTargets.Clear();

            // Where the game still withholds pin names at its own zoom.
            bool gamesNamesWithheld = big && map.LargeZoom < map.m_showNamesZoom;

            foreach (Minimap.PinData pin in pins)
            {
                // A null pin or one without a UI element is skipped entirely, so it is neither
                // changed nor kept.
                RectTransform rect = pin?.m_uiElement;
                if (rect == null)
                {
                    continue;
                }

                GameObject icon = rect.gameObject;
                Chain chain = Sorter.ChainFor(pin, record, pending);
                // A pin with no chain keeps its icon at full size.
                Decision d = chain != null ? chain.Decide(big, zoom, pass) : new Decision { Size = 1f };

                // A pin the friends' map hides, or a name-alone pin whose name can't stand for it, is hidden whole.
                if (FriendsMap.HidesPin(pin, record, pending) || (d.NameAlone && (!gamesNamesWithheld || pin.m_NamePinData == null || string.IsNullOrWhiteSpace(pin.m_name))))
                {
                    // The name is hidden along with the icon only on the large map, the one place
                    // where name boxes are handled here.
                    d = new Decision { HideIcon = true, HideName = big, Size = 1f };
                }

                if (d.HideIcon)
                {
                    // Only an icon that was on and is turned off here is kept; an icon already off
                    // is kept only if an earlier pass turned it off, so icons the game itself hid
                    // are never turned on later.
                    if (icon.activeSelf)
                    {
                        icon.SetActive(false);
                        iconsOffNext.Add(pin);
                    }
                    else if (iconsOff.Contains(pin))
                    {
                        iconsOffNext.Add(pin);
                    }
                }
                else if (iconsOff.Contains(pin) && !icon.activeSelf)
                {
                    // Hidden by an earlier pass, with nothing hiding it now.
                    icon.SetActive(true);
                }

                // Where the name alone stands for the pin, its icon is made see-through and kept so across passes.
                if (d.NameAlone && !d.HideIcon && pin.m_iconElement != null)
                {
                    // A kept state whose icon is still the pin's own is reused so the first alphas
                    // it remembered survive; a replaced icon starts afresh.
                    Unseen hiding = unseen.TryGetValue(pin, out Unseen was) && was.Holds(pin) ? was : new Unseen(pin);
                    hiding.Apply();
                    unseenNext[pin] = hiding;
                    namesAlone.Add(pin);
                }
                else if (unseen.TryGetValue(pin, out Unseen held))
                {
                    // Undo also clears the remembered alphas; the pin is then dropped by the swap
                    // because it is not in `unseenNext`.
                    held.Undo(pin);
                }

                // Only a fixed-size pin is resized; animated pins and pins with a world size are
                // sized by the game.
                bool whole = !pin.m_animate && pin.m_worldSize <= 0f;

                if (big)
                {
                    // The name box is turned off where the icon is hidden or the rule hides the name; a shown icon becomes a pointer target
                    // that can bring its name back.
                    if ((d.HideIcon || d.HideName) && pin.m_NamePinData != null)
                    {
                        GameObject name = pin.m_NamePinData.PinNameGameObject;
                        if (name != null)
                        {
                            if (name.activeSelf)
                            {
                                name.SetActive(false);
                            }

                            namesOff.Add(pin);

                            // Only pins shown in the large pin root can be pointed at, since the
                            // pointer is measured in that root's space.
                            if (!d.HideIcon && pin.m_uiElement.parent == map.m_pinRootLarge)
                            {
                                // A radius of half the drawn size, never under 12. For a base of
                                // 32 at size 0.5 the icon is 16 wide and the radius is max(12, 8)
                                // = 12.
                                float size = BaseSize(map, pin) * (whole ? d.Size : 1f);
                                Vector3 at = pin.m_uiElement.localPosition;
                                pointerTargets.Add(new PointerTarget(pin, new Vector2(at.x, at.y), Mathf.Max(12f, size * 0.5f)));
                            }
                        }
                    }
                }

                // Sizes of 0.999 and above count as full size, leaving the icon to the game.
                if (!d.HideIcon && !d.NameAlone && d.Size < 0.999f && whole && pin.m_iconElement != null)
                {
                    Shrunk was = sized.TryGetValue(pin, out Shrunk kept) && kept.Holds(pin) ? kept : new Shrunk(pin);
                    float natural = BaseSize(map, pin);
                    // The width stays the game's size and only the height shrinks; `Apply` decides
                    // whether the pictures keep their aspect or the rectangle becomes a square.
                    was.Apply(rect, natural, natural * d.Size);
                    sizedNext[pin] = was;
                }
                else if (sized.TryGetValue(pin, out Shrunk was))
                {
                    // A pin no longer shrunk is put back to the game's size and then dropped by
                    // the swap.
                    was.Undo(pin, rect, BaseSize(map, pin));
                }
            }

            (iconsOff, iconsOffNext) = (iconsOffNext, iconsOff);
            (sized, sizedNext) = (sizedNext, sized);
            (unseen, unseenNext) = (unseenNext, unseen);
            // The emptied buffers are cleared at once, so `RestoreAll` finds in them only what
            // belongs to the current pass.
            iconsOffNext.Clear();
            sizedNext.Clear();
            unseenNext.Clear();

            // Waits for the record to finish loading so the counts reflect the final sorting.
            if (big && !toldSorted && !pending)
            {
                toldSorted = true;
                TellSorted(pins, record);
            }
        }

        internal static void RestoreAll()
        {
            // Both buffers are walked in case a pass stopped between filling and swapping.
            foreach (HashSet<Minimap.PinData> set in new[] { iconsOff, iconsOffNext })
            {
                foreach (Minimap.PinData pin in set)
                {
                    // Each pin is restored on its own, so one destroyed object doesn't stop the
                    // rest.
                    try
                    {
                        RectTransform rect = pin.m_uiElement;
                        if (rect != null && !rect.gameObject.activeSelf)
                        {
                            rect.gameObject.SetActive(true);
                        }
                    }
                    catch (Exception)
                    {
                    }
                }
            }

            foreach (Dictionary<Minimap.PinData, Shrunk> set in new[] { sized, sizedNext })
            {
                foreach (KeyValuePair<Minimap.PinData, Shrunk> was in set)
                {
                    try
                    {
                        RectTransform rect = was.Key.m_uiElement;
                        // Without a map there is no base size to put back, so the shrunk pin is
                        // left as it is.
                        if (rect != null && drawnOn != null)
                        {
                            was.Value.Undo(was.Key, rect, BaseSize(drawnOn, was.Key));
                        }
                    }
                    catch (Exception)
                    {
                    }
                }
            }

            foreach (Dictionary<Minimap.PinData, Unseen> set in new[] { unseen, unseenNext })
            {
                foreach (KeyValuePair<Minimap.PinData, Unseen> was in set)
                {
                    try
                    {
                        was.Value.Undo(was.Key);
                    }
                    catch (Exception)
                    {
                    }
                }
            }

            iconsOff.Clear();
            iconsOffNext.Clear();
            sized.Clear();
            sizedNext.Clear();
            unseen.Clear();
            unseenNext.Clear();
            namesOff.Clear();
            namesAlone.Clear();
            offForName.Clear();
            pointerTargets.Clear();
            lastUnder = null;
            lastPointerPass = -1;

            // With no map drawn yet there is nothing to ask to redraw.
            if (drawnOn != null)
            {
                // The game redraws its pins as it would have drawn them.
                GameHooks.RequestPinUpdate(drawnOn);
            }
        }

        private static void Forget(Minimap map)
        {
            // A new map: nothing is restored, everything kept for the old one is dropped.
            iconsOff.Clear();
            // Nothing is undone: the objects it would touch belong to the old map.
            iconsOffNext.Clear();
            sized.Clear();
            sizedNext.Clear();
            unseen.Clear();
            unseenNext.Clear();
            namesOff.Clear();
            namesAlone.Clear();
            offForName.Clear();
            pointerTargets.Clear();
            lastUnder = null;
            lastPointerPass = -1;
            drawnOn = map;
            pinCanvas = null;
            // The sorting summary is logged again for the new map.
            toldSorted = false;
            Sorter.Forget();
            Record.Forget();
        }

        // ---- the icon's size

        // A pin's icon drawn smaller: its rectangle shrinks and, where its pictures can keep their shape, they keep their aspect within it;
        // Undo puts back what the game had.
        private sealed class Shrunk
        {
            private readonly Image icon;
            private readonly Image[] kept;
            private readonly bool[] keptBefore;
            /// <summary>
            /// True when the icon cannot keep its shape and is shrunk to a square instead.
            /// </summary>
            private readonly bool whole;

            // Each way of shrinking is described once.
            private static bool toldShape;
            /// <summary>
            /// Static, so each message shows once per session whatever the pin.
            /// </summary>
            private static bool toldWhole;

            internal Shrunk(Minimap.PinData pin)
            {
                icon = pin.m_iconElement;

                List<Image> pictures = new List<Image>();
                whole = !CanKeepShape(icon, pictures, out string why);
                kept = pictures.ToArray();
                keptBefore = new bool[kept.Length];
                for (int i = 0; i < kept.Length; i++)
                {
                    // Remembers each picture's own setting so Undo doesn't force it off.
                    keptBefore[i] = kept[i].preserveAspect;
                }

                if (!whole && !toldShape)
                {
                    toldShape = true;
                    Module.Log.LogInfo("Shrinks pin icons by drawing their pictures smaller within their width, so Cartur's Map Pins' merging measures them as before: " + Describe(icon) + ".");
                }
                else if (whole && !toldWhole)
                {
                    toldWhole = true;
                    Module.Log.LogInfo($"Shrinks the icon of pins like \"{pin.m_name}\" whole, as the game sizes it, since {why}; while such a pin shows shrunk, Cartur's Map Pins' merging measures every pin on screen smaller. {Describe(icon)}.");
                }
            }

            // true while this instance is still of `pin` - false once the game has given the pin a new icon.
            internal bool Holds(Minimap.PinData pin) => icon != null && icon == pin.m_iconElement;

            // A whole icon is shrunk to a square of the new height; otherwise the rectangle is narrowed and its pictures keep their aspect.
            internal void Apply(RectTransform rect, float width, float height)
            {
                if (whole)
                {
                    // A square keeps the picture's shape without touching `preserveAspect`; a
                    // width of 32 and height of 16 become 16 by 16.
                    SetShape(rect, height, height);
                    return;
                }

                SetShape(rect, width, height);
                foreach (Image picture in kept)
                {
                    // Set only where it was off; `keptBefore` still holds the original value.
                    if (picture != null && !picture.preserveAspect)
                    {
                        picture.preserveAspect = true;
                    }
                }
            }

            internal void Undo(Minimap.PinData pin, RectTransform rect, float size)
            {
                // An icon the game has replaced is already at the game's size, so nothing is
                // touched.
                if (!Holds(pin))
                {
                    return;
                }

                // The game's own square size for the icon.
                SetShape(rect, size, size);
                for (int i = 0; i < kept.Length; i++)
                {
                    if (kept[i] != null)
                    {
                        kept[i].preserveAspect = keptBefore[i];
                    }
                }
            }

            // The shape is kept only where the icon's picture keeps it and every part hangs from a checked parent, either anchored at a point
            // under its parent's pivot or filling its parent exactly on the icon's pivot with a picture that keeps its shape.
            private static bool CanKeepShape(Image icon, List<Image> pictures, out string why)
            {
                if (!KeepsShape(icon, out why))
                {
                    why = "its picture " + why;
                    return false;
                }

                pictures.Add(icon);
                float pivot = icon.rectTransform.pivot.x;
                // A part can only be judged once its parent has been; GetComponentsInChildren
                // lists parents before children, so one walk is enough.
                HashSet<Transform> kept = new HashSet<Transform> { icon.transform };

                foreach (Graphic graphic in icon.GetComponentsInChildren<Graphic>(true))
                {
                    if (graphic == icon)
                    {
                        continue;
                    }

                    RectTransform part = graphic.rectTransform;
                    RectTransform parent = part.parent as RectTransform;
                    // A part under an unchecked parent ends the check, and `pictures` is emptied
                    // so no partial list is kept.
                    if (parent == null || !kept.Contains(parent))
                    {
                        why = $"its part \"{graphic.name}\" hangs from \"{part.parent?.name}\", which isn't checked";
                        pictures.Clear();
                        return false;
                    }

                    // Anchored at one point under its parent's pivot.
                    if (part.anchorMin == part.anchorMax && Mathf.Approximately(part.anchorMin.x, parent.pivot.x))
                    {
                        kept.Add(part);
                        continue;
                    }

                    // Or filling its parent exactly, on the icon's own pivot.
                    if (part.anchorMin == Vector2.zero && part.anchorMax == Vector2.one && part.offsetMin == Vector2.zero && part.offsetMax == Vector2.zero
                        && Mathf.Approximately(part.pivot.x, pivot) && graphic is Image picture && KeepsShape(picture, out _))
                    {
                        pictures.Add(picture);
                        kept.Add(part);
                        continue;
                    }

                    why = $"its part \"{graphic.name}\" ({graphic.GetType().Name}) would lose its shape or its place";
                    pictures.Clear();
                    return false;
                }

                why = null;
                return true;
            }

            // Only a Simple or Filled image with a sprite keeps its shape in a narrower rectangle.
            private static bool KeepsShape(Image image, out string why)
            {
                // Sliced and tiled images stretch rather than scale, so they lose their look in a
                // narrower rectangle.
                if (image.type != Image.Type.Simple && image.type != Image.Type.Filled)
                {
                    why = $"is a {image.type} image";
                    return false;
                }

                if (image.sprite == null)
                {
                    why = "has no sprite";
                    return false;
                }

                why = null;
                return true;
            }

            private static string Describe(Image icon)
            {
                List<string> pictures = new List<string>();
                foreach (Graphic graphic in icon.GetComponentsInChildren<Graphic>(true))
                {
                    RectTransform part = graphic.rectTransform;
                    string type = graphic is Image image ? $"{image.type} Image" : graphic.GetType().Name;
                    pictures.Add($"{(graphic == icon ? "the icon" : "\"" + graphic.name + "\"")}: {type}, anchors {part.anchorMin}-{part.anchorMax}, pivot {part.pivot}");
                }

                return string.Join("; ", pictures);
            }
        }

        // A pin's icon made see-through, each picture's alpha kept to put back.
        private sealed class Unseen
        {
            private readonly Image icon;

            // The alpha each picture of the icon had before it was set to zero.
            private readonly Dictionary<CanvasRenderer, float> hidden = new Dictionary<CanvasRenderer, float>();

            internal Unseen(Minimap.PinData pin) => icon = pin.m_iconElement;

            // true while this instance is still of `pin` - false once the game has given the pin a new icon.
            internal bool Holds(Minimap.PinData pin) => icon != null && icon == pin.m_iconElement;

            // Every picture of the icon, its parts included, set to alpha zero, its first alpha remembered.
            internal void Apply()
            {
                if (icon == null)
                {
                    return;
                }

                foreach (Graphic graphic in icon.GetComponentsInChildren<Graphic>(true))
                {
                    CanvasRenderer renderer = graphic.canvasRenderer;
                    if (renderer == null)
                    {
                        continue;
                    }

                    // A picture already at zero is skipped, so Undo never turns on something that
                    // was invisible before.
                    float now = renderer.GetAlpha();
                    if (now > 0f)
                    {
                        // Only the first alpha is kept, so applying again each pass doesn't record
                        // the zero it set.
                        if (!hidden.ContainsKey(renderer))
                        {
                            hidden[renderer] = now;
                        }

                        renderer.SetAlpha(0f);
                    }
                }
            }

            internal void Undo(Minimap.PinData pin)
            {
                if (Holds(pin))
                {
                    foreach (KeyValuePair<CanvasRenderer, float> was in hidden)
                    {
                        if (was.Key != null)
                        {
                            was.Key.SetAlpha(was.Value);
                        }
                    }
                }

                // Cleared even when the icon was replaced, so stale renderers aren't held.
                hidden.Clear();
            }
        }

        // A pin with a hidden name box, where it sits in the large map's pin root and how near the pointer must come.
        private readonly struct PointerTarget
        {
            internal readonly Minimap.PinData Pin;
            internal readonly Vector2 At;
            internal readonly float Radius;

            internal PointerTarget(Minimap.PinData pin, Vector2 at, float radius)
            {
                Pin = pin;
                At = at;
                Radius = radius;
            }
        }

        // ---- small things

        // The game's base size for a pin on the current map, doubled for a double-size pin.
        private static float BaseSize(Minimap map, Minimap.PinData pin)
        {
            float size = map.m_mode == Minimap.MapMode.Large ? map.m_pinSizeLarge : map.m_pinSizeSmall;
            return pin.m_doubleSize ? size * 2f : size;
        }

        // Sets the icon's rectangle to the given size, however it is anchored, only where it differs.
        private static void SetShape(RectTransform icon, float width, float height)
        {
            // With a point anchor sizeDelta is the size; stretched anchors need
            // SetSizeWithCurrentAnchors.
            if (icon.anchorMin == icon.anchorMax)
            {
                Vector2 current = icon.sizeDelta;
                // Writes only past 0.01, to avoid rebuilding the layout every pass over float
                // noise.
                if (Mathf.Abs(current.x - width) > 0.01f || Mathf.Abs(current.y - height) > 0.01f)
                {
                    icon.sizeDelta = new Vector2(width, height);
                }
            }
            else
            {
                Rect current = icon.rect;
                if (Mathf.Abs(current.width - width) > 0.01f || Mathf.Abs(current.height - height) > 0.01f)
                {
                    icon.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, width);
                    icon.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, height);
                }
            }
        }

        // The pin whose pointer target is nearest the pointer, within its radius; worked out again only when the pointer or the pass changed.
        private static Minimap.PinData PinUnderPointer(Minimap map)
        {
            RectTransform content = map.m_pinRootLarge;
            if (content == null || pointerTargets.Count == 0)
            {
                return null;
            }

            // The pointer is read in the pin root's space, through the root canvas's camera unless it is an overlay.
            if (pinCanvas == null)
            {
                // Cached per map; `Forget` clears it.
                pinCanvas = content.GetComponentInParent<Canvas>();
            }

            Canvas canvas = pinCanvas != null ? pinCanvas.rootCanvas : null;
            // An overlay canvas is read in screen space, which needs a null camera.
            Camera camera = canvas != null && canvas.renderMode != RenderMode.ScreenSpaceOverlay ? canvas.worldCamera : null;
            Vector3 pointer = ZInput.pointerPosition;

            if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(content, pointer, camera, out Vector2 local))
            {
                return null;
            }

            // A pointer lying outside the root returns null without updating the cache.
            if (local == lastPointer && pass == lastPointerPass)
            {
                return lastUnder;
            }

            Minimap.PinData under = null;
            float closest = float.MaxValue;
            foreach (PointerTarget target in pointerTargets)
            {
                float sqr = (target.At - local).sqrMagnitude;
                // Squared distances avoid a root; the nearest target wins where radii overlap.
                if (sqr <= target.Radius * target.Radius && sqr < closest)
                {
                    under = target.Pin;
                    closest = sqr;
                }
            }

            lastPointer = local;
            lastPointerPass = pass;
            lastUnder = under;
            return under;
        }

        // Logs once per map how many of its pins were sorted into each source.
        private static void TellSorted(List<Minimap.PinData> pins, RecordIndex record)
        {
            // One counter per enum value; casting to int assumes the values run from 0 without
            // gaps.
            int[] sortedInto = new int[Enum.GetValues(typeof(Sorter.Source)).Length];
            foreach (Minimap.PinData pin in pins)
            {
                if (pin != null)
                {
                    // Passes false for pending because this runs only once the record has
                    // finished.
                    sortedInto[(int)Sorter.SourceOf(pin, record, false)]++;
                }
            }

            string portals = sortedInto[(int)Sorter.Source.Portal] > 0 ? $"{sortedInto[(int)Sorter.Source.Portal]} portals, " : string.Empty;
            string groups = Cartur.Installed
                ? $"{sortedInto[(int)Sorter.Source.Record]} by Cartur's Map Pins' record, {sortedInto[(int)Sorter.Source.Name]} by their name, " +
                  $"{sortedInto[(int)Sorter.Source.Icon]} friends' by their icon, {sortedInto[(int)Sorter.Source.Moving]} on boats, carts and tames, "
                : string.Empty;
            Module.Log.LogInfo(
                $"Sorted the map's {pins.Count} pins: {groups}" +
                $"{sortedInto[(int)Sorter.Source.HandPlaced]} placed by hand, {portals}" +
                $"{sortedInto[(int)Sorter.Source.GameType]} death markers and the game's markers, {sortedInto[(int)Sorter.Source.Other]} other; " +
                $"{sortedInto[(int)Sorter.Source.Untouched]} players, pings and events are left as the game draws them.");
        }
    }
}
