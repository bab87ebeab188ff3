using System.Collections.Generic;
using Hoarstone.Shapes;
using UnityEngine;

namespace Hoarstone
{
    /// <summary>
    /// The settlements last worked out, for the questions asked of them: whether a point lies inside one, and where
    /// the pieces and Hoarstones are. World hands each new result over whole.
    /// </summary>
    internal static class Coverage
    {
        private static readonly IReadOnlyList<Settlement> NoSettlements = new List<Settlement>();

        private static Dictionary<ZoneId, Tile> tiles = new Dictionary<ZoneId, Tile>();
        private static List<ShapePoint> points = new List<ShapePoint>();
        private static IReadOnlyList<Settlement> settlements = NoSettlements;

        /// <summary>Every piece of the last result, in its order.</summary>
        internal static IEnumerable<ShapePoint> Points => points;

        internal static IReadOnlyList<Settlement> Settlements => settlements;

        /// <summary>Whether the point lies inside a settlement of the layers asked for (1 with a Hoarstone, 2 without).</summary>
        internal static bool Inside(Vector3 point, int layers)
            => tiles.TryGetValue(ZoneId.At(point.x, point.z), out Tile tile) && tile.At(point.x, point.z, layers) != 0;

        /// <summary>The kept settlement whose shape holds the point, or null.</summary>
        internal static Settlement At(Vector3 point)
        {
            foreach (Settlement settlement in settlements)
                if (settlement.Kept && settlement.Shape != null && settlement.Shape.Contains(point.x, point.z)) return settlement;
            return null;
        }

        internal static void Publish(WorkResult result)
        {
            tiles = result.Tiles;
            points = result.Points;
            settlements = result.Settlements;
        }

        internal static void Clear()
        {
            tiles = new Dictionary<ZoneId, Tile>();
            points = new List<ShapePoint>();
            settlements = NoSettlements;
        }
    }
}
