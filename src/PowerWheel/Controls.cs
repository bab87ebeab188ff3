using System;
using UnityEngine;
using UnityEngine.UI;
using Valheim.UI;

namespace PowerWheel;

/// <summary>
///  What the wheel reads in place of the game's own while it is ours: the release of the power key, a right
///  click that picks, and the pointer resting in the wheel's centre; otherwise the game's own readings stand.
/// </summary>
internal static class Controls
{
    static RadialBase radial;
    /// <summary>
    ///  What's replaced: what they were when the wheel began to use them, restored when it stops.
    /// </summary>
    static Func<bool> gameRelease, gameConfirm, gameBack;
    static Func<Vector2> gameMouse;
    /// <summary>
    /// Kept as fixed instances so Install and Restore can tell our readers from the game's by
    /// reference.
    /// </summary>
    static readonly Func<bool> OurRelease = Release, OurConfirm = Confirm, OurBack = Back;
    static readonly Func<Vector2> OurMouse = Mouse;

    internal static Via Via = Via.Click;

    /// <summary>
    /// Saves the game's readers only where they aren't already ours, so a second Install never
    /// saves ours as the game's and loses them.
    /// </summary>
    internal static void Install(RadialBase on)
    {
        radial = on;
        if (on.GetReleaseToUse != OurRelease) gameRelease = on.GetReleaseToUse;
        if (on.GetConfirm != OurConfirm) gameConfirm = on.GetConfirm;
        if (on.GetBack != OurBack) gameBack = on.GetBack;
        if (on.GetMouseDirection != OurMouse) gameMouse = on.GetMouseDirection;
        on.GetReleaseToUse = OurRelease;
        on.GetConfirm = OurConfirm;
        on.GetBack = OurBack;
        on.GetMouseDirection = OurMouse;
    }

    /// <summary>
    /// Puts back only the readers still ours; one the game has since replaced is left as it is.
    /// </summary>
    internal static void Restore()
    {
        if (radial == null) return;
        if (radial.GetReleaseToUse == OurRelease) radial.GetReleaseToUse = gameRelease;
        if (radial.GetConfirm == OurConfirm) radial.GetConfirm = gameConfirm;
        if (radial.GetBack == OurBack) radial.GetBack = gameBack;
        if (radial.GetMouseDirection == OurMouse) radial.GetMouseDirection = gameMouse;
    }

    static bool Ours()
        => Module.IsOn && Wheel.IsOurs(radial);

    /// <summary>
    /// A failure in Released leaves null, and the game's own reading then decides.
    /// </summary>
    static bool Release()
    {
        if (Ours())
        {
            bool? released = null;
            Module.Guard("reading the key's release", () => released = Released());
            if (released != null) return (bool)released;
        }
        return gameRelease?.Invoke() ?? false;
    }

    static bool Released()
    {
        // Losing focus would hide the key's release, so the wheel closes instead of waiting on it.
        if (!Application.isFocused)
        {
            KeyLog.Line("The game lost the focus with the wheel open: it closes without a change.");
            radial.QueuedClose();
            return false;
        }
        switch (Keys.WheelKey())
        {
            case KeyState.Held: return false;
            case KeyState.Released:
                KeyLog.Line("The key let go with the wheel open: it picks what the pointer points at, by"
                          + " \"Letting go of the key\" (nothing, if the pointer has no direction; a \"chosen by"
                          + " Release\" line follows when it picks).");
                Via = Via.Release;
                return true;
            // Any state other than held or released closes the wheel unchanged.
            default:
                KeyLog.Line("The key that opened the wheel can't be read: the wheel closes without a change.");
                radial.QueuedClose();
                return false;
        }
    }

    static bool Confirm()
    {
        if (Ours())
        {
            bool right = false;
            Module.Guard("reading a right click in the wheel", () => right = RightClickPicks());
            if (right) { Via = Via.RightClick; return true; }
        }
        // Checked after our right click, so a right click that picks is counted as RightClick, not
        // Click.
        if (gameConfirm?.Invoke() == true) { Via = Via.Click; return true; }
        return false;
    }

    static bool Back()
    {
        if (Ours())
        {
            bool right = false;
            Module.Guard("reading a right click in the wheel", () => right = RightClickPicks());
            // A right click that picks must not also count as going back, or the wheel would close
            // without using the choice.
            if (right) return false;
        }
        return gameBack?.Invoke() ?? false;
    }

    static Vector2 Mouse()
    {
        if (Ours())
        {
            Vector2? centre = null;
            Module.Guard("reading the pointer in the wheel", () => centre = InCentre());
            if (centre != null) return (Vector2)centre;
        }
        return gameMouse?.Invoke() ?? Vector2.zero;
    }

    /// <summary>
    ///  A right click that picks: only where the setting says so, on the button's release, and not from a
    ///  gamepad's pointer.
    /// </summary>
    static bool RightClickPicks()
        => Settings.RightClick.Value == RightClickChoice.PicksAndUses
        && ZInput.GetMouseButtonUp(1) && !ZInput.IsGamepadMouseActive();

    /// <summary>
    /// Null hands the reading back to the game.
    /// </summary>
    static Vector2? InCentre()
    {
        // Only while the pointer rests inside the central circle: there it points toward the element already
        // chosen, or nowhere; elsewhere the game's own reading stands.
        Vector2 rel = (Vector2)ZInput.pointerPosition - radial.InfoPosition;
        if (!PowerRules.InCentre(rel.x, rel.y, Wheel.IconDistance)) return null;
        RadialMenuElement hover = Wheel.CurrentElement;
        if (hover == null) return Vector2.zero;
        Vector2 toward = (Vector2)hover.ElementTransform.position - radial.InfoPosition;
        // A zero offset can't be normalized, so it points nowhere.
        return toward.sqrMagnitude > 0 ? toward.normalized : Vector2.zero;
    }
}
