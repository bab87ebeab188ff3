/*
 * An immutable vector of three doubles, with the arithmetic the box and nudge code uses: sums,
 * differences, scaling, dot and cross products, component-wise products and length.
 */
using System;

namespace ZFighter
{
    internal readonly struct Vec
    {
        internal readonly double X;
        internal readonly double Y;
        internal readonly double Z;

        internal Vec(double x, double y, double z)
        {
            X = x;
            Y = y;
            Z = z;
        }

        internal double this[int axis]
        {
            // Any index other than 0 or 1 reads Z, so an out-of-range index does not throw.
            get { return axis == 0 ? X : axis == 1 ? Y : Z; }
        }

        public static Vec operator +(Vec a, Vec b) { return new Vec(a.X + b.X, a.Y + b.Y, a.Z + b.Z); }
        public static Vec operator -(Vec a, Vec b) { return new Vec(a.X - b.X, a.Y - b.Y, a.Z - b.Z); }
        public static Vec operator *(Vec a, double k) { return new Vec(a.X * k, a.Y * k, a.Z * k); }

        internal static double Dot(Vec a, Vec b) { return a.X * b.X + a.Y * b.Y + a.Z * b.Z; }

        internal static Vec Cross(Vec a, Vec b)
        {
            return new Vec(
                a.Y * b.Z - a.Z * b.Y,
                a.Z * b.X - a.X * b.Z,
                a.X * b.Y - a.Y * b.X);
        }

        /// <summary>
        /// Multiplies component by component, as when applying per-axis scale factors.
        /// </summary>
        internal static Vec Scale(Vec a, Vec b) { return new Vec(a.X * b.X, a.Y * b.Y, a.Z * b.Z); }

        internal double Length { get { return Math.Sqrt(X * X + Y * Y + Z * Z); } }

        public override string ToString()
        {
            // Prints each component with up to four decimals and drops trailing zeros.
            return string.Format("({0:0.####}, {1:0.####}, {2:0.####})", X, Y, Z);
        }
    }
}
