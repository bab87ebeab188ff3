/*
 * Picks a position for a panel of the given size next to the rectangle `beside`, trying a fixed,
 * ordered list of candidates and returning the first that fits. The candidates are beside it (when
 * `sides` is set), above and below it, the same around the bounding box of the rectangles to
 * avoid, and then the four screen corners. Each candidate has its y clamped, is dropped if it
 * leaves the screen horizontally or overlaps a kept rectangle, and a clamped fallback is used when
 * none survives.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace SpareKeys
{
    // Lays a panel out beside what it belongs to. Pure arithmetic, screen agnostic.
    internal static class PanelPlace
    {
        private const float Gap = 8f;

        internal static Vector2 Choose(Vector2 size, Rect beside, IList<Rect> avoid,
                                       bool sides, Vector2 screen)
        {
            var keep = new List<Rect>();
            var keepOut = beside;
            foreach (Rect rect in avoid)
            {
                // Rectangles covering at least half the screen area are skipped for both the
                // overlap test and the bounding box; on 1920x1080 that is any rect of 1,036,800
                // square units or more.
                if (rect.width * rect.height >= screen.x * screen.y * 0.5f)
                {
                    continue;
                }

                keep.Add(rect);
                // `keepOut` grows to the bounding box of `beside` and every kept rect, so the
                // later candidates step past the whole cluster.
                keepOut = Union(keepOut, rect);
            }

            float width = size.x;
            float height = size.y;

            var tries = new List<Vector2>();
            if (sides)
            {
                tries.Add(new Vector2(beside.xMax + Gap, beside.y));
                tries.Add(new Vector2(beside.xMin - Gap - width, beside.y));
                tries.Add(new Vector2(keepOut.xMax + Gap, beside.y));
                tries.Add(new Vector2(keepOut.xMin - Gap - width, beside.y));
            }
            tries.Add(new Vector2(beside.center.x - width / 2f, beside.yMax + Gap));
            tries.Add(new Vector2(beside.center.x - width / 2f, beside.yMin - Gap - height));
            tries.Add(new Vector2(keepOut.center.x - width / 2f, keepOut.yMax + Gap));
            tries.Add(new Vector2(keepOut.center.x - width / 2f, keepOut.yMin - Gap - height));
            tries.Add(new Vector2(screen.x - width - Gap, screen.y - height - Gap));
            tries.Add(new Vector2(Gap, screen.y - height - Gap));
            tries.Add(new Vector2(screen.x - width - Gap, Gap));
            tries.Add(new Vector2(Gap, Gap));

            foreach (Vector2 where in tries)
            {
                float y = Mathf.Clamp(where.y, 0f, Mathf.Max(0f, screen.y - height));
                // y was already clamped, so the height test fails only when the panel is taller
                // than the screen, allowing half a unit of slack.
                if (where.x < 0f || where.x + width > screen.x || y + height > screen.y + 0.5f)
                {
                    continue;
                }

                var rect = new Rect(where.x, y, width, height);
                // This ends up true when the candidate overlaps any kept rect, and the candidate
                // is taken only if it stays false.
                bool clear = false;
                foreach (Rect other in keep)
                {
                    clear |= rect.Overlaps(other);
                }

                if (!clear)
                {
                    return new Vector2(where.x, y);
                }
            }

            // The fallback x is `Gap` in from the right edge when `sides` is set, otherwise
            // centred, and y is 3% of the screen height in from the far edge. Both are clamped to
            // stay on screen when the panel fits.
            return new Vector2(Mathf.Clamp(sides ? screen.x - width - Gap : (screen.x - width) / 2f,
                                           0f, Mathf.Max(0f, screen.x - width)),
                               Mathf.Clamp(screen.y - height - screen.y * 0.03f,
                                           0f, Mathf.Max(0f, screen.y - height)));
        }

        /// <summary>
        /// Returns the bounding box of both rects, which also covers any space between them.
        /// </summary>
        private static Rect Union(Rect a, Rect b)
        {
            return Rect.MinMaxRect(Mathf.Min(a.xMin, b.xMin), Mathf.Min(a.yMin, b.yMin),
                                   Mathf.Max(a.xMax, b.xMax), Mathf.Max(a.yMax, b.yMax));
        }
    }
}
