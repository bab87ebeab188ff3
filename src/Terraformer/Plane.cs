namespace Terraformer
{
    /// <summary>
    /// A height plane through the point (X0, Z0) at height H0, rising by Gx per
    /// meter along x and by Gz per meter along z, its heights clamped between Lo
    /// and Hi.
    /// </summary>
    internal readonly struct Plane
    {
        /// <summary>
        /// Lo and Hi must be in order, Lo no higher than Hi, for At to clamp into a range.
        /// </summary>
        internal Plane(double x0, double z0, double h0, double gx, double gz, double lo, double hi)
        {
            X0 = x0;
            Z0 = z0;
            H0 = h0;
            Gx = gx;
            Gz = gz;
            Lo = lo;
            Hi = hi;
        }

        internal double X0
        {
            get;
        }
        internal double Z0
        {
            get;
        }
        internal double H0
        {
            get;
        }
        internal double Gx
        {
            get;
        }
        internal double Gz
        {
            get;
        }

        /// <summary>The lowest height the plane gives.</summary>
        internal double Lo
        {
            get;
        }
        /// <summary>The highest height the plane gives.</summary>
        internal double Hi
        {
            get;
        }

        /// <summary>
        /// A level plane at height h through (x0, z0), not clamped.
        /// </summary>
        internal static Plane Level(double h, double x0, double z0)
        {
            return new Plane(x0, z0, h, 0, 0, double.NegativeInfinity, double.PositiveInfinity);
        }

        /// <summary>
        /// The height at (x, z), clamped into Lo..Hi. For example, with H0 = 10, Gx = 0.5, Gz = 0
        /// and Hi = 11, the point 4 m along x from X0 gives 12, clamped to 11.
        /// </summary>
        internal double At(double x, double z)
        {
            return SlopeMath.Clamp(H0 + (Gx * (x - X0)) + (Gz * (z - Z0)), Lo, Hi);
        }

        /// <summary>
        /// Moves the plane's base point without changing the plane: H0 becomes the unclamped height
        /// at the new point, so At gives the same heights as before.
        /// </summary>
        internal Plane Rebase(double x0, double z0)
        {
            return new Plane(x0, z0, H0 + (Gx * (x0 - X0)) + (Gz * (z0 - Z0)), Gx, Gz, Lo, Hi);
        }

        /// <summary>
        /// Keeps the same plane but replaces both bounds, without checking them against the old
        /// ones.
        /// </summary>
        internal Plane Clamped(double lo, double hi)
        {
            return new Plane(X0, Z0, H0, Gx, Gz, lo, hi);
        }
    }
}
