using UnityEngine;

namespace AddToCart;

// The favourites' star, as the menus mark a starred recipe with it.
internal static class Favorites
{
    private static Sprite star;

    // A gold five-pointed star with a soft edge, made once.
    internal static Sprite Star()
    {
        if (star != null) return star;
        const int size = 64;
        var tex = new Texture2D(size, size, TextureFormat.RGBA32, false) { name = "AddToCart_Star" };
        tex.wrapMode = TextureWrapMode.Clamp;
        tex.filterMode = FilterMode.Bilinear;
        // The ten corners, outer and inner by turns, from the top point round.
        var corners = new Vector2[10];
        for (var i = 0; i < 10; i++)
        {
            var angle = Mathf.PI / 2f + i * Mathf.PI / 5f;
            var radius = i % 2 == 0 ? 31f : 12.5f;
            corners[i] = new Vector2(31.5f + radius * Mathf.Cos(angle), 31.5f + radius * Mathf.Sin(angle));
        }
        var px = new Color32[size * size];
        var gold = (Color32)Ui.Gold;
        for (var y = 0; y < size; y++) for (var x = 0; x < size; x++)
        {
            // Four samples a pixel give the edge its softness.
            var inside = 0;
            for (var s = 0; s < 4; s++) if (Inside(corners, x + 0.25f + 0.5f * (s % 2), y + 0.25f + 0.5f * (s / 2))) inside++;
            px[y * size + x] = new Color32(gold.r, gold.g, gold.b, (byte)(inside * 255 / 4));
        }
        tex.SetPixels32(px);
        tex.Apply(false, true);
        star = Sprite.Create(tex, new Rect(0, 0, size, size), new Vector2(.5f, .5f), 100f);
        star.name = "AddToCart_Star";
        return star;
    }

    // Whether a point lies in the polygon: an odd number of its edges cross the line to the point's right.
    private static bool Inside(Vector2[] corners, float x, float y)
    {
        var inside = false;
        for (int i = 0, j = corners.Length - 1; i < corners.Length; j = i++)
        {
            if ((corners[i].y > y) != (corners[j].y > y)
                && x < (corners[j].x - corners[i].x) * (y - corners[i].y) / (corners[j].y - corners[i].y) + corners[i].x)
                inside = !inside;
        }
        return inside;
    }
}
