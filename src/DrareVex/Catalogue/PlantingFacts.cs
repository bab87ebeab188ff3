using System.Collections.Generic;

namespace DrareVex.Catalogue
{
    // The data the planting relation is built from.
    internal sealed class PlantingFacts
    {
        /// <summary>
        /// Costs are what a planting spends and Picked what it yields.
        /// </summary>
        internal string Piece = string.Empty;
        internal readonly List<string> Costs = new List<string>();
        internal readonly List<string> Picked = new List<string>();
    }
}
