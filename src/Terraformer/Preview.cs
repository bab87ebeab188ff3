/*
 * Predicts, point by point, how a stroke will change the terrain grid before it is placed.
 * RoundStroke.Of combines a tool's TerrainOp settings with the chosen Numbers into a stroke. Round
 * scans grid points around the stroke's centre and runs either GameSteps' level, raise and smooth
 * passes or, for flatten strokes, a weighted levelling. Square and Slope do the same over a
 * Footprint or a SlopeStroke. Each of them clears and refills the caller's list, skips points the
 * GroundReader can't read, and measures each change with After and MovesBy.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Terraformer
{
    // What a stroke will do, computed up front: the same passes as the placement, run on
    // the tool's settings after its own resize.
    internal struct RoundStroke
    {
        internal Vector3 Position;
        internal bool Level;
        internal float LevelRadius;
        internal float LevelOffset;
        internal bool Raise;
        internal float RaiseRadius;
        internal float RaisePower;
        internal float RaiseDelta;
        internal bool Smooth;
        internal float SmoothRadius;
        internal float SmoothPower;
        internal bool Paint;
        internal float PaintRadius;
        internal bool HalfOffset;
        internal bool Flatten;
        /// <summary>
        /// The height of the stroke's centre; it is used only when Flatten is set.
        /// </summary>
        internal float FlattenTarget;

        // The stroke the tool will place: its settings, with the chosen radius, sharpness and lift applied.
        internal static RoundStroke Of(TerrainOp.Settings settings, Numbers numbers, Vector3 position, bool flatten = false)
        {
            var stroke = new RoundStroke
            {
                Position = position,
                Level = settings.m_level,
                LevelRadius = settings.m_levelRadius,
                LevelOffset = settings.m_levelOffset,
                Raise = settings.m_raise,
                RaiseRadius = settings.m_raiseRadius,
                RaisePower = settings.m_raisePower,
                RaiseDelta = settings.m_raiseDelta,
                Smooth = settings.m_smooth,
                SmoothRadius = settings.m_smoothRadius,
                SmoothPower = settings.m_smoothPower,
                Paint = settings.m_paintCleared,
                PaintRadius = settings.m_paintRadius,
                HalfOffset = settings.m_halfOffset,
                Flatten = flatten,
                FlattenTarget = position.y
            };

            if ((numbers.Chosen & Chosen.Radius) != 0)
            {
                // Every radius shifts by the same amount. For example, if GetRadius gives 2, with
                // level radius 2, smooth radius 3 and a chosen radius of 4, grow is 2 and the
                // radii become 4 and 5.
                float grow = numbers.Radius - settings.GetRadius();
                stroke.LevelRadius = Grown(stroke.LevelRadius, grow);
                stroke.RaiseRadius = Grown(stroke.RaiseRadius, grow);
                stroke.SmoothRadius = Grown(stroke.SmoothRadius, grow);
                stroke.PaintRadius = Grown(stroke.PaintRadius, grow);
            }

            // Sharpness replaces only the powers of passes that the settings have switched on.
            if ((numbers.Chosen & Chosen.Sharpness) != 0)
            {
                if (settings.m_smooth)
                    stroke.SmoothPower = Facts.SmoothPowerOf(numbers.Sharpness);
                if (settings.m_raise)
                    stroke.RaisePower = Facts.RaisePowerOf(numbers.Sharpness);
            }

            if ((numbers.Chosen & Chosen.Lift) != 0 && settings.m_raise)
                stroke.RaiseDelta = numbers.Lift;

            // Paint only: no height passes.
            if ((numbers.Chosen & Chosen.PaintOnly) != 0 && !flatten)
            {
                stroke.Level = false;
                stroke.Raise = false;
                stroke.Smooth = false;
            }

            return stroke;
        }

        private static float Grown(float radius, float by)
        {
            // Passed to Facts.Clamp with bounds 0.5 and 64.
            return Facts.Clamp(radius + by, 0.5f, 64f);
        }

        /// <summary>
        /// The farthest radius among the height passes that are on, or 0 when none is.
        /// </summary>
        internal float HeightReach
        {
            get
            {
                float reach = 0f;
                if (Level)
                    reach = Math.Max(reach, LevelRadius);
                if (Raise)
                    reach = Math.Max(reach, RaiseRadius);
                if (Smooth)
                    reach = Math.Max(reach, SmoothRadius);
                return reach;
            }
        }
    }

    internal static class Preview
    {
        // The smallest height change that counts as moving the ground.
        internal const float MovesBy = 0.001f;

        // The rounding of a point onto the grid.
        internal static int Nearest(float world)
        {
            // Halves round up: 2.5 gives 3, -2.5 gives -2 and -2.6 gives -3.
            return (int)Math.Floor(world + 0.5f);
        }

        // What a round stroke does to the ground, point by point: the three passes per point
        // and whether the change is enough to count.
        internal static void Round(RoundStroke stroke, GroundReader ground, List<PointChange> into)
        {
            into.Clear();
            int cx = Nearest(stroke.Position.x);
            int cz = Nearest(stroke.Position.z);

            // The paint circle's own centre is half a step over on either axis.
            int px = cx, pz = cz;
            if (stroke.Paint && stroke.HalfOffset && !stroke.Flatten)
            {
                // For example, x 10.3 gives cx 10 and px 10, while x 10.7 gives cx 11 but px 10.
                px = Nearest(stroke.Position.x - 0.5f);
                pz = Nearest(stroke.Position.z - 0.5f);
            }

            // A flatten stroke's height change reaches only as far as its smoothing radius.
            float heightReach = stroke.Flatten ? stroke.SmoothRadius : stroke.HeightReach;
            // For example, height reach 3.2 and paint radius 2 give max(3.2, 3) = 3.2, ceiling 4,
            // plus 1 = 5, so an 11 by 11 block is scanned.
            int reach = (int)Math.Ceiling(Math.Max(heightReach, stroke.Paint ? stroke.PaintRadius + 1f : 0f)) + 1;
            for (int z = cz - reach; z <= cz + reach; z++)
            {
                for (int x = cx - reach; x <= cx + reach; x++)
                {
                    float distance = Distance(x, z, cx, cz);
                    float paintDistance = Distance(x, z, px, pz);
                    // Paint uses a strict edge and height a closed one; points that neither
                    // touches are skipped before the ground is read.
                    bool paints = stroke.Paint && paintDistance < stroke.PaintRadius;
                    bool reaches = heightReach > 0f && distance <= heightReach;
                    if (!paints && !reaches)
                        continue;

                    // An unreadable point produces no change entry.
                    if (!ground(x, z, out PointState state))
                        continue;
                    float level = state.Level;
                    float smooth = state.Smooth;

                    float strength = 0f;
                    if (stroke.Flatten)
                    {
                        // A flattened point is levelled to the target by its smoothing weight.
                        if (distance <= stroke.SmoothRadius)
                        {
                            float weight = Squares.SmoothWeight(distance, stroke.SmoothRadius, stroke.SmoothPower);
                            Squares.LevelPoint(ref level, ref smooth, state.Height, stroke.FlattenTarget, weight);
                            strength = Math.Max(strength, weight);
                        }
                    }
                    else
                    {
                        strength = GameSteps(stroke, distance, state.Height, ref level, ref smooth);
                    }

                    var change = new PointChange
                    {
                        X = x, Z = z,
                        Height = state.Height,
                        After = After(state, level, smooth),
                        Painted = paints
                    };
                    change.Moves = Math.Abs(change.After - change.Height) > MovesBy;
                    // Uses the height strength where the height passes reach, and the paint
                    // falloff elsewhere.
                    change.Strength = reaches ? strength : PaintStrength(paintDistance, stroke.PaintRadius);
                    into.Add(change);
                }
            }
        }

        // The three passes for one point inside its reach: the level move, the raise, the smooth.
        internal static float GameSteps(RoundStroke stroke, float d, float height, ref float level, ref float smooth)
        {
            float strength = 0f;

            // The level and smooth passes share this target.
            float target = stroke.Position.y + stroke.LevelOffset;
            if (stroke.Level && d <= stroke.LevelRadius)
            {
                // Folding smooth into level and zeroing it moves level plus smooth by target minus
                // height, so the ground lands on target unless LevelLimit clips it.
                float moveBy = target - height + smooth;
                smooth = 0f;
                level = Facts.Clamp(level + moveBy, -Squares.LevelLimit, Squares.LevelLimit);
                strength = 1f;
            }

            if (stroke.Raise && d <= stroke.RaiseRadius)
            {
                float weight = Squares.RaiseWeight(d, stroke.RaiseRadius, stroke.RaisePower);
                // For example, with lift 1, weight 0.5 and centre y 10, a point at 10.2 rises to
                // 10.5, a point at 10.8 is left alone, and a point at 9 is capped at 9.5.
                float delta = stroke.RaiseDelta * weight;
                float levelTarget = stroke.Position.y + delta;
                bool leaves = true;
                // digging only goes down
                if (stroke.RaiseDelta < 0f && levelTarget > height)
                    leaves = false;
                // raising only goes up, and by no more than its lift
                if (leaves && stroke.RaiseDelta > 0f)
                {
                    if (levelTarget < height)
                        leaves = false;
                    else if (levelTarget > height + delta)
                        levelTarget = height + delta;
                }
                if (leaves)
                {
                    float moveBy = levelTarget - height + smooth;
                    smooth = 0f;
                    level = Facts.Clamp(level + moveBy, -Squares.LevelLimit, Squares.LevelLimit);
                }
                // The weight counts toward strength even when the point is left alone.
                strength = Math.Max(strength, weight);
            }

            if (stroke.Smooth && d <= stroke.SmoothRadius)
            {
                // This pass reads the height from before the earlier passes and adds only to
                // smooth, moving it toward target by the weight bounded to 0..1.
                float weight = Squares.SmoothWeight(d, stroke.SmoothRadius, stroke.SmoothPower);
                float fraction = weight < 0f ? 0f : weight > 1f ? 1f : weight;
                float moveBy = height + (target - height) * fraction - height;
                smooth = Facts.Clamp(smooth + moveBy, -Squares.SmoothLimit, Squares.SmoothLimit);
                strength = Math.Max(strength, weight);
            }

            return strength;
        }

        // A square stroke.
        internal static void Square(Footprint square, SquareKind kind, float target, float lift,
            GroundReader ground, List<PointChange> into)
        {
            into.Clear();
            foreach ((int x, int z) in square.Points())
            {
                if (!ground(x, z, out PointState state))
                    continue;

                float level = state.Level;
                float smooth = state.Smooth;
                bool painted = true;

                // Every footprint point gets full strength. Only Remove keeps the old paint, and
                // Slope paints nothing.
                switch (kind)
                {
                    case SquareKind.SmoothAndPaint: Squares.SmoothPoint(ref smooth, state.Height, target); break;
                    case SquareKind.RaiseAndPaint: Squares.RaisePoint(ref level, ref smooth, state.Height, target, lift); break;
                    // Lower takes the size of the lift, so a lift of 2 or -2 lowers by the same
                    // amount.
                    case SquareKind.LowerAndPaint: Squares.LowerPoint(ref level, ref smooth, state.Height, target, Math.Abs(lift)); break;
                    case SquareKind.FlattenAndPaint: Squares.LevelPoint(ref level, ref smooth, state.Height, target, 1f); break;
                    case SquareKind.Remove: level = 0f; smooth = 0f; painted = state.Painted; break; // the paint stays as it was
                    case SquareKind.Slope: painted = false; break; // the slope only moves the ground
                }

                var change = new PointChange
                {
                    X = x, Z = z,
                    Height = state.Height,
                    After = After(state, level, smooth),
                    Painted = painted,
                    Strength = 1f
                };
                change.Moves = Math.Abs(change.After - change.Height) > MovesBy;
                into.Add(change);
            }
        }

        // A slope stroke.
        internal static void Slope(SlopeStroke stroke, GroundReader ground, List<PointChange> into)
        {
            into.Clear();
            // Dirt paints only the points whose Step reports a move, and strength is the weight
            // only when the stroke has a plane.
            bool paint = (stroke.Flags & SlopeFlags.Dirt) != 0;

            foreach ((int x, int z) in stroke.Points())
            {
                if (!ground(x, z, out PointState state))
                    continue;

                float level = state.Level;
                float smooth = state.Smooth;
                float weight = stroke.WeightAt(x, z);
                bool moved = stroke.Step(ref level, ref smooth, state.Height, stroke.TargetAt(x, z), weight);

                var change = new PointChange
                {
                    X = x, Z = z,
                    Height = state.Height,
                    After = After(state, level, smooth),
                    Painted = moved && paint,
                    Strength = stroke.HasPlane ? weight : 0f
                };
                change.Moves = Math.Abs(change.After - change.Height) > MovesBy;
                into.Add(change);
            }
        }

        internal static bool AnyMoves(List<PointChange> changes)
        {
            // An empty list gives false.
            foreach (PointChange change in changes)
                if (change.Moves)
                    return true;
            return false;
        }

        // The level of a flatten stroke: the lowest, the highest, the average or the middle of the points, where the stroke has a point to measure.
        internal static float? HeightOf(FlattenHeight choice, List<float> heights)
        {
            // Returns null for no heights or an unknown choice, so the caller can tell there was
            // nothing to measure.
            if (heights == null || heights.Count == 0)
                return null;
            switch (choice)
            {
                case FlattenHeight.Lowest:
                    float low = heights[0];
                    foreach (float h in heights)
                        low = Math.Min(low, h);
                    return low;
                case FlattenHeight.Highest:
                    float high = heights[0];
                    foreach (float h in heights)
                        high = Math.Max(high, h);
                    return high;
                case FlattenHeight.Average:
                {
                    // The sum is kept in double.
                    double sum = 0d;
                    foreach (float h in heights)
                        sum += h;
                    return (float)(sum / heights.Count);
                }
                case FlattenHeight.Median:
                {
                    // A shared scratch list that every median call overwrites; the caller's list
                    // stays unsorted.
                    List<float> sorted = Sorted;
                    sorted.Clear();
                    sorted.AddRange(heights);
                    sorted.Sort();
                    int mid = sorted.Count / 2;
                    // an even number of points has two middle ones: the average of the two
                    return sorted.Count % 2 == 1 ? sorted[mid] : (sorted[mid - 1] + sorted[mid]) / 2f;
                }
                default:
                    return null;
            }
        }

        internal static float After(PointState state, float level, float smooth)
        {
            // Removes the point's old bounded offset and adds the new one. For example, height 12
            // with level 2 and smooth 0.5, then new level 3 and smooth 0, gives 12.5 when both
            // sums are within LevelLimit.
            return state.Height - Facts.Clamp(state.Level + state.Smooth, -Squares.LevelLimit, Squares.LevelLimit)
                + Facts.Clamp(level + smooth, -Squares.LevelLimit, Squares.LevelLimit);
        }

        // The paint strength: the remaining fraction of the radius to the power 0.1.
        internal static float PaintStrength(float distance, float radius)
        {
            // A zero or negative radius gives 0, and the Max also gives 0 beyond the radius. For
            // example, distance 1 with radius 2 gives 0.5 to the power 0.1, about 0.933.
            if (radius <= 0f)
                return 0f;
            return (float)Math.Pow(Math.Max(0d, 1d - distance / radius), 0.1);
        }

        private static float Distance(int x, int z, int centreX, int centreZ)
        {
            // Products are computed in double.
            return (float)Math.Sqrt((double)(x - centreX) * (x - centreX) + (double)(z - centreZ) * (z - centreZ));
        }

        private static readonly List<float> Sorted = new();
    }
}
