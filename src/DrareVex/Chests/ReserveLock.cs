/*
 * Draws a 32 by 32 padlock icon, shut or open, from a signed distance function, and wraps it in a
 * Sprite created on first use and cached; two colours mark reserved and free. Distance builds the
 * shape, Pixels turns each pixel's distance into a white fill with a dark rim, and Make uploads
 * that to a texture.
 */
using UnityEngine;

namespace DrareVex.Chests
{
    internal static class ReserveLock
    {
        internal const int Size = 32;

        internal static readonly Color ReservedColor = new Color(1.0f, 0.62f, 0.12f);
        internal static readonly Color FreeColor = new Color(0.8f, 0.8f, 0.8f);

        private static Sprite closed;
        private static Sprite open;

        /// <summary>
        /// Unity's != against null is false for a destroyed object, so a destroyed sprite is made
        /// again.
        /// </summary>
        internal static Sprite Closed => closed != null ? closed : (closed = Make(true));
        internal static Sprite Open => open != null ? open : (open = Make(false));

        private static Sprite Make(bool shut)
        {
            Texture2D texture = new Texture2D(Size, Size, TextureFormat.RGBA32, true)
            {
                name = shut ? "DrareVex_ReserveLock_Closed" : "DrareVex_ReserveLock_Open",
                filterMode = FilterMode.Bilinear,
                wrapMode = TextureWrapMode.Clamp,
                hideFlags = HideFlags.HideAndDontSave
            };
            texture.SetPixels(Pixels(shut));
            // Builds the mipmaps and drops the CPU copy, so the pixels can't be read or set again
            // afterwards.
            texture.Apply(true, true);
            Sprite sprite = Sprite.Create(texture, new Rect(0f, 0f, Size, Size), new Vector2(0.5f, 0.5f), 100f);
            sprite.name = texture.name;
            sprite.hideFlags = HideFlags.HideAndDontSave;
            return sprite;
        }

        internal static Color[] Pixels(bool shut)
        {
            Color outline = new Color(0.08f, 0.06f, 0.05f, 1f);
            Color[] pixels = new Color[Size * Size];
            for (int y = 0; y < Size; y++)
                for (int x = 0; x < Size; x++)
                {
                    float distance = Distance(new Vector2(x + 0.5f, y + 0.5f), shut);
                    // Coverage runs from 1 half a pixel inside to 0 half a pixel outside; the rim
                    // shifts that by 1.3, keeping alpha full to 0.8 px outside. At distance 0 this
                    // gives cover 0.5 and alpha 1; at distance 1, outline colour at alpha 0.8.
                    float cover = Coverage(distance);
                    float edge = Coverage(distance - 1.3f);
                    Color color = Color.Lerp(outline, Color.white, cover);
                    color.a = Mathf.Max(cover, edge);
                    pixels[y * Size + x] = color;
                }
            return pixels;
        }

        private static float Coverage(float distance) => Mathf.Clamp01(0.5f - distance);

        private static float Distance(Vector2 at, bool shut)
        {
            float body = Box(at, new Vector2(16f, 9f), new Vector2(10f, 7f), 2.5f);
            float hole = Mathf.Min(Circle(at, new Vector2(16f, 10.5f), 2.2f),
                Box(at, new Vector2(16f, 7.3f), new Vector2(0.9f, 3f), 0f));
            // The larger of the body and the negated hole cuts the keyhole, a circle over a thin
            // slot, out of the body.
            float keyHole = Mathf.Max(body, -hole);
            float lift = shut ? 0f : 3f;
            Vector2 shackleCentre = new Vector2(16f, 19.5f + lift);
            // A ring of radius 6 and half-thickness 1.6, kept only above its centre; open raises
            // it by 3.
            float shackle = Mathf.Max(Mathf.Abs((at - shackleCentre).magnitude - 6f) - 1.6f, shackleCentre.y - at.y);
            float inside = shackleCentre.y + 0.6f;
            float left = Box(at, new Vector2(10f, (14f + inside) / 2f), new Vector2(1.6f, (inside - 14f) / 2f), 0f);
            // Shut, both legs reach down to y 14, inside the body whose top is at 16. Open, the
            // right leg stops at 20, leaving a gap.
            float outerTop = shut ? 14f : shackleCentre.y - 2.5f;
            float right = Box(at, new Vector2(22f, (outerTop + inside) / 2f), new Vector2(1.6f, (inside - outerTop) / 2f), 0f);
            float shackleParts = Mathf.Min(shackle, Mathf.Min(left, right));
            return Mathf.Min(keyHole, shackleParts);
        }

        private static float Box(Vector2 at, Vector2 centre, Vector2 half, float round)
        {
            // Rounded-box distance, negative inside; the radius shrinks the half size, then is
            // subtracted again.
            Vector2 p = new Vector2(Mathf.Abs(at.x - centre.x) - half.x + round, Mathf.Abs(at.y - centre.y) - half.y + round);
            Vector2 outside = new Vector2(Mathf.Max(p.x, 0f), Mathf.Max(p.y, 0f));
            return outside.magnitude + Mathf.Min(Mathf.Max(p.x, p.y), 0f) - round;
        }

        private static float Circle(Vector2 at, Vector2 centre, float radius) => (at - centre).magnitude - radius;
    }
}
