using System;
using System.Collections.Generic;

namespace Hoarstone.Shapes;

/// Works out a settlement's shape in squares: where its pieces stand, its gaps closed, what they enclose filled, a
/// margin all round, and the shore reaching over the water.
internal static class ShapeMath
{
	/// The shape about the pieces. `ground` gives the ground's height anywhere, against Land.WaterLevel; with
	/// `landOnly` the shape doesn't reach over the water.
	internal static ShapeGrid ShapeOf(List<ShapePoint> points, ShapeOptions options, Func<double, double, double> ground, bool landOnly)
	{
		var cell = options.Cell;
		var pad = Settlements.Pad(options) + cell;
		double minX = double.MaxValue, minZ = double.MaxValue, maxX = double.MinValue, maxZ = double.MinValue;
		foreach (var p in points)
		{
			minX = Math.Min(minX, p.X); minZ = Math.Min(minZ, p.Z);
			maxX = Math.Max(maxX, p.X); maxZ = Math.Max(maxZ, p.Z);
		}
		// The corner on the squares' own grid, so shapes line up with the zones.
		var x0 = Math.Floor((minX - pad) / cell) * cell;
		var z0 = Math.Floor((minZ - pad) / cell) * cell;
		var w = (int)Math.Ceiling((maxX + pad - x0) / cell) + 1;
		var h = (int)Math.Ceiling((maxZ + pad - z0) / cell) + 1;
		var shape = new bool[w * h];
		foreach (var p in points) shape[(int)Math.Floor((p.X - x0) / cell) + (int)Math.Floor((p.Z - z0) / cell) * w] = true;

		// A gap narrower than Gap closes: the pieces grown by half of it meet across the gap, what they then enclose
		// is filled, and the whole is shrunk back by as much from the outside, the pieces themselves kept.
		if (options.Gap > 0)
		{
			var half = options.Gap / 2.0 / cell;
			var grown = Within(shape, w, h, half);
			Fill(grown, w, h);
			var outside = Within(Not(grown), w, h, half);
			for (var i = 0; i < shape.Length; i++) shape[i] |= !outside[i];
		}
		Fill(shape, w, h);
		if (options.Margin > 0) shape = Within(shape, w, h, options.Margin / cell);
		if (!landOnly && options.Shore > 0)
		{
			var shore = Within(shape, w, h, options.Shore / cell);
			var sea = Land.WaterLevel;
			for (var j = 0; j < h; j++)
				for (var i = 0; i < w; i++)
				{
					var at = i + j * w;
					if (!shape[at] && shore[at] && ground(x0 + (i + 0.5) * cell, z0 + (j + 0.5) * cell) < sea) shape[at] = true;
				}
		}
		return new ShapeGrid(w, h, x0, z0, cell, shape);
	}

	private static bool[] Not(bool[] set)
	{
		var not = new bool[set.Length];
		for (var i = 0; i < set.Length; i++) not[i] = !set[i];
		return not;
	}

	/// The squares not in the shape that nothing outside reaches (through squares not in it, side to side) join it.
	private static void Fill(bool[] shape, int w, int h)
	{
		var reached = new bool[shape.Length];
		var waiting = new Queue<int>();
		void Reach(int i, int j)
		{
			if (i < 0 || j < 0 || i >= w || j >= h) return;
			var at = i + j * w;
			if (shape[at] || reached[at]) return;
			reached[at] = true;
			waiting.Enqueue(at);
		}
		for (var i = 0; i < w; i++) { Reach(i, 0); Reach(i, h - 1); }
		for (var j = 0; j < h; j++) { Reach(0, j); Reach(w - 1, j); }
		while (waiting.Count > 0)
		{
			var at = waiting.Dequeue();
			int i = at % w, j = at / w;
			Reach(i - 1, j); Reach(i + 1, j); Reach(i, j - 1); Reach(i, j + 1);
		}
		for (var at = 0; at < shape.Length; at++) if (!shape[at] && !reached[at]) shape[at] = true;
	}

	/// The squares within `reach` squares of one in the set (middle to middle), the set's own included.
	private static bool[] Within(bool[] set, int w, int h, double reach)
	{
		var distance = Distances(set, w, h);
		var within = new bool[set.Length];
		var most = reach * reach + 1e-9;
		for (var i = 0; i < set.Length; i++) within[i] = distance[i] <= most;
		return within;
	}

	private const double Far = 1e20;

	/// Each square's squared distance to the nearest square of the set, in squares, exactly: along each row, then
	/// along each column of what the rows gave.
	private static double[] Distances(bool[] set, int w, int h)
	{
		var grid = new double[w * h];
		for (var i = 0; i < grid.Length; i++) grid[i] = set[i] ? 0 : Far;
		var n = Math.Max(w, h);
		var line = new double[n];
		var result = new double[n];
		var places = new int[n];
		var bounds = new double[n + 1];
		for (var j = 0; j < h; j++)
		{
			for (var i = 0; i < w; i++) line[i] = grid[i + j * w];
			Along(line, w, result, places, bounds);
			for (var i = 0; i < w; i++) grid[i + j * w] = result[i];
		}
		for (var i = 0; i < w; i++)
		{
			for (var j = 0; j < h; j++) line[j] = grid[i + j * w];
			Along(line, h, result, places, bounds);
			for (var j = 0; j < h; j++) grid[i + j * w] = result[j];
		}
		return grid;
	}

	/// One line's squared distances: the lower envelope of the parabolas rooted at each square's value.
	private static void Along(double[] f, int n, double[] d, int[] v, double[] z)
	{
		var k = 0;
		v[0] = 0;
		z[0] = -Far;
		z[1] = Far;
		for (var q = 1; q < n; q++)
		{
			var s = (f[q] + (double)q * q - (f[v[k]] + (double)v[k] * v[k])) / (2.0 * q - 2.0 * v[k]);
			while (s <= z[k])
			{
				k--;
				s = (f[q] + (double)q * q - (f[v[k]] + (double)v[k] * v[k])) / (2.0 * q - 2.0 * v[k]);
			}
			k++;
			v[k] = q;
			z[k] = s;
			z[k + 1] = Far;
		}
		k = 0;
		for (var q = 0; q < n; q++)
		{
			while (z[k + 1] < q) k++;
			d[q] = (double)(q - v[k]) * (q - v[k]) + f[v[k]];
		}
	}
}
