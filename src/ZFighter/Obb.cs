/*
 * An oriented box, with tests against other boxes: an axis-aligned world bound, an overlap test,
 * and a check for faces lying in one plane. Overlap runs the separating axis test over the fifteen
 * candidate axes after shrinking both boxes by a margin.
 */
using System;

namespace ZFighter
{
    // An oriented box: centre, unit axes and half sizes
    internal readonly struct Obb
    {
        internal readonly Vec Center;
        internal readonly Vec AxisX;
        internal readonly Vec AxisY;
        internal readonly Vec AxisZ;
        internal readonly Vec Half;

        internal Obb(Vec center, Vec axisX, Vec axisY, Vec axisZ, Vec half)
        {
            Center = center;
            AxisX = axisX;
            AxisY = axisY;
            AxisZ = axisZ;
            Half = half;
        }

        internal Vec Axis(int i)
        {
            return i == 0 ? AxisX : i == 1 ? AxisY : AxisZ;
        }

        internal void WorldBox(out Vec min, out Vec max)
        {
            // Each world extent is the box's half sizes projected onto that world axis. For a box
            // turned 45 degrees about Y with half sizes (1,1,1), x comes to about 0.707 + 0.707 =
            // 1.414.
            double x = Math.Abs(AxisX.X) * Half.X + Math.Abs(AxisY.X) * Half.Y + Math.Abs(AxisZ.X) * Half.Z;
            double y = Math.Abs(AxisX.Y) * Half.X + Math.Abs(AxisY.Y) * Half.Y + Math.Abs(AxisZ.Y) * Half.Z;
            double z = Math.Abs(AxisX.Z) * Half.X + Math.Abs(AxisY.Z) * Half.Y + Math.Abs(AxisZ.Z) * Half.Z;
            Vec extent = new Vec(x, y, z);
            min = Center - extent;
            max = Center + extent;
        }

        internal static bool Overlap(Obb a, Obb b, double margin)
        {
            // Shrinking lets boxes that only touch, or overlap by less than twice margin along a
            // face axis, count as apart; a half size never drops below zero.
            Vec ha = Shrunk(a.Half, margin);
            Vec hb = Shrunk(b.Half, margin);
            Vec between = b.Center - a.Center;
            for (int i = 0; i < 3; i++)
            {
                if (Apart(a.Axis(i), between, a, ha, b, hb)) return false;
                if (Apart(b.Axis(i), between, a, ha, b, hb)) return false;
            }
            for (int i = 0; i < 3; i++)
            {
                for (int j = 0; j < 3; j++)
                {
                    Vec axis = Vec.Cross(a.Axis(i), b.Axis(j));
                    // Cross products of near-parallel axes are close to zero and give no usable
                    // axis, so they are skipped.
                    if (axis.Length < 1e-6) continue;
                    if (Apart(axis, between, a, ha, b, hb)) return false;
                }
            }
            return true;
        }

        // Whether a face of a and a parallel face of b lie in the same plane within tolerance, faces of boxes thinner than
        // thinnest across them not counted
        internal static bool SharePlane(Obb a, Obb b, double tolerance, double thinnest = 0)
        {
            for (int i = 0; i < 3; i++)
            {
                if (a.Half[i] < thinnest) continue;
                Vec axis = a.Axis(i);
                double ac = Vec.Dot(a.Center, axis);
                double bc = Vec.Dot(b.Center, axis);
                for (int k = 0; k < 3; k++)
                {
                    // Antiparallel axes count too, since a box's faces lie symmetric about its
                    // centre. Only faces on the same side are compared, top with top and bottom
                    // with bottom. For example, a centred at 0 with half 1 and b at 0.5 with half
                    // 0.5 both reach 1, a shared plane.
                    if (Math.Abs(Vec.Dot(axis, b.Axis(k))) < 0.9999) continue;   // only b's axes parallel to this one
                    double bh = b.Half[k];
                    if (bh < thinnest) continue;
                    if (Math.Abs(ac + a.Half[i] - (bc + bh)) <= tolerance
                        || Math.Abs(ac - a.Half[i] - (bc - bh)) <= tolerance) return true;
                }
            }
            return false;
        }

        private static Vec Shrunk(Vec half, double margin)
        {
            return new Vec(Math.Max(0, half.X - margin), Math.Max(0, half.Y - margin), Math.Max(0, half.Z - margin));
        }

        private static bool Apart(Vec axis, Vec between, Obb a, Vec ha, Obb b, Vec hb)
        {
            double ra = ha.X * Math.Abs(Vec.Dot(a.AxisX, axis))
                + ha.Y * Math.Abs(Vec.Dot(a.AxisY, axis))
                + ha.Z * Math.Abs(Vec.Dot(a.AxisZ, axis));
            double rb = hb.X * Math.Abs(Vec.Dot(b.AxisX, axis))
                + hb.Y * Math.Abs(Vec.Dot(b.AxisY, axis))
                + hb.Z * Math.Abs(Vec.Dot(b.AxisZ, axis));
            // The axis need not be unit length: the distance and both radii all scale by its
            // length, so the comparison still holds for cross-product axes.
            return Math.Abs(Vec.Dot(between, axis)) > ra + rb;
        }
    }
}
