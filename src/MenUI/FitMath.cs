using System;

namespace MenUI
{
    /// <summary>
    /// How a menu is to be fitted when its buttons reach past the window. Pure geometry:
    /// no Unity objects, trivial to check.
    /// </summary>
    internal static class FitMath
    {
        private const float Tiny = 0.0001f;

        /// <summary>
        /// What a scale and a shift, about the menu's pivot, should be so that the buttons - <paramref name="bottom"/> to
        /// <paramref name="top"/> - end up between <paramref name="low"/> and <paramref name="high"/>.
        /// </summary>
        /// <param name="anchor">
        /// Which buttons stay put: 0 = the bottom one, 1 = the top one (the main menu), 0.5 = the middle (the in-game menu).
        /// </param>
        /// <param name="smallest">The smallest the buttons may get before the list is moved, as a fraction of their size.</param>
        /// <returns>
        /// Whether <paramref name="bottom"/> lies below <paramref name="low"/> or <paramref name="top"/> above
        /// <paramref name="high"/> - that is, whether any button reaches past the window - and then
        /// <paramref name="scale"/> and <paramref name="shift"/> undo it.
        /// </returns>
        internal static bool Solve(float bottom, float top, float pivot, float low, float high, float anchor,
                                   FitMode mode, float smallest, out float scale, out float shift)
        {
            // With nothing to fit, the caller gets a scale of 1 and no shift, which leave the menu
            // as it is.
            scale = 1f;
            shift = 0f;

            float height = top - bottom;        // the length of the buttons
            float room   = high - low;          // the length of the window's usable height
            // A list with no height or a window with no room can't be solved; NaN fails the
            // comparisons, so it is tested on its own.
            if (height <= Tiny || room <= Tiny || float.IsNaN(height) || float.IsNaN(room))
            {
                return false;
            }

            if (bottom >= low - Tiny && top <= high + Tiny)
            {
                return false;                   // every button is on screen
            }

            // Clamped here so that a setting out of range can't flip the anchor outside the list
            // or shrink the buttons to nothing.
            anchor   = Math.Max(0f, Math.Min(1f, anchor));
            smallest = Math.Max(0.05f, Math.Min(1f, smallest));

            float point   = bottom + anchor * height;        // the point that stays put
            // For example, 900 units of buttons in 600 of room give 0.667; a list that already
            // fits gives 1.
            float fitting = Math.Min(1f, room / height);     // the factor at which the buttons fit altogether

            // The biggest the factor may be for the anchored point to stay where it is: the buttons below it must
            // stay above the low edge, those above it below the high edge...
            float pulledApart = 1f;
            float spanDown    = point - bottom;
            float spanUp      = top - point;
            if (spanDown > Tiny)
            {
                // For example, a point 300 above the low edge with 400 of buttons below it allows
                // a factor of 0.75.
                pulledApart = Math.Min(pulledApart, (point - low) / spanDown);
            }

            if (spanUp > Tiny)
            {
                pulledApart = Math.Min(pulledApart, (high - point) / spanUp);
            }

            // ...and the point itself has to be on screen.
            if (point < low - Tiny || point > high + Tiny)
            {
                // With the point off screen, shrinking about it alone can't fit the buttons, so
                // every mode falls back to the fitting factor or the smallest size.
                pulledApart = 0f;
            }

            float goesTo;
            switch (mode)
            {
                // The list moves first; the buttons shrink only as far as it takes to fit altogether.
                case FitMode.MoveUpThenShrink:
                    goesTo = fitting;
                    break;

                // The buttons shrink about the anchored point as far as it takes; only if that can't be done are
                // they shrunk to fit and moved.
                case FitMode.ShrinkOnly:
                    // Zero here means shrinking about the point can't work, so the factor that
                    // fits the whole height is taken and the list moves.
                    goesTo = pulledApart > Tiny ? pulledApart : fitting;
                    break;

                // The buttons shrink about the anchored point down to the smallest size; then the list moves too.
                default:
                    // Never below the fitting factor's reach: when even the smallest size is too
                    // big, the factor that fits altogether is used, so no button is left off
                    // screen.
                    goesTo = pulledApart >= smallest ? pulledApart : Math.Min(smallest, fitting);
                    break;
            }

            // Kept above zero so a scale of zero can never be written to the menu.
            goesTo = Math.Max(Tiny, Math.Min(1f, goesTo));

            float newBottom = point - goesTo * spanDown;
            float newTop    = point + goesTo * spanUp;
            // At the fitting factor the new height equals the room, so at most one edge overshoots
            // and one shift puts both edges inside.
            float up        = 0f;
            if (newBottom < low)
            {
                up = low - newBottom;
            }
            else if (newTop > high)
            {
                up = high - newTop;
            }

            newTop += up;

            scale = goesTo;
            // The shift is measured from where the top lands when scaled about the pivot, because
            // the caller's scale is applied about the pivot, not the anchored point.
            shift = newTop - (pivot + goesTo * (top - pivot));

            // A solution this close to no change is reported as nothing to do.
            return Math.Abs(1f - scale) > Tiny || Math.Abs(shift) > Tiny;
        }
    }
}
