// Stand-in for the game's smaller windows that cover the HUD: the text viewer and the barber's customization;
// each only shown or hidden.
using UnityEngine;

public class TextViewer : MonoBehaviour
{
    public static TextViewer instance;
    public bool m_shown;

    private void Awake() => instance = this;
    private void OnDestroy() { if (instance == this) instance = null; }

    public bool IsVisible() => m_shown;
}

public class PlayerCustomizaton : MonoBehaviour
{
    private static PlayerCustomizaton barber;
    /// <summary>Whether this is the barber's window (and not the one at character making).</summary>
    public bool m_barber;

    private void OnEnable() { if (m_barber) barber = this; }
    private void OnDisable() { if (barber == this) barber = null; }

    public static bool IsBarberGuiVisible() => barber != null;
}
