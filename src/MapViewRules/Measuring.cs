using UnityEngine;

namespace MapViewRules
{
    // When a view's shift is worth a redraw: rules about numbers alone, with
    // nothing asked of a view.
    internal static class RedrawRule
    {
        internal const double SettleSeconds = 0.1;      // a shift at rest this long
        internal const double SettleFromPixels = 0.05;  // may be redrawn for this small a shift
        internal const double StillMetres = 0.01;       // what a position counts as not having moved

        // What to do about a view's shift, given whether a redraw was asked before
        // and after this step, whether the view is the same one, whether an
        // animation is shown, the shift in pixels (NaN: not measured), the
        // threshold and how long the shift has been at rest. A shift at or above
        // the threshold, or a settled one, is redrawn; one that was asked about
        // and has fallen back under the threshold unsettled is deferred.
        internal static RedrawStep Decide(
            bool askedBefore, bool askedAfter, bool sameView, bool animatedShown,
            double shiftPixels, double threshold, double stillSeconds)
        {
            // A threshold of zero, negative or NaN turns the rule off; so does a redraw already
            // asked for, a new view, an animation or an unmeasured shift.
            if (!(threshold > 0) || askedBefore || !sameView || animatedShown
                || !Measured(shiftPixels))
            {
                return RedrawStep.Leave;
            }

            // A shift under 0.05 pixels never counts as settled, so a view at rest isn't redrawn
            // again and again for nothing.
            bool settled = stillSeconds >= SettleSeconds && shiftPixels >= SettleFromPixels;

            if (askedAfter)
            {
                // Asked for by this step but too small and not settled: held back rather than
                // redrawn for a shift that is still moving.
                if (shiftPixels < threshold && !settled) { return RedrawStep.Defer; }
                return RedrawStep.Leave;
            }

            if (shiftPixels >= threshold || settled)
            {
                return RedrawStep.Redraw;
            }
            return RedrawStep.Leave;
        }

        // The shift between two points on screen, in picture pixels, from the
        // size the picture is shown at and its own size. NaN where the sizes
        // don't allow it.
        internal static void LocalShift(
            double fromX, double fromY, double toX, double toY,
            double shownWidth, double shownHeight, double pictureWidth, double pictureHeight,
            out double x, out double y)
        {
            // Negated comparisons make NaN sizes fail too; a shown size of zero would divide by
            // zero.
            if (!(shownWidth > 0) || !(shownHeight > 0) || !(pictureWidth >= 0) || !(pictureHeight >= 0))
            {
                x = y = double.NaN;
                return;
            }
            // Half the shown width moved on a picture twice as wide gives a shift of the full
            // shown width, in picture pixels.
            x = (fromX - toX) / shownWidth * pictureWidth;
            y = (fromY - toY) / shownHeight * pictureHeight;
        }

        private static bool Measured(double value)
        {
            return !double.IsNaN(value) && !double.IsInfinity(value) && value >= 0;
        }
    }

    // How long a position has been at rest, for RedrawRule: a move past
    // StillMetres starts the count over.
    internal sealed class StillWatch
    {
        private bool anchored;
        private double anchorX;
        private double anchorY;
        private double since;

        // Seconds the position has stayed within StillMetres of where it came to
        // rest. now is seconds; NaN is time the clock hasn't given, and counts for nothing.
        internal double Seconds(double x, double y, double now)
        {
            double dx = x - anchorX, dy = y - anchorY;
            // Written as a negated <= so a NaN position counts as moved.
            bool apart = !(dx * dx + dy * dy <= RedrawRule.StillMetres * RedrawRule.StillMetres);

            if (!anchored || apart || double.IsNaN(now))
            {
                // NaN time leaves the watch unanchored, so the next call with a real clock starts
                // counting from there.
                anchored = !double.IsNaN(now);
                anchorX = x;
                anchorY = y;
                since = now;
                return 0;
            }

            double result = now - since;
            // A clock that went back gives zero, never a negative rest.
            return result > 0 ? result : 0;
        }
        internal void Forget() { anchored = false; }
    }
}
