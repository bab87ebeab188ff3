using System;
using UnityEngine;

namespace Terraformer
{
    /// <summary>
    /// What the amount each way says, where it is drawn, and which line it is the mark for — the
    /// rule every shape agrees to, so that one that rises cannot mark a different plane from one
    /// that digs.
    /// </summary>
    internal static class DepthLines
    {
        /// <summary>
        /// What is enough of a lift or dig for a line to be shown.
        /// </summary>
        internal const float Least = 0.001f;

        /// <summary>The lift shown for a piece — only for the precision tools, nothing for the rest.</summary>
        internal static float LiftShown(bool precisionRaise, bool precisionLower, float lift)
            => (precisionRaise || precisionLower) ? lift : 0f;

        /// <summary>Whether the line belongs with digging down, with rising above the ground, or with neither.</summary>
        internal static DepthLine KindOf(float lift)
            => lift > Least ? DepthLine.Lift : lift < -Least ? DepthLine.Dug : DepthLine.None;

        /// <summary>
        /// Where the line is drawn — the height the numbers are read from, pushed by the
        /// amount it is showing, up for a lift and down for a dig.
        /// </summary>
        /// <param name="height">The height the numbers are read from.</param>
        /// <param name="lift">How far the drawn line sits above <paramref name="height"/> — negative when it is dug.</param>
        internal static float LineHeight(float height, float lift) => height + lift;

        /// <summary>Whether the kind of line calls for posts at the corners — only a dug one does.</summary>
        internal static bool OnPoints(DepthLine kind) => kind == DepthLine.Dug;

        /// <summary>Where this tool's line is drawn — raised by <paramref name="above"/> for a dug line only.</summary>
        internal static float DrawnHeight(DepthLine kind, float line, float above)
            => kind == DepthLine.Dug ? line + above : line;

        /// <summary>
        /// Fills <paramref name="into"/> with a post for each corner of a dug line — the ground under
        /// it raised by <paramref name="above"/>, and the line — and says how many were written.
        /// </summary>
        /// <param name="line">Where the line is.</param>
        /// <param name="above">How far above the ground each post starts.</param>
        internal static int Posts(
            ValueTuple<double, double>[] corners,
            Func<double, double, float> groundAt,
            float above,
            float line,
            DepthLine kind,
            ValueTuple<double, double, float, float>[] into)
        {
            // Only a dug line gets posts; a null corner array writes nothing.
            if (kind != DepthLine.Dug || corners == null)
            {
                return 0;
            }

            // The output array caps how many posts are written, so corners beyond its length are
            // left out.
            int count = Math.Min(corners.Length, into.Length);
            for (int k = 0; k < count; k++)
            {
                (double x, double z) = corners[k];
                // Each post runs from the ground under the corner, raised by above, to the line
                // height.
                into[k] = (x, z, groundAt(x, z) + above, line);
            }

            return count;
        }
    }
}
