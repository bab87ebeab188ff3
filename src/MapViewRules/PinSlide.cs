using UnityEngine;
namespace MapViewRules;

/// <summary>
/// One pin layer's held offset: the game's place of the layer (the base) and the position written over it.
/// A layer found away from the written position has been moved by the game, and that becomes the new base.
/// </summary>
internal sealed class PinSlide
{
    /// <summary>
    /// How far apart two positions may be and still count as the same.
    /// </summary>
    internal const float Tolerance = 0.001f;

    // The game's place and the position written over it.
    private bool held;
    private float baseX, baseY, setX, setY;

    /// <summary>Whether an offset is held.</summary>
    internal bool Held => held;

    /// <summary>
    /// The position that puts the layer at its base plus the offset. The layer's current position becomes the
    /// base unless it is still where this last put it. An offset that is not finite counts as none.
    /// </summary>
    internal void To(float nowX, float nowY, float offsetX, float offsetY, out float x, out float y)
    {
        // A layer found away from the last written position was moved by the game, and that place
        // becomes the base. Example: set at (10,0) but found at (40,0), so the base becomes (40,0)
        // and the offset is added to that.
        if (!held || !Near(nowX, setX) || !Near(nowY, setY))
        {
            baseX = nowX;
            baseY = nowY;
            held = true;
        }

        if (!Finite(offsetX) || !Finite(offsetY)) { offsetX = 0; offsetY = 0; }

        x = baseX + offsetX;
        y = baseY + offsetY;
        setX = x;
        setY = y;
    }

    /// <summary>
    /// Back to the game's place. False when nothing was held, or the layer has been moved since it was
    /// written, so the caller can skip the write.
    /// </summary>
    internal bool Back(float nowX, float nowY, out float x, out float y)
    {
        // When the game has moved the layer since the write, its own position stands; returning
        // false keeps the base from overwriting it.
        bool moved = held && Near(nowX, setX) && Near(nowY, setY);
        x = baseX;
        y = baseY;
        held = false;
        return moved;
    }

    /// <summary>Drops the held offset without writing anything.</summary>
    internal void Forget() => held = false;

    private static bool Near(float a, float b)
    {
        float d = a - b;
        // Tolerance of 0.001 either way absorbs float rounding in the anchored position read back
        // from Unity.
        return d <= Tolerance && d >= -Tolerance;
    }

    private static bool Finite(float value) => !float.IsNaN(value) && !float.IsInfinity(value);
}
