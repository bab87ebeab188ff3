using System;
using System.Collections.Generic;

namespace Grounded;

/// <summary>How a piece's height is measured.</summary>
internal enum HowLow
{
    /// <summary>The collider's top, as the game's grid reads it.</summary>
    GridBound,
    /// <summary>The drawn surface, down to the lowest point the mesh draws.</summary>
    WhatYouSee
}

/// <summary>What a hammer hit on a rug does when it does not hit a floor.</summary>
internal enum NoFloor
{
    /// <summary>The game's own placement.</summary>
    GameOwn,
    /// <summary>The game's own placement as well.</summary>
    AlwaysAgainst,
    /// <summary>Behind the rugs: on what lies behind them.</summary>
    BehindRugs
}

/// <summary>
/// A piece's extent along its own axes, and the top the pick uses.
/// </summary>
internal readonly struct Footprint
{
    internal readonly float MinX, MaxX, MinY, MaxY, MinZ, MaxZ;
    internal readonly float PickTop;

    internal Footprint(float minX, float maxX, float minY, float maxY, float minZ, float maxZ, float pickTop)
    {
        MinX = minX;
        MaxX = maxX;
        MinY = minY;
        MaxY = maxY;
        MinZ = minZ;
        MaxZ = maxZ;
        PickTop = pickTop;
    }

    /// <summary>A piece with no collider and nothing drawn under it.</summary>
    internal static Footprint Empty => new Footprint(0f, -1f, 0f, -1f, 0f, -1f, float.NaN);

    /// <summary>Whether there is nothing to measure from.</summary>
    internal bool IsEmpty => MaxX < MinX || MaxY < MinY || MaxZ < MinZ;

    /// <summary>Half the piece along X, pulled in, but never closed.</summary>
    internal float HalfX(float inset)
    {
        // The 0.01 floor keeps a box from shrinking to nothing: a 0.5 wide piece with an inset of
        // 0.3 gives 0.01, not -0.05.
        return Math.Max(0.01f, (MaxX - MinX) / 2f - inset);
    }

    /// <summary>Half the piece along Z, pulled in, but never closed.</summary>
    internal float HalfZ(float inset)
    {
        return Math.Max(0.01f, (MaxZ - MinZ) / 2f - inset);
    }

    /// <summary>The middle of the footprint, turned by the yaw.</summary>
    internal void Middle(float yawDegrees, out float x, out float z)
    {
        Turn((MinX + MaxX) / 2f, (MinZ + MaxZ) / 2f, yawDegrees, out x, out z);
    }

    /// <summary>
    /// The four corners of the footprint, pulled in by the inset and turned by the yaw, as
    /// x and z pairs.
    /// </summary>
    internal float[] Corners(float yawDegrees, float inset)
    {
        var centerX = (MinX + MaxX) / 2f;
        var centerZ = (MinZ + MaxZ) / 2f;
        // Unlike HalfX, this allows zero, so a piece narrower than twice the inset gives corners
        // that meet at the middle line.
        var halfX = Math.Max(0f, (MaxX - MinX) / 2f - inset);
        var halfZ = Math.Max(0f, (MaxZ - MinZ) / 2f - inset);
        var points = new float[8];
        var slot = 0;
        // Corners come out as (-x,-z), (-x,+z), (+x,-z), (+x,+z), taking slots 0-1 through 6-7.
        foreach (var side in new[] { -1f, 1f })
        foreach (var along in new[] { -1f, 1f })
        {
            Turn(centerX + side * halfX, centerZ + along * halfZ, yawDegrees, out points[slot], out points[slot + 1]);
            slot += 2;
        }
        return points;
    }

    /// <summary>The spot turned by the yaw.</summary>
    internal static void Turn(float x, float z, float yawDegrees, out float turnedX, out float turnedZ)
    {
        // This turns the point clockwise when seen from above, as a Unity yaw does: at 90 degrees,
        // (1, 0) becomes (0, -1).
        var angle = (double)yawDegrees * Math.PI / 180.0;
        var cos = Math.Cos(angle);
        var sin = Math.Sin(angle);
        turnedX = (float)(x * cos + z * sin);
        turnedZ = (float)(-x * sin + z * cos);
    }
}

/// <summary>A collider's reach in height, and how wide it is, for the pick-top pick.</summary>
internal readonly struct ColliderSpan
{
    internal readonly bool IsMesh;
    internal readonly float Bottom;
    internal readonly float Top;
    internal readonly float Area;

    internal ColliderSpan(bool isMesh, float bottom, float top, float area)
    {
        IsMesh = isMesh;
        Bottom = bottom;
        Top = top;
        Area = area;
    }
}

/// <summary>
/// The arithmetic of a piece's height - the visible top, the pivot, the surface and the
/// stacking of rugs - on plain numbers.
/// </summary>
internal static class Heights
{
    /// <summary>The most the visible top may lie below the collider's top.</summary>
    internal const float MaxGap = 0.05f;
    /// <summary>Not more than this of a rug may be pushed into what is under it.</summary>
    internal const float MaxSink = 0.1f;
    /// <summary>How far the drawn bottom is kept above the visible surface.</summary>
    internal const float SeenClearance = 0.002f;
    /// <summary>How far the pick top is kept above the game's top.</summary>
    internal const float Clearance = 0.005f;
    /// <summary>How close two heights count as one when stacking compares them.</summary>
    internal const float Near = 0.01f;
    /// <summary>
    /// The share of the drawn area a collider must reach to count as covering what is drawn.
    /// </summary>
    internal const float CoverShare = 0.5f;
    /// <summary>A small tolerance for comparing heights.</summary>
    internal const float Slack = 0.0001f;

    /// <summary>
    /// Where the drawn surface is taken to be under a piece, when the mesh top lies under the
    /// bound one.
    /// </summary>
    internal static float VisibleTop(float colliderTop, float drawnTop)
    {
        if (float.IsNaN(drawnTop) || drawnTop >= colliderTop) return colliderTop;
        // The gap is capped: a collider top of 1.0 with a drawn top of 0.9 gives 0.95, not 0.9.
        return colliderTop - Math.Min(colliderTop - drawnTop, MaxGap);
    }

    /// <summary>
    /// What a collider's top counts as: a mesh collider's bottom, any other collider's top.
    /// </summary>
    private static float Sure(ColliderSpan collider)
    {
        // A mesh collider's upper bound can stand above its surface, so its lower bound is taken
        // instead.
        return collider.IsMesh ? collider.Bottom : collider.Top;
    }

    /// <summary>
    /// The surface the pick works with: the highest top of the colliders that cover enough of
    /// what is drawn, else the top of the biggest collider - NaN for a piece with no collider.
    /// </summary>
    internal static float PickTop(IList<ColliderSpan> colliders, float drawnArea)
    {
        float top = float.NaN;
        if (colliders == null || colliders.Count == 0) return top;
        var biggest = 0;
        for (var i = 0; i < colliders.Count; i++)
        {
            if (colliders[i].Area > colliders[biggest].Area) biggest = i;
            // The negated test also skips a NaN area.
            if (!(colliders[i].Area >= CoverShare * drawnArea)) continue;
            top = float.IsNaN(top) ? Sure(colliders[i]) : Math.Max(top, Sure(colliders[i]));
        }
        if (!float.IsNaN(top)) return top;
        // Nothing covers enough of what is drawn - the biggest collider.
        return Sure(colliders[biggest]);
    }

    /// <summary>
    /// Where the drawn model's pivot goes: the game's top, sunk for WhatYouSee until the lowest
    /// drawn point rests just above the visible surface (by at most <see cref="MaxSink"/>),
    /// lowered by the configured amount, and, when the piece must stay pickable, lifted until
    /// its pick top rests just above the game's top.
    /// </summary>
    internal static float BasePivot(HowLow mode, float gameTop, float visibleTop,
        float drawnMin, float lowerBy, bool keepPickable, float pickTop)
    {
        float pivot = gameTop;
        if (mode == HowLow.WhatYouSee)
        {
            // The surface the rug rests on, a drawn margin up.
            float surface = Math.Min(visibleTop, gameTop) + SeenClearance;
            float drawn = surface - drawnMin;
            // For example, with a game top of 1.0, a visible top of 0.97 and a drawn min of -0.01,
            // drawn is 0.982, and the sink is at most 0.1.
            pivot = Math.Max(Math.Min(gameTop, drawn), gameTop - MaxSink);
        }
        pivot -= Math.Max(0f, lowerBy);
        if (keepPickable && !float.IsNaN(pickTop))
        {
            // The lift never raises the pivot above the game's top.
            float floor = Math.Min(gameTop, gameTop + Clearance - pickTop);
            pivot = Math.Max(pivot, floor);
        }
        return pivot;
    }

    /// <summary>
    /// The surface a hit is placed on: the visible surface for WhatYouSee, the game's top for
    /// GridBound - then lowered by the configured amount.
    /// </summary>
    internal static float BaseSurface(HowLow mode, float gameTop, float visibleTop, float lowerBy)
    {
        float surface = mode == HowLow.WhatYouSee ? Math.Min(visibleTop, gameTop) : gameTop;
        return surface - Math.Max(0f, lowerBy);
    }

    /// <summary>
    /// The height a flat rug is placed at: its own bottom, lifted a step above the other rugs
    /// it overlaps.
    /// </summary>
    internal static float Stack(float bottom, IList<float> others, float step, Overlap overlap)
    {
        // Without a positive step or other rugs, the rug keeps its own bottom.
        if (step <= 0f || others == null || others.Count == 0) return bottom;
        var sorted = new List<float>(others);
        sorted.Sort();
        if (overlap == Overlap.OnTop)
        {
            // Each rug close enough above the last result raises it to that rug's top plus a step.
            float result = bottom;
            foreach (var top in sorted)
            {
                // Rugs a full step or more below the bottom don't touch the new rug.
                if (top <= bottom - step + Slack) continue;
                // The tops are sorted, so once one lies more than a step above the result, every
                // later one does too and the rise stops.
                if (top >= result + step + Near - Slack) break;
                result = Math.Max(result, top + step);
            }
            return result;
        }
        var candidates = new List<float> { bottom };
        foreach (var top in sorted)
            if (top + step > bottom) candidates.Add(top + step);
        candidates.Sort();
        // The lowest candidate no other rug is within a step of.
        foreach (var candidate in candidates)
        {
            var clear = true;
            foreach (var top in sorted)
                if (Math.Abs(candidate - top) < step - Slack)
                {
                    clear = false;
                    break;
                }
            if (clear) return candidate;
        }
        // This is reached only through float slack; it puts the rug a step above the highest one.
        return sorted[sorted.Count - 1] + step;
    }
}
