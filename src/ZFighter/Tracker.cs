using System;
using System.Collections.Generic;
using UnityEngine;

namespace ZFighter
{
    /// <summary>
    /// The fix itself: keeps the building pieces that woke while the fix was on, finds the ones laid into each other
    /// with a face in one plane (where the two surfaces flicker), gives each a level (Levels), and draws each piece
    /// above level zero a little bigger and lifted (Nudge), on its visuals only. What it changed is remembered, so it
    /// can be put back.
    /// </summary>
    internal static class Tracker
    {
        /// <summary>Boxes shrunk by this much before they count as laid into each other, so pieces that only touch don't.</summary>
        internal const double Margin = 0.01;

        /// <summary>How near two faces must be to count as one plane, in meters.</summary>
        internal const double PlaneTolerance = 0.005;

        private sealed class Piece
        {
            internal WearNTear Wear;
            internal string Name;
            internal int Usage;
            internal long Creator;
            internal Obb Box;
            internal Vector3 Origin;
            internal Quaternion Rotation;
            internal readonly List<Transform> Visuals = new List<Transform>();
        }

        private readonly struct Original
        {
            internal readonly Vector3 Position;
            internal readonly Vector3 Scale;
            internal Original(Vector3 position, Vector3 scale) { Position = position; Scale = scale; }
        }

        private static readonly HashSet<WearNTear> Live = new HashSet<WearNTear>();
        private static readonly Dictionary<Transform, Original> Originals = new Dictionary<Transform, Original>();
        private static readonly NameList Listed = new NameList(() => Settings.Listed.Value);
        private static readonly NameList LeftAlone = new NameList(() => Settings.LeftAlone.Value);
        private static bool dirty;
        private static (OnTop, float, WhichPieces, string, string, OthersPieces)? settingsSeen;
        private static int toldOverlapping = -1, toldNudged = -1;

        /// <summary>The pieces drawn nudged now, and the pieces laid into another.</summary>
        internal static int Nudged { get; private set; }
        internal static int Overlapping { get; private set; }

        /// <summary>A piece woke: it is looked at on the next frame.</summary>
        internal static void Woke(WearNTear piece)
        {
            if (piece != null && Live.Add(piece)) dirty = true;
        }

        /// <summary>A piece went: the pieces it was laid into are looked at again.</summary>
        internal static void Destroyed(WearNTear piece)
        {
            if (Live.Remove(piece)) dirty = true;
        }

        /// <summary>Each frame: works the levels out again once the pieces or the settings changed.</summary>
        internal static void Update()
        {
            if (!Module.IsOn) return;
            // Nothing seen yet (the start, or switched on again after Clear): the pieces already built are taken in.
            if (settingsSeen == null) foreach (WearNTear built in WearNTear.GetAllInstances()) Woke(built);
            var seen = (Settings.WhichOnTop.Value, Settings.NudgeMm.Value, Settings.Pieces.Value, Settings.Listed.Value,
                Settings.LeftAlone.Value, Settings.Others.Value);
            if (seen != settingsSeen)
            {
                settingsSeen = seen;
                dirty = true;
            }
            if (!dirty) return;
            dirty = false;
            Rebuild();
        }

        /// <summary>Every piece drawn as the game draws it again.</summary>
        internal static void RestoreAll()
        {
            foreach (KeyValuePair<Transform, Original> changed in Originals)
            {
                if (changed.Key == null) continue;
                changed.Key.localPosition = changed.Value.Position;
                changed.Key.localScale = changed.Value.Scale;
            }
            Originals.Clear();
            Nudged = 0;
        }

        /// <summary>Forgets every piece; when switched on again, the pieces built then are looked at afresh.</summary>
        internal static void Clear()
        {
            Live.Clear();
            Originals.Clear();
            settingsSeen = null;
            dirty = false;
            Nudged = Overlapping = 0;
            toldOverlapping = toldNudged = -1;
        }

        private static void Rebuild()
        {
            Live.RemoveWhere(piece => piece == null);
            // The boxes are read off the pieces as the game draws them.
            RestoreAll();
            List<Piece> pieces = new List<Piece>();
            foreach (WearNTear wear in Live)
            {
                Piece piece = Read(wear);
                if (piece != null) pieces.Add(piece);
            }

            long me = Game.instance != null ? Game.instance.GetPlayerProfile().GetPlayerID() : 0L;
            List<LevelNode> nodes = new List<LevelNode>();
            foreach (Piece piece in pieces)
            {
                Vec half = piece.Box.Half;
                nodes.Add(new LevelNode
                {
                    Fixed = LeftOut(piece, me),
                    Volume = 8 * half.X * half.Y * half.Z,
                    Kind = Kinds.Rank(piece.Usage),
                    Key = new PlaceKey(Mm(piece.Origin.x), Mm(piece.Origin.y), Mm(piece.Origin.z), piece.Name,
                        (long)Math.Round(piece.Rotation.eulerAngles.y * 10)),
                });
            }
            // Each box's world bounds once, for the quick test of every pair.
            Vec[] mins = new Vec[pieces.Count], maxs = new Vec[pieces.Count];
            for (int i = 0; i < pieces.Count; i++) pieces[i].Box.WorldBox(out mins[i], out maxs[i]);
            for (int i = 0; i < pieces.Count; i++)
                for (int j = i + 1; j < pieces.Count; j++)
                {
                    if (!Touch(pieces[i].Box, mins[i], maxs[i], pieces[j].Box, mins[j], maxs[j])) continue;
                    nodes[i].Neighbours.Add(j);
                    nodes[j].Neighbours.Add(i);
                }

            int[] levels = Levels.Assign(nodes, Settings.WhichOnTop.Value, out int capped);
            int nudged = 0, overlapping = 0;
            for (int i = 0; i < pieces.Count; i++)
            {
                if (nodes[i].Neighbours.Count > 0) overlapping++;
                if (levels[i] <= 0) continue;
                if (Draw(pieces[i], Nudge.Distance(levels[i], Settings.NudgeMm.Value))) nudged++;
            }
            Nudged = nudged;
            Overlapping = overlapping;
            if (Settings.LogDetails.Value && (nudged != toldNudged || overlapping != toldOverlapping))
                Module.Log.LogInfo(overlapping + " pieces are laid into others; " + nudged + " are drawn nudged"
                    + (capped > 0 ? " (" + capped + " as far as the nudge goes)" : string.Empty) + ".");
            toldNudged = nudged;
            toldOverlapping = overlapping;
        }

        /// <summary>Whether two pieces are laid into each other with a face in one plane, where their surfaces flicker.</summary>
        private static bool Touch(Obb a, Vec aMin, Vec aMax, Obb b, Vec bMin, Vec bMax)
        {
            for (int axis = 0; axis < 3; axis++)
                if (aMax[axis] < bMin[axis] || bMax[axis] < aMin[axis]) return false;
            return Obb.Overlap(a, b, Margin) && Obb.SharePlane(a, b, PlaneTolerance, Nudge.ThinnestSide);
        }

        /// <summary>Whether the settings leave the piece as the game draws it: not listed, left alone, or another's.</summary>
        private static bool LeftOut(Piece piece, long me)
        {
            if (Settings.Pieces.Value == WhichPieces.OnlyListedPieces && !Listed.Has(piece.Name)) return true;
            if (LeftAlone.Has(piece.Name)) return true;
            return Settings.Others.Value == OthersPieces.OnlyMine && piece.Creator != me;
        }

        private static long Mm(float value) => (long)Math.Round(value * 1000.0);

        /// <summary>A piece as the fix sees it: its name, kind, builder, its box from its renderers, and the parts those are on.</summary>
        private static Piece Read(WearNTear wear)
        {
            Transform root = wear.transform;
            global::Piece gamePiece = wear.GetComponent<global::Piece>();
            Quaternion back = Quaternion.Inverse(root.rotation);
            bool any = false;
            Vector3 min = Vector3.zero, max = Vector3.zero;
            Piece piece = new Piece
            {
                Wear = wear,
                Name = Utils.GetPrefabName(wear.gameObject),
                Usage = gamePiece != null ? (int)gamePiece.m_usage : 0,
                Creator = gamePiece != null ? gamePiece.GetCreator() : 0L,
                Origin = root.position,
                Rotation = root.rotation,
            };
            foreach (Renderer renderer in wear.GetComponentsInChildren<Renderer>())
            {
                Bounds bounds = renderer.localBounds;
                for (int corner = 0; corner < 8; corner++)
                {
                    Vector3 local = bounds.center + Vector3.Scale(bounds.extents, new Vector3((corner & 1) == 0 ? -1 : 1, (corner & 2) == 0 ? -1 : 1, (corner & 4) == 0 ? -1 : 1));
                    Vector3 inPiece = back * (renderer.transform.TransformPoint(local) - root.position);
                    min = any ? Vector3.Min(min, inPiece) : inPiece;
                    max = any ? Vector3.Max(max, inPiece) : inPiece;
                    any = true;
                }
                // Only the parts under the piece are drawn nudged, never the piece itself, which the game moves and hits.
                if (renderer.transform != root && !piece.Visuals.Contains(renderer.transform)) piece.Visuals.Add(renderer.transform);
            }
            if (!any) return null;
            Vector3 center = root.position + root.rotation * ((min + max) * 0.5f);
            Vector3 half = (max - min) * 0.5f;
            piece.Box = new Obb(V(center), V(root.right), V(root.up), V(root.forward), V(half));
            return piece;
        }

        /// <summary>Draws the piece bigger by the distance on each side and lifted, about its box's centre; false when none of its parts could be.</summary>
        private static bool Draw(Piece piece, double distance)
        {
            if (distance <= 0) return false;
            Transform root = piece.Wear.transform;
            Quaternion back = Quaternion.Inverse(root.rotation);
            bool slanted = Kinds.Slanted(piece.Name, piece.Usage);
            Vec size = piece.Box.Half * 2;
            Vec factors = Nudge.Factors(size, distance, slanted, Kinds.AcrossAxis(piece.Name));
            // Lifted along the world's up, in the piece's own axes.
            Vec lift = V(back * (Vector3.up * (float)Nudge.LiftFor(distance, slanted)));
            Vec center = V(back * (V(piece.Box.Center) - root.position));
            bool drawn = false;
            foreach (Transform part in piece.Visuals)
            {
                Transform parent = part.parent;
                Turn parentTurn = TurnOf(back * parent.rotation);
                Turn partTurn = TurnOf(back * part.rotation);
                // The growth is along the piece's axes: a part turned otherwise would be sheared, so it is left as it is.
                if (!parentTurn.QuarterTurns || !partTurn.QuarterTurns) continue;
                if (!Originals.ContainsKey(part)) Originals[part] = new Original(part.localPosition, part.localScale);
                Nudge.Place(center, factors, lift, V(back * (parent.position - root.position)), V(parent.lossyScale),
                    parentTurn, partTurn, V(part.localPosition), V(part.localScale), out Vec position, out Vec scale);
                part.localPosition = new Vector3((float)position.X, (float)position.Y, (float)position.Z);
                part.localScale = new Vector3((float)scale.X, (float)scale.Y, (float)scale.Z);
                drawn = true;
            }
            return drawn;
        }

        private static Turn TurnOf(Quaternion rotation) => new Turn(V(rotation * Vector3.right), V(rotation * Vector3.up), V(rotation * Vector3.forward));

        private static Vec V(Vector3 v) => new Vec(v.x, v.y, v.z);

        private static Vector3 V(Vec v) => new Vector3((float)v.X, (float)v.Y, (float)v.Z);
    }
}
