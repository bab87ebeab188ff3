/*
 * Turns a tool's game settings into the values this mod works with: its shape flags, its radius
 * and the narrower radius that height edits reach, a 0 to 100 sharpness, and its lift. The
 * constructor derives every value once from the settings, the tool and a dig depth. The static
 * pairs convert sharpness to and from the game's smooth and raise powers.
 */
using System;

namespace Terraformer
{
    /// <summary>What a tool's own settings say about it: its shape, its radii, its sharpness and its lift, and the conversions between sharpness and the game's powers.</summary>
    internal readonly struct Facts
    {
        /// <summary>
        /// These are the ends of the smooth power (1 to 30) and the raise power (1 down to 0.05)
        /// that the conversions below map onto sharpness 0 and 100.
        /// </summary>
        internal const float SoftestSmooth = 1f;
        internal const float SharpestSmooth = 30f;
        internal const float SoftestRaise = 1f;
        internal const float SharpestRaise = 0.05f;
        internal const int StartPoints = 5;
        internal const float ShallowestDepth = 0.01f;

        internal Facts(TerrainOp.Settings settings, Tool tool, float digDepth)
        {
            bool square = tool != null && tool.Square;
            bool digsOnly = tool != null && tool.IsPrecisionLower;
            bool slopes = tool != null && tool.IsSlope;
            Square = square;
            DigsOnly = digsOnly;
            Slopes = slopes;

            float radius = settings.GetRadius();
            Radius = radius;
            // Takes the widest of the enabled level, raise and smooth radii, capped at the tool
            // radius. For example, radius 5 with level 3 and smooth 4 gives 4, so Rim is 1; with
            // none enabled it falls back to the radius.
            float widest = 0f;
            if (settings.m_level) widest = Math.Max(widest, settings.m_levelRadius);
            if (settings.m_raise) widest = Math.Max(widest, settings.m_raiseRadius);
            if (settings.m_smooth) widest = Math.Max(widest, settings.m_smoothRadius);
            HeightRadius = widest > 0f ? Math.Min(widest, radius) : radius;

            Smooths = settings.m_smooth;
            Raises = settings.m_raise;

            float sharpness;
            if (settings.m_smooth) sharpness = SharpnessOfSmooth(settings.m_smoothPower);
            else if (settings.m_raise) sharpness = SharpnessOfRaise(settings.m_raisePower);
            else sharpness = 0f;
            if (slopes) sharpness = SlopeTool.StartingEdge;
            Sharpness = sharpness;

            // The last rule that applies sets the lift: first the raise delta, then a lowering
            // tool's negated dig depth, then a dig-only tool's negated raise delta at least 0.01
            // deep, so a zero delta gives -0.01.
            float lift = settings.m_raise ? settings.m_raiseDelta : 0f;
            if (tool != null && tool.IsLowerGround) lift = -Math.Abs(digDepth);
            if (digsOnly) lift = -Math.Max(ShallowestDepth, Math.Abs(settings.m_raiseDelta));
            Lift = lift;

            Points = StartPoints;
        }

        internal bool Square { get; }
        internal bool DigsOnly { get; }
        internal bool Slopes { get; }
        internal float Radius { get; }
        internal float HeightRadius { get; }
        internal float Rim => Radius - HeightRadius;
        internal bool Smooths { get; }
        internal bool Raises { get; }
        /// <summary>
        /// Because &amp;&amp; binds before ||, this is true for slope tools, or for non-square
        /// tools that smooth or raise.
        /// </summary>
        internal bool CanSharpen => Slopes || !Square && (Smooths || Raises);
        internal float Sharpness { get; }
        internal float Lift { get; }
        internal int Points { get; }

        /// <summary>
        /// Smooth power 15.5 gives (14.5/29)·100 = 50, and SmoothPowerOf(50) gives back 15.5;
        /// out-of-range values clamp to 0 or 100.
        /// </summary>
        internal static float SharpnessOfSmooth(float power) => Clamp((power - 1f) / 29f * 100f, 0f, 100f);

        /// <summary>
        /// Raise power runs the other way: 0.525 gives (0.475/0.95)·100 = 50, and 0.05 gives 100.
        /// </summary>
        internal static float SharpnessOfRaise(float power) => Clamp((1f - power) / 0.95f * 100f, 0f, 100f);

        internal static float SmoothPowerOf(float sharpness) => 1f + 29f * Clamp(sharpness, 0f, 100f) / 100f;

        internal static float RaisePowerOf(float sharpness) => 1f - 0.95f * Clamp(sharpness, 0f, 100f) / 100f;

        internal static float Clamp(float value, float low, float high) =>
            value < low ? low : value > high ? high : value;
    }
}
