/*
 * Draws the mod's icon at run time from a distance function rather than from a file. Distance
 * joins rounded boxes and thickened line segments into one shape. Pixels samples that shape at
 * each pixel of a 32 by 32 grid and turns the distance into fill and outline coverage. Make
 * uploads the colours to a texture and wraps it in a sprite, and Sprite builds that sprite on
 * first use and keeps it.
 */
using UnityEngine;

namespace StoreStash
{
    /// <summary>
    /// The mod's icon, drawn rather than shipped as a file: a white box with an arrow pointing down
    /// into it, outlined in a dark colour.
    /// </summary>
    internal static class Icon
    {
        internal const int Size = 32;

        private static Sprite sprite;

        internal static Sprite Sprite => sprite != null ? sprite : sprite = Make("StoreStash_Icon", Pixels());

        internal static Sprite Make(string name, Color[] pixels)
        {
            var texture = new Texture2D(Size, Size, TextureFormat.RGBA32, mipChain: true) { name = name };
            texture.filterMode = FilterMode.Bilinear;
            texture.wrapMode = TextureWrapMode.Clamp;
            texture.hideFlags = HideFlags.HideAndDontSave;

            // SetPixels expects exactly Size * Size colours, row by row starting from the bottom
            // row.
            texture.SetPixels(pixels);
            // Mipmaps are built from these pixels here; after that the pixels can no longer be
            // read back.
            texture.Apply(updateMipmaps: true, makeNoLongerReadable: true);

            var made = Sprite.Create(texture, new Rect(0, 0, Size, Size), new Vector2(0.5f, 0.5f), 100f);
            made.name = texture.name;
            made.hideFlags = HideFlags.HideAndDontSave;
            return made;
        }

        internal static Color[] Pixels() => Pixels(Distance);

        internal static Color[] Pixels(System.Func<Vector2, float> distance)
        {
            Color outline = new Color(0.08f, 0.06f, 0.05f, 1f);

            Color[] pixels = new Color[Size * Size];
            for (int row = 0; row < Size; row++)
            {
                for (int column = 0; column < Size; column++)
                {
                    // Sampling at the pixel centre keeps the shape symmetric about x = 16.
                    Vector2 at = new Vector2(column + 0.5f, row + 0.5f);
                    float apart = distance(at);

                    float shape = Coverage(apart);
                    // Shifting the distance by 1.3 grows the shape by 1.3 pixels, giving the
                    // outline ring. At a distance of 1.0, shape is 0 and frame is clamp(0.5 + 0.3)
                    // = 0.8, so that pixel gets the outline colour at alpha 0.8.
                    float frame = Coverage(apart - 1.3f);

                    Color colour = Color.Lerp(outline, Color.white, shape);
                    colour.a = Mathf.Max(shape, frame);
                    pixels[row * Size + column] = colour;
                }
            }

            return pixels;
        }

        /// <summary>
        /// This maps the distance to a coverage that falls linearly from 1 at -0.5 to 0 at +0.5,
        /// which softens the edge over about one pixel.
        /// </summary>
        private static float Coverage(float distance) => Mathf.Clamp01(0.5f - distance);

        /// <summary>
        /// How far a point is from the pictogram, negative inside it: the box, a band across its top
        /// and a small slot, the arrow's shaft and the two strokes of its head.
        /// </summary>
        internal static float Distance(Vector2 at)
        {
            float body = Box(at, new Vector2(16f, 7.5f), new Vector2(11f, 5.5f), 1.5f);
            float line = Box(at, new Vector2(16f, 15.5f), new Vector2(11f, 1.8f), 1.0f);
            float flap = Box(at, new Vector2(16f, 11f), new Vector2(1.8f, 2.2f), 0.5f);
            // The field named left is the arrow's shaft; right holds both strokes of the head.
            // Subtracting 1.6 gives each stroke that much radius.
            float left = Segment(at, new Vector2(16f, 30f), new Vector2(16f, 21.5f)) - 1.6f;
            float right = Mathf.Min(Segment(at, new Vector2(11f, 25f), new Vector2(16f, 20f)),
                                    Segment(at, new Vector2(21f, 25f), new Vector2(16f, 20f))) - 1.6f;

            // Taking the minimum of the distances joins all the parts into one shape.
            return Mathf.Min(Mathf.Min(Mathf.Min(body, line), flap), Mathf.Min(left, right));
        }

        internal static float Box(Vector2 at, Vector2 centre, Vector2 half, float round)
        {
            Vector2 away = new Vector2(Mathf.Abs(at.x - centre.x) - half.x + round,
                                       Mathf.Abs(at.y - centre.y) - half.y + round);
            Vector2 outside = new Vector2(Mathf.Max(away.x, 0f), Mathf.Max(away.y, 0f));

            // Shrinking the box by round and then subtracting round gives corners of radius round.
            // Inside the box, the Min term gives the negative distance to the nearest edge.
            return outside.magnitude + Mathf.Min(Mathf.Max(away.x, away.y), 0f) - round;
        }

        internal static float Segment(Vector2 at, Vector2 a, Vector2 b)
        {
            Vector2 route = b - a;
            // This finds the nearest point on the segment, clamped to its ends.
            float along = Mathf.Clamp01(Vector2.Dot(at - a, route) / route.sqrMagnitude);
            return ((at) - (a + route * along)).magnitude;
        }
    }
}
