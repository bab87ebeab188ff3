namespace DrareVex.ListPicker;

using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Draws a piece's icon for the picker, cut from its sprite's texture, or a letter when it has none.
/// </summary>
internal static class Thumbs
{
    // A one-texel faint white, drawn behind the fallback letter.
    private static Texture2D tile;

    private static GUIStyle letter;

    // Sprites that could not be drawn, so they are not tried again on every repaint.
    private static readonly HashSet<Sprite> Broken = new();

    /// <summary>
    /// Draw <paramref name="sprite"/> inside <paramref name="square"/>, or the name's first letter
    /// when it has none. Paint events only.
    /// </summary>
    internal static void Draw(Rect square, Sprite sprite, string name, bool dim)
    {
        // Layout and input events pass too, and drawing then would paint nothing or draw twice, so
        // only Repaint draws.
        if (Event.current.type != EventType.Repaint)
        {
            return;
        }

        // The dimmed tint must not outlive this icon.
        Color before = GUI.color;
        if (dim)
        {
            // Darkens the colour to 55% and the opacity to 75%, scaling whatever tint the caller
            // had set.
            GUI.color = new Color(before.r * 0.55f, before.g * 0.55f, before.b * 0.55f, before.a * 0.75f);
        }

        try
        {
            // A sprite listed as Broken goes straight to the letter, so a failing sprite costs one
            // attempt in all.
            if (sprite == null || Broken.Contains(sprite) || !DrawSprite(square, sprite))
            {
                DrawLetter(square, name);
            }
        }
        finally
        {
            // Restored in finally, so an exception from drawing cannot leave the dimmed tint on
            // later controls.
            GUI.color = before;
        }
    }

    /// <summary>
    /// Cut <paramref name="sprite"/> out of its atlas and draw it at its true proportions.
    /// False when it cannot be drawn.
    /// </summary>
    private static bool DrawSprite(Rect square, Sprite sprite)
    {
        try
        {
            Texture2D atlas = sprite.texture;
            if (atlas == null)
            {
                Broken.Add(sprite);
                return false;
            }

            // rect is the sprite's untrimmed size, textureRect is the packed cell in the atlas,
            // and textureRectOffset is the trimmed cell's offset inside rect.
            Rect unpacked = sprite.rect;
            Rect cell = sprite.textureRect;
            Vector2 trim = sprite.textureRectOffset;
            // A side under one pixel would divide by zero in the scale or give an empty cut, so
            // such sprites are marked Broken.
            if (unpacked.width < 1f || unpacked.height < 1f || cell.width < 1f || cell.height < 1f)
            {
                Broken.Add(sprite);
                return false;
            }

            // Fits the untrimmed size into the square, keeping its proportions. A 128x64 sprite in
            // a 48 square gets scale 0.375 and is drawn 48x24, centred with 12 above and 12 below.
            float scale = Mathf.Min(square.width / unpacked.width, square.height / unpacked.height);
            float width = unpacked.width * scale;
            float height = unpacked.height * scale;
            float left = square.x + ((square.width - width) / 2f);
            float top = square.y + ((square.height - height) / 2f);

            // IMGUI's y runs downward, the sprite's rect upward.
            Rect placed = new(left + (trim.x * scale), top + ((unpacked.height - trim.y - cell.height) * scale), cell.width * scale, cell.height * scale);

            // Texture coordinates run from 0 to 1 across the atlas, so the cell's pixel rect is
            // divided by the atlas size.
            Rect texCoords = new(
                cell.x / atlas.width,
                cell.y / atlas.height,
                cell.width / atlas.width,
                cell.height / atlas.height);
            GUI.DrawTextureWithTexCoords(placed, atlas, texCoords, true);
            return true;
        }
        catch
        {
            // Reading texture or textureRect can throw for some sprites, for instance packed ones,
            // and such a sprite is marked Broken like the others.
            Broken.Add(sprite);
            return false;
        }
    }

    /// <summary>The fallback for a piece with no drawable icon.</summary>
    private static void DrawLetter(Rect square, string name)
    {
        if (tile == null)
        {
            // Built once and kept for the life of the process. HideAndDontSave keeps it out of
            // scene saves and unloads.
            tile = new Texture2D(1, 1) { hideFlags = HideFlags.HideAndDontSave };
            tile.SetPixel(0, 0, new Color(1f, 1f, 1f, 0.12f));
            tile.Apply();
        }

        GUI.DrawTexture(square, tile);

        // GUI.skin can be read only inside OnGUI, so the style is built on first use rather than
        // in a static initialiser.
        letter ??= new GUIStyle(GUI.skin.label)
        {
            alignment = TextAnchor.MiddleCenter,
            fontStyle = FontStyle.Bold,
        };
        // The letter is 45% of the square's height, at least 10. A 48 square gives 22.
        letter.fontSize = Mathf.Max(10, Mathf.RoundToInt(square.height * 0.45f));

        // An empty or null name draws "?".
        string mark = string.IsNullOrEmpty(name) ? "?" : name.Substring(0, 1).ToUpperInvariant();
        GUI.Label(square, mark, letter);
    }
}
