using System;
using System.Collections.Generic;
using UnityEngine;

namespace Hoarstone.Shapes;

/// A zone of the game's grid: 64 m square, zone (0, 0) centred on the world's origin.
internal readonly struct ZoneId : IEquatable<ZoneId>
{
	internal const int Size = 64;

	internal readonly int X, Z;

	internal ZoneId(int x, int z)
	{
		X = x;
		Z = z;
	}

	/// The zone a point of the world lies in.
	internal static ZoneId At(double x, double z) => new((int)Math.Floor((x + Size / 2.0) / Size), (int)Math.Floor((z + Size / 2.0) / Size));

	/// Where the zone begins, on each axis.
	internal double MinX => X * Size - Size / 2.0;
	internal double MinZ => Z * Size - Size / 2.0;

	public bool Equals(ZoneId other) => X == other.X && Z == other.Z;
	public override bool Equals(object obj) => obj is ZoneId other && Equals(other);
	public override int GetHashCode() => HashCode.Combine(X, Z);
	public override string ToString() => X + "," + Z;
}

/// What the records keep of a piece: where it stands, and whether it is a Hoarstone.
internal struct PieceRecord : IEquatable<PieceRecord>
{
	internal float X, Z;
	internal bool Stone;

	public bool Equals(PieceRecord other) => X == other.X && Z == other.Z && Stone == other.Stone;
	public override bool Equals(object obj) => obj is PieceRecord other && Equals(other);
	public override int GetHashCode() => HashCode.Combine(X, Z, Stone);
}

/// A piece as the worker gets it, with the number of its record to order it by.
internal struct PieceCopy
{
	internal float X, Z;
	internal bool Stone;
	internal uint Id;
}

/// A piece the shapes are worked out around.
internal readonly struct ShapePoint
{
	internal readonly double X, Z;
	internal readonly bool Stone;

	internal ShapePoint(double x, double z, bool stone)
	{
		X = x;
		Z = z;
		Stone = stone;
	}
}

/// A point on the ground's plane, in metres.
internal readonly struct Flat
{
	internal readonly double X, Z;

	internal Flat(double x, double z)
	{
		X = x;
		Z = z;
	}
}

/// What the settlements and their shapes are worked out with, from the settings.
internal sealed class ShapeOptions
{
	/// How close pieces join (m), and how many (the piece itself counted) a piece needs within that to pass it on.
	internal int Eps, MinPts;
	/// The fewest pieces a settlement has.
	internal int MinSize;
	/// Openings narrower than this close (m); the margin all round (m); how far the shape reaches over water (m).
	internal int Gap, Margin, Shore;
	/// A square's side (m).
	internal double Cell;
	/// A Hoarstone always brings the pieces near it in, and its settlement counts however small.
	internal bool StoneRules;
}

/// What a settlement's box, ghost and worker results say of it.
internal sealed class Settlement
{
	/// The places in the sorted pieces of the settlement's own.
	internal readonly List<int> Members = [];
	/// Big enough to count, or holding a Hoarstone.
	internal bool Kept;
	internal bool HasStone;
	internal string Signature;
	internal double MinX, MinZ, MaxX, MaxZ;
	internal ShapeGrid Shape;
}

/// A shape on the ground: squares of Cell metres, W across (x) and H down (z), from the corner at X0, Z0.
internal sealed class ShapeGrid
{
	internal readonly int W, H;
	internal readonly double X0, Z0, Cell;
	/// Whether each square is inside, a row of W at a time.
	internal readonly bool[] Bits;

	internal ShapeGrid(int w, int h, double x0, double z0, double cell, bool[] bits)
	{
		W = w;
		H = h;
		X0 = x0;
		Z0 = z0;
		Cell = cell;
		Bits = bits;
	}

	internal bool Has(int i, int j) => i >= 0 && j >= 0 && i < W && j < H && Bits[i + j * W];

	/// Whether the point of the world lies in a square inside.
	internal bool Contains(double x, double z) => Has((int)Math.Floor((x - X0) / Cell), (int)Math.Floor((z - Z0) / Cell));
}

/// Reads the cost setting: "Item:n, Item:n", an item without an amount counting 1.
internal static class CostText
{
	internal const int Least = 1, Most = 9999;

	/// The items in the order first named, each item's amounts added up (and kept within Least and Most); what can't
	/// be read goes to `problems` (when given) and is left out.
	internal static List<(string name, int amount)> Parse(string text, List<string> problems)
	{
		var found = new List<(string name, int amount)>();
		foreach (var raw in (text ?? "").Split(',', ';'))
		{
			var part = raw.Trim();
			if (part.Length == 0) continue;
			var colon = part.IndexOf(':');
			var name = (colon < 0 ? part : part.Substring(0, colon)).Trim();
			var amount = 1;
			if (name.Length == 0 || colon >= 0 && (!int.TryParse(part.Substring(colon + 1).Trim(), out amount) || amount < Least))
			{
				problems?.Add(part);
				continue;
			}
			var at = found.FindIndex(each => each.name == name);
			if (at < 0) found.Add((name, Math.Min(Most, amount)));
			else found[at] = (name, Math.Min(Most, found[at].amount + amount));
		}
		return found;
	}
}

/// Ground heights the game has for one zone, sampled a metre apart, so ground raised or dug with the hoe counts.
internal sealed class LandTile
{
	internal const int Side = ZoneId.Size;

	internal readonly ZoneId Zone;
	/// The heights at the middle of each metre square, a row of Side at a time.
	internal readonly float[] Heights;
	/// Tells one sampling of the zone from another with other heights.
	internal readonly int Stamp;

	internal LandTile(ZoneId zone, Func<Vector3, float> ground)
	{
		Zone = zone;
		Heights = new float[Side * Side];
		var stamp = new HashCode();
		for (var j = 0; j < Side; j++)
			for (var i = 0; i < Side; i++)
			{
				var height = ground(new Vector3((float)(zone.MinX + i + 0.5), 0f, (float)(zone.MinZ + j + 0.5)));
				Heights[i + j * Side] = height;
				stamp.Add(height);
			}
		Stamp = stamp.ToHashCode();
	}

	internal float HeightAt(double x, double z)
	{
		var i = Math.Clamp((int)Math.Floor(x - Zone.MinX), 0, Side - 1);
		var j = Math.Clamp((int)Math.Floor(z - Zone.MinZ), 0, Side - 1);
		return Heights[i + j * Side];
	}
}

/// Land and water: the ground's height against the sea.
internal static class Land
{
	/// The sea's height, as the zone system gives it, kept for the worker.
	internal static volatile float WaterLevel = float.NegativeInfinity;

	/// The ground's height anywhere: the sampled zones' own, and the world generator's elsewhere (land, without one).
	internal static Func<double, double, double> GroundFor(Dictionary<ZoneId, LandTile> land, WorldGenerator world, double cell)
		=> (x, z) => land.TryGetValue(ZoneId.At(x, z), out var tile) ? tile.HeightAt(x, z)
			: world != null ? world.GetHeight((float)x, (float)z) : WaterLevel + 1.0;

	/// The zones sampled in the box and how each was, so a shape is worked again when the ground under it changed.
	internal static string Stamp(Dictionary<ZoneId, LandTile> land, double minX, double minZ, double maxX, double maxZ)
	{
		var from = ZoneId.At(minX, minZ);
		var to = ZoneId.At(maxX, maxZ);
		var stamp = new System.Text.StringBuilder();
		for (var z = from.Z; z <= to.Z; z++)
			for (var x = from.X; x <= to.X; x++)
				if (land.TryGetValue(new ZoneId(x, z), out var tile)) stamp.Append(x).Append(',').Append(z).Append(':').Append(tile.Stamp).Append(';');
		return stamp.ToString();
	}
}
