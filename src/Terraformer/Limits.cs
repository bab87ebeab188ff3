/*
 * Holds the size and lift limits read from the mod's settings, normalised on construction, and
 * decides whether a square tool may be stretched into a rectangle.
 */
using System;

namespace Terraformer
{
    /// <summary>How far the tools may be sized and lifted, as the settings say.</summary>
    internal readonly struct Limits
    {
        internal Limits(float largestRadius, bool squaresResize, int largestSquare, float largestLift, bool liftCanDig, RectanglesFor rectangles = RectanglesFor.EverySquareTool)
        {
            // A largest radius below 0.5, including a negative one, becomes 0.5. The lift limit is
            // kept as a magnitude.
            LargestRadius = Math.Max(0.5f, largestRadius);
            SquaresResize = squaresResize;
            LargestSquare = Footprint.OddWithin(largestSquare);
            LargestLift = Math.Abs(largestLift);
            LiftCanDig = liftCanDig;
            Rectangles = rectangles;
        }

        internal RectanglesFor Rectangles { get; }

        /// <summary>
        /// Only square tools qualify, and only when squares resize. Slope tools then always
        /// qualify; other square tools qualify only when every square tool is allowed.
        /// </summary>
        internal bool AllowsRectangle(Facts facts) =>
            facts.Square && SquaresResize && (facts.Slopes || Rectangles == RectanglesFor.EverySquareTool);

        internal float LargestRadius { get; }
        internal bool SquaresResize { get; }
        internal int LargestSquare { get; }
        internal float LargestLift { get; }
        internal bool LiftCanDig { get; }

        internal static Limits Now =>
            new Limits(Settings.LargestRadius.Value, Settings.SquaresResize.Value, Settings.LargestSquare.Value,
                       Settings.LargestLift.Value, Settings.LiftCanDig.Value, SlopeTool.RectanglesNow);
    }
}
