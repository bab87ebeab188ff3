// Stand-in for the game's barber window, which covers the HUD while it is shown.
using UnityEngine;

public class PlayerCustomizaton : MonoBehaviour
{
    private static PlayerCustomizaton barber;
    /// <summary>Whether this is the barber's window (and not the one at character making).</summary>
    public bool m_barber;

    private void OnEnable() { if (m_barber) barber = this; }
    private void OnDisable() { if (barber == this) barber = null; }

    public static bool IsBarberGuiVisible() => barber != null;
}
