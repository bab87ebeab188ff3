using System.Collections.Generic;
using UnityEngine;
using Terraformer;

namespace Terraformer
{
    /// <summary>
    /// A slope plane held relative to an area's centre, clamped between its low and high heights.
    /// </summary>
    internal struct SlopePlane
    {
        internal float H0;

        internal float Gx;

        internal float Gz;

        internal float Lo;

        internal float Hi;

        /// <summary>
        /// Held relative to the area's centre so the float fields keep precision near the area
        /// instead of at large world coordinates.
        /// </summary>
        internal static SlopePlane Of(Plane plane, int centreX, int centreZ)
        {
            Plane rebased = plane.Rebase(centreX, centreZ);
            return new SlopePlane
            {
                H0 = (float)rebased.H0,
                Gx = (float)rebased.Gx,
                Gz = (float)rebased.Gz,
                Lo = (float)rebased.Lo,
                Hi = (float)rebased.Hi
            };
        }

        /// <summary>
        /// The plane's height at a world square, clamped to its range.
        /// </summary>
        internal float At(int centreX, int centreZ, int x, int z)
        {
            // Offsets and the sum are taken in double, and only the clamped result is narrowed to
            // float.
            return (float)SlopeMath.Clamp(H0 + (double)Gx * (x - centreX) + (double)Gz * (z - centreZ),
                Lo, Hi);
        }
    }

    /// <summary>
    /// One Slope click's area — square or round — its plane, edge and flags.
    /// </summary>
    internal sealed class SlopeStroke
    {
        internal bool Round;

        internal Footprint Area;

        internal int CentreX;

        internal int CentreZ;

        internal float Radius;

        internal SlopePlane Plane;

        internal bool HasPlane;

        internal SlopeFlags Flags;

        internal float Sharpness;

        internal static SlopeStroke Square(Footprint area, float sharpness, SlopeFlags flags)
        {
            return new SlopeStroke
            {
                Area = area,
                CentreX = area.CentreX,
                CentreZ = area.CentreZ,
                Sharpness = sharpness,
                Flags = flags & ~SlopeFlags.Round
            };
        }

        internal static SlopeStroke Circle(int centreX, int centreZ, float radius, float sharpness,
            SlopeFlags flags)
        {
            return new SlopeStroke
            {
                Round = true,
                CentreX = centreX,
                CentreZ = centreZ,
                Radius = radius,
                Sharpness = sharpness,
                Flags = flags | SlopeFlags.Round
            };
        }

        /// <summary>
        /// How far the area reaches from its centre.
        /// </summary>
        internal float Reach => Round ? Radius : (float)Area.Reach;

        internal IEnumerable<(int X, int Z)> Points()
        {
            return Round ? SlopeMath.RoundPoints(CentreX, CentreZ, Radius) : Area.Points();
        }

        internal float WeightAt(int x, int z)
        {
            double inside, smaller;
            if (Round)
            {
                (inside, smaller) = SlopeMath.InsideRound(CentreX, CentreZ, Radius, x, z);
            }
            else
            {
                (inside, smaller) = SlopeMath.Inside(Area, x, z);
            }

            return (float)SlopeMath.EdgeWeight(inside, smaller, Sharpness);
        }

        internal float TargetAt(int x, int z)
        {
            return Plane.At(CentreX, CentreZ, x, z);
        }

        /// <summary>
        /// Moves one point toward its target unless there is no plane or the point's direction is
        /// one the flags leave alone; true when it was moved.
        /// </summary>
        internal bool Step(ref float level, ref float smooth, float height, float target, float weight)
        {
            // Without a plane nothing moves; OnlyLower skips points the plane would raise and
            // OnlyRaise those it would lower, and points already on the plane pass both.
            if (!HasPlane
                || ((Flags & SlopeFlags.OnlyLower) != 0 && target > height)
                || ((Flags & SlopeFlags.OnlyRaise) != 0 && target < height))
            {
                return false;
            }

            Squares.LevelPoint(ref level, ref smooth, height, target, weight);
            return true;
        }

        /// <summary>
        /// Writes the stroke into a reach of ground; the number of points changed.
        /// </summary>
        internal int ApplyTo(Ground ground, float zoneHeight, Color paint)
        {
            int changed = 0;
            // Each row holds Width + 1 points, so columns and rows run from 0 to Width inclusive.
            int stride = ground.Width + 1;
            foreach ((int x, int z) in Points())
            {
                int column = x - ground.OriginX;
                int row = z - ground.OriginZ;
                // Area points outside the read reach are skipped, not written.
                if (column < 0 || row < 0 || column > ground.Width || row > ground.Width) continue;

                int index = row * stride + column;
                // The plane is in world height; the ground's heights are relative to its zone, so
                // the zone's height is taken off first.
                float target = TargetAt(x, z) - zoneHeight;
                if (Step(ref ground.LevelDelta[index], ref ground.SmoothDelta[index],
                        ground.HeightAt(column, row), target, WeightAt(x, z)))
                {
                    ground.ModifiedHeight[index] = true;
                    // Paint is laid only on points whose height step ran, so ground the flags
                    // leave alone keeps its paint.
                    if ((Flags & SlopeFlags.Dirt) != 0) Squares.Paint(ground, index, paint, false);
                    changed++;
                }
            }

            return changed;
        }
    }
}
