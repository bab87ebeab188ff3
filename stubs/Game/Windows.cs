// Stand-in for the game's debug switch (Terminal) and the windows that take the keyboard while they are open: the
// text viewer and the barber; each is shut until a test opens it.
public class Terminal
{
    /// <summary>Whether the game's debug commands are on.</summary>
    public static bool m_showTests;
}

public class TextViewer
{
    public static TextViewer instance { get; set; }
    public bool m_visible;
    public bool IsVisible() => m_visible;
}

public class PlayerCustomizaton
{
    public static bool m_barberVisible;
    public static bool IsBarberGuiVisible() => m_barberVisible;
}
