using System;

namespace ZFighter
{
    // A rotation as its three columns.
    internal readonly struct Turn
    {
        internal readonly Vec X;
        internal readonly Vec Y;
        internal readonly Vec Z;

        internal Turn(Vec x, Vec y, Vec z) { X = x; Y = y; Z = z; }

        internal Vec Column(int k) { return k == 0 ? X : k == 1 ? Y : Z; }

        // Whether each column has exactly one component of size one and none other, so every axis maps onto an axis.
        internal bool QuarterTurns
        {
            get
            {
                for (int k = 0; k < 3; k++)
                {
                    Vec axis = Column(k);
                    int moved = 0;
                    for (int i = 0; i < 3; i++)
                    {
                        double c = Math.Abs(axis[i]);
                        if (Math.Abs(c - 1) < 0.001) moved++;
                        else if (c > 0.001) return false;
                    }
                    if (moved != 1) return false;
                }
                return true;
            }
        }

        internal static readonly Turn None = new Turn(new Vec(1, 0, 0), new Vec(0, 1, 0), new Vec(0, 0, 1));
    }

    internal static class Nudge
    {
        // Share of the distance a nudged piece is lifted; slanted pieces by the whole distance
        internal const double Lift = 0.5;
        internal const double LiftSlanted = 1;

        // Sizes below this are not scaled
        internal const double ThinnestSide = 0.02;

        internal static double Distance(int level, double nudgeMillimetres)
        {
            // Example: level 3 with a nudge of 0.5 mm gives 0.0015 world units. Level 0 and below
            // give no distance.
            return level > 0 ? level * nudgeMillimetres / 1000.0 : 0;
        }

        // Scale factors that grow a piece by distance on each side. A slanted piece grows evenly by its largest size
        // apart from the across axis, which grows by its own size.
        internal static Vec Factors(Vec worldSize, double distance, bool slanted, int across = -1)
        {
            if (!slanted) return new Vec(Factor(worldSize.X, distance), Factor(worldSize.Y, distance), Factor(worldSize.Z, distance));

            // A slanted piece is grown evenly across its slope, so the surface stays flat. Using
            // the largest size keeps that growth small.
            double sideways = 0;                                // the largest size apart from the across axis
            for (int axis = 0; axis < 3; axis++)
                if (axis != across) sideways = Math.Max(sideways, worldSize[axis]);
            double equal = Factor(sideways, distance);
            return new Vec(across == 0 ? Factor(worldSize.X, distance) : equal, equal,
                across == 2 ? Factor(worldSize.Z, distance) : equal);
        }

        private static double Factor(double size, double distance)
        {
            // Example: size 2 and distance 0.001 give 1.001, which adds 0.001 on each side.
            return size >= ThinnestSide && distance > 0 ? 1 + 2 * distance / size : 1;
        }

        internal static double LiftFor(double distance, bool slanted)
        {
            return (slanted ? LiftSlanted : Lift) * distance;
        }

        // The new local position and scale of a piece grown by factors about its centre and lifted, expressed in its
        // parent's axes and scale.
        internal static void Place(
            Vec center,
            Vec factors,
            Vec lift,
            Vec parentOffset,
            Vec parentScale,
            Turn parentTurn,
            Turn objectTurn,
            Vec position,
            Vec scale,
            out Vec newPosition,
            out Vec newScale)
        {
            // The shift that keeps the scaling centred on center instead of the parent's origin,
            // plus the lift. It is still in world axes here.
            Vec around = new Vec(
                (1 - factors.X) * (center.X - parentOffset.X) + lift.X,
                (1 - factors.Y) * (center.Y - parentOffset.Y) + lift.Y,
                (1 - factors.Z) * (center.Z - parentOffset.Z) + lift.Z);
            double[] nextPosition = new double[3];
            double[] nextScale = new double[3];
            for (int k = 0; k < 3; k++)
            {
                Vec axis = parentTurn.Column(k);
                // The shift is turned into the parent's local axes and divided by its scale, which
                // assumes the parent's rotation is made only of quarter turns.
                nextPosition[k] = Along(factors, axis) * position[k] + Vec.Dot(axis, around) / parentScale[k];
                nextScale[k] = scale[k] * Along(factors, objectTurn.Column(k));
            }
            newPosition = new Vec(nextPosition[0], nextPosition[1], nextPosition[2]);
            newScale = new Vec(nextScale[0], nextScale[1], nextScale[2]);
        }

        // The factor along a unit axis: the factors weighted by the axis' squared components
        private static double Along(Vec factors, Vec axis)
        {
            return factors.X * axis.X * axis.X + factors.Y * axis.Y * axis.Y + factors.Z * axis.Z * axis.Z;
        }
    }
}
