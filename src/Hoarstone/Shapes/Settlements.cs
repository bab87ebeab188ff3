using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace Hoarstone.Shapes;

/// Finds the settlements among the pieces: each a group of pieces near each other, as the settings say.
internal static class Settlements
{
	/// The groups of the pieces: a piece with at least MinPts pieces within Eps (itself counted), or a Hoarstone
	/// where StoneRules says, brings those pieces into its group; one with fewer joins a group but brings no one, and
	/// alone belongs to none. A group counts (Kept) from MinSize pieces, or with a Hoarstone in it.
	internal static List<Settlement> Find(List<ShapePoint> points, ShapeOptions options)
	{
		var found = new List<Settlement>();
		var count = points.Count;
		if (count == 0) return found;
		var eps = Math.Max(1.0, options.Eps);
		var near = new List<int>[count];
		// The pieces by square of Eps, so a piece's neighbours are looked for in the nine squares about its own.
		var squares = new Dictionary<(long, long), List<int>>();
		for (var i = 0; i < count; i++)
		{
			var key = ((long)Math.Floor(points[i].X / eps), (long)Math.Floor(points[i].Z / eps));
			if (!squares.TryGetValue(key, out var list)) squares[key] = list = [];
			list.Add(i);
		}
		for (var i = 0; i < count; i++)
		{
			var p = points[i];
			var (sx, sz) = ((long)Math.Floor(p.X / eps), (long)Math.Floor(p.Z / eps));
			var mine = new List<int>();
			for (var dz = -1; dz <= 1; dz++)
				for (var dx = -1; dx <= 1; dx++)
					if (squares.TryGetValue((sx + dx, sz + dz), out var list))
						foreach (var j in list)
						{
							var ddx = points[j].X - p.X;
							var ddz = points[j].Z - p.Z;
							if (ddx * ddx + ddz * ddz <= eps * eps) mine.Add(j);
						}
			near[i] = mine;
		}

		const int Unseen = -1, Alone = -2;
		var group = new int[count];
		Array.Fill(group, Unseen);
		bool Brings(int i) => near[i].Count >= options.MinPts || options.StoneRules && points[i].Stone;
		var waiting = new Queue<int>();
		for (var i = 0; i < count; i++)
		{
			if (group[i] != Unseen) continue;
			if (!Brings(i)) { group[i] = Alone; continue; }
			var settlement = new Settlement();
			var number = found.Count;
			found.Add(settlement);
			group[i] = number;
			waiting.Enqueue(i);
			while (waiting.Count > 0)
			{
				var at = waiting.Dequeue();
				settlement.Members.Add(at);
				if (!Brings(at)) continue;
				foreach (var j in near[at])
				{
					if (group[j] == Unseen) { group[j] = number; waiting.Enqueue(j); }
					else if (group[j] == Alone) { group[j] = number; settlement.Members.Add(j); }
				}
			}
		}

		foreach (var settlement in found)
		{
			settlement.Members.Sort();
			settlement.MinX = settlement.MinZ = double.MaxValue;
			settlement.MaxX = settlement.MaxZ = double.MinValue;
			foreach (var i in settlement.Members)
			{
				var p = points[i];
				settlement.MinX = Math.Min(settlement.MinX, p.X);
				settlement.MinZ = Math.Min(settlement.MinZ, p.Z);
				settlement.MaxX = Math.Max(settlement.MaxX, p.X);
				settlement.MaxZ = Math.Max(settlement.MaxZ, p.Z);
				settlement.HasStone |= p.Stone;
			}
			settlement.Kept = settlement.Members.Count >= options.MinSize || options.StoneRules && settlement.HasStone;
		}
		return found;
	}

	/// How far a shape can reach beyond its pieces (m): its margin, its shore and half a gap closed, and then some.
	internal static double Pad(ShapeOptions options) => options.Margin + options.Shore + options.Gap;

	/// The settlement's pieces and what its shape is worked with, as a short text: the same text, the same shape.
	internal static string PiecesSignature(Settlement settlement, List<ShapePoint> points, ShapeOptions options)
	{
		var hash = 14695981039346656037UL;
		void Add(long value)
		{
			for (var b = 0; b < 8; b++)
			{
				hash ^= (byte)(value >> (8 * b));
				hash *= 1099511628211UL;
			}
		}
		Add(BitConverter.DoubleToInt64Bits(options.Cell));
		Add(options.Gap);
		Add(options.Margin);
		Add(options.Shore);
		foreach (var i in settlement.Members)
		{
			Add(BitConverter.DoubleToInt64Bits(points[i].X));
			Add(BitConverter.DoubleToInt64Bits(points[i].Z));
			Add(points[i].Stone ? 1 : 0);
		}
		return settlement.Members.Count.ToString(CultureInfo.InvariantCulture) + ":" + hash.ToString("x16", CultureInfo.InvariantCulture);
	}

	/// The settlement's own pieces.
	internal static List<ShapePoint> PointsOf(Settlement settlement, List<ShapePoint> points) => settlement.Members.ConvertAll(i => points[i]);
}
