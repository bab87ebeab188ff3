using HarmonyLib;
using UnityEngine;
namespace MapViewRules;

/// <summary>
/// Portal pins are pins without a type that carry the portal picture of <c>Minimap.m_icons</c>.
/// </summary>
static class PortalPictures
{
    private static Sprite portalPin;

    internal static bool Is(Minimap.PinData pin)
    {
        if (pin.m_type != Minimap.PinType.None || pin.m_icon == null) return false;
        // The lookup repeats for each typeless pin with an icon until the picture is found.
        if (portalPin == null && !Find()) return false;
        return pin.m_icon == portalPin;
    }

    /// <summary>
    /// Looks up the portal picture; once found, the sorting is invalidated and a redraw requested.
    /// </summary>
    private static bool Find()
    {
        Minimap map = Minimap.instance;
        if (map == null || map.m_icons is null) return false;

        foreach (var icon in map.m_icons)
            if (icon.m_name == Minimap.PinType.Icon4 && icon.m_icon != null)
            {
                portalPin = icon.m_icon;
                // Pins sorted before the picture was known may have been placed wrongly, hence the
                // resort and redraw.
                Sorter.Invalidate();
                Drawing.RequestRedraw();
                return true;
            }
        return false;
    }
}
