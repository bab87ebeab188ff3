using System;
using System.Collections.Generic;

namespace CraftFromChests;

/// <summary>
/// The ground of a Hoarstone settlement around a station, found a few questions at a time: a flood fill over cells of
/// one meter from the station's cell, through every cell whose middle the ground test finds inside, until no cell is
/// left to look at or the area holds as many cells as it may.
/// </summary>
internal sealed class GroundArea
{
  private const double Cell = 1.0;

  private readonly HashSet<long> cells = new HashSet<long>();
  private readonly HashSet<long> asked = new HashSet<long>();
  private readonly Queue<(int X, int Z)> edge = new Queue<(int X, int Z)>();
  private readonly Func<double, double, bool> inside;
  private readonly int limit;

  private GroundArea(Func<double, double, bool> inside, int limit)
  {
    this.inside = inside;
    this.limit = limit;
  }

  /// <summary>A search from the point, or null when the point isn't on the ground or nothing may be searched.</summary>
  internal static GroundArea Start(double x, double z, Func<double, double, bool> inside, int limit)
  {
    if (inside == null || limit <= 0 || !inside(x, z)) return null;
    var area = new GroundArea(inside, limit);
    var start = (CellOf(x), CellOf(z));
    area.asked.Add(Key(start.Item1, start.Item2));
    area.cells.Add(Key(start.Item1, start.Item2));
    area.edge.Enqueue(start);
    return area;
  }

  /// <summary>Whether the cells found so far reached the most the area may hold, so the ground may go on past them.</summary>
  internal bool Full => cells.Count >= limit;

  /// <summary>Asks the ground test about up to that many more cells; true once the area is found whole (or full).</summary>
  internal bool Grow(int questionsThisFrame)
  {
    int questions = questionsThisFrame;
    while (edge.Count > 0 && !Full && questions > 0)
    {
      var (x, z) = edge.Peek();
      bool all = true;
      foreach (var (dx, dz) in Sides)
      {
        long key = Key(x + dx, z + dz);
        if (asked.Contains(key)) continue;
        if (questions <= 0) { all = false; break; }
        asked.Add(key);
        questions--;
        if (!inside((x + dx + 0.5) * Cell, (z + dz + 0.5) * Cell)) continue;
        cells.Add(key);
        edge.Enqueue((x + dx, z + dz));
        if (Full) break;
      }
      // A cell stays on the edge until all four of its sides were asked about.
      if (all) edge.Dequeue();
    }
    return edge.Count == 0 || Full;
  }

  /// <summary>
  /// Whether the point is on the area: its cell was found, or the point itself is on the ground beside a cell that
  /// was (a chest standing at the edge of the ground, whose cell's middle is just off it).
  /// </summary>
  internal bool Holds(double x, double z, Func<double, double, bool> inside)
  {
    int cx = CellOf(x), cz = CellOf(z);
    if (cells.Contains(Key(cx, cz))) return true;
    if (inside == null || !inside(x, z)) return false;
    foreach (var (dx, dz) in Sides)
      if (cells.Contains(Key(cx + dx, cz + dz))) return true;
    return false;
  }

  private static readonly (int, int)[] Sides = { (1, 0), (-1, 0), (0, 1), (0, -1) };

  private static int CellOf(double at) => (int)Math.Floor(at / Cell);

  private static long Key(int x, int z) => ((long)x << 32) ^ (uint)z;
}
