using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using Hoarstone.Shapes;

namespace Hoarstone;

/// What one run of the worker produced from a copy of the pieces, made on
/// another thread with nothing in it that could touch the game. A throw is
/// kept in Error rather than retried.
internal sealed class WorkResult
{
	internal List<ShapePoint> Points;
	internal ShapeOptions Options;
	internal List<Settlement> Settlements;
	internal Dictionary<ZoneId, Tile> Tiles;
	internal Dictionary<string, ShapeGrid> Cache;
	internal int ShapesWorked;
	internal int TooLarge;
	internal long SquaresWorked;
	internal double Milliseconds;
	internal System.Exception Error;

	internal int Generation;

	/// What the run was started from, so the caller can tell whether it still
	/// stands.
	internal SeenSnapshot Seen;
	internal int RecordsVersion;
	internal int LandVersion;
	internal int ShapeVersion;
}

/// Runs the worker off the main thread and keeps the shapes it made, so
/// unchanged settlements are not worked again.
/// Everything here runs on the main thread except the job itself.
internal static class Work
{
	internal static bool Running { get; private set; }

	static WorkResult done;
	static int generation;
	static Dictionary<string, ShapeGrid> cache = [];

	internal const long MostSquares = 1_000_000;

	internal static void Start(PieceCopy[] pieces, ShapeOptions options, Dictionary<ZoneId, LandTile> land, WorldGenerator world, SeenSnapshot seen, int recordsVersion, int landVersion, int shapeVersion)
	{
		Running = true;
		// Captured on the main thread; the job reads only these captured values and never the live
		// fields.
		var before = cache;
		// If Forget runs in between, the generation moves on and this result is thrown away.
		var startedIn = generation;

		void Job(object _)
		{
			var result = new WorkResult
			{
				Options = options,
				Generation = startedIn,
				Seen = seen,
				RecordsVersion = recordsVersion,
				LandVersion = landVersion,
				ShapeVersion = shapeVersion
			};
			try
			{
				result.Points = Records.Sorted(pieces);
				Run(result, land, world, before);
			}
			catch (System.Exception problem) { result.Error = problem; }
			// A run from before a Forget is not published at all.
			if (startedIn == Volatile.Read(ref generation)) Volatile.Write(ref done, result);
		}

		ThreadPool.QueueUserWorkItem(Job);
	}

	static void Run(WorkResult result, Dictionary<ZoneId, LandTile> land, WorldGenerator world, Dictionary<string, ShapeGrid> before)
	{
		var time = Stopwatch.StartNew();
		var options = result.Options;
		var settlements = Settlements.Find(result.Points, options);
		var bottom = Land.GroundFor(land, world, options.Cell);
		var grow = Settlements.Pad(options);
		var cache = new Dictionary<string, ShapeGrid>();
		foreach (var settlement in settlements)
		{
			if (!settlement.Kept) continue;
			// Made of the piece layout and a stamp of the land in the padded box, the same box the
			// grid covers.
			settlement.Signature = Settlements.PiecesSignature(settlement, result.Points, options) + "|" + Land.Stamp(land, settlement.MinX - grow, settlement.MinZ - grow, settlement.MaxX + grow, settlement.MaxZ + grow);
			// A settlement whose grid would pass MostSquares is left out.
			var columns = (settlement.MaxX - settlement.MinX + 2.0 * grow) / options.Cell + 2;
			var rows = (settlement.MaxZ - settlement.MinZ + 2.0 * grow) / options.Cell + 2;
			if (columns * rows > MostSquares)
			{
				settlement.Kept = false;
				result.TooLarge++;
				continue;
			}
			// A shape is reused while the piece layout, the settings and the
			// land there are unchanged.
			if (!before.TryGetValue(settlement.Signature, out var shape) && !cache.TryGetValue(settlement.Signature, out shape))
			{
				shape = ShapeMath.ShapeOf(Settlements.PointsOf(settlement, result.Points), options, bottom, false);
				result.ShapesWorked++;
				result.SquaresWorked += (long)shape.W * shape.H;
			}
			settlement.Shape = shape;
			// Only shapes used this run are kept, so settlements that vanished drop out of the
			// cache.
			cache[settlement.Signature] = shape;
		}
		result.Settlements = settlements;
		result.Tiles = Tiles.Spread(settlements, options.Cell);
		result.Cache = cache;
		result.Milliseconds = time.Elapsed.TotalMilliseconds;
	}

	internal static WorkResult Take()
	{
		var result = Volatile.Read(ref done);
		if (result is null) return null;
		// Taken away here so the same result is not collected twice.
		Volatile.Write(ref done, null);
		// A result from before a Forget is dropped, and Running stays as Forget set it.
		if (result.Generation != generation) return null;
		Running = false;
		// A run that threw keeps the cache it was started from.
		if (result.Error is null) cache = result.Cache;
		return result;
	}

	/// Called when the game ends: a run still going is ignored, and the shapes
	/// made so far are dropped.
	internal static void Forget()
	{
		// Makes any run still going count as stale, both when it finishes and when it is taken.
		generation++;
		cache = [];
		Volatile.Write(ref done, null);
		Running = false;
	}
}
