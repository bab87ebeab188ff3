/*
 * Edits a Ground grid of (Width+1)² vertices, each with a level delta, a smooth delta, a paint
 * colour and two modified flags. Apply walks a footprint's points and Flatten walks a circle
 * around a centre. Both turn world coordinates into grid indices, skip points outside the grid and
 * hand each point to the height and paint helpers. The point helpers take the deltas by ref and
 * fold any pending smooth delta into the level delta. Level deltas are kept within ±LevelLimit and
 * smooth deltas within ±SmoothLimit.
 */
using System;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace Terraformer
{
    internal static class Squares
    {
        /// <summary>
        /// Bound on the smooth delta, which SmoothPoint clamps to ±1 after each change.
        /// </summary>
        internal const float SmoothLimit = 1f;

        /// <summary>
        /// Bound on the level delta; LevelPoint also clamps the existing level plus smooth sum to
        /// this range.
        /// </summary>
        internal const float LevelLimit = 8f;

        /// <summary>
        /// Returns how many in-grid points were handled; Slope points and points off the grid are
        /// not counted.
        /// </summary>
        internal static int Apply(Ground ground, Footprint square, SquareKind kind,
            float target, float lift, Color paint, bool addsSnow)
        {
            int cut = 0;
            // Rows hold Width+1 vertices because columns run from 0 to Width inclusive; for
            // example, with Width 64, column 3 on row 2 gives index 2*65+3 = 133.
            int space = ground.Width + 1;
            foreach ((int, int) spot in square.Points())
            {
                int x = spot.Item1;
                int z = spot.Item2;

                int column = x - ground.OriginX;
                int row = z - ground.OriginZ;

                if (column < 0 || row < 0 || column > ground.Width || row > ground.Width)
                {
                    continue;
                }

                int index = row * space + column;
                switch (kind)
                {
                    case SquareKind.Slope:
                        // This continue moves on to the next point, so the cut++ below is skipped
                        // and slope points are neither changed nor counted.
                        continue;

                    case SquareKind.SmoothAndPaint:
                        Smooth(ground, index, column, row, target);
                        Paint(ground, index, paint, addsSnow);
                        break;

                    case SquareKind.RaiseAndPaint:
                        Raise(ground, index, column, row, target, lift);
                        Paint(ground, index, paint, addsSnow);
                        break;

                    case SquareKind.Paint:
                        Paint(ground, index, paint, addsSnow);
                        break;

                    // Clears both deltas and both flags but leaves the PaintMask colour as it is.
                    case SquareKind.Remove:
                        ground.LevelDelta[index] = 0f;
                        ground.SmoothDelta[index] = 0f;
                        ground.ModifiedHeight[index] = false;
                        ground.ModifiedPaint[index] = false;
                        break;

                    case SquareKind.LowerAndPaint:
                        // Math.Abs lets a negative lift still lower the ground.
                        Lower(ground, index, column, row, target, Math.Abs(lift));
                        Paint(ground, index, paint, addsSnow);
                        break;

                    case SquareKind.FlattenAndPaint:
                        // A weight of 1 moves the point fully to the target.
                        Level(ground, index, column, row, target, 1f);
                        Paint(ground, index, paint, addsSnow);
                        break;
                }

                cut++;
            }

            return cut;
        }

        /// <summary>
        /// Counts points that are either levelled (distance up to radius, weighted by SmoothWeight)
        /// or painted (distance strictly below paintRadius).
        /// </summary>
        internal static int Flatten(Ground ground, int centreX, int centreZ, float radius,
            float power, float target, float paintRadius, Color paint, bool addsSnow)
        {
            int cut = 0;
            int space = ground.Width + 1;
            // For example, radius 2.5 and paintRadius 1 give reach 3, so a 7 by 7 block around the
            // centre is scanned.
            int reach = (int)Math.Ceiling(Math.Max(radius, paintRadius));

            for (int z = centreZ - reach; z <= centreZ + reach; z++)
            {
                for (int x = centreX - reach; x <= centreX + reach; x++)
                {
                    int column = x - ground.OriginX;
                    int row = z - ground.OriginZ;
                    if (column < 0 || row < 0 || column > ground.Width || row > ground.Width)
                    {
                        continue;
                    }

                    // The products are taken in double so large coordinates cannot overflow int.
                    float from = (float)Math.Sqrt(
                        (x - centreX) * (double)(x - centreX) + (z - centreZ) * (double)(z - centreZ));
                    int index = row * space + column;
                    bool touched = false;

                    if (from <= radius)
                    {
                        Level(ground, index, column, row, target, SmoothWeight(from, radius, power));
                        touched = true;
                    }

                    if (from < paintRadius)
                    {
                        Paint(ground, index, paint, addsSnow);
                        touched = true;
                    }

                    if (touched)
                    {
                        cut++;
                    }
                }
            }

            return cut;
        }

        /// <summary>
        /// Falls from 1 at the centre to 0 at the radius; distance 1, radius 2 and power 3 give
        /// 0.5³ = 0.125, so the weight is 0.875. With a zero radius, only distance 0 gets any
        /// weight.
        /// </summary>
        internal static float SmoothWeight(float distance, float radius, float power)
        {
            if (radius <= 0f)
            {
                return distance <= 0f ? 1f : 0f;
            }

            float far = distance / radius;
            far = power == 3f ? far * far * far : (float)Math.Pow(far, power);
            return 1f - far;
        }

        /// <summary>
        /// A power of zero or less gives a flat weight of 1; otherwise it is (1 -
        /// distance/radius)^power, so distance 1, radius 4 and power 2 give 0.75² = 0.5625.
        /// </summary>
        internal static float RaiseWeight(float distance, float radius, float power)
        {
            if (power <= 0f)
            {
                return 1f;
            }

            float near = 1f - distance / radius;
            return power == 1f ? near : (float)Math.Pow(near, power);
        }

        /// <summary>
        /// The height flag is set only when LowerPoint reports a change; otherwise the point is
        /// left untouched.
        /// </summary>
        internal static void Lower(Ground ground, int index, int column, int row,
            float target, float depth)
        {
            bool reached = LowerPoint(ref ground.LevelDelta[index], ref ground.SmoothDelta[index],
                ground.HeightAt(column, row), target, depth);

            if (reached)
            {
                ground.ModifiedHeight[index] = true;
            }
        }

        /// <summary>
        /// Unlike Raise and Lower, this always marks the point as modified.
        /// </summary>
        internal static void Level(Ground ground, int index, int column, int row,
            float target, float weight)
        {
            LevelPoint(ref ground.LevelDelta[index], ref ground.SmoothDelta[index],
                ground.HeightAt(column, row), target, weight);
            ground.ModifiedHeight[index] = true;
        }

        internal static void Smooth(Ground ground, int index, int column, int row, float target)
        {
            SmoothPoint(ref ground.SmoothDelta[index], ground.HeightAt(column, row), target);
            ground.ModifiedHeight[index] = true;
        }

        /// <summary>
        /// Adds the gap to the target onto the existing smooth delta: smooth 0.2, height 10 and
        /// target 10.5 give 0.7, while target 12 would clamp to 1.
        /// </summary>
        internal static void SmoothPoint(ref float smooth, float height, float target)
        {
            smooth = Clamp(smooth + (target - height), -SmoothLimit, SmoothLimit);
        }

        internal static void Raise(Ground ground, int index, int column, int row,
            float target, float lift)
        {
            bool reached = RaisePoint(ref ground.LevelDelta[index], ref ground.SmoothDelta[index],
                ground.HeightAt(column, row), target, lift);

            if (reached)
            {
                ground.ModifiedHeight[index] = true;
            }
        }

        /// <summary>
        /// A positive lift raises a point toward target+lift by at most lift, and does nothing if
        /// the point is already above it. For example, height 10, target 9 and lift 2 give wanted
        /// 11 and final min(11, 12) = 11, a change of +1. A negative lift moves the point straight
        /// to target+lift only if that is not above the current height. A zero lift changes
        /// nothing.
        /// </summary>
        internal static bool RaisePoint(ref float level, ref float smooth,
            float height, float target, float lift)
        {
            float wanted = target + lift;
            float final;

            if (lift > 0f)
            {
                if (wanted < height)
                {
                    return false;
                }

                final = Math.Min(wanted, height + lift);
            }
            else if (lift < 0f)
            {
                if (wanted > height)
                {
                    return false;
                }

                final = wanted;
            }
            else
            {
                return false;
            }

            Fold(ref level, ref smooth, final - height);
            return true;
        }

        /// <summary>
        /// Lowers toward target-depth but by at most depth: height 10, target 9 and depth 2 give
        /// wanted 7 and max(7, 8) = 8, a change of -2. A point already below the wanted height is
        /// left alone.
        /// </summary>
        internal static bool LowerPoint(ref float level, ref float smooth,
            float height, float target, float depth)
        {
            if (depth <= 0f)
            {
                return false;
            }

            float wanted = target - depth;
            if (wanted > height)
            {
                return false;
            }

            Fold(ref level, ref smooth, Math.Max(wanted, height - depth) - height);
            return true;
        }

        /// <summary>
        /// current is the height with the clamped deltas removed, and wanted blends from height
        /// toward target by weight. For example, height 10, level 1, smooth 0, target 6 and weight
        /// 0.5 give current 9 and wanted 8, so level becomes -1.
        /// </summary>
        internal static void LevelPoint(ref float level, ref float smooth,
            float height, float target, float weight)
        {
            float current = height - Clamp(level + smooth, -LevelLimit, LevelLimit);
            float wanted = height + (target - height) * weight;

            // The smooth delta is cleared because it is already counted in current.
            smooth = 0f;
            level = Clamp(wanted - current, -LevelLimit, LevelLimit);
        }

        /// <summary>
        /// Moves the pending smooth delta into the level delta so it is not counted twice; level 7,
        /// smooth 0.5 and change 1 give 8.5, clamped to 8.
        /// </summary>
        private static void Fold(ref float level, ref float smooth, float change)
        {
            float total = change + smooth;
            smooth = 0f;
            level = Clamp(level + total, -LevelLimit, LevelLimit);
        }

        internal static void Paint(Ground ground, int index, Color paint, bool addsSnow)
        {
            Color current = ground.PaintMask[index];

            // In snow mode each channel the paint has set is pushed to 1 (from any non-negative
            // value) and the other channels are kept; otherwise rgb is overwritten. Alpha is
            // always kept.
            if (addsSnow)
            {
                if (paint.r > 0f) current.r = Clamp(current.r + 1f, 0f, 1f);
                if (paint.g > 0f) current.g = Clamp(current.g + 1f, 0f, 1f);
                if (paint.b > 0f) current.b = Clamp(current.b + 1f, 0f, 1f);
            }
            else
            {
                current.r = paint.r;
                current.g = paint.g;
                current.b = paint.b;
            }

            ground.PaintMask[index] = current;
            ground.ModifiedPaint[index] = true;
        }

        private static float Clamp(float value, float low, float high)
        {
            return value < low ? low : value > high ? high : value;
        }

        /// <summary>
        /// Cultivate and Paved each set their own channel; Reset, Eitr and Rake clear all three;
        /// any other type gives red.
        /// </summary>
        internal static Color ColourOf(TerrainModifier.PaintType type)
        {
            // Every colour has alpha 1, so only rgb tells the types apart, and rgb is all that
            // Paint copies.
            switch (type)
            {
                case TerrainModifier.PaintType.Cultivate:
                    return new Color(0f, 1f, 0f, 1f);

                case TerrainModifier.PaintType.Paved:
                    return new Color(0f, 0f, 1f, 1f);

                case TerrainModifier.PaintType.Eitr:
                case TerrainModifier.PaintType.Rake:
                    return new Color(0f, 0f, 0f, 1f);

                case TerrainModifier.PaintType.Reset:
                    return new Color(0f, 0f, 0f, 1f);

                default:
                    return new Color(1f, 0f, 0f, 1f);
            }
        }
    }
}
