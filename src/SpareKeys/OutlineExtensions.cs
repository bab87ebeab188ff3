using UnityEngine.UI;

namespace SpareKeys;

/// <summary>
/// Shorthand for turning an outline on or off, safe on a missing or destroyed one.
/// </summary>
internal static class OutlineExtensions
{
    /// <summary>Turns the outline on or off; does nothing if there is none.</summary>
    internal static void SetEnabled(this Outline outline, bool on)
    {
        // Unity's overloaded null check is true for a destroyed outline too, so both are skipped.
        if (outline != null) outline.enabled = on;
    }
}
