using System;
using Terraformer;

namespace Terraformer
{
    /// <summary>
    /// A reach of ground around one square region, read before a command works there and written
    /// back after: its height and paint changes and which points they touch.
    /// </summary>
    internal sealed class Ground
    {
        /// <summary>
        /// The reach's width in squares; its arrays hold (Width + 1) points per row.
        /// </summary>
        internal int Width;

        /// <summary>
        /// The world square of the reach's first column and row.
        /// </summary>
        internal int OriginX;

        internal int OriginZ;

        /// <summary>
        /// LevelDelta, SmoothDelta and ModifiedHeight are indexed row * (Width + 1) + column, as in
        /// SlopeStroke.ApplyTo.
        /// </summary>
        internal float[] LevelDelta;

        internal float[] SmoothDelta;

        internal bool[] ModifiedHeight;

        internal UnityEngine.Color[] PaintMask;

        internal bool[] ModifiedPaint;

        /// <summary>
        /// The ground height at a column and row of this reach.
        /// </summary>
        internal Func<int, int, float> HeightAt;
    }
}
