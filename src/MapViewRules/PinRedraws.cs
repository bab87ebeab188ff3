using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
namespace MapViewRules;

/// <summary>
/// Holds back pin redraws while the map view moves. The pin layers are shifted by the offset between the
/// view the pins were drawn in and the view shown now, so panning does not redraw every pin. A redraw is
/// requested once the view changes in a way a shift cannot follow (mode, zoom, picture size) or once the
/// redraw rule decides the view has come to rest.
/// <list type="bullet">
/// <item><description>Pins that moved on their own, with nothing else changed, are placed directly.</description></item>
/// </list>
/// Off: the normal redraw.
/// </summary>
static class PinRedraws
{
    static bool unhooked;

    /// <summary>Pins named, module-wide.</summary>
    static int namesMade;

    /// <summary>
    /// The view the pins were last drawn in.
    /// </summary>
    static bool drawn;
    static Minimap drawnMap;
    static Minimap.MapMode drawnMode;
    static float drawnZoom;
    static Rect drawnShown;
    static Vector2 drawnPicture;

    static readonly StillWatch still = new StillWatch();
    static UnityEngine.RectTransform cameraOf;
    static Camera camera;

    /// <summary>Where each pin's render layer last was put, per map and size.</summary>
    static readonly Layer smallPins = new Layer();
    static readonly Layer smallNames = new Layer();
    static readonly Layer largePins = new Layer();
    static readonly Layer largeNames = new Layer();

    /// <summary>The animated pins seen at the last draw.</summary>
    static readonly List<Minimap.PinData> pulsing = new List<Minimap.PinData>();

    /// <summary>The tracked pins, read for the current call.</summary>
    static readonly List<Minimap.PinData> tracked = new List<Minimap.PinData>();
    static readonly List<Minimap.PinData> moving = new List<Minimap.PinData>();
    static readonly List<Vector2> movingTo = new List<Vector2>();
    static readonly bool[] moverLost = new bool[2];

    /// <summary>Which source a call read pins from.</summary>
    internal enum Mover { Trackers, Players }

    /// <summary>
    /// Whether the hook is live — still standing, and not switched off.
    /// </summary>
    internal static bool Hooked => GameHooks.CenterMap is not null && !unhooked;

    /// <summary>
    /// Whether any pin layer is still held at an offset.
    /// </summary>
    internal static bool Slid => smallPins.Held || smallNames.Held || largePins.Held || largeNames.Held;

    /// <summary>Called before any pin is drawn.</summary>
    internal static void BeforeDrawing() => BackAll();

    /// <summary>Called once the pins have been drawn.</summary>
    internal static void Drawn(Minimap map)
    {
        // Cleared before the hook check, so a call made while unhooked never leaves stale pins to
        // pulse.
        pulsing.Clear();
        if (!Hooked) return;

        Minimap.MapMode mode = map.m_mode;
        UnityEngine.UI.RawImage image = mode == Minimap.MapMode.Large ? map.m_mapImageLarge : map.m_mapImageSmall;
        // With no picture there is no view to compare against, so every later SameView is false
        // and nothing is shifted.
        if (image == null) { drawn = false; return; }

        drawnMap = map;
        drawnMode = mode;
        drawnZoom = ZoomOf(map, mode);
        drawnShown = image.uvRect;
        drawnPicture = image.rectTransform.rect.size;
        drawn = true;

        List<Minimap.PinData> pins = GameHooks.Pins(map);
        if (pins is null) return;
        // Only animated pins with a live UI element are kept; Pulse resizes exactly these while a
        // redraw is held back.
        foreach (Minimap.PinData pin in pins)
            if (pin is not null && pin.m_animate && pin.m_uiElement != null) pulsing.Add(pin);
    }

    /// <summary>Nothing is drawn while the map is off, and nothing is held.</summary>
    internal static void Off()
    {
        drawn = false;
        pulsing.Clear();
        still.Forget();
        BackAll();
    }

    /// <summary>
    /// Called after the map has been centred: decides whether the pending pin update is held back,
    /// requested, or left as it is.
    /// </summary>
    internal static void AfterCentring(Minimap map, bool askedBefore)
    {
        if (!Hooked) return;

        Minimap.MapMode mode = map.m_mode;
        bool large = mode == Minimap.MapMode.Large;
        UnityEngine.UI.RawImage image = mode == Minimap.MapMode.Large ? map.m_mapImageLarge : map.m_mapImageSmall;
        UnityEngine.RectTransform root = large ? map.m_pinRootLarge : map.m_pinRootSmall;
        // The image and root are read before the mode is checked, so a mode other than Large or
        // Small falls through here to the same early exit.
        if ((mode != Minimap.MapMode.Large && mode != Minimap.MapMode.Small) || image == null || root == null)
        {
            // A mode without pins, or the map's objects are gone.
            BackAll();
            return;
        }

        Rect shown = image.uvRect;
        Vector2 center = shown.center;
        // Scales the view centre from picture units up to map units, so the still watch measures
        // rest in the map's own distance.
        double pictures = map.m_textureSize * (double)map.m_pixelSize;
        double quiet = still.Seconds(center.x * pictures, center.y * pictures, Time.unscaledTime);
        Vector2 picture = image.rectTransform.rect.size;

        bool same = SameView(map, mode, shown, picture);
        // NaN stands for "no shift can be measured" when the view differs in anything but
        // position.
        double shift = same
            ? ScreenShift(root, drawnShown.center, center, shown.size, picture)
            : double.NaN;

        switch (RedrawRule.Decide(
            askedBefore: askedBefore,
            askedAfter: GameHooks.PinUpdateRequested(map),
            sameView: same,
            animatedShown: false,
            shiftPixels: shift,
            threshold: Settings.PinRedrawPixels.Value,
            stillSeconds: quiet))
        {
            case RedrawStep.Defer:
                GameHooks.CancelPinUpdate(map);
                Pulse(map);
                break;
            case RedrawStep.Redraw:
                GameHooks.RequestPinUpdate(map);
                break;
        }

        // Checked after the switch: a redraw that was requested, or one already pending and left
        // alone, means the layers are not shifted this frame.
        if (!GameHooks.PinUpdateRequested(map)) Follow(map);
    }

    /// <summary>
    /// Called every frame while on.
    /// </summary>
    internal static void Tick()
    {
        if (!Module.IsOn) { Off(); return; }

        Minimap map = Minimap.instance;
        if (map == null) { BackAll(); return; }
        Follow(map);
    }

    #region Hooked

    /// <summary>
    /// What is read of a pin list before a call that may change it, to compare with afterwards.
    /// </summary>
    internal struct SourceCall
    {
        internal bool Watching;
        internal bool Asked;          // GameHooks.PinUpdateRequested
        internal int Count;           // List.Count
        internal Minimap.PinData Last;// the list's last pin, or null if it was empty
        internal int NamesMade;
    }

    /// <summary>
    /// Used before a pin source updates the pin list.
    /// </summary>
    internal static SourceCall BeforeSource(Minimap map)
    {
        SourceCall at = default;
        // A null list covers a missing map and the module being off alike, so the snapshot keeps
        // Watching false and AfterSource does nothing.
        List<Minimap.PinData> pins = map != null && Module.IsOn ? GameHooks.Pins(map) : null;
        if (pins is null) return at;

        at.Watching = true;
        at.Asked = GameHooks.PinUpdateRequested(map);
        at.Count = pins.Count;
        // The last pin is kept as an identity; an append or a removal at the end shows up as a
        // different reference even when the count is unchanged.
        at.Last = pins.Count > 0 ? pins[pins.Count - 1] : null;
        at.NamesMade = namesMade;
        return at;
    }

    /// <summary>
    /// Used after a pin source updated the pin list. When the call only moved pins, they are placed directly
    /// and the pin update it asked for is cancelled.
    /// </summary>
    internal static void AfterSource(Minimap map, SourceCall call, Mover source)
    {
        // Once a source is marked lost, its calls always end in the game's normal redraw.
        if (!call.Watching || !Module.IsOn || moverLost[(int)source] || map == null) return;

        List<Minimap.PinData> pins = GameHooks.Pins(map);
        if (pins is null) return;
        int after = pins.Count;
        bool sameLast = (after > 0 ? pins[after - 1] : null) == call.Last;

        if (!PinMoves.OnlyMoved(call.Asked, GameHooks.PinUpdateRequested(map), call.Count, after,
            sameLast, call.NamesMade, namesMade)) return;

        if (!Sliding(map, out bool large, out Rect shown, out Vector2 picture)) return;

        IList<Minimap.PinData> candidates;
        if (source == Mover.Players)
        {
            IList<Minimap.PinData> arrived = GameHooks.PlayerPins(map);
            // Player pins are preferred; when that list cannot be read, every pin is checked
            // instead.
            candidates = arrived ?? pins;
        }
        else
        {
            // Tracked pins are read into the shared list when possible, which narrows the pins
            // checked.
            candidates = Cartur.TrackedPins(tracked) ? tracked : pins;
        }

        // Nothing is cancelled unless every candidate could be placed; a single pin that needs a
        // redraw leaves the game's update standing.
        if (!MovePins(map, large, candidates)) return;

        GameHooks.CancelPinUpdate(map);
        Pulse(map);
    }

    /// <summary>Used by the source patches — a name made this call.</summary>
    internal static void NameMade() => namesMade++;

    /// <summary>A source can no longer be watched.</summary>
    internal static void MoverLost(Mover source) => moverLost[(int)source] = true;

    #endregion
    #region Writing

    /// <summary>
    /// Puts the pins back on the unshifted layer and asks for a redraw.
    /// </summary>
    internal static void Release()
    {
        // Off runs first so the layers are back at the game's place before the redraw is
        // requested.
        Off();
        if (!Hooked) return;

        Minimap map = Minimap.instance;
        if (map != null) GameHooks.RequestPinUpdate(map);
    }

    /// <summary>
    /// Releases the pins for good.
    /// </summary>
    internal static void Unhook()
    {
        unhooked = true;
        Off();
    }

    #endregion
    #region Offsets

    /// <summary>
    /// The pictures' shift as an offset of the pin layers, or <see cref="PinRedraws.BackAll"/>.
    /// </summary>
    private static void Follow(Minimap map)
    {
        if (!Sliding(map, out bool large, out Rect shown, out Vector2 picture))
        {
            BackAll();
            // A view that differs only in zoom, mode or size cannot be followed by a shift, so a
            // redraw is asked for once if none is pending.
            if (ViewChanged(map) && !GameHooks.PinUpdateRequested(map))
                GameHooks.RequestPinUpdate(map);
            return;
        }

        RedrawRule.LocalShift(
            drawnShown.x, drawnShown.y, shown.x, shown.y, shown.width, shown.height,
            drawnPicture.x, drawnPicture.y, out double lx, out double ly);
        // A zero-sized view can give NaN or infinity, and writing that to a layer would move it
        // somewhere it cannot be seen.
        if (double.IsNaN(lx) || double.IsNaN(ly) || double.IsInfinity(lx) || double.IsInfinity(ly))
        {
            BackAll();
            return;
        }

        Vector2 offset = new Vector2((float)lx, (float)ly);
        // Only the showing side is shifted; the other side's layers go back, so switching modes
        // never leaves an offset behind.
        if (large)
        {
            largePins.Place(map.m_pinRootLarge, offset);
            largeNames.Place(map.m_pinNameRootLarge, offset);
            smallPins.Back();
            smallNames.Back();
        }
        else
        {
            smallPins.Place(map.m_pinRootSmall, offset);
            smallNames.Place(map.m_pinNameRootSmall, offset);
            largePins.Back();
            largeNames.Back();
        }
    }

    /// <summary>
    /// Whether the pins may be shifted: the showing side and the picture it shows, when the view is the one drawn.
    /// </summary>
    private static bool Sliding(Minimap map, out bool large, out Rect shown, out Vector2 picture)
    {
        large = false;
        shown = default;
        picture = default;

        // A threshold of zero or less, or NaN, turns the shifting off; the negated comparison
        // makes NaN count as off.
        if (!Module.IsOn || !Hooked || map == null || !(Settings.PinRedrawPixels.Value > 0)) return false;

        Minimap.MapMode mode = map.m_mode;
        large = mode == Minimap.MapMode.Large;
        if (!large && mode != Minimap.MapMode.Small) return false;

        UnityEngine.UI.RawImage image = large ? map.m_mapImageLarge : map.m_mapImageSmall;
        if (image == null) return false;

        shown = image.uvRect;
        picture = image.rectTransform.rect.size;
        return SameView(map, mode, shown, picture);
    }

    /// <summary>
    /// Whether the view shown differs from the one the pins were drawn in.
    /// </summary>
    private static bool ViewChanged(Minimap map)
    {
        // Returns false whenever nothing was drawn for this map, so a first frame or a new map
        // never forces a redraw.
        if (!Module.IsOn || !Hooked || map == null || !(Settings.PinRedrawPixels.Value > 0)
            || !drawn || drawnMap != map) return false;

        Minimap.MapMode mode = map.m_mode;
        bool large = mode == Minimap.MapMode.Large;
        if (!large && mode != Minimap.MapMode.Small) return false;

        UnityEngine.UI.RawImage image = large ? map.m_mapImageLarge : map.m_mapImageSmall;
        return image != null && !SameView(map, mode, image.uvRect, image.rectTransform.rect.size);
    }

    /// <summary>
    /// Whether the view being set matches the one the pins were last drawn in, apart from its position —
    /// false when nothing was drawn.
    /// </summary>
    private static bool SameView(Minimap map, Minimap.MapMode mode, Rect shown, Vector2 picture)
        => drawn && drawnMap == map && drawnMode == mode
            && drawnZoom == ZoomOf(map, mode) && drawnShown.width == shown.width
            && drawnShown.height == shown.height && Same(drawnPicture, picture);

    #endregion
    #region Moving

    /// <summary>
    /// Places the candidate pins at their positions in the drawn view. Returns false, moving nothing,
    /// when a pin needs a full redraw.
    /// </summary>
    private static bool MovePins(Minimap map, bool large, IList<Minimap.PinData> candidates)
    {
        UnityEngine.RectTransform root = large ? map.m_pinRootLarge : map.m_pinRootSmall;
        if (root == null) return false;

        // The layer's axes in screen units, to measure how far a pin would move on screen.
        Camera cam = CameraOf(root);
        Vector3 at = root.position;
        Vector2 center = RectTransformUtility.WorldToScreenPoint(cam, at);
        Vector2 across = RectTransformUtility.WorldToScreenPoint(cam, at + root.TransformVector(Vector3.right)) - center;
        Vector2 up = RectTransformUtility.WorldToScreenPoint(cam, at + root.TransformVector(Vector3.up)) - center;

        double step = PinMoves.StepOf(Settings.MovingPinStep.Value);
        float fade = GameHooks.SharedMapFade(map);
        int size = map.m_textureSize;
        float panZoom = map.m_pixelSize;

        // Pins are placed in the view they were drawn in, not the one shown now; the layer's
        // offset supplies the rest of the pan.
        Rect view = drawnShown;   // The view the pins are placed by
        moving.Clear();
        movingTo.Clear();
        try
        {
            // First pass only decides; nothing is written until every candidate has passed, so a
            // late Redraw leaves all pins untouched.
            for (int i = 0; i < candidates.Count; i++)
            {
                Minimap.PinData pin = candidates[i];
                if (pin is null) continue;

                PinMoves.MapPoint(pin.m_pos.x, pin.m_pos.z, size, panZoom, out float mx, out float my);
                bool within = PinMoves.Inside(mx, my, view.xMin, view.yMin, view.xMax, view.yMax);

                RectTransform ui = pin.m_uiElement;
                bool hasUi = ui != null;
                bool parented = false;
                double distance = double.NaN;
                float x = 0, y = 0;
                if (hasUi)
                {
                    parented = ui.parent == root;
                    PinMoves.Place(mx, my, view.xMin, view.yMin, view.width, view.height,
                        drawnPicture.x, drawnPicture.y, out x, out y);
                    Vector2 drawn = ui.anchoredPosition;
                    distance = PinMoves.ScreenLength(x - drawn.x, y - drawn.y, across.x, across.y, up.x, up.y);
                }

                bool visible = GameHooks.KindShown(map, pin.m_type)
                    && (fade > 0 || pin.m_ownerID == 0);

                PinStep pinStep = PinMoves.ForPin(hasUi, parented, within, visible, distance, step);
                if (pinStep == PinStep.Move)
                {
                    moving.Add(pin);
                    movingTo.Add(new Vector2(x, y));
                    continue;
                }
                if (pinStep == PinStep.Redraw) return false;
            }

            for (int i = 0; i < moving.Count; i++)
            {
                Minimap.PinData p = moving[i];
                Vector2 to = movingTo[i];
                p.m_uiElement.anchoredPosition = to;
                RectTransform text = p.m_NamePinData?.PinNameRectTransform;
                // The name label is set to the same local position as its pin, so the name keeps
                // following it.
                if (text != null) text.anchoredPosition = to;

                Drawing.Moved(p);
            }
            return true;
        }
        finally
        {
            // The shared lists are emptied on every exit, including an early return or an
            // exception.
            moving.Clear();
            movingTo.Clear();
        }
    }

    /// <summary>
    /// Sets the size of every animated pin for the current time, as the game's own pulse would,
    /// while their redraw is held back.
    /// </summary>
    private static void Pulse(Minimap map)
    {
        if (pulsing.Count == 0) return;

        float pinSize = map.m_mode == Minimap.MapMode.Large ? map.m_pinSizeLarge : map.m_pinSizeSmall;
        // Uses game time, as the pulse it stands in for does, not the unscaled time the still
        // watch uses.
        float now = Time.time;
        foreach (var p in pulsing)
        {
            RectTransform ui = p.m_uiElement;
            if (ui == null || !p.m_animate) continue;

            float size = PinMoves.PulseSize(pinSize, p.m_doubleSize, now);
            ui.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, size);
            ui.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, size);
        }
    }

    /// <summary>Every pin layer is put back at the game's place.</summary>
    private static void BackAll()
    {
        smallPins.Back();
        smallNames.Back();
        largePins.Back();
        largeNames.Back();
    }

    #endregion
    #region Helpers

    /// <summary>
    /// A map's current zoom for the given mode.
    /// </summary>
    private static float ZoomOf(Minimap map, Minimap.MapMode mode)
        => mode == Minimap.MapMode.Large ? map.LargeZoom : map.SmallZoom;

    /// <summary>
    /// Exact comparison of two <see cref="Vector2"/>s.
    /// </summary>
    private static bool Same(Vector2 a, Vector2 b) => a.x == b.x && a.y == b.y;

    /// <summary>
    /// The screen distance a layer's shift covers, at the layer's own position, or NaN
    /// when there is none.
    /// </summary>
    private static double ScreenShift(RectTransform layer, Vector2 from, Vector2 to, Vector2 shown, Vector2 picture)
    {
        RedrawRule.LocalShift(
            from.x, from.y, to.x, to.y, shown.x, shown.y, picture.x, picture.y, out double lx, out double ly);
        if (double.IsNaN(lx) || double.IsNaN(ly)) return double.NaN;

        Vector3 local = layer.TransformVector(new Vector3((float)lx, (float)ly, 0));
        Camera camera = CameraOf(layer);
        Vector3 at = layer.position;
        Vector2 screen = RectTransformUtility.WorldToScreenPoint(camera, at);
        return (RectTransformUtility.WorldToScreenPoint(camera, at + local) - screen).magnitude;
    }

    /// <summary>The camera the canvas projects with.</summary>
    /// <remarks>Cached for the last layer asked.</remarks>
    private static Camera CameraOf(RectTransform layer)
    {
        if (cameraOf != layer)
        {
            cameraOf = layer;
            Canvas canvas = layer.GetComponentInParent<Canvas>();
            Canvas root = canvas != null ? canvas.rootCanvas : null;
            // An overlay canvas projects with a null camera, which is how RectTransformUtility
            // expects screen-space overlay to be passed.
            camera = root != null && root.renderMode != RenderMode.ScreenSpaceOverlay ? root.worldCamera : null;
        }
        return camera;
    }

    /// <summary>
    /// One pin layer's held offset — the rule is <see cref="PinSlide"/>; this owns the root it keeps it on.
    /// </summary>
    private sealed class Layer
    {
        private UnityEngine.RectTransform root;
        private readonly PinSlide slide = new PinSlide();

        /// <summary>Whether <see cref="Back"/> has anything to do.</summary>
        internal bool Held => slide.Held;

        /// <summary>Set to where the game put it, plus <paramref name="offset"/> — its scale and rotation applied, as
        /// Unity applies an anchored position to a scaled parent.</summary>
        internal void Place(UnityEngine.RectTransform layer, UnityEngine.Vector2 offset)
        {
            if (layer == null) { Back(); return; }
            // A new root object has its own base; the old one is put back first so it is not left
            // shifted.
            if (layer != root) { Back(); root = layer; slide.Forget(); }

            // The offset is in the layer's own units; scaling and rotating it gives the step in
            // the parent's anchored space.
            UnityEngine.Vector3 shift = layer.localRotation
                * UnityEngine.Vector3.Scale(layer.localScale, new UnityEngine.Vector3(offset.x, offset.y, 0));
            UnityEngine.Vector2 at = layer.anchoredPosition;
            slide.To(at.x, at.y, shift.x, shift.y, out float x, out float y);
            // Skipping an unchanged write avoids a layout rebuild on every frame.
            if (x != at.x || y != at.y) layer.anchoredPosition = new UnityEngine.Vector2(x, y);
        }

        /// <summary>
        /// Back to the game's place — a held root that is gone is only forgotten.
        /// </summary>
        internal void Back()
        {
            if (!slide.Held) return;
            // A destroyed root cannot be written to, so the held state is only dropped.
            if (root == null) { slide.Forget(); root = null; return; }

            UnityEngine.Vector2 at = root.anchoredPosition;
            if (slide.Back(at.x, at.y, out float x, out float y))
            {
                if (x != at.x || y != at.y) root.anchoredPosition = new UnityEngine.Vector2(x, y);
            }
        }
    }

    #endregion
}
