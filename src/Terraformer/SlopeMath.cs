using System;
using System.Collections.Generic;
using Terraformer;

namespace Terraformer
{
    /// <summary>
    /// Where Slope's points stand, and how its edge weighs and blends — pure, the ground left to it.
    /// </summary>
    internal static class SlopeMath
    {
        /// <summary>
        /// Within this of level is level.
        /// </summary>
        internal const double Flat = 0.0001;

        /// <summary>
        /// Slope's strip's longest half, in squares along its way.
        /// </summary>
        internal const int LongestHalfStrip = 15;

        internal static double Clamp(double v, double lo, double hi)
        {
            // Returns lo when v is below it and hi when above; with lo above hi, a value below lo
            // gives lo.
            return v < lo ? lo : (v > hi ? hi : v);
        }

        internal static double RoundHalfUp(double v)
        {
            // Goes through Footprint's rounding so slope points and footprint points agree on
            // which square a half lands in.
            return Footprint.RoundHalfUp(v);
        }

        /// <summary>
        /// The even slope running through the highest and the lowest of the "points" — it keeps the
        /// bearing of the best-fit plane where that agrees with the way from high to low, else that
        /// way itself; level beyond at their heights when wanted. A flat area is left level.
        /// </summary>
        internal static Plane HighToLow(IReadOnlyList<(double X, double Z, double Height)> points,
            bool levelBeyond)
        {
            (double X, double Z, double Height) high = points[0];
            (double X, double Z, double Height) low = points[0];
            // Strict comparisons keep the first point met on a tie, so among equally high or low
            // points the earliest in the list wins.
            for (int i = 1; i < points.Count; i++)
            {
                if (points[i].Height > high.Height) high = points[i];
                if (points[i].Height < low.Height) low = points[i];
            }

            // Below Flat there is no direction to fall in, and the division further down would be
            // by a near-zero span.
            if (high.Height - low.Height < Flat) return Plane.Level(high.Height, high.X, high.Z);

            double dx = low.X - high.X;
            double dz = low.Z - high.Z;
            // Fitted without clamping, since only its gradient's bearing is used here.
            Plane fit = BestFit(points, false);
            double dot = dx * fit.Gx + dz * fit.Gz;
            double norms = Math.Sqrt(dx * dx + dz * dz) * Math.Sqrt(fit.Gx * fit.Gx + fit.Gz * fit.Gz);
            double gx, gz, den;
            // The fit's bearing is kept only when its cosine with the high-to-low way is at least
            // 0.1 in size; otherwise its fall along that way is too small to scale by.
            if (norms > 1e-9 && Math.Abs(dot) >= 0.1 * norms)
            {
                gx = fit.Gx;
                gz = fit.Gz;
                // Dividing by the dot product scales the fitted gradient so the plane's change
                // from high to low is exactly their height difference.
                den = dot;
            }
            else
            {
                gx = dx;
                gz = dz;
                // With the way itself as gradient, dividing by its squared length makes the fall
                // over it equal the height difference: a run of 3 and 4 squares (length 5)
                // dropping 10 gives k = -10/25 and a gradient of (-1.2, -1.6).
                den = dx * dx + dz * dz;
            }

            // k is negative because low is below high, so the plane falls from high toward low.
            double k = (low.Height - high.Height) / den;
            Plane plane = new Plane(high.X, high.Z, high.Height, k * gx, k * gz,
                double.NegativeInfinity, double.PositiveInfinity);
            // Clamping to the two extremes levels the ground beyond them instead of letting the
            // slope run on.
            return levelBeyond ? plane.Clamped(low.Height, high.Height) : plane;
        }

        /// <summary>
        /// The least-squares plane through the "points" — their heights as they are, nothing moved.
        /// Level beyond keeps it between the lowest and highest point. A small term added to the
        /// spreads keeps a thin or single row of points solvable.
        /// </summary>
        internal static Plane BestFit(IReadOnlyList<(double X, double Z, double Height)> points,
            bool levelBeyond)
        {
            int n = points.Count;
            double meanX = 0, meanZ = 0, mean = 0;
            for (int i = 0; i < n; i++)
            {
                meanX += points[i].X;
                meanZ += points[i].Z;
                mean += points[i].Height;
            }

            // An empty list divides by zero here; callers pass at least one point.
            meanX /= n;
            meanZ /= n;
            mean /= n;

            double xx = 0, zz = 0, xz = 0, xh = 0, zh = 0;
            double low = double.PositiveInfinity;
            double high = double.NegativeInfinity;
            for (int i = 0; i < n; i++)
            {
                double dx = points[i].X - meanX;
                double dz = points[i].Z - meanZ;
                double dh = points[i].Height - mean;
                xx += dx * dx;
                zz += dz * dz;
                xz += dx * dz;
                xh += dx * dh;
                zh += dz * dh;
                low = Math.Min(low, points[i].Height);
                high = Math.Max(high, points[i].Height);
            }

            // The ridge term grows with the point count so it stays small beside real spreads; a
            // single row (zz = 0) still gives a nonzero determinant, and the gradient across the
            // row tends to zero.
            double epsilon = 1e-6 * n;
            // The 2×2 normal-equation determinant of the centred spreads, solved by Cramer's rule
            // below.
            double det = (xx + epsilon) * (zz + epsilon) - xz * xz;
            double gx = ((zz + epsilon) * xh - xz * zh) / det;
            double gz = ((xx + epsilon) * zh - xz * xh) / det;
            var fit = new Plane(meanX, meanZ, mean, gx, gz,
                double.NegativeInfinity, double.PositiveInfinity);
            return levelBeyond ? fit.Clamped(low, high) : fit;
        }

        /// <summary>
        /// The even slope taking <paramref name="a"/> up or down to <paramref name="b"/>'s height —
        /// along their way's bearing; level beyond at <paramref name="a"/>'s and <paramref name="b"/>'s
        /// heights. Two points at the same spot give a level plane at <paramref name="a"/>'s height.
        /// </summary>
        internal static Plane TwoPoints((double X, double Z, double Height) a,
            (double X, double Z, double Height) b, bool levelBeyond)
        {
            double dx = b.X - a.X;
            double dz = b.Z - a.Z;
            double along = dx * dx + dz * dz;
            // Two clicks on one square have no way to run along.
            if (along < 1e-9) return Plane.Level(a.Height, a.X, a.Z);

            // Dividing by the squared length, not the length, makes k·(dx, dz) a gradient that
            // rises by exactly b minus a over the run.
            double k = (b.Height - a.Height) / along;
            Plane plane = new Plane(a.X, a.Z, a.Height, k * dx, k * dz,
                double.NegativeInfinity, double.PositiveInfinity);
            return levelBeyond
                ? plane.Clamped(Math.Min(a.Height, b.Height), Math.Max(a.Height, b.Height))
                : plane;
        }

        /// <summary>
        /// How deep (in squares) a ground point sits inside a square area, and the smaller of the
        /// area's half-extents — counted along and across a rotated area — that the edge weight is
        /// measured against.
        /// </summary>
        internal static (double Inside, double Smaller) Inside(Footprint area, double x, double z)
        {
            var (along, across) = area.Local(x, z);
            // Half a spacing is added so the edge lies between the outer points and their
            // neighbours, not on the outer points.
            double c = area.PointSpacing / 2;
            double longer = area.HalfLength + c;
            double shorter = area.HalfWidth + c;
            // Depth is the distance to the nearest side in the area's own axes, negative outside.
            return (Math.Min(longer - Math.Abs(along), shorter - Math.Abs(across)),
                Math.Min(longer, shorter));
        }

        /// <summary>
        /// The same for a round area: the edge lies half a square beyond the radius.
        /// </summary>
        internal static (double Inside, double Smaller) InsideRound(int centreX, int centreZ,
            double radius, double x, double z)
        {
            double distance = Math.Sqrt((x - centreX) * (x - centreX) + (z - centreZ) * (z - centreZ));
            // The edge sits half a square past the radius, matching the square area's half-spacing
            // margin.
            return (radius + 0.5 - distance, radius + 0.5);
        }

        /// <summary>
        /// 0..1 of a square's height taking over from the ground: 1 clear of the edge, 0 over it,
        /// and a band inside the edge blending between.
        /// </summary>
        internal static double EdgeWeight(double e, double half, double sharpness)
        {
            // Sharpness 100 leaves no band; 0 makes the band half the smaller side. For half = 10
            // and sharpness 50 the band is 5 squares deep.
            double band = (1.0 - Clamp(sharpness, 0.0, 100.0) / 100.0) * half;
            if (band < 1e-6) return 1.0;

            double t = Clamp(e / band, 0.0, 1.0);
            // Smoothstep: 0 and 1 at the band's ends with zero slope at both, so the blend meets
            // the ground and the plane without a crease.
            return t * t * (3.0 - 2.0 * t);
        }

        /// <summary>
        /// The world squares a round area of this radius covers, the centre included.
        /// </summary>
        internal static IEnumerable<(int X, int Z)> RoundPoints(int centreX, int centreZ, double radius)
        {
            // The bounding square is rounded up so no point within a fractional radius is missed.
            int span = (int)Math.Ceiling(radius);
            for (int z = centreZ - span; z <= centreZ + span; z++)
            {
                for (int x = centreX - span; x <= centreX + span; x++)
                {
                    double distance = Math.Sqrt((double)(x - centreX) * (x - centreX)
                        + (double)(z - centreZ) * (double)(z - centreZ));
                    if (distance <= radius) yield return (x, z);
                }
            }
        }

        /// <summary>
        /// The footprint of Slope's two clicks' run from (ax, az) to the point nearest (bx, bz): the
        /// way is the nearest multiple of the command's step to it, the length the squares along it
        /// at the tool's spacing (a tiny run is one square — nothing to run along), every one the
        /// tool's width, over at most 31 squares along. <paramref name="endX"/> /
        /// <paramref name="endZ"/> are the whole squares' end, along the way.
        /// </summary>
        internal static Footprint Strip(int ax, int az, double bx, double bz, int width,
            double stepDegrees, out double endX, out double endZ)
        {
            double dx = bx - ax;
            double dz = bz - az;
            // Exact zero only: any other offset gets a bearing and a run length.
            if (dx == 0 && dz == 0)
            {
                endX = ax;
                endZ = az;
                return new Footprint(ax, az, 1, width, 0.0);
            }

            // The bearing is measured from +Z toward +X (Atan2 of dx over dz) and snapped to the
            // nearest multiple of the step.
            double bearing = RoundHalfUp(Math.Atan2(dx, dz) * 180 / Math.PI / stepDegrees) * stepDegrees;
            bearing = Footprint.Normalise(bearing, 360.0);
            double radians = bearing * Math.PI / 180;
            double sin = Math.Sin(radians);
            double cos = Math.Cos(radians);
            // Rotated footprints may space their points differently, so the run is counted in that
            // spacing.
            double spacing = Footprint.Spacing(bearing);
            // The click's offset is projected onto the snapped bearing and halved, rounding to
            // whole points; a second click behind the start projects negative and is clamped to
            // zero below.
            double halfRun = RoundHalfUp((dx * sin + dz * cos) / spacing / 2);
            // At most 15 each side of the centre gives at most 31 squares along the way.
            halfRun = Math.Max(0.0, Math.Min((double)LongestHalfStrip, halfRun));
            int centreX = (int)RoundHalfUp(ax + halfRun * spacing * sin);
            int centreZ = (int)RoundHalfUp(az + halfRun * spacing * cos);
            endX = ax + 2 * halfRun * spacing * sin;
            endZ = az + 2 * halfRun * spacing * cos;
            // An odd count puts the centre on a point, with the start at one end and the run's end
            // at the other.
            return new Footprint(centreX, centreZ, 2 * (int)halfRun + 1, width, bearing);
        }
    }
}
