namespace Terraformer
{
    /// <summary>A tool's chosen values.</summary>
    internal struct Numbers
    {
        internal float Radius;
        internal float Sharpness;
        internal float Lift;
        internal int Points;
        internal int Width;
        internal SlopePlane Plane;
        internal SlopeFlags Slope;
        internal Chosen Chosen;

        // the width when it was chosen, else the points
        internal int Across => (Chosen & Terraformer.Chosen.Across) == 0 ? Points : Width;
    }
}
