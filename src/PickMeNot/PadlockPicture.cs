using UnityEngine;

namespace PickMeNot;

// The padlock picture drawn over locked plants: a body, a shackle and a key
// hole, white so it can be tinted (Padlocks.cs).
internal static class PadlockPicture
{
    private const int Size = 32;

    private static Texture2D made;

    internal static Texture2D Get()
    {
        if (made != null)
        {
            return made;
        }

        var texture = new Texture2D(Size, Size, TextureFormat.RGBA32, false) { name = "PickMeNot_Padlock" };
        texture.filterMode = FilterMode.Bilinear;
        texture.wrapMode = TextureWrapMode.Clamp;
        texture.hideFlags = HideFlags.HideAndDontSave;

        var colors = new Color[Size * Size];
        var dark = new Color(0.08f, 0.06f, 0.04f, 1f);      // the key hole's colour
        for (int y = 0; y < Size; y++)
        {
            for (int x = 0; x < Size; x++)
            {
                var at = new Vector2(x + 0.5f, y + 0.5f);
                float shape = Shape(at);
                // Shape is a signed distance in pixels, so 0.5 minus it gives about one pixel of
                // soft edge: -0.5 or less is full, 0.5 or more is empty.
                float filled = Mathf.Clamp01(0.5f - shape);
                // Alpha reaches 1.6 pixels past the body, leaving a dark outline around the white
                // lock.
                float inside = Mathf.Clamp01(0.5f - (shape - 1.6f));
                // The hole counts only inside the body, so it stays dark and never reaches past
                // it.
                float hole = Mathf.Clamp01(0.5f - Keyhole(at)) * filled;

                Color color = Color.Lerp(dark, Color.white, filled - hole);
                color.a = inside;
                colors[y * Size + x] = color;
            }
        }

        texture.SetPixels(colors);
        // Made non-readable after upload, so the pixels can't be changed afterwards.
        texture.Apply(false, true);
        made = texture;
        return made;
    }

    // The lock, where inside is <= 0: a body and a shackle over it.
    private static float Shape(Vector2 p)
    {
        return Mathf.Min(Box(p, new Vector2(16f, 10f), new Vector2(9.5f, 7.5f), 2.5f), Shackle(p));
    }

    // A round top with two legs down that end in the body.
    private static float Shackle(Vector2 p)
    {
        const float radius = 6.5f;
        const float width = 1.9f;
        var centre = new Vector2(16f, 19f);
        var relative = p - centre;
        // Above the centre the shackle is a ring of radius 6.5, 3.8 thick.
        if (relative.y >= 0f)
        {
            return Mathf.Abs(relative.magnitude - radius) - width;
        }

        float leg = Mathf.Abs(Mathf.Abs(relative.x) - radius) - width;
        // The legs stop 4 pixels under the centre at y 15, inside the body, which reaches up to y
        // 17.5.
        float end = centre.y - 4f - p.y;
        return Mathf.Max(leg, end);
    }

    // The key hole cut out of the body: a round top with a slot under it.
    private static float Keyhole(Vector2 p)
    {
        float round = (p - new Vector2(16f, 11f)).magnitude - 2.2f;
        float slot = Box(p, new Vector2(16f, 7.8f), new Vector2(0.9f, 2.6f), 0.4f);
        return Mathf.Min(round, slot);
    }

    // Inside is <= 0: a box with rounded corners.
    private static float Box(Vector2 p, Vector2 middle, Vector2 half, float corner)
    {
        // The half size is shrunk by the corner radius and added back at the end, so the box keeps
        // its full size with rounded corners.
        var distance = new Vector2(Mathf.Abs(p.x - middle.x), Mathf.Abs(p.y - middle.y)) - half + new Vector2(corner, corner);
        var clamped = new Vector2(Mathf.Max(distance.x, 0f), Mathf.Max(distance.y, 0f));
        return clamped.magnitude + Mathf.Min(Mathf.Max(distance.x, distance.y), 0f) - corner;
    }
}
