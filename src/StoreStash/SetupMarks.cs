using UnityEngine;

namespace StoreStash
{
    /// <summary>
    /// The small pictures a setup slot shows for what becomes of the item in it: a check mark or a
    /// cross for one that gets taken, a check mark or a minus for one left in, none for an item
    /// that is neither. The marks are drawn into sprites in code when asked for the first time and
    /// kept for the mod's whole life.
    /// </summary>
    internal static class SetupMarks
    {
        /// <summary>The side of a mark's square, in pixels.</summary>
        internal const int Size = 40;

        /// <summary>Half the thickness of a stroke of a mark, in pixels.</summary>
        internal const float HalfWidth = 3.6f;

        /// <summary>The thickness of the darker rim round a stroke, in pixels.</summary>
        internal const float Rim = 2.6f;

        /// <summary>The marks made so far, by mark; none at first, then one each when asked for.</summary>
        private static readonly Sprite[] Made = new Sprite[4];   // Check, Cross, Minus; None has no picture

        /// <summary>The picture of a mark, made the first time it's asked for.</summary>
        internal static Sprite Picture(MarkShape shape)
        {
            // None is never drawn, so its array slot is never written.
            if (shape == MarkShape.None)
            {
                return null;
            }
            Sprite made = Made[(int)shape];
            // The assignment fills the cache and returns the new sprite in one expression.
            return made != null ? made : Made[(int)shape] = Make(shape);
        }

        /// <summary>The mark for a slot's state, by whether the item is taken, left in, one wanted only, or one not wanted at all to take.</summary>
        internal static MarkShape Of(bool taken, bool leftOut, bool hot)
        {
            if (!taken)
            {
                if (!leftOut)
                {
                    return MarkShape.None;
                }
                return hot ? MarkShape.Check : MarkShape.Minus;
            }
            return hot ? MarkShape.Cross : MarkShape.Check;
        }

        /// <summary>A mark sprite, drawn and sealed in code once.</summary>
        private static Sprite Make(MarkShape shape)
        {
            Texture2D texture = new Texture2D(Size, Size, TextureFormat.RGBA32, true)
            {
                name = "StoreStash_SetupMark_" + shape,
            };
            texture.filterMode = FilterMode.Bilinear;
            texture.wrapMode = TextureWrapMode.Clamp;
            // HideAndDontSave keeps the texture and sprite through scene loads, which is why they
            // live as long as the mod.
            texture.hideFlags = HideFlags.HideAndDontSave;
            texture.SetPixels(Pixels(shape));
            // Mipmaps are built and the texture made unreadable, freeing its CPU copy; the pixels
            // can't be read back afterwards.
            texture.Apply(true, true);
            Sprite sprite = Sprite.Create(texture, new Rect(0f, 0f, Size, Size), new Vector2(0.5f, 0.5f), 100f);
            sprite.name = texture.name;
            sprite.hideFlags = HideFlags.HideAndDontSave;
            return sprite;
        }

        /// <summary>
        /// The strokes of a mark, as line segments each a pair of the points they run between;
        /// none for the absent mark.
        /// </summary>
        private static Vector2[] Strokes(MarkShape shape)
        {
            switch (shape)
            {
                case MarkShape.Check:
                    return new[] { new Vector2(9f, 21f), new Vector2(16.5f, 13f), new Vector2(16.5f, 13f), new Vector2(31f, 29f) };
                case MarkShape.Cross:
                    return new[] { new Vector2(11f, 11f), new Vector2(29f, 29f), new Vector2(11f, 29f), new Vector2(29f, 11f) };
                case MarkShape.Minus:
                    return new[] { new Vector2(10f, 20f), new Vector2(30f, 20f) };
                default:
                    return new Vector2[0];
            }
        }

        /// <summary>
        /// The mark's pixels, anti-aliased at the edges: a dark rim a little thicker than the white
        /// stroke, so it stays readable on any item icon.
        /// </summary>
        internal static Color[] Pixels(MarkShape shape)
        {
            Color rim = new Color(0.08f, 0.06f, 0.05f, 1f);
            Color[] pixels = new Color[Size * Size];
            Vector2[] strokes = Strokes(shape);
            for (int y = 0; y < Size; y++)
            {
                for (int x = 0; x < Size; x++)
                {
                    // Sampled at the pixel centre: pixel (0,0) is the point (0.5,0.5).
                    Vector2 at = new Vector2(x + 0.5f, y + 0.5f);
                    float distance = float.MaxValue;
                    for (int i = 0; i + 1 < strokes.Length; i += 2)
                    {
                        // The signed distance to the nearest stroke's edge: negative inside, e.g.
                        // 1.0 from a centre line is 1.0-3.6 = -2.6, fully white.
                        distance = Mathf.Min(distance, Segment(at, strokes[i], strokes[i + 1]) - HalfWidth);
                    }
                    float inside = Coverage(distance);
                    // The rim reaches 2.6 pixels past the white edge, so a point 2.0 outside the
                    // stroke is still fully dark rim.
                    float outline = Coverage(distance - Rim);
                    Color pixel = Color.Lerp(rim, Color.white, inside);
                    // Alpha takes the larger cover, so the rim is opaque where the white fades
                    // out.
                    pixel.a = Mathf.Max(inside, outline);
                    pixels[y * Size + x] = pixel;
                }
            }
            return pixels;
        }

        /// <summary>How much of a pixel a shape of the given signed distance covers, half a pixel across the edge.</summary>
        private static float Coverage(float distance)
        {
            // Distance 0 on the edge gives 0.5 cover; -0.5 or less gives 1, 0.5 or more gives 0.
            return Mathf.Clamp01(0.5f - distance);
        }

        /// <summary>The distance from a point to the nearest point of a line segment.</summary>
        private static float Segment(Vector2 at, Vector2 a, Vector2 b)
        {
            Vector2 edge = b - a;
            // The projection is clamped to 0..1, so points past either end measure to that end.
            float along = Mathf.Clamp01(Vector2.Dot(at - a, edge) / edge.sqrMagnitude);
            return (at - (a + edge * along)).magnitude;
        }
    }
}
