using System.Collections.Generic;
using UnityEngine;

namespace HouseTrained.Icons
{
    // The pictures the icons are drawn with. No image ships with the mod, so each is drawn here
    // once, white on clear, to be tinted by the icon's colour: a horseshoe when ridden, a sword
    // for an Attack, crossed swords when fighting, a house when going home, a circling arrow when
    // patrolling, a pause when staying, a paw when following, a ring when free, a heart when kept
    // and a sight over an Attack's target.
    internal static class IconShapes
    {
        private const int Side = 32;

        private static readonly Dictionary<Shape, Sprite> Made = new Dictionary<Shape, Sprite>();

        /// <summary>The shape an icon is drawn with.</summary>
        internal static Shape Of(TameIcon icon)
        {
            switch (icon)
            {
                case TameIcon.Ridden: return Shape.Horseshoe;
                case TameIcon.Attack: return Shape.Sword;
                case TameIcon.Fighting: return Shape.CrossedSwords;
                case TameIcon.Returning: return Shape.House;
                case TameIcon.Patrolling: return Shape.CirclingArrow;
                case TameIcon.Staying: return Shape.Pause;
                case TameIcon.Following: return Shape.Paw;
                default: return Shape.Ring;
            }
        }

        /// <summary>The picture of a shape, drawn the first time it is asked for.</summary>
        internal static Sprite Sprite(Shape shape)
        {
            if (Made.TryGetValue(shape, out Sprite sprite) && sprite != null) return sprite;
            Texture2D texture = new Texture2D(Side, Side, TextureFormat.RGBA32, false) { name = "HouseTrained." + shape };
            Color[] pixels = new Color[Side * Side];
            for (int y = 0; y < Side; y++)
                for (int x = 0; x < Side; x++)
                    pixels[y * Side + x] = Inside(shape, (x + 0.5f) / Side * 2f - 1f, (y + 0.5f) / Side * 2f - 1f) ? Color.white : Color.clear;
            texture.SetPixels(pixels);
            texture.Apply();
            sprite = UnityEngine.Sprite.Create(texture, new Rect(0f, 0f, Side, Side), new Vector2(0.5f, 0.5f), Side);
            sprite.name = texture.name;
            Made[shape] = sprite;
            return sprite;
        }

        /// <summary>Whether a point of the square from -1 to 1 each way, y up, is in the shape.</summary>
        private static bool Inside(Shape shape, float x, float y)
        {
            float r = Mathf.Sqrt(x * x + y * y);
            switch (shape)
            {
                case Shape.Target:
                    // A ring with a cross through it, open at the middle.
                    return (r > 0.7f && r < 0.85f) || ((Mathf.Abs(x) < 0.08f || Mathf.Abs(y) < 0.08f) && r > 0.25f && r < 0.95f);
                case Shape.Heart:
                    // Two round lobes over a point.
                    return Circle(x, y, -0.35f, 0.3f, 0.38f) || Circle(x, y, 0.35f, 0.3f, 0.38f)
                        || (y <= 0.3f && y >= -0.85f && Mathf.Abs(x) <= (y + 0.85f) * 0.63f);
                case Shape.Horseshoe:
                    // A thick arch, open at the bottom.
                    return r > 0.45f && r < 0.85f && y > -0.55f;
                case Shape.Sword:
                    // A blade up the middle, a crossguard and a grip.
                    return (Mathf.Abs(x) < 0.1f && y > -0.45f && y < 0.9f) || (Mathf.Abs(x) < 0.45f && Mathf.Abs(y + 0.45f) < 0.08f)
                        || (Mathf.Abs(x) < 0.07f && y <= -0.45f && y > -0.85f);
                case Shape.CrossedSwords:
                    // Two blades across each other.
                    return (Mathf.Abs(x - y) < 0.16f && r < 0.9f) || (Mathf.Abs(x + y) < 0.16f && r < 0.9f);
                case Shape.House:
                    // A roof over a square.
                    return (y < 0.1f && y > -0.8f && Mathf.Abs(x) < 0.6f && !(Mathf.Abs(x) < 0.15f && y < -0.35f))
                        || (y >= 0.1f && y < 0.85f && Mathf.Abs(x) < (0.85f - y) * 1.1f);
                case Shape.CirclingArrow:
                    // Most of a ring, with a head where it ends.
                    return (r > 0.5f && r < 0.72f && !(x > 0f && y > 0f && y < 0.45f))
                        || (x > 0.3f && x < 0.95f && y > 0f && y < 0.3f && y > (x - 0.3f) * 0.5f - 0.05f && y < 0.6f - (x - 0.3f) * 0.9f);
                case Shape.Pause:
                    // Two upright bars.
                    return Mathf.Abs(y) < 0.7f && Mathf.Abs(Mathf.Abs(x) - 0.3f) < 0.14f;
                case Shape.Paw:
                    // A pad and four toes.
                    return Circle(x, y, 0f, -0.3f, 0.4f) || Circle(x, y, -0.55f, 0.15f, 0.17f) || Circle(x, y, 0.55f, 0.15f, 0.17f)
                        || Circle(x, y, -0.22f, 0.5f, 0.17f) || Circle(x, y, 0.22f, 0.5f, 0.17f);
                default:
                    // A plain ring.
                    return r > 0.5f && r < 0.75f;
            }
        }

        private static bool Circle(float x, float y, float cx, float cy, float radius)
            => (x - cx) * (x - cx) + (y - cy) * (y - cy) < radius * radius;
    }
}
