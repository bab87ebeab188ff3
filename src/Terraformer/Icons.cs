using System;
using UnityEngine;

namespace Terraformer
{
    /// <summary>
    /// The pictures Terraformer's tools are listed by.
    /// </summary>
    internal static class Icons
    {
        private static readonly Color32 White = new Color32(255, 255, 255, 255);
        private static readonly Color32 Shadow = new Color32(0, 0, 0, 190);
        private static readonly Color32 Badge = new Color32(20, 20, 20, 210);
        private static readonly Color32 Red = new Color32(225, 45, 35, 255);

        /// <summary>
        /// How much smaller the stroke is drawn than the picture it takes its
        /// colours from.
        /// </summary>
        internal const float StrokeScale = 0.72f;

        /// <summary>
        /// How much of the stroke's own lightness, against the average of its ink,
        /// carries over into the colours it takes.
        /// </summary>
        internal const float StrokeShade = 0.6f;

        private static bool warned;

        /// <summary>
        /// Returns null only when own is null; any failure after that returns own unchanged.
        /// </summary>
        internal static Sprite Make(Sprite own, Sprite shape, Picture picture, Mark mark)
        {
            if (own == null) return null;
            try
            {
                // A stroke shape, where one is given, is coloured from the tool's
                // own picture; the mark is then drawn over it.
                Sprite stroke = picture == Picture.InPathenStroke && shape != null ? shape : own;
                // Without a stroke shape the canvas is the tool's own picture, and only the mark
                // is drawn over it.
                Color32[] canvas = Read(stroke, out int width, out int height);
                if (stroke == shape)
                {
                    // The finish is read at its own size, which may differ from the stroke's;
                    // FillStroke maps between the two.
                    Color32[] finish = Read(own, out int finishWidth, out int finishHeight);
                    FillStroke(canvas, width, height, finish, finishWidth, finishHeight);
                }
                Draw(canvas, width, height, picture, mark);

                Texture2D drawn = new Texture2D(width, height, TextureFormat.RGBA32, false)
                {
                    name = $"Terraformer_{own.name}_{picture}_{mark}",
                    wrapMode = TextureWrapMode.Clamp,
                    filterMode = FilterMode.Bilinear
                };
                drawn.SetPixels32(canvas);
                // The texture is made unreadable here, as nothing reads it back after upload.
                drawn.Apply(false, true);

                // The picture occupies the same place in its own frame as in the
                // game's own: the pivot keeps its relative position. The scale is
                // adjusted so the artwork is the same size as the original.
                Vector2 pivot = new Vector2(stroke.pivot.x / stroke.rect.width, stroke.pivot.y / stroke.rect.height);
                // The canvas may be drawn smaller than the sprite's rect, so pixels per unit
                // shrinks with it: a 256 wide sprite at 100 drawn 128 wide gives 50, keeping the
                // same size in the world.
                float pixels = stroke.pixelsPerUnit * width / stroke.rect.width;
                Sprite made = Sprite.Create(drawn, new Rect(0, 0, width, height), pivot, pixels);
                made.name = drawn.name;
                return made;
            }
            catch (Exception e)
            {
                // A tool with the game's own picture is still a tool, so one that
                // could not be made keeps it.
                if (!warned)
                {
                    warned = true;
                    // Warns once only, so every tool that fails afterwards falls back quietly.
                    Module.Log.LogWarning($"A tool's picture couldn't be made ({e.Message}); Terraformer's tools show the game's own pictures instead, with their names telling them apart.");
                }
                return own;
            }
        }

        /// <summary>The picture's pixels with a tool's mark drawn over them, in the order they are laid out in.</summary>
        internal static void Draw(Color32[] pixels, int width, int height, Picture picture, Mark mark)
        {
            if (picture == Picture.UpsideDown) FlipUpsideDown(pixels, width, height);
            DrawMark(pixels, width, height, mark);
        }

        /// <summary>A sprite's own picture, as its pixels, with anywhere else in its texture left transparent.</summary>
        /// <remarks>
        /// A sprite is a rectangle out of its texture, which it may share with
        /// other pictures, so the sprite's own rectangle is drawn alone onto a
        /// texture that can be read.
        /// </remarks>
        private static Color32[] Read(Sprite sprite, out int width, out int height)
        {
            Texture2D texture = sprite.texture;
            if (texture == null || texture.width <= 0 || texture.height <= 0) throw new InvalidOperationException("it has no texture");
            Rect shape = sprite.rect, cells = sprite.textureRect;
            Vector2 offset = sprite.textureRectOffset;
            // Pictures are drawn at most 128 pixels on their longer side, never enlarged: 256 by
            // 200 becomes 128 by 100.
            float ratio = Mathf.Min(1f, 128f / Mathf.Max(shape.width, shape.height));
            // At least 8 pixels a side, so the badge and frame sizes worked out from the smaller
            // side stay positive.
            width = Mathf.Max(8, Mathf.RoundToInt(shape.width * ratio));
            height = Mathf.Max(8, Mathf.RoundToInt(shape.height * ratio));
            // A tightly packed sprite keeps only its painted cells, which sit offset inside its
            // full rect; the offset places them back where they belong.
            int inX = Mathf.Clamp(Mathf.RoundToInt(offset.x * ratio), 0, width - 1);
            int inY = Mathf.Clamp(Mathf.RoundToInt(offset.y * ratio), 0, height - 1);
            int fitsX = Mathf.Clamp(Mathf.RoundToInt(cells.width * ratio), 1, width - inX);
            int fitsY = Mathf.Clamp(Mathf.RoundToInt(cells.height * ratio), 1, height - inY);

            global::UnityEngine.RenderTexture drawn = global::UnityEngine.RenderTexture.GetTemporary(fitsX, fitsY, 0, RenderTextureFormat.ARGB32);
            global::UnityEngine.RenderTexture previous = global::UnityEngine.RenderTexture.active;
            global::UnityEngine.Texture2D canvas = new Texture2D(width, height, TextureFormat.RGBA32, false);
            try
            {
                // The scale and offset pick the sprite's cells out of a texture it may share.
                Graphics.Blit(texture, drawn,
                    new Vector2((float) cells.width / texture.width, (float) cells.height / texture.height),
                    new Vector2((float) cells.x / texture.width, (float) cells.y / texture.height));
                global::UnityEngine.RenderTexture.active = drawn;
                // Starts fully transparent so whatever lies outside the copied cells reads as
                // empty.
                canvas.SetPixels32(new Color32[width * height]);
                canvas.ReadPixels(new Rect(0, 0, fitsX, fitsY), inX, inY, false);
                return canvas.GetPixels32();
            }
            finally
            {
                global::UnityEngine.RenderTexture.active = previous;
                global::UnityEngine.RenderTexture.ReleaseTemporary(drawn);
                // The readable copy is destroyed here; its pixels were already returned as an
                // array.
                UnityEngine.Object.Destroy(canvas);
            }
        }

        /// <summary>Flips the pixels top to bottom.</summary>
        private static void FlipUpsideDown(Color32[] pixels, int width, int height)
        {
            for (int row = 0; row < height / 2; row++)
            {
                for (int column = 0; column < width; column++)
                {
                    int low = row * width + column;
                    int high = (height - 1 - row) * width + column;
                    (pixels[low], pixels[high]) = (pixels[high], pixels[low]);
                }
            }
        }

        /// <summary>
        /// Colours a stroke from the game's own picture, each pixel shaded by how
        /// light the stroke is there against the average of its ink.
        /// </summary>
        internal static void FillStroke(Color32[] stroke, int width, int height, Color32[] finish, int finishWidth, int finishHeight)
        {
            // The average lightness of the stroke's nearly opaque pixels.
            double painted = 0;
            int count = 0;
            foreach (Color32 pixel in stroke)
            {
                // Only pixels above 200 alpha count, so soft edges do not pull the average down.
                if (pixel.a <= 200) continue;
                painted += Light(pixel);
                count++;
            }
            float reference = count > 0 ? (float) (painted / count) : 0f;

            for (int row = 0; row < height; row++)
            {
                for (int column = 0; column < width; column++)
                {
                    int pixel = row * width + column;
                    Color32 kept = stroke[pixel];
                    // Fully transparent pixels stay as they are; partly transparent ones are
                    // coloured and keep their alpha.
                    if (kept.a == 0) continue;

                    float x = FinishAt(column, width, finishWidth);
                    float y = FinishAt(row, height, finishHeight);
                    Sample(finish, finishWidth, finishHeight, x, y, out float r, out float g, out float b);

                    // With StrokeShade 0.6, a pixel half as light as the average gets 1 + 0.6 ×
                    // (0.5 - 1) = 0.7 of the finish colour.
                    float shade = reference > 0 ? 1f + StrokeShade * (Light(kept) / reference - 1f) : 1f;
                    stroke[pixel] = new Color32(ToByte(r * shade), ToByte(g * shade), ToByte(b * shade), kept.a);
                }
            }
        }

        /// <summary>
        /// The position in the game's own picture that the stroke's own picture's
        /// position is drawn within, along one axis.
        /// </summary>
        internal static float FinishAt(int pixel, int size, int finishSize)
        {
            // The stroke is shrunk about its middle, so it takes its colours from the finish's
            // middle part: at 0.72 the edges sample about 14% in from each side.
            float middle = (size - 1) / 2f;
            // The half-pixel shifts work in pixel centres, so pixel 0 of a same-sized picture maps
            // to 0.14 of the way in rather than to its edge.
            return ((middle + (pixel - middle) * StrokeScale + 0.5f) * finishSize / size) - 0.5f;
        }

        /// <summary>Reads a picture between its pixels, each of the four around the position weighted by its alpha.</summary>
        /// <remarks>
        /// Where none of the four is painted at all, the unweighted colour is
        /// used instead.
        /// </remarks>
        private static void Sample(Color32[] pixels, int width, int height, float x, float y, out float r, out float g, out float b)
        {
            // The pixels whose centres surround the position.
            int x0 = (int) Math.Floor(x), y0 = (int) Math.Floor(y);
            float x1 = x - x0, y1 = y - y0;

            r = 0; g = 0; b = 0;
            float alpha = 0;

            // The colour without the alpha weighting, for where nothing is painted.
            float fillR = 0, fillG = 0, fillB = 0;

            for (int dy = 0; dy <= 1; dy++)
            for (int dx = 0; dx <= 1; dx++)
            {
                // How much of its own area the corner covers.
                float covered = (dx == 0 ? 1 - x1 : x1) * (dy == 0 ? 1 - y1 : y1);
                // Positions beyond the edge read the edge pixel instead of wrapping.
                Color32 pixel = pixels[Within(y0 + dy, height) * width + Within(x0 + dx, width)];

                float weight = covered * pixel.a / 255f;
                r += pixel.r / 255f * weight;
                g += pixel.g / 255f * weight;
                b += pixel.b / 255f * weight;
                alpha += weight;
                fillR += pixel.r / 255f * covered;
                fillG += pixel.g / 255f * covered;
                fillB += pixel.b / 255f * covered;
            }

            // Dividing by the total alpha keeps transparent neighbours from darkening the colour
            // toward black.
            if (alpha > 1e-4f)
            {
                r /= alpha; g /= alpha; b /= alpha;
            }
            else
            {
                r = fillR; g = fillG; b = fillB;
            }
        }

        /// <summary>A pixel's position, clamped to the texture's edge.</summary>
        private static int Within(int value, int size) => value < 0 ? 0 : (value >= size ? size - 1 : value);

        /// <summary>A colour's relative lightness, weighted as colours are weighted in them.</summary>
        private static float Light(Color32 pixel) => (0.299f * pixel.r + 0.587f * pixel.g + 0.114f * pixel.b) / 255f;

        /// <summary>
        /// Clamps, so a shade above 1 saturates at 255 rather than wrapping round.
        /// </summary>
        private static byte ToByte(float value) => (byte) Math.Max(0, Math.Min(255, (int) Math.Round(value * 255)));

        /// <summary>The tool's own mark, drawn on a badge in the picture's corner.</summary>
        private static void DrawMark(Color32[] pixels, int width, int height, Mark mark)
        {
            int small = Math.Min(width, height);
            // Lines are at least 2 pixels thick, so they stay visible on the smallest 8 pixel
            // canvas.
            float thick = Math.Max(2f, small / 18f);

            // Framed marks draw a frame around the whole picture first.
            if (mark == Mark.Frame || mark == Mark.FramedBand || mark == Mark.FramedDownArrow || mark == Mark.FramedLevel)
            {
                float inset = small * 0.10f;
                // The dark frame is drawn 2 pixels thicker first, so a pixel's edge of shadow
                // shows round the white one.
                Frame(pixels, width, height, inset, inset, width - 1 - inset, height - 1 - inset, thick + 2, Shadow);
                Frame(pixels, width, height, inset, inset, width - 1 - inset, height - 1 - inset, thick, White);
            }

            float radius = small * 0.2f;
            // The badge sits in the lower right corner, 4% of the smaller side in from the edges,
            // since rows count up from the bottom.
            float centreX = width - 1 - radius - small * 0.04f;
            float centreY = radius + small * 0.04f;

            switch (mark)
            {
                case Mark.Band:
                case Mark.FramedBand:
                    Disc(pixels, width, height, centreX, centreY, radius, Badge);
                    // StrokeShade here only sets how far across the badge the line reaches.
                    Line(pixels, width, height, centreX - radius * StrokeShade, centreY, centreX + radius * StrokeShade, centreY, thick, White);
                    break;
                case Mark.DownArrow:
                case Mark.FramedDownArrow:
                    Disc(pixels, width, height, centreX, centreY, radius, Badge);
                    Line(pixels, width, height, centreX, centreY + radius * StrokeShade, centreX, centreY - radius * .55f, thick, White);
                    Line(pixels, width, height, centreX - radius * .45f, centreY - radius * .1f, centreX, centreY - radius * StrokeShade, thick, White);
                    Line(pixels, width, height, centreX + radius * .45f, centreY - radius * .1f, centreX, centreY - radius * StrokeShade, thick, White);
                    break;
                case Mark.Level:
                case Mark.FramedLevel:
                    Disc(pixels, width, height, centreX, centreY, radius, Badge);
                    Line(pixels, width, height, centreX - radius * StrokeShade, centreY + radius * .25f, centreX + radius * StrokeShade, centreY + radius * .25f, thick, White);
                    Line(pixels, width, height, centreX - radius * StrokeShade, centreY - radius * .25f, centreX + radius * StrokeShade, centreY - radius * .25f, thick, White);
                    break;
                case Mark.Slope:
                    Disc(pixels, width, height, centreX, centreY, radius, Badge);
                    Line(pixels, width, height, centreX - radius * StrokeShade, centreY - radius * .4f, centreX + radius * StrokeShade, centreY - radius * .4f, thick, White);
                    Line(pixels, width, height, centreX - radius * StrokeShade, centreY - radius * .4f, centreX + radius * StrokeShade, centreY + radius * .45f, thick, White);
                    Line(pixels, width, height, centreX + radius * StrokeShade, centreY - radius * .4f, centreX + radius * StrokeShade, centreY + radius * .45f, thick, White);
                    break;
                case Mark.Cross:
                    Disc(pixels, width, height, centreX, centreY, radius, Badge);
                    Line(pixels, width, height, centreX - radius * .5f, centreY - radius * .5f, centreX + radius * .5f, centreY + radius * .5f, thick, Red);
                    Line(pixels, width, height, centreX - radius * .5f, centreY + radius * .5f, centreX + radius * .5f, centreY - radius * .5f, thick, Red);
                    break;
            }
        }

        /// <summary>A rectangle outline of the given thickness.</summary>
        private static void Frame(Color32[] pixels, int width, int height, float left, float bottom, float right, float top, float thick, Color32 colour)
        {
            Line(pixels, width, height, left, bottom, right, bottom, thick, colour);
            Line(pixels, width, height, right, bottom, right, top, thick, colour);
            Line(pixels, width, height, right, top, left, top, thick, colour);
            Line(pixels, width, height, left, top, left, bottom, thick, colour);
        }

        /// <summary>A straight round-ended line drawn pixel by pixel.</summary>
        private static void Line(Color32[] pixels, int width, int height, float x0, float y0, float x1, float y1, float thick, Color32 colour)
        {
            float length = (float) Math.Sqrt((x1 - x0) * (x1 - x0) + (y1 - y0) * (y1 - y0));
            // Two steps a pixel of length, so the discs overlap into a solid line; a zero length
            // still draws one disc.
            int steps = Math.Max(1, (int) Math.Ceiling(length * 2));
            for (int i = 0; i <= steps; i++)
            {
                float t = i / (float) steps;
                Disc(pixels, width, height, x0 + (x1 - x0) * t, y0 + (y1 - y0) * t, thick / 2, colour);
            }
        }

        /// <summary>A filled circle, composited over whatever pixels are already there.</summary>
        private static void Disc(Color32[] pixels, int width, int height, float centreX, float centreY, float radius, Color32 colour)
        {
            int x0 = Math.Max(0, (int) Math.Floor(centreX - radius));
            int y0 = Math.Max(0, (int) Math.Floor(centreY - radius));
            int x1 = Math.Min(width - 1, (int) Math.Ceiling(centreX + radius));
            int y1 = Math.Min(height - 1, (int) Math.Ceiling(centreY + radius));
            for (int row = y0; row <= y1; row++)
            for (int column = x0; column <= x1; column++)
            {
                float dx = column - centreX, dy = row - centreY;
                // Each disc composites, so where a line's discs overlap a translucent colour
                // builds up; the marks use opaque white and red.
                if (dx * dx + dy * dy <= radius * radius) Over(pixels, row * width + column, colour);
            }
        }

        /// <summary>Draws a colour over a pixel, with its own transparency taken into account.</summary>
        private static void Over(Color32[] pixels, int index, Color32 colour)
        {
            Color32 below = pixels[index];
            float above = colour.a / 255f, under = below.a / 255f;
            float outAlpha = above + under * (1 - above);
            byte Mix(byte top, byte bottom) => (byte) Math.Max(0, Math.Min(255,
                Math.Round((top * above + bottom * under * (1 - above)) / outAlpha)));

            // Both colours fully transparent leave the pixel unchanged, and this keeps Mix from
            // dividing by zero.
            if (outAlpha <= 0) return;
            pixels[index] = new Color32(Mix(colour.r, below.r), Mix(colour.g, below.g), Mix(colour.b, below.b), (byte) Math.Round(outAlpha * 255));
        }
    }

    /// <summary>
    /// A symbol drawn over a tool's picture.
    /// </summary>
    internal enum Mark
    {
        None,
        /// <summary>Only a frame around the whole picture.</summary>
        Frame,
        /// <summary>A horizontal band.</summary>
        Band,
        FramedBand,
        /// <summary>A downward arrow.</summary>
        DownArrow,
        FramedDownArrow,
        /// <summary>Two level lines.</summary>
        Level,
        /// <summary>The same level lines, in a frame around the whole picture.</summary>
        FramedLevel,
        Slope,
        Cross
    }
}
