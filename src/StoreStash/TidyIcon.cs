using UnityEngine;

namespace StoreStash
{
    // The picture on the tidy button: two horizontal arrows lined up one above the other, pointing in
    // opposite directions - stuff swapped between two chests. Drawn in code, no texture asset.
    internal static class TidyIcon
    {
        internal const int Size = 32;
        private static Sprite sprite;

        /// <summary>
        /// Built on first use and kept; later calls return the same sprite.
        /// </summary>
        internal static Sprite Sprite => sprite != null ? sprite : (sprite = Make());

        private static Sprite Make()
        {
            Texture2D picture = new Texture2D(Size, Size, TextureFormat.RGBA32, true)
            {
                name = "StoreStash_TidyIcon",
                filterMode = FilterMode.Bilinear,
                wrapMode = TextureWrapMode.Clamp,
                hideFlags = HideFlags.HideAndDontSave
            };
            picture.SetPixels(Pixels());
            // Pixels must be set before this; after it the texture keeps no CPU copy and cannot be
            // read or written again.
            picture.Apply(updateMipmaps: true, makeNoLongerReadable: true);

            // 100 pixels per unit with a centred pivot; the button's image sizes it anyway.
            Sprite made = Sprite.Create(picture, new Rect(0f, 0f, Size, Size), new Vector2(0.5f, 0.5f), 100f);
            made.name = picture.name;
            made.hideFlags = HideFlags.HideAndDontSave;
            return made;
        }

        // White arrows with a dark outline.
        internal static Color[] Pixels()
        {
            Color none = new Color(0.08f, 0.06f, 0.05f, 1f);
            Color[] pixels = new Color[Size * Size];
            // Row-major from the bottom row, as Unity textures index; the arrow at row 21 is the
            // upper one.
            for (int y = 0; y < Size; y++)
            {
                for (int x = 0; x < Size; x++)
                {
                    float distance = Distance(new Vector2(x + 0.5f, y + 0.5f));
                    float alpha = Coverage(distance);
                    // The outline reaches 1.3 pixels beyond the arrow; where only the outline
                    // covers, the colour stays dark and only alpha comes from the outline.
                    float edge = Coverage(distance - 1.3f);
                    Color pixel = Color.Lerp(none, Color.white, alpha);
                    pixel.a = Mathf.Max(alpha, edge);
                    pixels[y * Size + x] = pixel;
                }
            }
            return pixels;
        }

        /// <summary>
        /// A one-pixel ramp: fully covered at distance -0.5 or less, empty at 0.5 or more, which
        /// smooths the edges.
        /// </summary>
        private static float Coverage(float distance) => Mathf.Clamp01(.5f - distance);

        // Negative inside an arrow: nearer the top one's row or the bottom one's row - two separate
        // shapes, never one filled rectangle between them.
        private static float Distance(Vector2 at)
        {
            float above = Arrow(at, 21f, pointsRight: true);
            float below = Arrow(at, 11f, pointsRight: false);
            return Mathf.Min(above, below);
        }

        // An arrow whose row runs at `y`: a stem ending where the head starts, and the head.
        // `pointsRight` mirrors the shape, so the two rows can face opposite ways.
        private static float Arrow(Vector2 at, float y, bool pointsRight)
        {
            // Mirroring x around Size lets one shape serve both directions.
            Vector2 p = pointsRight ? at : new Vector2(Size - at.x, at.y);
            // The stem spans x 5 to 21, overlapping the head that starts at 20 so no gap shows at
            // the join.
            float stem = Box(p, new Vector2(13f, y), new Vector2(8f, 1.6f));
            // The head is the triangle with its tip at x 28 and base at x 20, 6 above and below
            // the row; the largest of the three distances is negative only inside all three sides.
            float head = Mathf.Max(Mathf.Max(Edge(p, new Vector2(20f, y + 6f), new Vector2(28f, y)),
                                             Edge(p, new Vector2(28f, y), new Vector2(20f, y - 6f))),
                                   20f - p.x);
            return Mathf.Min(stem, head);
        }

        private static float Box(Vector2 at, Vector2 centre, Vector2 half)
        {
            Vector2 d = new Vector2(Mathf.Abs(at.x - centre.x) - half.x, Mathf.Abs(at.y - centre.y) - half.y);
            Vector2 outside = new Vector2(Mathf.Max(d.x, 0f), Mathf.Max(d.y, 0f));
            // Distance to a box: outside, the length beyond the nearest corner or side; inside,
            // the negative depth to the nearest side.
            return outside.magnitude + Mathf.Min(Mathf.Max(d.x, d.y), 0f);
        }

        // Signed distance from the line through a and b: negative on the inside.
        private static float Edge(Vector2 at, Vector2 a, Vector2 b)
        {
            Vector2 outwards = (b - a).normalized;
            // The left-hand normal of a to b, so the sign depends on the order a and b are given.
            Vector2 inside = new Vector2(-outwards.y, outwards.x);
            return Vector2.Dot(at - a, inside);
        }
    }
}
