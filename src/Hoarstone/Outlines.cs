using System.Collections.Generic;
using Hoarstone.Shapes;
using UnityEngine;

namespace Hoarstone
{
    /// <summary>
    /// Which settlements' outlines show: every one while the key has them shown, a Hoarstone's own while E has it
    /// shown, and the one pointed at; each traced from its shape and drawn on the ground and the map as the settings say.
    /// </summary>
    internal static class Outlines
    {
        /// <summary>How long pointing at a Hoarstone keeps its outline after the pointing stops (s).</summary>
        private const float PointHolds = 0.25f;
        private static readonly List<OutlineLine> None = new List<OutlineLine>();

        private static bool all;
        /// <summary>Where the Hoarstones stand whose settlements E has shown.</summary>
        private static readonly List<Vector3> toggled = new List<Vector3>();
        private static Vector3 pointed;
        private static float pointedUntil = float.NegativeInfinity;
        private static List<OutlineLine> lines = None;
        private static readonly List<(ShapeGrid shape, bool kept)> drawnFor = new List<(ShapeGrid, bool)>();
        private static readonly Dictionary<ShapeGrid, List<List<Flat>>> traced = new Dictionary<ShapeGrid, List<List<Flat>>>();

        internal static void Tick(float now)
        {
            if (!Module.IsOn) return;
            if (Settings.ShowKey.Value.IsDown())
            {
                all = !all;
                DrareVex.Kit.Say.Center(all ? "Settlements' outlines shown" : "Settlements' outlines hidden");
            }
            List<(ShapeGrid shape, bool kept)> shown = new List<(ShapeGrid, bool)>();
            foreach (Settlement settlement in Coverage.Settlements)
            {
                if (!settlement.Kept || settlement.Shape == null) continue;
                bool free = KeptFree(settlement);
                if (all ? free || Settings.ShowOthers.Value : Chosen(settlement, now)) shown.Add((settlement.Shape, free));
            }
            if (!Same(shown))
            {
                drawnFor.Clear();
                drawnFor.AddRange(shown);
                lines = new List<OutlineLine>();
                foreach ((ShapeGrid shape, bool kept) in shown)
                    foreach (List<Flat> loop in Trace(shape)) lines.Add(new OutlineLine { Points = loop, Kept = kept });
                // Only shapes still drawn keep their tracing.
                foreach (ShapeGrid shape in new List<ShapeGrid>(traced.Keys))
                    if (!shown.Exists(each => each.shape == shape)) traced.Remove(shape);
            }
            OutlinePlace where = Settings.DrawWhere.Value;
            GroundOutline.Show(lines, where != OutlinePlace.OnTheMap, now);
            MapOutline.Show(lines, where != OutlinePlace.OnTheGround);
        }

        /// <summary>Whether the settlement keeps monsters out: it has a Hoarstone, or every settlement does.</summary>
        private static bool KeptFree(Settlement settlement)
            => settlement.HasStone || Settings.Where.Value == WhichSettlements.EverySettlement;

        /// <summary>Whether E or pointing has the settlement shown.</summary>
        private static bool Chosen(Settlement settlement, float now)
        {
            if (now < pointedUntil && settlement.Shape.Contains(pointed.x, pointed.z)) return true;
            foreach (Vector3 stone in toggled) if (settlement.Shape.Contains(stone.x, stone.z)) return true;
            return false;
        }

        private static bool Same(List<(ShapeGrid shape, bool kept)> shown)
        {
            if (shown.Count != drawnFor.Count) return false;
            for (int i = 0; i < shown.Count; i++) if (shown[i].shape != drawnFor[i].shape || shown[i].kept != drawnFor[i].kept) return false;
            return true;
        }

        /// <summary>A line for a Hoarstone's hover text: how its settlement stands.</summary>
        internal static string Describe(Vector3 at)
        {
            Settlement settlement = Coverage.At(at);
            if (settlement == null) return "Its settlement is being worked out";
            string pieces = settlement.Members.Count == 1 ? "1 piece" : settlement.Members.Count + " pieces";
            return "Its settlement: " + pieces + (Settings.KeepSpawnsOut.Value ? ", kept free of monster spawns" : ", monsters spawn as in the game");
        }

        /// <summary>Whether the settlement about the point has its outline shown.</summary>
        internal static bool IsShownAt(Vector3 at)
        {
            Settlement settlement = Coverage.At(at);
            return settlement != null && (all || toggled.Exists(stone => settlement.Shape.Contains(stone.x, stone.z)));
        }

        /// <summary>The settlement about the point shows while it is pointed at, and a moment after.</summary>
        internal static void Point(Vector3 at)
        {
            pointed = at;
            pointedUntil = Time.unscaledTime + PointHolds;
        }

        /// <summary>Shows or hides the outline of the ward's settlement; false where it has none yet.</summary>
        internal static bool ToggleAt(PrivateArea ward)
        {
            Vector3 at = ward.transform.position;
            Settlement settlement = Coverage.At(at);
            if (settlement == null) return false;
            if (toggled.RemoveAll(stone => settlement.Shape.Contains(stone.x, stone.z)) == 0) toggled.Add(at);
            return true;
        }

        internal static void Clear()
        {
            GroundOutline.Clear();
            MapOutline.Clear();
            lines = None;
            drawnFor.Clear();
            traced.Clear();
            toggled.Clear();
            all = false;
            pointedUntil = float.NegativeInfinity;
        }

        /// <summary>
        /// The shape's edges as closed lines, the inside on their left: each square's side that borders a square
        /// outside, joined end to start, with the points along a straight run left out.
        /// </summary>
        private static List<List<Flat>> Trace(ShapeGrid shape)
        {
            if (traced.TryGetValue(shape, out List<List<Flat>> done)) return done;
            Dictionary<(int, int), List<(int, int)>> edges = new Dictionary<(int, int), List<(int, int)>>();
            void Edge((int, int) from, (int, int) to)
            {
                if (!edges.TryGetValue(from, out List<(int, int)> ends)) edges[from] = ends = new List<(int, int)>();
                ends.Add(to);
            }
            for (int j = 0; j < shape.H; j++)
                for (int i = 0; i < shape.W; i++)
                {
                    if (!shape.Has(i, j)) continue;
                    if (!shape.Has(i, j - 1)) Edge((i, j), (i + 1, j));
                    if (!shape.Has(i + 1, j)) Edge((i + 1, j), (i + 1, j + 1));
                    if (!shape.Has(i, j + 1)) Edge((i + 1, j + 1), (i, j + 1));
                    if (!shape.Has(i - 1, j)) Edge((i, j + 1), (i, j));
                }
            List<List<Flat>> loops = new List<List<Flat>>();
            foreach ((int, int) start in new List<(int, int)>(edges.Keys))
            {
                while (edges.TryGetValue(start, out List<(int, int)> first) && first.Count > 0)
                {
                    List<(int, int)> corners = new List<(int, int)> { start };
                    (int, int) at = start;
                    while (edges.TryGetValue(at, out List<(int, int)> ends) && ends.Count > 0)
                    {
                        (int, int) next = ends[ends.Count - 1];
                        ends.RemoveAt(ends.Count - 1);
                        corners.Add(next);
                        at = next;
                        if (at == start) break;
                    }
                    loops.Add(Straightened(corners, shape));
                }
            }
            traced[shape] = loops;
            return loops;
        }

        private static List<Flat> Straightened(List<(int x, int z)> corners, ShapeGrid shape)
        {
            List<Flat> points = new List<Flat>();
            for (int k = 0; k < corners.Count; k++)
            {
                bool middle = k > 0 && k < corners.Count - 1
                    && (corners[k].x - corners[k - 1].x) == (corners[k + 1].x - corners[k].x)
                    && (corners[k].z - corners[k - 1].z) == (corners[k + 1].z - corners[k].z);
                if (!middle) points.Add(new Flat(shape.X0 + corners[k].x * shape.Cell, shape.Z0 + corners[k].z * shape.Cell));
            }
            return points;
        }
    }
}
