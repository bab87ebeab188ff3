using System.Collections.Generic;
using UnityEngine;

namespace DrareVex
{
    /// <summary>Pictures the pack makes from the game's own.</summary>
    internal static class Pictures
    {
        /// <summary>Grey copies of sprites, for what can't be had yet; each made once.</summary>
        internal static class Greys
        {
            private static readonly Dictionary<Sprite, Sprite> Made = new Dictionary<Sprite, Sprite>();

            /// <summary>Whether a grey copy can be made: the sprite's texture can be read.</summary>
            internal static bool CanGrey(Sprite colour)
            {
                if (colour == null || colour.texture == null) return false;
                try { return colour.texture.isReadable; }
                catch (System.Exception) { return false; }
            }

            /// <summary>The sprite in greys (each pixel its brightness, its alpha kept), or null where its texture can't be read.</summary>
            internal static Sprite Of(Sprite colour)
            {
                if (colour == null) return null;
                if (Made.TryGetValue(colour, out Sprite grey) && grey != null) return grey;
                if (!CanGrey(colour)) return null;
                Rect cell = colour.textureRect;
                int width = Mathf.Max(1, (int)cell.width), height = Mathf.Max(1, (int)cell.height);
                Texture2D texture = new Texture2D(width, height) { name = colour.name + "_grey" };
                for (int y = 0; y < height; y++)
                    for (int x = 0; x < width; x++)
                    {
                        Color pixel = colour.texture.GetPixel((int)cell.x + x, (int)cell.y + y);
                        float light = pixel.r * 0.299f + pixel.g * 0.587f + pixel.b * 0.114f;
                        texture.SetPixel(x, y, new Color(light, light, light, pixel.a));
                    }
                texture.Apply();
                grey = Sprite.Create(texture, new Rect(0, 0, width, height), new Vector2(0.5f, 0.5f));
                grey.name = texture.name;
                Made[colour] = grey;
                return grey;
            }
        }
    }
}
