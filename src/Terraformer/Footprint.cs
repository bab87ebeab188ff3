using System;
using System.Collections.Generic;

namespace Terraformer
{
    /// <summary>
    /// <para>The ground a placement of a given size and turn covers: a rectangle of lattice points around a centre,
    /// turned in steps of <see cref="TurnStep"/> degrees. On the diagonal the points stand √2 apart, otherwise one
    /// apart.
    /// </para>
    /// <para>The test works in the rectangle's own local coordinates, so a turned rectangle is matched exactly.
    /// </para>
    /// </summary>
    internal readonly struct Footprint
    {
        internal int CentreX { get; }
        internal int CentreZ { get; }
        internal int Length { get; }        // along the turn's own axis
        internal int Width { get; }         // across it; equal to length unless the placement is a rectangle
        internal bool IsSquare => Length == Width;
        internal double TurnDegrees { get; }
        internal double Sin { get; }
        internal double Cos { get; }
        internal double HalfLength { get; }
        internal double HalfWidth { get; }

        /// <summary>The distance between neighbouring points at this turn.</summary>
        internal double PointSpacing => Spacing(TurnDegrees);

        /// <summary>The distance from the centre to the farthest corner point.</summary>
        internal double Reach => Math.Sqrt(HalfLength * HalfLength + HalfWidth * HalfWidth);
        internal bool OnDiagonal => Math.Abs(Normalise(TurnDegrees) - 45) < 1e-6;

        /// <param name="turnDegrees">the turn in degrees, any value; it is snapped and normalised</param>
        internal Footprint(int centreX, int centreZ, int pointsPerEdge, double turnDegrees)
            : this(centreX, centreZ, pointsPerEdge, pointsPerEdge, turnDegrees)
        {
        }

        /// <param name="length">points along the turn's own axis</param>
        /// <param name="width">points across it</param>
        internal Footprint(int centreX, int centreZ, int length, int width, double turnDegrees)
        {
            CentreX = centreX;
            CentreZ = centreZ;
            Length = OddWithin(length);
            Width = OddWithin(width);
            // Squares repeat every quarter turn and rectangles every half turn, so a rectangle
            // keeps turns from 90 to 157.5 that a square would fold back.
            TurnDegrees = Steps(turnDegrees, !(Length == Width));
            double rad = TurnDegrees * Math.PI / 180;
            Sin = Math.Sin(rad);
            Cos = Math.Cos(rad);
            double spacing = Spacing(TurnDegrees);
            // Odd sizes make this a whole number of spacings; length 5 on the diagonal gives 2 ×
            // √2 ≈ 2.83.
            HalfLength = (Length - 1) / 2d * spacing;
            HalfWidth = (Width - 1) / 2d * spacing;
        }

        /// <summary>Where a world point stands, along the turn's own axis and across it.</summary>
        internal (double along, double across) Local(double worldX, double worldZ)
        {
            double dx = worldX - CentreX;
            double dz = worldZ - CentreZ;
            // Projects the offset onto the turned axes; at a turn of zero, along is dz and across
            // is dx.
            return (dx * Sin + dz * Cos, dx * Cos - dz * Sin);
        }

        /// <summary>Whether a world point lies within the rectangle, allowing <see cref="Slack"/> at its edges.</summary>
        internal bool Contains(double worldX, double worldZ)
        {
            var l = Local(worldX, worldZ);
            // The slack keeps edge points that land a hair outside through floating-point error.
            return Math.Abs(l.along) <= HalfLength + Slack && Math.Abs(l.across) <= HalfWidth + Slack;
        }

        internal System.Collections.Generic.IEnumerable<(int x, int z)> Points()
        {
            // Scans the bounding square of the farthest corner; for 3 by 3 at no turn the reach is
            // √2, so the scan runs from −2 to +2.
            int reach = (int)Math.Ceiling(Reach + Slack);
            for (int z = CentreZ - reach; z <= CentreZ + reach; z++)
            {
                for (int x = CentreX - reach; x <= CentreX + reach; x++)
                {
                    if (Contains(x, z)) { yield return (x, z); }
                }
            }
        }

        /// <summary>The outline of the covered area: the corner points pushed out by half a point spacing.</summary>
        internal (double x, double z)[] Outline() => Corners(Spacing(TurnDegrees) / 2);

        /// <summary>The four corner points of the lattice itself.</summary>
        internal (double x, double z)[] PointCorners() => Corners(0);

        private (double x, double z)[] Corners(double beyond)
        {
            double halfX = HalfLength + beyond;
            double halfZ = HalfWidth + beyond;
            var corners = new(double, double)[4];
            int i = 0;
            foreach (var corner in new (double, double)[] { (-halfX, -halfZ), (halfX, -halfZ), (halfX, halfZ), (-halfX, halfZ) })
            {
                // Uses the same rotation as Local, inverted, so these corners line up with what
                // Contains accepts.
                corners[i++] = (CentreX + corner.Item1 * Sin + corner.Item2 * Cos, CentreZ + corner.Item1 * Cos - corner.Item2 * Sin);
            }
            return corners;
        }

        /// <summary>√2 on the diagonal, one otherwise.</summary>
        internal static double Spacing(double turnDegrees) => Math.Abs(Steps(turnDegrees) - 45) < 1e-6 ? Math.Sqrt(2) : 1;

        /// <summary>The turn snapped to the nearest step and normalised to a quarter turn.</summary>
        internal static double Steps(double degrees)
        {
            return Steps(degrees, false);
        }

        /// <param name="rectangle">a placement whose sides differ, which repeats only every half turn</param>
        internal static double Steps(double degrees, bool rectangle)
        {
            // With a step of 22.5, a turn of 30 is 1.33 steps and becomes 22.5; 101.25 is 4.5
            // steps and rounds up to 112.5.
            return Normalise(RoundHalfUp(degrees / TurnStep) * TurnStep, rectangle ? 180 : 90);
        }

        /// <summary>Rounds halves up, independent of .NET's own rounding mode.</summary>
        internal static double RoundHalfUp(double v)
        {
            double f = Math.Floor(v);
            // Halves go toward positive infinity: 2.5 becomes 3 and −2.5 becomes −2.
            return v - f >= 0.5 ? f + 1 : f;
        }

        internal static double Normalise(double degrees)
        {
            return Normalise(degrees, 90);
        }

        internal static double Normalise(double degrees, double period)
        {
            double r = degrees % period;
            if (r < 0) { r += period; }
            // A remainder a hair under the period counts as zero, so 89.9999999999 and 0 give the
            // same turn.
            return r >= period - 1e-9 ? 0 : r;
        }

        /// <summary>The size clamped to the allowed range and made odd, so the placement has a centre point.</summary>
        internal static int OddWithin(int size)
        {
            int s = Math.Max(SmallestSize, Math.Min(LargestSize, size));
            // After clamping, even sizes drop by one: 4 becomes 3, and 32 is clamped to 31.
            return s % 2 == 1 ? s : s - 1;
        }

        internal const double Slack = 1e-4;
        internal const int SmallestSize = 1;
        internal const int LargestSize = 31;
        internal const double TurnStep = 22.5;
    }
}
