namespace DrareVex.ItemStands;

using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// The signs a stand's badge shows, drawn at runtime from signed distances rather than shipped as
/// bitmaps: arrows for the facings and a mannequin for armour stands, plain or with a dark rim.
/// </summary>
internal static class StandArrows
{
    /// <summary>
    /// All the shape constants below are in drawn units. One unit is Resolution pixels in the
    /// texture.
    /// </summary>
    internal const float ArmorHalfWidth = 12f;
    internal const float BaseHalfWidth = 7f;
    internal const float BaseHeight = 2.5f;
    internal const float PoleHalfWidth = 2f;
    internal const float TorsoBottom = 9f;
    internal const float TorsoTop = 20.5f;
    internal const float TorsoHalfWidth = 7f;
    internal const float SleeveBottom = 14f;
    internal const float TorsoRound = 2f;
    internal const float HeadRadius = 5.25f;

    /// <summary>An arrow's drawn length, head tip to tail end.</summary>
    internal const float Length = 32f;

    internal const float HeadLength = 14f;
    internal const float HeadHalfWidth = 10f;
    internal const float ShaftHalfWidth = 3.5f;

    /// <summary>The dark ring's width around an outlined sign.</summary>
    internal const float Rim = 2.6f;

    /// <summary>The empty border around a sign, in drawn units.</summary>
    internal const float Margin = 3.6f;

    /// <summary>The gap between the two arrows of a doubled sign.</summary>
    internal const float Gap = 5f;

    /// <summary>How much longer the corner sign's arrows reach.</summary>
    internal const float CornerReach = 8f;

    /// <summary>Pixels per drawn unit.</summary>
    internal const int Resolution = 2;

    /// <summary>
    /// Key is kind times two plus one when outlined, so each kind has its plain and outlined sprite
    /// next to each other and no two keys clash.
    /// </summary>
    private static readonly Dictionary<int, Sprite> Made = new();

    /// <summary>The sign a facing shows, ready drawn; null for none.</summary>
    internal static Sprite Of(Fit fit, BothShape bothShape, bool outline)
    {
        if (fit == Fit.None)
        {
            return null;
        }

        ArrowKind kind = KindOf(fit, bothShape);
        int key = ((int)kind * 2) + (outline ? 1 : 0);
        // Unity can destroy a cached sprite, for example on a scene unload, and it then compares
        // equal to null and is made again.
        if (Made.TryGetValue(key, out Sprite cached) && cached != null)
        {
            return cached;
        }

        cached = Make(kind, outline);
        Made[key] = cached;
        return cached;
    }

    /// <summary>A facing's sign.</summary>
    internal static ArrowKind KindOf(Fit fit, BothShape bothShape)
    {
        if (fit == Fit.Armor)
        {
            return ArrowKind.Armor;
        }

        if (fit == Fit.Wall)
        {
            return ArrowKind.Up;
        }

        if (fit == Fit.Flat)
        {
            return ArrowKind.Right;
        }

        // Fit values other than Armor, Wall and Flat take the two-arrow sign, its shape chosen by
        // bothShape.
        return bothShape switch
        {
            BothShape.Corner => ArrowKind.Corner,
            BothShape.Stacked => ArrowKind.Stacked,
            _ => ArrowKind.SideBySide,
        };
    }

    /// <summary>A sign's sprite size in pixels.</summary>
    internal static Vector2Int PixelSize(ArrowKind kind)
    {
        Vector2 span = DrawnSize(kind);
        // The times two here is Resolution. The small subtraction keeps an exact whole number from
        // being rounded up by float error: an Up sign spans 27.2 by 39.2 units, which gives 55 by
        // 79 pixels.
        return new Vector2Int(Mathf.CeilToInt((span.x * 2f) - 0.001f), Mathf.CeilToInt((span.y * 2f) - 0.001f));
    }

    /// <summary>A sign's sprite size in drawn units.</summary>
    internal static Vector2 UnitSize(ArrowKind kind)
    {
        Vector2Int pixels = PixelSize(kind);
        // Back to units from the whole-pixel size, so the sprite and the area it is laid out in
        // agree exactly.
        return new Vector2(pixels.x / 2f, pixels.y / 2f);
    }

    // A sign's extent in drawn units, margins included.
    private static Vector2 DrawnSize(ArrowKind kind)
    {
        // breadth is an arrow head's full width, twice HeadHalfWidth.
        float breadth = 20f;
        return kind switch
        {
            ArrowKind.Up => new Vector2(breadth + (Margin * 2f), Length + (Margin * 2f)),
            ArrowKind.Right => new Vector2(Length + (Margin * 2f), breadth + (Margin * 2f)),
            ArrowKind.SideBySide => new Vector2(breadth + Gap + Length + (Margin * 2f), Length + (Margin * 2f)),
            ArrowKind.Stacked => new Vector2(Length + (Margin * 2f), Length + Gap + breadth + (Margin * 2f)),
            ArrowKind.Armor => new Vector2((ArmorHalfWidth * 2f) + (Margin * 2f), Length + (Margin * 2f)),
            _ => new Vector2(Length + CornerReach + (Margin * 2f), Length + CornerReach + (Margin * 2f)),
        };
    }

    /// <summary>The sign as a sprite: white coverage in straight alpha.</summary>
    private static Sprite Make(ArrowKind kind, bool outline)
    {
        Vector2Int pixels = PixelSize(kind);

        // Built with mipmaps and trilinear filtering because badges are shown smaller than their
        // pixel size.
        Texture2D texture = new(pixels.x, pixels.y, TextureFormat.RGBA32, true)
        {
            name = string.Format("DrareVex_StandArrows_{0}{1}", kind, outline ? "_Outlined" : string.Empty),
            filterMode = FilterMode.Trilinear,
            wrapMode = TextureWrapMode.Clamp,
            hideFlags = HideFlags.HideAndDontSave,
        };

        texture.SetPixels(Pixels(kind, outline));
        // The second argument frees the CPU-side copy, so the pixels cannot be read or changed
        // after this.
        texture.Apply(true, true);

        // The sprite's pivot is its centre, at 100 pixels per unit.
        Sprite sprite = Sprite.Create(texture, new Rect(0f, 0f, pixels.x, pixels.y), new Vector2(0.5f, 0.5f), 100f);
        sprite.name = texture.name;
        sprite.hideFlags = HideFlags.HideAndDontSave;
        return sprite;
    }

    /// <summary>
    /// The sign's pixels; an outlined sign adds a dark ring of <see cref="Rim"/> around the white fill.
    /// </summary>
    internal static Color[] Pixels(ArrowKind kind, bool outline)
    {
        Vector2Int pixels = PixelSize(kind);
        Vector2 span = DrawnSize(kind);

        // Centres the drawn extent in the sprite.
        Vector2 inset = ((new Vector2(pixels.x, pixels.y) / 2f) - span) * 0.5f;

        // The ring's colour, read only by the outlined sign.
        Color ink = new(0.08f, 0.06f, 0.05f, 1f);

        Color[] colours = new Color[pixels.x * pixels.y];
        for (int y = 0; y < pixels.y; y++)
        {
            for (int x = 0; x < pixels.x; x++)
            {
                // Samples at the pixel's centre, converted to units and moved by the inset into
                // the shape's own coordinates.
                Vector2 local = new Vector2((x + 0.5f) / 2f, (y + 0.5f) / 2f) - inset;
                // Converted from units to pixels, so Coverage gives about one pixel of antialiased
                // edge.
                float distance = Distance(local, kind) * 2f;
                float fill = Coverage(distance);

                Color colour;
                if (outline)
                {
                    // The ring's coverage reaches Rim units further out than the fill. Inside the
                    // fill the colour moves to white, and the ring around it stays ink.
                    float ring = Coverage(distance - (Rim * Resolution));
                    colour = Color.Lerp(ink, Color.white, fill);
                    // Alpha takes the larger of the two, so the ring is opaque right up to where
                    // the fill begins.
                    colour.a = Mathf.Max(fill, ring);
                }
                else
                {
                    colour = Color.white;
                    colour.a = fill;
                }

                colours[(y * pixels.x) + x] = colour;
            }
        }

        return colours;
    }

    /// <summary>Antialiased coverage of a pixel whose centre lies <paramref name="distance"/> pixels outside the edge.</summary>
    private static float Coverage(float distance) => Mathf.Clamp01(0.5f - distance);

    /// <summary>
    /// Signed distance from <paramref name="at"/> to the outline of <paramref name="kind"/>'s sign,
    /// in drawn units, negative inside.
    /// </summary>
    internal static float Distance(Vector2 at, ArrowKind kind)
    {
        float head = HeadHalfWidth;
        switch (kind)
        {
            case ArrowKind.Up:
                // The tail point is the tail end's centre. It is moved right by a head's half
                // width so that the head, which is wider than the shaft, stays inside the margin.
                return UpArrow(at, new Vector2(Margin + head, Margin), Length);

            case ArrowKind.Right:
                return RightArrow(at, new Vector2(Margin, Margin + head), Length);

            case ArrowKind.SideBySide:
                return Mathf.Min(
                    UpArrow(at, new Vector2(Margin + head, Margin), Length),
                    RightArrow(at, new Vector2(Margin + (head * 2f) + Gap, Margin + head), Length));

            case ArrowKind.Stacked:
                return Mathf.Min(
                    UpArrow(at, new Vector2(Margin + head, Margin + (head * 2f) + Gap), Length),
                    RightArrow(at, new Vector2(Margin, Margin + head), Length));

            case ArrowKind.Armor:
                return Mannequin(at - new Vector2(ArmorHalfWidth + Margin, Margin));

            default:
                // Both arrows start at the corner. tail moves each one in by the difference
                // between head and shaft half widths, which here is 6.5, so the tails cross within
                // the shaft instead of spilling past the margin. The length is cut by the same
                // amount.
                float tail = head - ShaftHalfWidth;
                float length = Length + CornerReach - tail;
                return Mathf.Min(
                    UpArrow(at, new Vector2(Margin + head, Margin + tail), length),
                    RightArrow(at, new Vector2(Margin + tail, Margin + head), length));
        }
    }

    private static float UpArrow(Vector2 at, Vector2 tail, float length)
    {
        // The head's base overlaps the shaft's top by a quarter unit, so the two are one surface.
        const float Overlap = 0.25f;

        float shaft = length - HeadLength;
        // The box covers the shaft from the tail up to the head's base, and Overlap more.
        float box = Box(at, new Vector2(tail.x, tail.y + (shaft / 2f) + Overlap), new Vector2(ShaftHalfWidth, (shaft / 2f) + Overlap));
        float head = Triangle(at, new Vector2(tail.x - HeadHalfWidth, tail.y + shaft), new Vector2(tail.x + HeadHalfWidth, tail.y + shaft), new Vector2(tail.x, tail.y + length));

        return Mathf.Min(box, head);
    }

    private static float RightArrow(Vector2 at, Vector2 tail, float length)
    {
        // The same quarter-unit overlap as in UpArrow.
        const float Overlap = 0.25f;

        float shaft = length - HeadLength;
        float box = Box(at, new Vector2(tail.x + (shaft / 2f) + Overlap, tail.y), new Vector2((shaft / 2f) + Overlap, ShaftHalfWidth));
        // Tip pointing right, with the base at x = tail + shaft.
        float head = Triangle(at, new Vector2(tail.x + shaft, tail.y + HeadHalfWidth), new Vector2(tail.x + shaft, tail.y - HeadHalfWidth), new Vector2(tail.x + length, tail.y));

        return Mathf.Min(box, head);
    }

    // A stand's base, a pole, a rounded torso under wider rounded shoulders, and a round head,
    // centred on x = 0 and standing on y = 0.
    private static float Mannequin(Vector2 at)
    {
        float foot = Box(at, new Vector2(0f, BaseHeight / 2f), new Vector2(BaseHalfWidth, BaseHeight / 2f));
        // The pole's half height has a quarter unit more, so it overlaps the base and the torso
        // and no seam opens between the shapes.
        float pole = Box(at, new Vector2(0f, (BaseHeight + TorsoBottom) / 2f), new Vector2(PoleHalfWidth, ((TorsoBottom - BaseHeight) / 2f) + 0.25f));
        float torso = RoundBox(at, new Vector2(0f, (TorsoBottom + TorsoTop) / 2f), new Vector2(TorsoHalfWidth, (TorsoTop - TorsoBottom) / 2f), TorsoRound);
        float sleeve = RoundBox(at, new Vector2(0f, (SleeveBottom + TorsoTop) / 2f), new Vector2(ArmorHalfWidth, (TorsoTop - SleeveBottom) / 2f), TorsoRound);
        // The head's centre is one unit plus its radius above the torso's top, leaving a one-unit
        // neck gap.
        float head = (at - new Vector2(0f, TorsoTop + 1f + HeadRadius)).magnitude - HeadRadius;

        // The union of all parts is the smallest of their distances.
        return Mathf.Min(Mathf.Min(foot, pole), Mathf.Min(Mathf.Min(torso, sleeve), head));
    }

    /// <summary>
    /// Shrinks the box by round and then pushes the surface out again by round, which rounds the
    /// corners while keeping the outer half size.
    /// </summary>
    private static float RoundBox(Vector2 at, Vector2 centre, Vector2 half, float round) => Box(at, centre, half - new Vector2(round, round)) - round;

    private static float Box(Vector2 at, Vector2 centre, Vector2 half)
    {
        Vector2 delta = new(Mathf.Abs(at.x - centre.x) - half.x, Mathf.Abs(at.y - centre.y) - half.y);
        Vector2 outside = new(Mathf.Max(delta.x, 0f), Mathf.Max(delta.y, 0f));
        // The exact signed distance to an axis-aligned box, negative inside.
        return outside.magnitude + Mathf.Min(Mathf.Max(delta.x, delta.y), 0f);
    }

    /// <summary>Signed distance to a triangle, for either winding.</summary>
    private static float Triangle(Vector2 at, Vector2 p0, Vector2 p1, Vector2 p2)
    {
        Vector2 e0 = p1 - p0;
        Vector2 e1 = p2 - p1;
        Vector2 e2 = p0 - p2;

        Vector2 v0 = at - p0;
        Vector2 v1 = at - p1;
        Vector2 v2 = at - p2;

        Vector2 pq0 = v0 - (e0 * Mathf.Clamp01(Vector2.Dot(v0, e0) / Vector2.Dot(e0, e0)));
        Vector2 pq1 = v1 - (e1 * Mathf.Clamp01(Vector2.Dot(v1, e1) / Vector2.Dot(e1, e1)));
        Vector2 pq2 = v2 - (e2 * Mathf.Clamp01(Vector2.Dot(v2, e2) / Vector2.Dot(e2, e2)));

        // sign is the winding, so the inside test works for clockwise and counter-clockwise
        // corners alike.
        float sign = Mathf.Sign((e0.x * e2.y) - (e0.y * e2.x));
        float squared = Mathf.Min(Mathf.Min(Vector2.Dot(pq0, pq0), Vector2.Dot(pq1, pq1)), Vector2.Dot(pq2, pq2));
        float crossed = Mathf.Min(
            Mathf.Min(sign * ((v0.x * e0.y) - (v0.y * e0.x)), sign * ((v1.x * e1.y) - (v1.y * e1.x))),
            sign * ((v2.x * e2.y) - (v2.y * e2.x)));

        // The distance to the nearest edge, made negative when the point is on the inner side of
        // all three edges.
        return -Mathf.Sqrt(squared) * Mathf.Sign(crossed);
    }
}
