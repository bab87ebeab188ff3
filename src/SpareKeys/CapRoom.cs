/*
 * Works out key cap sizes in pixels. Each side's padding is its border, clamped to 0 to
 * MostBorder, plus the room, which is floored at 0. Width and Height add that padding twice to the
 * text size, and a cap is never narrower than it is tall.
 */
using System;

namespace SpareKeys
{
    internal static class CapRoom
    {
        internal const float DefaultRoom = 5f;

        internal const float MostBorder = 6f;

        internal const float LetterHeight = 0.72f;

        internal const float RowGap = 2f;

        internal static float Side(float border, float room)
        {
            float clampedBorder = float.IsNaN(border) || border < 0f ? 0f : Math.Min(border, MostBorder);
            float clampedRoom = float.IsNaN(room) || room < 0f ? 0f : room;
            return clampedBorder + clampedRoom;
        }

        internal static float Width(float nameWidth, float borderLeft, float borderRight, float room, float height)
        {
            float n = float.IsNaN(nameWidth) || nameWidth < 0f ? 0f : (float)Math.Ceiling((double)nameWidth);
            return Math.Max(height, n + 2f * Side(Math.Max(borderLeft, borderRight), room));
        }

        internal static float Height(int fontSize, float borderTop, float borderBottom, float room)
        {
            // The text height is the font size times LetterHeight, rounded up. For example,
            // fontSize 14 gives 10.08, which becomes 11; with the larger border 2 and room 5, each
            // side is 7, so the height is 11 + 14 = 25.
            return (float)Math.Ceiling((double)(fontSize * LetterHeight)) + 2f * Side(Math.Max(borderTop, borderBottom), room);
        }

        internal static float Row(float capHeight)
        {
            return capHeight + 4f;
        }
    }
}
