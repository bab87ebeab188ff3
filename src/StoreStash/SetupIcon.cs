using UnityEngine;

namespace StoreStash
{
    /// <summary>
    /// The setup button's emblem: a chest with a round hole cut in it.
    ///
    /// Anti-aliased by mapping each pixel's distance from the outline to its cover, filling
    /// inside and feathering outside at once.
    /// </summary>
    internal static class SetupIcon
    {
        /// <summary>Its size, in pixels.</summary>
        internal const int Size = 32;
        static Sprite sprite;

        /// <summary>
        /// Made once and cached; HideAndDontSave keeps it out of the scene and stops it being
        /// unloaded.
        /// </summary>
        internal static Sprite Sprite => sprite != null ? sprite : (sprite = Make());

        static Sprite Make()
        {
            var map = new Texture2D(Size, Size, TextureFormat.RGBA32, true)
            {
                name = "StoreStash_SetupIcon",
                filterMode = FilterMode.Bilinear,
                wrapMode = TextureWrapMode.Clamp,
                hideFlags = HideFlags.HideAndDontSave
            };
            map.SetPixels(Pixels());
            // Builds the mipmaps and drops the CPU copy; the pixels can't be read back afterwards.
            map.Apply(true, true);

            var made = Sprite.Create(map, new Rect(0, 0, Size, Size), new Vector2(0.5f, 0.5f), 100f);
            made.name = map.name;
            made.hideFlags = HideFlags.HideAndDontSave;
            return made;
        }

        /// <summary>Each pixel's colour: white over a dark outline, each mix over its pixel's own cover.</summary>
        internal static Color[] Pixels()
        {
            var canvas = new Color(0.08f, 0.06f, 0.05f, 1f);
            var data = new Color[Size * Size];
            for (int row = 0; row < Size; row++)
                for (int column = 0; column < Size; column++)
                {
                    float distance = Distance(new Vector2(column + 0.5f, row + 0.5f));
                    float inside  = Coverage(distance);         // the shape's cover
                    // Distance shifted by 1.3, so the outline covers about 1.3 pixels beyond the
                    // shape and forms the dark border.
                    float feather = Coverage(distance - 1.3f);  // its outline's, a little wider
                    var pixel = Color.Lerp(canvas, Color.white, inside);
                    // Colour comes from the shape's cover and opacity from whichever is wider, so
                    // the border is the canvas colour at its edge.
                    pixel.a = Mathf.Max(inside, feather);
                    data[row * Size + column] = pixel;
                }
            return data;
        }

        /// <summary>How much of a pixel is covered, from its distance from the outline: half-way at its edge, full half a pixel inside, none half a pixel outside.</summary>
        static float Coverage(float distance) => Mathf.Clamp01(0.5f - distance);

        /// <summary>Signed distance from the outline (negative inside), in whole pixels.</summary>
        static float Distance(Vector2 at)
        {
            // The shape is turned a little.
            var turned = Rotate(at - new Vector2(16f, 16f), -0.35f) + new Vector2(16f, 16f);

            // The chest: body and lid.
            float body = Box(turned, new Vector2(19.5f, 16f), new Vector2(8.5f, 7f), 1.5f);
            // The lid is the area behind both edges, which form a wedge at x 4 with its tip on the
            // middle line.
            float lid  = Mathf.Max(Edge(turned, new Vector2(4f, 16f), new Vector2(11.5f, 23f)),
                                   Edge(turned, new Vector2(11.5f, 9f), new Vector2(4f, 16f)));
            // The wedge, cut off at x 12 and within 7 of the middle line, is joined to the body by
            // Min.
            float gap  = Mathf.Max(new[] { lid, turned.x - 12f, Mathf.Abs(turned.y - 16f) - 7f });
            float chest = Mathf.Min(body, gap);

            // A round hole cut out of the chest.
            float dot  = 2.2f - (turned - new Vector2(10.5f, 16f)).magnitude;
            // Max with the disc's negated distance subtracts a hole of radius 2.2 at (10.5, 16).
            return Mathf.Max(chest, dot);
        }

        // The helpers: the turn, the rounded box and a straight edge's distance.

        static Vector2 Rotate(Vector2 v, float radians)
        {
            float cos = Mathf.Cos(radians), sin = Mathf.Sin(radians);
            return new Vector2(v.x * cos - v.y * sin, v.x * sin + v.y * cos);
        }

        static float Box(Vector2 at, Vector2 centre, Vector2 half, float round)
        {
            var a = new Vector2(Mathf.Abs(at.x - centre.x) - half.x + round,
                                Mathf.Abs(at.y - centre.y) - half.y + round);
            var b = new Vector2(Mathf.Max(a.x, 0f), Mathf.Max(a.y, 0f));
            // Rounded-box distance: the box is shrunk by round, then measured outward by round,
            // which rounds its corners by that amount.
            return b.magnitude + Mathf.Min(Mathf.Max(a.x, a.y), 0f) - round;
        }

        /// <summary>Signed distance from the line through <paramref name="a"/> and <paramref name="b"/> (negative on its inner side).</summary>
        static float Edge(Vector2 at, Vector2 a, Vector2 b)
        {
            var dir = (b - a).normalized;
            // The normal points left of a to b, so the inner side is on the right.
            var normal = new Vector2(-dir.y, dir.x);
            return Vector2.Dot(at - a, normal);
        }
    }
}
