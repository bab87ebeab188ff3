/*
 * Pure arithmetic for moving pins without redrawing. It maps a world point to map coordinates and
 * places that point in the shown picture. It measures a move in screen units and picks Redraw,
 * Move or Keep for a pin.
 */
using System;

namespace MapViewRules
{
    /// <summary>
    /// The arithmetic of moving pins without redrawing the map: where a world position lands on the
    /// map, how far a pin moved on screen, and what to do with it.
    /// </summary>
    internal static class PinMoves
    {
        internal const double EveryMove = 0.001;

        /// <summary>The step a setting gives; anything not positive and finite moves at every change.</summary>
        internal static double StepOf(double setting)
        {
            // Zero, negative, NaN and infinite settings all give 0.001; a setting of 2 stays 2.
            return setting > 0d && !double.IsInfinity(setting) ? setting : EveryMove;
        }

        internal static bool OnlyMoved(bool askedBefore, bool askedAfter, int countBefore, int countAfter, bool sameLast, int namesMadeBefore, int namesMadeAfter)
        {
            // True only if no redraw was asked before and one is asked after, with the same pin
            // count, the same last pin and no names made. A count that goes from 12 to 13 gives
            // false.
            return !askedBefore && askedAfter && countBefore == countAfter && sameLast && namesMadeBefore == namesMadeAfter;
        }

        internal static void MapPoint(float x, float z, int textureSize, float pixelSize, out float mx, out float my)
        {
            // half uses integer division. With textureSize 2048 and pixelSize 12, x = 1200 gives
            // (100 + 1024) / 2048 ≈ 0.549, and x = 0 gives 0.5.
            int half = textureSize / 2;
            mx = (x / pixelSize + half) / textureSize;
            my = (z / pixelSize + half) / textureSize;
        }

        internal static bool Inside(float mx, float my, float xMin, float yMin, float xMax, float yMax)
        {
            // The test is strict, so a point exactly on an edge counts as outside.
            return mx > xMin && mx < xMax && my > yMin && my < yMax;
        }

        internal static void Place(float mx, float my, float xMin, float yMin, float shownWidth, float shownHeight, float pictureWidth, float pictureHeight, out float x, out float y)
        {
            // For example, mx 0.55, xMin 0.5, shownWidth 0.1 and pictureWidth 400 give x = 200.
            x = (mx - xMin) / shownWidth * pictureWidth;
            y = (my - yMin) / shownHeight * pictureHeight;
        }

        internal static double ScreenLength(double dx, double dy, double xUnitX, double xUnitY, double yUnitX, double yUnitY)
        {
            // This projects the map delta onto screen axes. With unit axes, dx 3 and dy 4 give a
            // length of 5.
            double screenX = dx * xUnitX + dy * yUnitX;
            double screenY = dx * xUnitY + dy * yUnitY;
            return Math.Sqrt(screenX * screenX + screenY * screenY);
        }

        internal static PinStep ForPin(bool drawn, bool onLayer, bool insideDrawn, bool shownByGame, double screenMove, double threshold)
        {
            // A threshold that is not positive, NaN included, always redraws.
            if (!(threshold > 0d)) return PinStep.Redraw;
            // An undrawn pin forces a redraw only if it is now inside and shown by the game;
            // otherwise it is kept.
            if (!drawn) return insideDrawn && shownByGame ? PinStep.Redraw : PinStep.Keep;
            // A drawn pin that left the layer or the area, or whose move is NaN, infinite or
            // negative, redraws.
            if (!onLayer || !insideDrawn || double.IsNaN(screenMove) || double.IsInfinity(screenMove) || screenMove < 0d) return PinStep.Redraw;
            return screenMove >= threshold ? PinStep.Move : PinStep.Keep;
        }

        internal static float PulseSize(float pinSize, bool doubleSize, float time)
        {
            // The factor swings between 0.6 and 1.0. A doubled 32 pin ranges from 38.4 to 64.
            return (doubleSize ? pinSize * 2f : pinSize) * (0.8f + (float)Math.Sin(time * 5f) * 0.2f);
        }
    }
}
