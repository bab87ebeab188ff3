using System;
using System.Collections.Generic;
using DrareVex.HoarstoneGround;

namespace Hoarstone.Shapes;

/// One zone's squares, each with the settlements over it: 1 where one has a Hoarstone, 2 where one has none.
internal sealed class Tile
{
	internal readonly ZoneId Zone;
	internal readonly double Cell;
	internal readonly int Side;
	internal readonly byte[] Layers;

	internal Tile(ZoneId zone, double cell)
	{
		Zone = zone;
		Cell = cell;
		Side = (int)Math.Round(ZoneId.Size / cell);
		Layers = new byte[Side * Side];
	}

	/// The settlements over the point, of the layers asked for.
	internal int At(double x, double z, int layers)
	{
		var i = Math.Clamp((int)Math.Floor((x - Zone.MinX) / Cell), 0, Side - 1);
		var j = Math.Clamp((int)Math.Floor((z - Zone.MinZ) / Cell), 0, Side - 1);
		return Layers[i + j * Side] & layers;
	}
}

internal static class Tiles
{
	/// The kept settlements' shapes laid into the zones they cover, so asking about a point takes one look.
	internal static Dictionary<ZoneId, Tile> Spread(List<Settlement> settlements, double cell)
	{
		var tiles = new Dictionary<ZoneId, Tile>();
		foreach (var settlement in settlements)
		{
			var shape = settlement.Shape;
			if (!settlement.Kept || shape is null) continue;
			var layer = (byte)(settlement.HasStone ? Ground.WithAHoarstone : Ground.WithoutAHoarstone);
			for (var j = 0; j < shape.H; j++)
				for (var i = 0; i < shape.W; i++)
				{
					if (!shape.Bits[i + j * shape.W]) continue;
					var x = shape.X0 + (i + 0.5) * shape.Cell;
					var z = shape.Z0 + (j + 0.5) * shape.Cell;
					var zone = ZoneId.At(x, z);
					if (!tiles.TryGetValue(zone, out var tile)) tiles[zone] = tile = new Tile(zone, cell);
					var ti = Math.Clamp((int)Math.Floor((x - zone.MinX) / cell), 0, tile.Side - 1);
					var tj = Math.Clamp((int)Math.Floor((z - zone.MinZ) / cell), 0, tile.Side - 1);
					tile.Layers[ti + tj * tile.Side] |= layer;
				}
		}
		return tiles;
	}
}
