using UnityEngine;

namespace HouseTrained.Saddle
{
    /// <summary>
    ///     The pure rules of the saddle marks, with nothing of the map in them.
    /// </summary>
    /// <remarks>
    ///     What decides whether a mark is made at all, what name it carries, where a point sits
    ///     on the map, and what the pin texture looks like. Everything in here is a function of
    ///     its arguments alone.
    /// </remarks>
    internal static class MapRules
    {
        /// <summary>How dark the rim is, as a share of the nearest shape's alpha.</summary>
        internal const float RimStrength = 0.75f;

        /// <summary>How many texels out from the shape the rim reaches.</summary>
        internal const int RimWidth = 2;

        /// <summary>The least alpha a texel of the pin counts as part of the shape from.</summary>
        internal const byte ShapeFloor = 40;

        /// <summary>Whether a saved animal has a mark to make at all.</summary>
        internal static bool Marks(bool on, bool tamed, bool saddled, MarkWhich which, bool named)
            => on && tamed && saddled && (which == MarkWhich.EverySaddledTame || named);

        /// <summary>
        ///     The name the setting says to draw, and nothing when it says no name.
        /// </summary>
        /// <remarks>
        ///     "(S)" reads as what it is, a saddle rather than a letter for the type. A mark with
        ///     no given name draws its type.
        /// </remarks>
        internal static string Label(MarkName how, string given, string kind)
        {
            if (how == MarkName.None)
            {
                return string.Empty;
            }

            // An empty given name falls back to the kind, and a null kind to empty text.
            string name = !string.IsNullOrEmpty(given) ? given : kind ?? string.Empty;

            // With NameAndS, a mark with neither name nor kind still reads " (S)".
            return how == MarkName.NameAndS ? name + " (S)" : name;
        }

        /// <summary>
        ///     Whether a mark's text is on the map right now, which is not the same as whether
        ///     its setting asks for one.
        /// </summary>
        /// <remarks>
        ///     On the large map only; by the game's own rule whenever the map is zoomed close
        ///     enough, and otherwise only when the pointer is on the pin and the setting asks
        ///     for names on hover.
        /// </remarks>
        internal static bool NameShows(string label, bool largeMap, float zoom, float showNamesZoom, bool pointedAt, bool onHover)
            => !string.IsNullOrEmpty(label) && largeMap && (zoom < showNamesZoom || (pointedAt && onHover));

        /// <summary>
        ///     Where a world point lands on the map texture, as the game's own minimap does it.
        /// </summary>
        /// <remarks>
        ///     Off the side of the world the value is outside <c>[0,1]</c>, which is how the game
        ///     signals the pin is off the map.
        /// </remarks>
        internal static void MapPoint(float x, float z, int textureSize, float pixelSize, out float mx, out float my)
        {
            // Integer division: an odd texture size such as 2049 gives a half of 1024.
            int half = textureSize / 2;
            // The world point at x = 0 lands at the middle; with textureSize 2048 and pixelSize
            // 12, x = 6144 gives (512 + 1024) / 2048 = 0.75.
            mx = (x / pixelSize + half) / textureSize;
            my = (z / pixelSize + half) / textureSize;
        }

        /// <summary>
        ///     Whether a map point is within what the map image is showing, and where in the
        ///     image it lands at 0..1 each way.
        /// </summary>
        /// <remarks>
        ///     Fractional and unrounded; the image's own size is applied where the pin is placed.
        /// </remarks>
        internal static bool InView(float mx, float my, Rect shown, out Vector2 inImage)
        {
            // A zero width or height leaves that coordinate at 0 instead of dividing by zero.
            inImage = new Vector2(
                shown.width != 0 ? (mx - shown.xMin) / shown.width : 0,
                shown.height != 0 ? (my - shown.yMin) / shown.height : 0);

            // Strict comparisons, so a point on the very edge of what is shown counts as out of
            // view.
            return mx > shown.xMin && mx < shown.xMax && my > shown.yMin && my < shown.yMax;
        }

        /// <summary>
        ///     A silhouette of the pin's own shape from its alpha: a thin dark rim outside it and
        ///     a white fill inside.
        /// </summary>
        /// <remarks>
        ///     Each texel's grey level is the share of its alpha that comes from the shape rather
        ///     than the rim, so edge texels blend from white into black.
        /// </remarks>
        internal static Color32[] Silhouette(byte[] alpha, int width, int height)
        {
            Color32[] image = new Color32[width * height];

            for (int y = 0; y < height; y++)
            {
                for (int x = 0; x < width; x++)
                {
                    // The alpha array is read as width * height texels, row by row; a shorter
                    // array throws.
                    byte shape = Shape(alpha[y * width + x]);

                    // Fully opaque texels of the shape are plain white.
                    if (shape == byte.MaxValue)
                    {
                        image[y * width + x] = new Color32(byte.MaxValue, byte.MaxValue, byte.MaxValue, byte.MaxValue);
                        continue;
                    }

                    // The strongest shape alpha among the neighbours within the rim's reach.
                    int outside = 0;
                    for (int dy = -RimWidth; dy <= RimWidth; dy++)
                    {
                        int sy = y + dy;
                        if (sy < 0 || sy >= height)
                        {
                            continue;
                        }

                        for (int dx = -RimWidth; dx <= RimWidth; dx++)
                        {
                            int sx = x + dx;
                            if (sx < 0 || sx >= width || (dx == 0 && dy == 0))
                            {
                                continue;
                            }

                            byte near = Shape(alpha[sy * width + sx]);
                            if (near > outside)
                            {
                                outside = near;
                            }
                        }
                    }

                    // What the rim is painted as, before it is put behind the shape.
                    int rim = (int)(outside * RimStrength);

                    // The rim first and the shape over it, source over: the shape's own alpha is
                    // its coverage, so the edge texels become part dark and part fill.
                    int level = shape + rim * (byte.MaxValue - shape) / byte.MaxValue;
                    if (level <= 0)
                    {
                        image[y * width + x] = new Color32(0, 0, 0, 0);
                        continue;
                    }

                    // The grey is the share of level that comes from the shape, so with shape 128
                    // and level 223 the channel is 146; a rim-only texel is black.
                    byte channel = (byte)(byte.MaxValue * shape / level);
                    image[y * width + x] = new Color32(channel, channel, channel, (byte)level);
                }
            }

            return image;
        }

        /// <summary>
        /// Alpha under ShapeFloor counts as nothing, so faint texels make neither fill nor rim.
        /// </summary>
        private static byte Shape(byte alpha) => alpha < ShapeFloor ? (byte)0 : alpha;
    }
}
